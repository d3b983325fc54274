/*
 * Tests that JalrodexLicenseVerifier writes and reads licences through a file and the registry
 * unchanged, and refuses a licence whose signature is not genuine. UnsignedLicense joins the
 * Base64 of an elliptic-curve public key found from a random point to the Base64 of two random DER
 * integers, so nothing here can produce a valid licence. The constructor and Dispose delete HKCU
 * Software\Jalrodex, so each test starts and ends with no stored licence.
 */
using System;
using System.IO;
using Microsoft.Win32;
using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Asn1.X9;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.Math.EC;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.X509;
using Org.Jalrodex;
using Xunit;

namespace Security.Tests
{
    /// <summary>
    /// The licence check stays in force: no key pair is made and nothing is signed here. The
    /// licences carry a public key nobody holds the private key of, and a signature not made for them.
    /// </summary>
    public class JalrodexLicenseVerifierTests : IDisposable
    {
        private static readonly SecureRandom Random = new SecureRandom();
        private readonly string file = Path.GetTempFileName();

        public JalrodexLicenseVerifierTests()
        {
            DeleteStoredLicense();
        }

        public void Dispose()
        {
            File.Delete(file);
            DeleteStoredLicense();
        }

        private static void DeleteStoredLicense()
        {
            Registry.CurrentUser.DeleteSubKeyTree("Software\\Jalrodex", false);
        }

        /// <summary>
        /// A licence with every field set, its signature random numbers.
        /// </summary>
        private static JalrodexLicenseVerifier UnsignedLicense()
        {
            ECPublicKeyParameters publicKey = PublicKeyWithoutPrivateKey();
            BigInteger n = publicKey.Parameters.N;
            // Each value is random below 2^(bitLength-1), plus one. Since the prime n exceeds
            // 2^(bitLength-1), both lie from 1 to n-1, giving the shape of a signature without
            // being one.
            byte[] signature = new DerSequence(new DerInteger(new BigInteger(n.BitLength - 1, Random).Add(BigInteger.One)),
                new DerInteger(new BigInteger(n.BitLength - 1, Random).Add(BigInteger.One))).GetDerEncoded();
            string key = Convert.ToBase64String(SubjectPublicKeyInfoFactory.CreateSubjectPublicKeyInfo(publicKey).GetDerEncoded());
            // 312 = 78 × 4: the 233 bytes fill 77 groups of three, and the two left over take one
            // padded group. The key and signature strings are joined without a separator.
            Assert.Equal(312, key.Length);
            return new JalrodexLicenseVerifier
            {
                licenseName = "JalrodexLicense",
                productName = "纳税申报",
                productVersion = "1.0.0",
                customerName = "测试企业有限公司",
                expireDate = "2099-12-31",
                licenseData = key + Convert.ToBase64String(signature)
            };
        }

        private static void AssertSameFields(JalrodexLicenseVerifier expected, JalrodexLicenseVerifier actual)
        {
            Assert.Equal(expected.licenseName, actual.licenseName);
            Assert.Equal(expected.productName, actual.productName);
            Assert.Equal(expected.productVersion, actual.productVersion);
            Assert.Equal(expected.customerName, actual.customerName);
            Assert.Equal(expected.expireDate, actual.expireDate);
            Assert.Equal(expected.licenseData, actual.licenseData);
        }

        [Fact]
        public void XmlLicenseReaderReadsBackEveryFieldTheWriterWrote()
        {
            JalrodexLicenseVerifier written = UnsignedLicense();
            JalrodexLicenseVerifier read = new JalrodexLicenseVerifier();

            // Reading succeeds although the signature is not genuine, so the readers themselves do
            // not verify it.
            Assert.True(written.XmlLicenseWriter(file));
            Assert.True(read.XmlLicenseReader(file));

            AssertSameFields(written, read);
        }

        [Fact]
        public void RegistryLicenseReaderReadsBackEveryFieldTheWriterWrote()
        {
            JalrodexLicenseVerifier written = UnsignedLicense();
            JalrodexLicenseVerifier read = new JalrodexLicenseVerifier();

            Assert.False(read.RegistryLicenseReader());
            Assert.True(written.RegistryLicenseWriter());
            Assert.True(read.RegistryLicenseReader());

            AssertSameFields(written, read);
        }

