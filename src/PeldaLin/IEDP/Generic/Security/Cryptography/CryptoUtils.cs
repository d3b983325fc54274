/*
 * Wraps .NET cryptography providers for RSA encryption and decryption, SHA-1 hashing, RSA signing
 * and verification, loading keys from the Windows certificate store, and 3DES and RC2 symmetric
 * encryption. Each method that uses a provider creates its own for that call, so calls share no
 * provider state. The shared state is the RSA key pair held in the instance properties and the
 * static IV used by both symmetric ciphers. Callers of the instance signing and verifying
 * overloads must assign PrivatePrarmeters or PublicParameters first. All signatures here are
 * PKCS#1 v1.5 over SHA-1, so the hash-based and data-based sign and verify methods accept each
 * other's output.
 */
using System;
using System.IO;
using System.Text;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Windows.Forms;
using PeldaLin.IEDP.IOService;
using PeldaLin.IEDP.MsgService;


namespace PeldaLin.IEDP.Generic.Security.Cryptography
{
	/// <summary>
	/// 加密解密相关功能
	/// </summary>
	public class CryptoUtils
	{
        public byte[] toEncrypt1; //待加密数据
        public byte[] encrypted1; //加密后数据
        public byte[] signature1; // 签名
        /// <summary>
        /// Backing stores for PublicParameters and PrivatePrarmeters; HashAndSign(byte[]) reads
        /// rsaPrivateParams directly while the other instance overloads go through the properties,
        /// so both routes see the same value.
        /// </summary>
        private System.Security.Cryptography.RSAParameters rsaPublicParams;//公钥
        private System.Security.Cryptography.RSAParameters rsaPrivateParams;//私钥
        private static byte[] Key = new byte[24];
        /// <summary>
        /// Shared by EncryptDES3, DecryptDES3, EncryptRC2 and DecryptRC2; its 8-byte length matches
        /// the 64-bit block size of both 3DES and RC2, and RC2 encryption and decryption must use
        /// the same IV for the CBC output to decrypt.
        /// </summary>
        private static byte[] IV = new byte[8];   //此指令为用全0数据做初值向量
        //秘钥对
        public System.Security.Cryptography.RSAParameters PrivatePrarmeters { get { return rsaPrivateParams; } set { rsaPrivateParams = value; } }
        public System.Security.Cryptography.RSAParameters PublicParameters { get { return rsaPublicParams; } set { rsaPublicParams = value; } }
        /// <summary>
        /// Used only by DecryptData to turn decrypted bytes into text, so a round trip through
        /// EncryptData needs the plaintext encoded with this same GB2312 encoding.
        /// </summary>
        public Encoding enc = Encoding.GetEncoding("gb2312");

        public CryptoUtils()
        {
        }

        /// <summary>
        /// 使用RSA数字签名的方法验证数据的RSA签名：SHA-1散列算法
        /// </summary>
        /// <param name="rsaParams">公钥</param>
        /// <param name="signedData">待验证的数据</param>
        /// <param name="signature">对数据进行的RSA数字签名</param>
        /// <returns>数据是否通过签名验证的结果</returns>
        public bool VerifyHash(System.Security.Cryptography.RSAParameters rsaParams, byte[] signedData, byte[] signature)
        {
            System.Security.Cryptography.RSACryptoServiceProvider rsa = new System.Security.Cryptography.RSACryptoServiceProvider();
            System.Security.Cryptography.SHA1Managed sha = new System.Security.Cryptography.SHA1Managed();
            byte[] hashResult = null;

            rsa.ImportParameters(rsaParams);
            // The data is hashed here with SHA-1 and the signature is checked against that digest,
            // so this verifies output of HashAndSign as well as SignMessage and HashAndSignBytes,
            // which hash internally with the same algorithm; a non-matching signature returns
            // false.
            hashResult = sha.ComputeHash(signedData);
            return rsa.VerifyHash(hashResult, System.Security.Cryptography.CryptoConfig.MapNameToOID("SHA1"), signature);
        }

