/*
 * Exercises CryptoUtils round trips: RSA encryption, three pairs of signing and verifying methods,
 * a hash, Triple DES and RC2, and loading a key by certificate thumbprint from the current user's
 * store. Flipping one bit of the data or the signature checks that verification then fails. NewKey
 * supplies fresh 1024-bit RSA parameters with or without the private part.
 */
using System;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using PeldaLin.IEDP.Generic.Security.Cryptography;
using Org.BouncyCastle.X509;
using Xunit;

namespace Security.Tests
{
    public class CryptoUtilsTests
    {
        private static readonly byte[] Data = Encoding.UTF8.GetBytes("纳税申报数据 2026");

        private static RSAParameters NewKey(bool includePrivate)
        {
            // The provider is disposed once exported, so only the parameter values survive and
            // each call gives a new key pair.
            using (RSACryptoServiceProvider rsa = new RSACryptoServiceProvider(1024))
            {
                return rsa.ExportParameters(includePrivate);
            }
        }

        [Fact]
        public void RsaEncryptsWithPublicKeyAndDecryptsWithPrivateKey()
        {
            CryptoUtils utils = new CryptoUtils();
            RSAParameters keys = NewKey(true);
            // Copying only modulus and exponent leaves the encrypting side without any private
            // part.
            RSAParameters publicKey = new RSAParameters { Modulus = keys.Modulus, Exponent = keys.Exponent };
            byte[] text = utils.enc.GetBytes("口令123");

            byte[] encrypted = utils.EncryptData(publicKey, text);

            Assert.NotEqual(text, encrypted);
            Assert.Equal(text, utils.DecryptDataB(keys, encrypted));
            Assert.Equal("口令123", utils.DecryptData(keys, encrypted));
        }

        [Fact]
        public void HashAndSignIsVerifiedByVerifyHashAndFailsOnChangedData()
        {
            CryptoUtils utils = new CryptoUtils();
            RSAParameters keys = NewKey(true);
            utils.PrivatePrarmeters = keys;
            byte[] changed = (byte[])Data.Clone();
            changed[0] ^= 1;

            // HashAndSign(Data) signs with the PrivatePrarmeters set above, the other overload
            // with the key passed in; both must verify against the same key.
            byte[] own = utils.HashAndSign(Data);
            byte[] given = utils.HashAndSign(Data, keys);

            Assert.True(utils.VerifyHash(keys, Data, own));
            Assert.True(utils.VerifyHash(keys, Data, given));
            Assert.False(utils.VerifyHash(keys, changed, own));
            // A different fresh public key must reject the signature, so the key is checked and
            // not only the data.
            Assert.False(utils.VerifyHash(NewKey(false), Data, own));
        }

        [Fact]
        public void SignMessageIsVerifiedByVerifyMessageSignature()
        {
            RSAParameters keys = NewKey(true);
            byte[] signature = CryptoUtils.SignMessage(Data, keys);

            Assert.True(CryptoUtils.VerifyMessageSignature(Data, signature, keys));
            signature[5] ^= 1;
            Assert.False(CryptoUtils.VerifyMessageSignature(Data, signature, keys));
        }

        [Fact]
        public void HashAndSignBytesIsVerifiedByVerifySignedHashStaticAndInstance()
        {
            RSAParameters keys = NewKey(true);
            CryptoUtils utils = new CryptoUtils { PrivatePrarmeters = keys, PublicParameters = keys };

            byte[] fromStatic = CryptoUtils.HashAndSignBytes(Data, keys);
            byte[] fromInstance = utils.HashAndSignBytes(Data);

            // The instance signer and verifier take their keys from the properties set in the
            // initializer; matching the static signature shows both sign the same way.
            Assert.Equal(fromStatic, fromInstance);
            Assert.True(CryptoUtils.VerifySignedHash(Data, fromStatic, keys));
            Assert.True(utils.VerifySignedHash(Data, fromInstance));
            fromStatic[0] ^= 1;
            Assert.False(CryptoUtils.VerifySignedHash(Data, fromStatic, keys));
            Assert.False(utils.VerifySignedHash(Data, fromStatic));
        }

        [Fact]
        public void SignersGiveNullAndVerifiersFalseForUnusableKeys()
        {
            RSAParameters publicOnly = NewKey(false);
            CryptoUtils utils = new CryptoUtils { PublicParameters = new RSAParameters() };

            // Without a private part, or with empty parameters, the signers return null and the
            // verifier false rather than throwing.
            Assert.Null(CryptoUtils.HashAndSignBytes(Data, publicOnly));
            Assert.Null(utils.HashAndSignBytes(Data));
            Assert.False(utils.VerifySignedHash(Data, new byte[128]));
        }