        [Fact]
        public void LicenseWhoseSignatureWasNotMadeForItIsRefusedAndNotImported()
        {
            UnsignedLicense().XmlLicenseWriter(file);

            // Neither verifying nor importing the file accepts the licence, and the failed import
            // stores nothing in the registry.
            Assert.False(new JalrodexLicenseVerifier().VerifyLicenseFile(file));
            Assert.False(new JalrodexLicenseVerifier().ImportAndVerifyLicenseFile(file));
            Assert.Null(Registry.CurrentUser.OpenSubKey("Software\\Jalrodex"));

            // Written straight to the registry, the licence is still refused by both the registry
            // check and ValidateLicense.
            UnsignedLicense().RegistryLicenseWriter();
            Assert.False(new JalrodexLicenseVerifier().VerifyLicenseRegistry());
            Assert.False(new JalrodexLicenseVerifier().ValidateLicense());
        }

        [Fact]
        public void ValidateLicenseRefusesWhenNoLicenseIsStored()
        {
            Assert.False(new JalrodexLicenseVerifier().VerifyLicenseRegistry());
            Assert.False(new JalrodexLicenseVerifier().ValidateLicense());
        }

        [Fact]
        public void UnpackThenPackGivesTheSameLicenseDataBack()
        {
            JalrodexLicenseVerifier license = UnsignedLicense();
            string licenseData = license.licenseData;

            // Clearing licenseData before packing shows PackLicenseData rebuilds the string from
            // the unpacked parts alone.
            license.UnpackLicenseData();
            license.licenseData = null;
            license.PackLicenseData();

            Assert.Equal(licenseData, license.licenseData);
        }

        /// <summary>
        /// A point of c2pnb176w1 (explicit parameters: a 233-byte SubjectPublicKeyInfo, 312 Base64
        /// characters) found from a random x, so that no private key is known for it: y = x*z where
        /// z*z + z = x + a + b/(x*x), solved with a random element as the binary field's trace needs,
        /// then multiplied by the cofactor into the curve's subgroup.
        /// </summary>
        private static ECPublicKeyParameters PublicKeyWithoutPrivateKey()
        {
            X9ECParameters x9 = ECNamedCurveTable.GetByName("c2pnb176w1");
            ECCurve curve = x9.Curve;
            int m = curve.FieldSize;
            while (true)
            {
                ECFieldElement x = curve.FromBigInteger(new BigInteger(m, Random));
                if (x.IsZero)
                {
                    continue;
                }
                ECFieldElement beta = x.Add(curve.A).Add(curve.B.Divide(x.Square()));
                ECFieldElement t = curve.FromBigInteger(new BigInteger(m, Random));
                ECFieldElement z = curve.FromBigInteger(BigInteger.Zero);
                ECFieldElement w = beta;
                // Starting from w = beta, each step w = w*w + beta adds the next square power.
                // After m - 1 steps w is the trace of beta, beta + beta^2 + ... + beta^(2^(m-1)),
                // while z is built alongside from t.
                for (int i = 1; i < m; i++)
                {
                    ECFieldElement w2 = w.Square();
                    z = z.Square().Add(w2.Multiply(t));
                    w = w2.Add(beta);
                }
                // If z does not solve the equation, either x is no point's x-coordinate or t gave
                // no root, and a new x and t are drawn.
                if (!z.Square().Add(z).Equals(beta))
                {
                    continue;
                }
                // The point (x, x*z) lies on the curve. Multiplying by the cofactor h moves it
                // into the subgroup of order n that G generates, and its logarithm to G stays
                // unknown because x was random.
                ECPoint q = curve.CreatePoint(x.ToBigInteger(), x.Multiply(z).ToBigInteger()).Multiply(x9.H).Normalize();
                // The cofactor multiple can be the point at infinity, which is no usable key, so
                // the search goes on.
                if (!q.IsInfinity)
                {
                    return new ECPublicKeyParameters(q, new ECDomainParameters(curve, x9.G, x9.N, x9.H, x9.GetSeed()));
                }
            }
        }
    }
}
