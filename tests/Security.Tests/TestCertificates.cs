using System;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Operators;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.X509;
using X509Certificate = Org.BouncyCastle.X509.X509Certificate;

namespace Security.Tests
{
    /// <summary>
    /// Self-signed certificates made by the tests, signed with SHA-1 as Mono's store expects (see LoadKey's test).
    /// </summary>
    internal static class TestCertificates
    {
        private static readonly SecureRandom Random = new SecureRandom();

        private static AsymmetricCipherKeyPair NewKeyPair()
        {
            RsaKeyPairGenerator generator = new RsaKeyPairGenerator();
            generator.Init(new KeyGenerationParameters(Random, 1024));
            return generator.GenerateKeyPair();
        }

        internal static byte[] Create(string subject, DateTime notBefore, DateTime notAfter)
        {
            return Create(subject, notBefore, notAfter, NewKeyPair()).GetEncoded();
        }

        /// <summary>
        /// A certificate valid now, with its RSA private key. Mono's store cannot hand over a private
        /// key that has a field starting with a zero byte, so such a key is made again.
        /// </summary>
        internal static X509Certificate2 CreateWithPrivateKey(string subject, out RSAParameters privateKey)
        {
            AsymmetricCipherKeyPair keys;
            do
            {
                keys = NewKeyPair();
                privateKey = DotNetUtilities.ToRSAParameters((RsaPrivateCrtKeyParameters)keys.Private);
            }
            while (new[] { privateKey.D, privateKey.P, privateKey.Q, privateKey.DP, privateKey.DQ, privateKey.InverseQ }.Any(field => field[0] == 0));
            return new X509Certificate2(Create(subject, DateTime.Now.AddDays(-1), DateTime.Now.AddDays(1), keys).GetEncoded());
        }

        private static X509Certificate Create(string subject, DateTime notBefore, DateTime notAfter, AsymmetricCipherKeyPair keys)
        {
            X509Name name = new X509Name(subject);
            X509V3CertificateGenerator generator = new X509V3CertificateGenerator();
            generator.SetSerialNumber(new BigInteger(64, Random));
            generator.SetIssuerDN(name);
            generator.SetSubjectDN(name);
            generator.SetNotBefore(notBefore.ToUniversalTime());
            generator.SetNotAfter(notAfter.ToUniversalTime());
            generator.SetPublicKey(keys.Public);
            return generator.Generate(new Asn1SignatureFactory("SHA1WITHRSA", keys.Private, Random));
        }
    }
}