        /// <summary>
        /// 使用RSA公钥对用户口令进行加密
        /// </summary>
        /// <param name="rsaParams">公钥</param>
        /// <param name="toEncrypt">待加密数据</param>
        /// <returns>数据加密结果</returns>
        public byte[] EncryptData(System.Security.Cryptography.RSAParameters rsaParams, byte[] toEncrypt)
        {
            System.Security.Cryptography.RSACryptoServiceProvider rsa = new System.Security.Cryptography.RSACryptoServiceProvider();

            rsa.ImportParameters(rsaParams);
            // Passing false selects PKCS#1 v1.5 padding, which limits toEncrypt to the key size in
            // bytes minus 11: a 1024-bit key (128 bytes) takes at most 117 bytes and longer input
            // throws CryptographicException, while the output is always 128 bytes for that key.
            return rsa.Encrypt(toEncrypt, false);
        }

        /// <summary>
        /// 使用RSA私钥对数据进行解密
        /// </summary>
        /// <param name="rsaParams">私钥</param>
        /// <param name="encrypted">待解密数据</param>
        /// <returns>解密后数据</returns>
        public byte[] DecryptDataB(System.Security.Cryptography.RSAParameters rsaParams, byte[] encrypted)
        {
            System.Security.Cryptography.RSACryptoServiceProvider rsa = new System.Security.Cryptography.RSACryptoServiceProvider();
            rsa.ImportParameters(rsaParams);
            // Decrypt with false expects the PKCS#1 v1.5 padding that EncryptData produces;
            // rsaParams must carry the private key parts, or Decrypt fails.
            return rsa.Decrypt(encrypted, false);
        }

        /// <summary>
        /// 使用RSA私钥对数据进行解密
        /// </summary>
        /// <param name="rsaParams">私钥</param>
        /// <param name="encrypted">待解密数据</param>
        /// <returns>解密后数据</returns>
        public string  DecryptData(System.Security.Cryptography.RSAParameters rsaParams, byte[] encrypted)
        {
            System.Security.Cryptography.RSACryptoServiceProvider rsa = new System.Security.Cryptography.RSACryptoServiceProvider();

            rsa.ImportParameters(rsaParams);
            // Same decryption as DecryptDataB, then decodes the bytes with the GB2312 enc field
            // instead of returning them raw.
            return enc.GetString(rsa.Decrypt(encrypted, false));
        }

        /// <summary>
        /// 对加密后数据进行数字签名
        /// </summary>
        /// <param name="encrypted">加密后数据</param>
        /// <returns>数字签名结果</returns>
        public byte[] HashAndSign(byte[] encrypted)
        {
            System.Security.Cryptography.RSACryptoServiceProvider rsa = new System.Security.Cryptography.RSACryptoServiceProvider();
            System.Security.Cryptography.SHA1Managed sha = new System.Security.Cryptography.SHA1Managed();
            byte[] hashResult = null;
            // Signs with the instance's stored private key rather than a parameter, so
            // PrivatePrarmeters must be set beforehand; the SHA-1 digest is 20 bytes and the
            // signature is as long as the key modulus.
            rsa.ImportParameters(rsaPrivateParams);
            hashResult = sha.ComputeHash(encrypted);
            return rsa.SignHash(hashResult, System.Security.Cryptography.CryptoConfig.MapNameToOID("SHA1"));
        }

        /// <summary>
        /// 对加密后数据进行数字签名
        /// </summary>
        /// <param name="encrypted">加密后数据</param>
        /// <param name="rsaPrivateParams">私钥</param>
        /// <returns>数字签名结果</returns>
        public byte[] HashAndSign(byte[] encrypted, System.Security.Cryptography.RSAParameters rsaPrivateParams)
        {
            System.Security.Cryptography.RSACryptoServiceProvider rsa = new System.Security.Cryptography.RSACryptoServiceProvider();
            System.Security.Cryptography.SHA1Managed sha = new System.Security.Cryptography.SHA1Managed();
            byte[] hashResult = null;
            // The parameter shadows the rsaPrivateParams field, so this overload ignores the
            // stored key and signs with the one passed in; otherwise it computes the same result
            // as HashAndSign(byte[]).
            rsa.ImportParameters(rsaPrivateParams);
            hashResult = sha.ComputeHash(encrypted);
            return rsa.SignHash(hashResult, System.Security.Cryptography.CryptoConfig.MapNameToOID("SHA1"));
        }

        

