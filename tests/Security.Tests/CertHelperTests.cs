/*
 * Checks that CertHelper.LoadKeysFromPfx, given a file holding only a certificate's DER bytes,
 * returns a public-only RSA key with the certificate's modulus, and throws ArgumentException when
 * the private key is asked for.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using IEDPCommon.Crypto;
using Xunit;

namespace Security.Tests
{
    public class CertHelperTests
    {
        [Fact]
        public void LoadKeysFromPfxReadsTheKeyOfACertificateFileWithoutPrivateKey()
        {
            RSAParameters privateParameters;
            X509Certificate2 cert = TestCertificates.CreateWithPrivateKey("CN=LoadKeysFromPfx", out privateParameters);
            string file = Path.GetTempFileName();
            File.WriteAllBytes(file, cert.RawData);
            try
            {
                RSACryptoServiceProvider rsa = new CertHelper().LoadKeysFromPfx(file, false);

                Assert.True(rsa.PublicOnly);
                Assert.Equal(privateParameters.Modulus, rsa.ExportParameters(false).Modulus);
                Assert.Throws<ArgumentException>(() => new CertHelper().LoadKeysFromPfx(file, true));
            }
            finally
            {
                // Deleting in finally removes the temporary file even when an assertion fails.
                File.Delete(file);
            }
        }
    }
}
