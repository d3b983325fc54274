/*
 * Tests CredManager with the USB key read from a folder that LNCA_KEY_DIR names. Each test points
 * the variable at a new temporary path and sets the enterprise ID in GlobalInfo; Insert writes
 * certificates into per-CA-type subfolders, and Dispose clears the variable and deletes the
 * folder. Tests that show dialogs run CredManager inside Dialogs.Answer, which answers each modal
 * form and returns what was shown, so both results and prompts are asserted.
 */
using System;
using System.IO;
using System.Security.Cryptography.X509Certificates;
using System.Windows.Forms;
using Lnca.Cryptography;
using PeldaLin.IEDP;
using PeldaLin.IEDP.Generic.Security;
using Xunit;

namespace Security.Tests
{
    /// <summary>
    /// CredManager over the Lnca.Cryptography stand-in: the USB key is a folder that LNCA_KEY_DIR
    /// names, with the certificates of each CA type in its own subfolder.
    /// </summary>
    public class CredManagerTests : IDisposable
    {
        private const string EnterpriseId = "91210100MA0000001X";
        private const string PersonalId = "210102199001011234";
        /// <summary>
        /// xUnit creates a new instance per test, so each test gets its own folder name; the folder
        /// itself appears only when Insert first writes into it.
        /// </summary>
        private readonly string key = Path.Combine(Path.GetTempPath(), "usbkey-" + Guid.NewGuid().ToString("N"));

        public CredManagerTests()
        {
            Environment.SetEnvironmentVariable("LNCA_KEY_DIR", key);
            GlobalInfo.EnterpriseInfo.NSRSBH = EnterpriseId;
        }

        public void Dispose()
        {
            Environment.SetEnvironmentVariable("LNCA_KEY_DIR", null);
            if (Directory.Exists(key))
            {
                Directory.Delete(key, true);
            }
        }

        /// <summary>
        /// Writes a DER certificate into the subfolder named by the CA type, LN_CA or PWD, under a
        /// random .cer name, and returns its bytes for comparison with what CredManager gives back.
        /// </summary>
        private byte[] Insert(CAType type, string subject, DateTime notBefore, DateTime notAfter)
        {
            byte[] cert = TestCertificates.Create(subject, notBefore, notAfter);
            string folder = Path.Combine(key, type.ToString());
            Directory.CreateDirectory(folder);
            File.WriteAllBytes(Path.Combine(folder, Guid.NewGuid().ToString("N") + ".cer"), cert);
            return cert;
        }

        private byte[] InsertEnterprise(string id, DateTime notAfter)
        {
            // The taxpayer ID is the subject's SERIALNUMBER and validity starts a year ago, so
            // notAfter alone decides whether the certificate is valid now.
            return Insert(CAType.LN_CA, "CN=测试企业有限公司,SERIALNUMBER=" + id, DateTime.Now.AddYears(-1), notAfter);
        }

        private byte[] InsertPersonal(string id, DateTime notAfter)
        {
            // Personal certificates have no SERIALNUMBER; the ID sits between vertical bars in the
            // CN, where CredManager must find it for the lookups by PersonalId to pass.
            return Insert(CAType.PWD, "CN=张三@0001|" + id + "|1", DateTime.Now.AddYears(-1), notAfter);
        }

        [Fact]
        public void GetLnCertficateFindsTheValidEnterpriseThenThePersonalCertificate()
        {
            byte[] enterprise = InsertEnterprise(EnterpriseId, DateTime.Now.AddYears(2));
            byte[] personal = InsertPersonal(PersonalId, DateTime.Now.AddYears(2));
            // An enterprise certificate that expired yesterday: GetLnCertficate gives null for its
            // ID, as for an ID with no certificate, so only valid matches are returned.
            InsertEnterprise("91210100MA00000EXP", DateTime.Now.AddDays(-1));

            Assert.Equal(enterprise, CredManager.GetLnCertficate().GetRawCertData());
            Assert.Equal(personal, CredManager.GetLnCertficate(PersonalId).GetRawCertData());
            Assert.Null(CredManager.GetLnCertficate("91210100MA00000EXP"));
            Assert.Null(CredManager.GetLnCertficate("91210100MA0000009Z"));
        }

        [Fact]
        public void GetCertficateGivesTheCertificateAndItsCaTypeWhetherValidOrNot()
        {
            // GetCertficate, unlike GetLnCertficate, returns this expired certificate and reports
            // through caType which subfolder it came from.
            byte[] expired = InsertEnterprise(EnterpriseId, DateTime.Now.AddDays(-1));
            byte[] personal = InsertPersonal(PersonalId, DateTime.Now.AddYears(2));
            CAType caType;

            Assert.Equal(personal, CredManager.GetCertficate(PersonalId, out caType).GetRawCertData());
            Assert.Equal(CAType.PWD, caType);
            Assert.Equal(expired, CredManager.GetCertficate(EnterpriseId, out caType).GetRawCertData());
            Assert.Equal(CAType.LN_CA, caType);
            Assert.Null(CredManager.GetCertficate("91210100MA0000009Z", out caType));
        }

        [Fact]
        public void GetLnCertficateStringGivesTheCertificateAsBase64()
        {
            byte[] enterprise = InsertEnterprise(EnterpriseId, DateTime.Now.AddYears(2));

            Assert.True(CredManager.IsKeyConnected());
            // The string is the Base64 of the same DER bytes Insert wrote; the call without an
            // argument gives it too, since this certificate matches the ID set in the constructor.
            Assert.Equal(Convert.ToBase64String(enterprise), CredManager.GetLnCertficateString(EnterpriseId));
            Assert.Equal(Convert.ToBase64String(enterprise), CredManager.GetLnCertficateString());
            Assert.Null(CredManager.GetLnCertficateString("91210100MA0000009Z"));
        }