        /// <summary>
        /// 计算数据Hash值
        /// </summary>
        public byte[] GetHash(byte[] data)
        {
            SHA1CryptoServiceProvider sha1Cryp = new SHA1CryptoServiceProvider();
            // Returns the 20-byte SHA-1 digest of data, the same digest the sign and verify
            // methods compute before applying RSA.
            return sha1Cryp.ComputeHash(data);
		}


        /// <summary>
        /// 签名函数
        /// </summary>
        /// <param name="message"></param>
        /// <param name="privkey"></param>
        /// <returns></returns>
        public static byte[] SignMessage(byte[] message, RSAParameters privkey)
		{
			RSACryptoServiceProvider cryptRSASign = new RSACryptoServiceProvider();
			cryptRSASign.ImportParameters(privkey);
			
			// SignData hashes message with SHA-1 and signs the digest, giving the same bytes as
			// HashAndSign with the same key; unlike HashAndSignBytes, any CryptographicException
			// propagates to the caller.
			return cryptRSASign.SignData(message, new SHA1CryptoServiceProvider());
		}
		
        /// <summary>
        /// 解签
        /// </summary>
        /// <param name="message"></param>
        /// <param name="sig"></param>
        /// <param name="pubkey"></param>
        /// <returns></returns>
        public static bool VerifyMessageSignature(byte[] message, 
			byte[] sig, RSAParameters pubkey)
		{
			RSACryptoServiceProvider cryptRSA = new RSACryptoServiceProvider();
			cryptRSA.ImportParameters(pubkey);
			// Returns false when the signature does not match; errors such as a malformed key
			// propagate, whereas VerifySignedHash catches CryptographicException and returns
			// false.
			return cryptRSA.VerifyData(message, 
				new SHA1CryptoServiceProvider(), sig);
		}

        /// <summary>
        /// Windows系统证书管理获取声明的公私钥
        /// </summary>
        /// <param name="thumb"></param>
        /// <param name="includePrivate"></param>
        /// <returns></returns>
        public static RSACryptoServiceProvider LoadKey(string thumb, bool includePrivate)
		{
				// Searches only the current user's personal store, so certificates installed
				// solely for the local machine are not found.
				var certstore = new X509Store(StoreName.My, StoreLocation.CurrentUser);
				certstore.Open(OpenFlags.ReadOnly);
			var storeCertificates = certstore.Certificates;

			// Spaces are removed and both sides lowercased before comparing, so a thumbprint
			// entered as "ab 12 CD" matches a stored "AB12CD"; the first matching certificate
			// wins.
			var thumbPrint = thumb.Replace(" ", string.Empty);
			foreach (var storeCertificate in storeCertificates)
			{
				if (thumbPrint.ToLower() == storeCertificate.Thumbprint.ToLower())
				{
					//provides the private and public key
					RSACryptoServiceProvider rsa = new RSACryptoServiceProvider();
					if (includePrivate)
					{
						//Make sure there is a private key
						if (storeCertificate.HasPrivateKey == false)
						{
							throw new ArgumentException("没有发现私钥");
						}
						// The key is copied through its XML form into a new provider, so the
						// returned object holds its own copy of the key material; exporting the
						// private part requires a key marked exportable, otherwise
						// ToXmlString(true) throws CryptographicException.
						rsa.FromXmlString(storeCertificate.PrivateKey.ToXmlString(true));		//由xml字符串返回RSA值
						// Writes the certificate's public key XML to the console as a side effect
						// of loading the private key.
						Console.WriteLine(storeCertificate.PublicKey.Key.ToXmlString(false));
					}
					else
					{
						//provides public key
                        rsa.FromXmlString(storeCertificate.PublicKey.Key.ToXmlString(false));		//由xml字符串返回RSA值
					}
					return rsa;
				}
			}
			// Reached only when no certificate in the store has the given thumbprint.
			throw new ApplicationException("未发现指定证书");
		}

