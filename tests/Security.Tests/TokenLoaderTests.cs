/*
 * Tests the static TokenLoader calls against the TokenService.dll that sits next to the test
 * assembly. Each test gets its own temporary token folder, which holds a pin file and is named by
 * TOKENSERVICE_DIR. The constructor sets that variable and then loads the driver, and Dispose
 * clears the variable and removes the folder. Tests delete the folder to act as a removed token.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using PeldaLin.IEDP.Generic.Security.Token;
using Xunit;

namespace Security.Tests
{
    /// <summary>
    /// TokenLoader over the stand-ins: the token is a folder that TOKENSERVICE_DIR names.
    /// </summary>
    public class TokenLoaderTests : IDisposable
    {
        /// <summary>
        /// The path is joined with a backslash, so the missing-driver test changes the separators
        /// to forward slashes before copying the file.
        /// </summary>
        private static readonly string Driver =
            Path.GetDirectoryName(typeof(TokenLoaderTests).Assembly.Location) + "\\TokenService.dll";
        /// <summary>
        /// xUnit builds a new instance for each test, so a new GUID keeps the folders of different
        /// tests apart.
        /// </summary>
        private readonly string token = Path.Combine(Path.GetTempPath(), "token-" + Guid.NewGuid().ToString("N"));

        public TokenLoaderTests()
        {
            Directory.CreateDirectory(token);
            // The pin 123456 is the one that the private-object calls below accept.
            File.WriteAllText(Path.Combine(token, "pin"), "123456\n");
            Environment.SetEnvironmentVariable("TOKENSERVICE_DIR", token);
            // The instance is thrown away; the tests use only static calls after it has been
            // built.
            new TokenLoader(Driver);
        }

        public void Dispose()
        {
            Environment.SetEnvironmentVariable("TOKENSERVICE_DIR", null);
            // Some tests have already deleted the folder, so it is deleted only if it still
            // exists.
            if (Directory.Exists(token))
            {
                Directory.Delete(token, true);
            }
        }

        [Fact]
        public void IsTokenConnIsZeroOnlyWhileTheTokenIsPresent()
        {
            Assert.Equal(0u, TokenLoader.IsTokenConn());

            Directory.Delete(token, true);

            Assert.NotEqual(0u, TokenLoader.IsTokenConn());
        }

        [Fact]
        public void ExportDataGivesBackAPublicObjectAndAPrivateOneOnlyWithTheRightPin()
        {
            string data = null;
            Assert.Equal(0u, TokenLoader.ImportData("IEDP", "nsrsbh", "91210100MA0000001X", 0, null));
            Assert.Equal(0u, TokenLoader.ImportData("IEDP", "secret", "税控口令", 1, "123456"));
            // The failure code from this wrong-pin import is kept, and the wrong-pin export is
            // expected to return the same code.
            uint wrongPin = TokenLoader.ImportData("IEDP", "other", "x", 1, "000000");

            Assert.Equal(0u, TokenLoader.ExportData("IEDP", "nsrsbh", ref data, 0, null));
            Assert.Equal("91210100MA0000001X", data);
            Assert.Equal(wrongPin, TokenLoader.ExportData("IEDP", "secret", ref data, 1, "000000"));
            // The failed export leaves data as the previous successful export set it.
            Assert.Equal("91210100MA0000001X", data);
            Assert.Equal(0u, TokenLoader.ExportData("IEDP", "secret", ref data, 1, "123456"));
            Assert.Equal("税控口令", data);

            uint noObject = TokenLoader.ExportData("IEDP", "secret", ref data, 0, null);
            Directory.Delete(token, true);
            uint noToken = TokenLoader.ExportData("IEDP", "nsrsbh", ref data, 0, null);
            uint[] errors = { wrongPin, noObject, noToken };
            Assert.DoesNotContain(0u, errors);
            // A wrong pin, a missing object and a missing token each give their own nonzero code.
            Assert.Equal(3, errors.Distinct().Count());
        }

        [Fact]
        public void ExportCertGivesBackTheImportedCertificate()
        {
            string cert = Convert.ToBase64String(TestCertificates.Create("CN=Token", DateTime.Now, DateTime.Now.AddYears(1)));
            string exported = null;

            Assert.Equal(0u, TokenLoader.ImportCert("IEDP", "sign", cert, 0, null));
            // A certificate imported under "sign" cannot be read back as data.
            Assert.NotEqual(0u, TokenLoader.ExportData("IEDP", "sign", ref exported, 0, null));
            Assert.Equal(0u, TokenLoader.ExportCert("IEDP", "sign", ref exported, 0, null));

            Assert.Equal(cert, exported);
        }

        [Fact]
        public void TokenLoaderShowsMessage1010601WhenTheDriverIsMissingAndKeepsTheOneItHas()
        {
            string copy = Path.Combine(token, "TokenService.dll");
            File.Copy(Driver.Replace('\\', '/'), copy);
            new TokenLoader(copy);
            Assert.Equal(0u, TokenLoader.IsTokenConn());

            File.Delete(copy);
            // The missing driver shows one message box, and it is answered with OK.
            var shown = Dialogs.Answer(() => new TokenLoader(Path.Combine(token, "missing.dll")), form => DialogResult.OK);

            Assert.Equal(new[] { "提示信息: 没有找到USBKEY驱动文件TokenService.dll，请重新安装！" }, shown);
            // Calls still go to the copy, which is gone: nothing is loaded and no export is found.
            Assert.Throws<ArgumentNullException>(() => TokenLoader.IsTokenConn());
        }

        [Fact]
        public void SumNumAddsItsArgumentsInTheDriver()
        {
            Assert.Equal(42, TokenLoader.SumNum(20, 22));
        }
    }
}