        [Fact]
        public void GetHashIsSha1OfTheData()
        {
            // A fixed 20-byte value, the length of a SHA-1 digest.
            byte[] expected = { 0xa9, 0x99, 0x3e, 0x36, 0x47, 0x06, 0x81, 0x6a, 0xba, 0x3e,
                                0x25, 0x71, 0x78, 0x50, 0xc2, 0x6c, 0x9c, 0xd0, 0xd8, 0x9d };

            Assert.Equal(expected, new CryptoUtils().GetHash(Encoding.ASCII.GetBytes("abc")));
        }

        [Fact]
        public void Des3EncryptsInEcbModeAndDecryptsBack()
        {
            CryptoUtils utils = new CryptoUtils();
            byte[] key = TripleDES.Create().Key;
            // These are 17 ASCII bytes: two equal 8-byte blocks and one byte more. Padding gives 3
            // blocks or 24 bytes, and ECB mode turns the two equal plaintext blocks into equal
            // ciphertext blocks, as the second assertion checks.
            byte[] twoBlocks = Encoding.ASCII.GetBytes("12345678123456781");

            byte[] encrypted = utils.EncryptDES3(twoBlocks, key);

            Assert.Equal(24, encrypted.Length);
            Assert.Equal(encrypted.Take(8), encrypted.Skip(8).Take(8));
            Assert.Equal(twoBlocks, utils.DecryptDES3(encrypted, key));
        }

        [Fact]
        public void Rc2EncryptsBytesAndDecryptsBackWhileStringsNeedADerivedKey()
        {
            CryptoUtils utils = new CryptoUtils();
            byte[] key = Encoding.ASCII.GetBytes("0123456789abcdef");
            // The plaintext holds zero bytes, which the byte round trip must give back unchanged.
            byte[] text = { 0x52, 0x43, 0x00, 0x32, 0x00 };

            byte[] encrypted = utils.EncryptRC2(text, key);

            Assert.NotEqual(text, encrypted);
            Assert.Equal(text, utils.DecryptRC2(encrypted, key));
            // Mono 没有 PasswordDeriveBytes.CryptDeriveKey：GetKey 报错，而不是给出全零密钥。
            Assert.Equal("生成密钥时出现错误!", Assert.Throws<Exception>(() => utils.EncryptRC2("user:password")).Message);
            // Five bytes cannot be a whole 8-byte RC2 ciphertext block, so decryption fails and is
            // reported as a plain Exception with CryptoUtils' own message.
            Exception error = Assert.Throws<Exception>(() => utils.DecryptRC2(new byte[5], key));
            Assert.Equal("解密时出现错误!", error.Message);
        }

        [Fact]
        public void LoadKeyFindsTheStoreCertificateByThumbprint()
        {
            RSAParameters privateParameters;
            X509Certificate2 cert = TestCertificates.CreateWithPrivateKey("CN=LoadKey", out privateParameters);
            // Mono's store finds a certificate's private key in the key container named by the hex of
            // the certificate's signed part, hashed as the signature hashes it.
            byte[] signedPart = new X509CertificateParser().ReadCertificate(cert.RawData).GetTbsCertificate();
            string containerName = BitConverter.ToString(new SHA1Managed().ComputeHash(signedPart)).Replace("-", "");
            RSACryptoServiceProvider container = new RSACryptoServiceProvider(new CspParameters { KeyContainerName = containerName });
            container.ImportParameters(privateParameters);
            // Persisting keeps the imported private key in the container for the store to find
            // when LoadKey asks for it; finally turns persistence off and clears it again.
            container.PersistKeyInCsp = true;
            X509Store store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
            store.Open(OpenFlags.ReadWrite);
            store.Add(cert);
            try
            {
                // A space after the fourth character and lower case must not stop LoadKey from
                // finding the certificate.
                string spaced = cert.Thumbprint.Insert(4, " ").ToLower();

                RSACryptoServiceProvider publicKey = CryptoUtils.LoadKey(spaced, false);
                RSACryptoServiceProvider privateKey = CryptoUtils.LoadKey(cert.Thumbprint, true);

                Assert.True(publicKey.PublicOnly);
                // Decrypting what the public-only key encrypted works only if both keys belong to
                // the same certificate.
                Assert.Equal(Data, privateKey.Decrypt(publicKey.Encrypt(Data, false), false));
                ApplicationException missing = Assert.Throws<ApplicationException>(() => CryptoUtils.LoadKey("00FF", false));
                Assert.Equal("未发现指定证书", missing.Message);
            }
            finally
            {
                store.Remove(cert);
                container.PersistKeyInCsp = false;
                container.Clear();
                store.Close();
            }
        }
    }
}