		/// <summary>
		/// 对字节数组进行数字签名，采用RSA非对称加密算法的私钥加密，
        /// 对方使用公钥解密实现签名的验证。
		/// </summary>
		/// <param name="DataToSign">被数字签名的字节数组</param>
		/// <param name="privKey">RSA私钥</param>
		/// <returns>
		/// 如果签名则返回数字签名字节串，否则返回NULL。
		/// </returns>
        public static byte[] HashAndSignBytes(byte[] DataToSign, System.Security.Cryptography.RSAParameters privKey)
		{
			// Returns null rather than throwing when key import or signing fails with
			// CryptographicException, so callers must check for null; other exception types still
			// propagate.
			try
			{
				RSACryptoServiceProvider RSAalg = new RSACryptoServiceProvider();
				//导入密钥,用来解密的密钥是私钥
				RSAalg.ImportParameters(privKey);

				//签名，要签名的数据必须是字节数组，采用SHA1摘要算法
                return RSAalg.SignData(DataToSign, new SHA1CryptoServiceProvider());
            }
			catch (CryptographicException) 
			{
				return null;
			}
		}
		
		/// <summary>
		/// 对字节数组的数字签名进行验证，采用RSA非对称加密算法的公钥解密进行验证。
		/// </summary>
		/// <param name="DataToVerify">被数字签名的字节数组</param>
		/// <param name="SignedData">数字签名字节数组</param>
		/// <param name="pubKey">RSA公钥</param>
		/// <returns>
		/// 如果验证签名通过返回TRUE，否则返回FALSE。
		/// </returns>
        public static bool VerifySignedHash(byte[] DataToVerify, 
            byte[] SignedData, RSAParameters pubKey)
		{

			// VerifyData returns false on a plain mismatch; the catch handles
			// CryptographicException, such as a bad key, by logging its message and also returning
			// false, so callers cannot tell the two cases apart.
			try
			{
				RSACryptoServiceProvider RSAalg = new RSACryptoServiceProvider();
				//导入密钥,用来解密的密钥是公钥
				RSAalg.ImportParameters(pubKey);
				//验证签名
				return RSAalg.VerifyData(DataToVerify, new SHA1CryptoServiceProvider(), SignedData);

			}
			catch (CryptographicException e)
			{
				Console.WriteLine(e.Message);
				return false;
			}
		}

        /// <summary>
        /// 加签函数
        /// </summary>
        /// <param name="DataToSign"></param>
        /// <returns></returns>
        public byte[] HashAndSignBytes(byte[] DataToSign)
        {
            try
            {
                RSACryptoServiceProvider RSAalg = new RSACryptoServiceProvider();
                // Same as the static HashAndSignBytes but takes the key from PrivatePrarmeters,
                // which must be set before the call.
                RSAalg.ImportParameters(this.PrivatePrarmeters);
                return RSAalg.SignData(DataToSign, new SHA1CryptoServiceProvider());
            }
            catch (CryptographicException)
            {
                return null;
            }
        }

        /// <summary>
        /// 解签函数
        /// </summary>
        /// <param name="DataToVerify"></param>
        /// <param name="SignedData"></param>
        /// <returns></returns>
        public bool VerifySignedHash(byte[] DataToVerify, byte[] SignedData)
        {
            try
            {
                RSACryptoServiceProvider RSAalg = new RSACryptoServiceProvider();
                // Verifies with PublicParameters, which must hold the public key matching the
                // signer's private key; mismatches and failures follow the static overload's
                // rules.
                RSAalg.ImportParameters(this.PublicParameters);
                return RSAalg.VerifyData(DataToVerify, new SHA1CryptoServiceProvider(), SignedData);
            }
            catch (CryptographicException e)
            {
                Console.WriteLine(e.Message);
                return false;
            }
        }