        [Fact]
        public void GetLnCertLifeTimeGivesNotBeforeAndNotAfter()
        {
            X509Certificate2 enterprise = new X509Certificate2(InsertEnterprise(EnterpriseId, DateTime.Now.AddYears(2)));

            Assert.True(CredManager.IsKeyConnected());
            Assert.Equal(new[] { enterprise.NotBefore, enterprise.NotAfter }, CredManager.GetLnCertLifeTime(EnterpriseId));
            Assert.Equal(new[] { enterprise.NotBefore, enterprise.NotAfter }, CredManager.GetLnCertLifeTime());
            Assert.Null(CredManager.GetLnCertLifeTime("91210100MA0000009Z"));
        }

        [Fact]
        public void KeyConnectedTellsWhetherTheKeyHoldsTheIdsCertificate()
        {
            Assert.False(CredManager.IsKeyConnected());
            Assert.False(CredManager.IsLnKeyConnected());

            InsertEnterprise(EnterpriseId, DateTime.Now.AddYears(2));
            InsertPersonal(PersonalId, DateTime.Now.AddYears(2));
            InsertPersonal("210102199001019999", DateTime.Now.AddDays(-1));

            Assert.True(CredManager.IsKeyConnected());
            Assert.True(CredManager.IsLnKeyConnected());
            Assert.True(CredManager.IsKeyConnected(PersonalId));
            Assert.True(CredManager.IsLnKeyConnected(PersonalId));
            // The expired personal certificate counts as present for IsKeyConnected but not for
            // IsLnKeyConnected.
            Assert.True(CredManager.IsKeyConnected("210102199001019999"));
            Assert.False(CredManager.IsLnKeyConnected("210102199001019999"));
            Assert.False(CredManager.IsKeyConnected("91210100MA0000009Z"));
        }

        [Fact]
        public void IsValidLnKeyConnectedPromptsForTheKeyAndCancelGivesUp()
        {
            string msg = null;
            bool result = true;

            var shown = Dialogs.Answer(() => result = CredManager.IsValidLnKeyConnected(out msg), form => DialogResult.Cancel);

            // Only the caption is recorded for the prompt, because Dialogs adds text only for
            // forms that have the message-box text field.
            Assert.Equal(new[] { "插入USBKEY: " }, shown);
            Assert.False(result);
            Assert.Equal("cancel", msg);
        }

        [Fact]
        public void IsValidLnKeyConnectedIsTrueOnceTheKeyIsInsertedAtThePrompt()
        {
            string msg = null;
            bool result = false;

            // Inserting the certificate inside the answer, before returning OK, plays a user who
            // plugs in the key and clicks 确定. The recheck then finds it, so one prompt is shown
            // and msg is empty.
            var shown = Dialogs.Answer(() => result = CredManager.IsValidLnKeyConnected(out msg), form =>
            {
                InsertEnterprise(EnterpriseId, DateTime.Now.AddYears(2));
                return DialogResult.OK;
            });

            Assert.Single(shown);
            Assert.True(result);
            Assert.Equal("", msg);
        }

        [Fact]
        public void IsValidKeyConnectedChecksTheCertificatesLifetime()
        {
            // The key's contents are replaced between three stages. A certificate valid for two
            // years shows no dialog. One ending in ten days shows an expiry notice yet passes. One
            // that ended yesterday shows an error and fails.
            InsertEnterprise(EnterpriseId, DateTime.Now.AddYears(2));
            Assert.Empty(Dialogs.Answer(() => Assert.True(CredManager.IsValidKeyConnected()), form => DialogResult.OK));

            Directory.Delete(key, true);
            InsertEnterprise(EnterpriseId, DateTime.Now.AddDays(10));
            var warning = Dialogs.Answer(() => Assert.True(CredManager.IsValidKeyConnected()), form => DialogResult.OK);
            Assert.StartsWith("提示信息: 您的CA证书将于", Assert.Single(warning));

            Directory.Delete(key, true);
            InsertEnterprise(EnterpriseId, DateTime.Now.AddDays(-1));
            var error = Dialogs.Answer(() => Assert.False(CredManager.IsValidKeyConnected()), form => DialogResult.OK);
            Assert.Equal(new[] { "错误信息: 您的数字证书已超期，请马上去有关部门办理新证书！" }, error);
        }

        [Fact]
        public void IsValidKeyConnectedPromptsForTheKey()
        {
            var cancelled = Dialogs.Answer(() => Assert.False(CredManager.IsValidKeyConnected()), form => DialogResult.Cancel);
            Assert.Equal(new[] { "插入USBKEY: " }, cancelled);

            var shown = Dialogs.Answer(() => Assert.True(CredManager.IsValidKeyConnected()), form =>
            {
                // The answer runs for every dialog, and this check keeps it from inserting a
                // second certificate when it answers the expiry notice that follows the prompt.
                if (!Directory.Exists(key))
                {
                    InsertEnterprise(EnterpriseId, DateTime.Now.AddDays(10));
                }
                return DialogResult.OK;
            });
            Assert.Equal(2, shown.Count);
            Assert.StartsWith("提示信息: 您的CA证书将于", shown[1]);

            // With the folder gone, answering OK at the prompt without inserting anything makes
            // the second dialog an error box and the check false.
            Directory.Delete(key, true);
            var wrongKey = Dialogs.Answer(() => Assert.False(CredManager.IsValidKeyConnected()), form => DialogResult.OK);
            Assert.Equal("错误信息: 没有插入USBKEY，或者插入的USBKEY不正确，重新插入正确的USBKEY！", wrongKey[1]);
        }
    }
}