        /// <summary>
        /// 3des数据加密
        /// </summary>
        /// <param name="pToEncrypt"></param>
        /// <param name="pKey"></param>
        /// <returns></returns>
        public byte[] EncryptDES3(byte[] pToEncrypt,byte[] pKey)
        {
            TripleDESCryptoServiceProvider des = new TripleDESCryptoServiceProvider();
            // pKey must be 16 or 24 bytes, the key sizes TripleDES accepts; other lengths throw
            // CryptographicException on assignment.
            des.Key = pKey;
            // ECB encrypts each 8-byte block independently, so the IV set next does not change the
            // output; with the default PKCS7 padding the result is the input rounded up to the
            // next multiple of 8, e.g. 10 bytes give 16 and 16 bytes give 24.
            des.Mode = CipherMode.ECB;
            des.IV = IV;
            MemoryStream ms = new MemoryStream();
            CryptoStream cs = new CryptoStream(ms, des.CreateEncryptor(), CryptoStreamMode.Write);
            cs.Write(pToEncrypt, 0, pToEncrypt.Length);
            // FlushFinalBlock writes the padded last block into ms; without it that block would be
            // missing from ToArray.
            cs.FlushFinalBlock();

            return ms.ToArray();
        }

        /// <summary>
        /// 3des数据解密
        /// </summary>
        /// <param name="pToDecrypt"></param>
        /// <param name="pKey"></param>
        /// <returns></returns>
        public byte[] DecryptDES3(byte[] pToDecrypt, byte[] pKey)
        {
            TripleDESCryptoServiceProvider des = new TripleDESCryptoServiceProvider();
            // Must use the same key as EncryptDES3; the matching settings let the padding be
            // checked and stripped here, and a wrong key or truncated input usually throws
            // CryptographicException at FlushFinalBlock.
            des.Key = pKey;
            des.Mode = CipherMode.ECB;
            des.IV = IV;
            MemoryStream ms = new MemoryStream();
            CryptoStream cs = new CryptoStream(ms, des.CreateDecryptor(), CryptoStreamMode.Write);
            cs.Write(pToDecrypt, 0, pToDecrypt.Length);
            cs.FlushFinalBlock();
            
            return ms.ToArray();
        }

        #region RC2对称加解密方法

        /// <summary>
        /// Derives a 128-bit (16-byte) RC2 key from a password through
        /// PasswordDeriveBytes.CryptDeriveKey with SHA-1; the initial 16-byte passBytes array is
        /// replaced by the derived key.
        /// </summary>
        public byte[] GetKey(string password)
        {
            byte[] IVsalt = new byte[] { 0x00 };
            byte[] passBytes = new byte[16];
            System.Security.Cryptography.RC2CryptoServiceProvider myRC2 = new RC2CryptoServiceProvider();

            try
            {
                PasswordDeriveBytes pdb = new PasswordDeriveBytes(password, IVsalt);  //PasswordDeriveBytes通过返回派生自密码的密钥
                passBytes = pdb.CryptDeriveKey("RC2", "SHA1", 128, myRC2.IV);    //返回生成的指定的RC2密钥
            }
            catch (Exception ex)
            {
                // Any failure is rethrown as a general Exception with the original kept as
                // InnerException.
                throw new Exception("生成密钥时出现错误!", ex);
            }
            return passBytes;
        }

        /// <summary>
        /// RC2加密字节数组
        /// </summary>
        /// <param name="pToEncrypt">待加密字节数组</param>
        /// <param name="pKey">密钥</param>
        /// <returns>加密后的值</returns>
        public byte[] EncryptRC2(byte[] pToEncrypt, byte[] pKey)
        {
            byte[] temp = new byte[0];
            try
            {
                System.Security.Cryptography.RC2CryptoServiceProvider provider = new RC2CryptoServiceProvider();
                // The provider's default CBC mode and PKCS7 padding apply with the shared IV; RC2
                // blocks are 8 bytes, so 5 input bytes become 8 and 8 become 16.
                ICryptoTransform ict = provider.CreateEncryptor(pKey, IV);
                MemoryStream ms = new MemoryStream();
                CryptoStream cs = new CryptoStream(ms, ict, CryptoStreamMode.Write);
                cs.Write(pToEncrypt, 0, pToEncrypt.Length);
                cs.FlushFinalBlock();
                temp = ms.ToArray();
            }
            catch (Exception)
            {
                // Replaces any exception with a general one that carries no InnerException.
                throw new Exception("加密时出现错误!");
            }
            return temp;
        }

        /// <summary>
        /// RC2解密字节数组
        /// </summary>
        /// <param name="pToEncrypt">待解密字节数组</param>
        /// <param name="pKey">密钥</param>
        /// <returns>解密后的值</returns>
        public byte[] DecryptRC2(byte[] pToEncrypt, byte[] pKey)
        {
            byte[] temp = new byte[0] ;
            byte[] result = new byte[0];
            try
            {
                RC2CryptoServiceProvider provider = new RC2CryptoServiceProvider();
                // Decrypts with the same key and IV EncryptRC2 used; the padding is checked and
                // removed as the stream is read.
                ICryptoTransform ict = provider.CreateDecryptor(pKey, IV);
                MemoryStream ms = new MemoryStream(pToEncrypt);
                CryptoStream cs = new CryptoStream(ms, ict, CryptoStreamMode.Read);
                // Plaintext is never longer than its ciphertext, so this buffer is large enough: a
                // 16-byte ciphertext of 5 plaintext bytes gives tempEmpty 5, and result gets
                // exactly those 5 bytes.
                temp = new byte[pToEncrypt.Length];
                //只保留解密出的字节，去掉缓冲区尾部
                int tempEmpty = cs.Read(temp, 0, pToEncrypt.Length);
                result = new byte[tempEmpty];
                for (int i = 0; i < tempEmpty; i++)
                {
                    result[i] = temp[i];
                }
            }
            catch (Exception)
            {
                // As in EncryptRC2, the original exception, including a padding failure from a
                // wrong key, is replaced without an InnerException.
                throw new Exception("解密时出现错误!");
            }
            return result;
        }

        /// <summary>
        /// RC2字符串加密方法
        /// </summary>
        /// <param name="decStr">待加密字符</param>
        /// <returns>加密后的值</returns>
        public string EncryptRC2(string decStr)
        {
            // Works on a new CryptoUtils rather than this one and derives the key from a password
            // fixed in the code on every call; text is encoded as UTF-8, not with enc, then
            // Base64, so "abc" gives 3 bytes, 8 ciphertext bytes and 12 Base64 characters.
            CryptoUtils cu = new CryptoUtils();
            string key = "RC2_PASSWORD_PLACEHOLDER";
            byte[] byKey = cu.GetKey(key);
            byte[] enByte = System.Text.Encoding.UTF8.GetBytes(decStr);
            byte[] result = cu.EncryptRC2(enByte, byKey);
            return Convert.ToBase64String(result);
        }

        /// <summary>
        /// RC2字符串解密方法
        /// </summary>
        /// <param name="encStr">待解密字符</param>
        /// <returns>解密后的字符</returns>
        public string DecryptRC2(string encStr)
        {
            CryptoUtils cu = new CryptoUtils();
            // The password must match the one in EncryptRC2(string) for the round trip; invalid
            // Base64 throws FormatException from FromBase64String before decryption, outside
            // DecryptRC2's exception wrapping.
            string key = "RC2_PASSWORD_PLACEHOLDER";
            byte[] byKey = cu.GetKey(key);
            byte[] enByte = System.Convert.FromBase64String(encStr);
            byte[] result = cu.DecryptRC2(enByte, byKey);
            return System.Text.Encoding.UTF8.GetString(result);
        }

        #endregion

    }
}
