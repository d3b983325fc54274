/*
 * Reads X.509 certificates from files or from the current user's personal store, and either prints
 * their details to the console or turns their RSA keys into RSACryptoServiceProvider objects. Keys
 * are carried over by writing the certificate's key out as XML and loading that XML into a new
 * provider. When includePrivate is set, the private parameters are copied, and a certificate
 * without a private key raises ArgumentException. The methods share no state; each one opens its
 * own certificate or store.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography;

namespace IEDPCommon.Crypto
{
    class CertHelper
    {
        /// <summary>
        /// 从pfx证书文件中读取导出Certificate
        /// </summary>
        public void ReadCertFromPfx(string filename, string password)
        {
            // The password is needed to open the pfx, but exporting as X509ContentType.Cert writes
            // only the DER certificate and not the private key, so cert2, rebuilt from those
            // bytes, holds no private key.
            X509Certificate cert = new X509Certificate(filename, password);
            ////Get the certificate as an array of bytes.
            byte[] rawData = cert.Export(X509ContentType.Cert);

            X509Certificate cert2 = new X509Certificate(rawData);
            // ToString(true) gives the detailed multi-line form; ToString(false) below gives only
            // the short subject and issuer summary.
            string info = cert2.ToString(true);
            // 数据是否可读
            Console.WriteLine(info);

            string info2 = cert2.ToString(false);
            // 公匙
            Console.WriteLine(info2);
        }

        /// <summary>
        /// 从cer证书文件中导出Certificate
        /// </summary>
        public void ReadCertFromCer(string filename)
        {
            // A .cer file carries no private key, so no password is taken and only certificate
            // text is printed.
            X509Certificate cert = new X509Certificate(filename);

            // 数据是否可读
            var info = cert.ToString(true);
            Console.WriteLine(info);

            // 公匙
            var info2 = cert.ToString(false);
            Console.WriteLine(info2);
        }

        private static System.Security.Cryptography.RSACryptoServiceProvider
            LoadKey(string thumb, bool includePrivate)
        {

            // Only the CurrentUser personal (My) store is searched; the store is opened read-only
            // because it is only enumerated.
            X509Store st = new X509Store(StoreName.My, StoreLocation.CurrentUser);
            st.Open(OpenFlags.ReadOnly);


            // remove the spaces from the thumbprint.

            string th = thumb.Replace(" ", string.Empty);

            System.Security.Cryptography.RSACryptoServiceProvider rsa;

            foreach (System.Security.Cryptography.X509Certificates.X509Certificate2 c in st.Certificates)
            {
                // Spaces are stripped and both sides are lower-cased, so "ab 12 CD" matches a
                // stored thumbprint "AB12CD". The first matching certificate wins.
                if (th.ToLower() == c.Thumbprint.ToLower()) //NOTE: that thumbprints are trimmed in the cert manager UX.
                {
                    rsa = new System.Security.Cryptography.RSACryptoServiceProvider();

                    if (includePrivate)
                    {
                        if (!c.HasPrivateKey)
                            throw new ArgumentException("没有发现私钥");

                        // ToXmlString(true) exports the private parameters, so this copy only
                        // succeeds when the store key allows export.
                        rsa.FromXmlString(c.PrivateKey.ToXmlString(true));
                    }
                    else
                        rsa.FromXmlString(c.PublicKey.Key.ToXmlString(false));

                    return rsa;
                }
            }
            // Reached only when no certificate in the store has the given thumbprint.
            throw new ApplicationException("未发现指定证书");
        }

        /// <summary>
        /// 从cer或pfx文件中导出Key,需要Pfx的密码参数
        /// </summary>
        public RSACryptoServiceProvider LoadKeysFromPfx(string filename, bool includePrivate)
        {

            // The file is opened without a password.
            X509Certificate2 cert = new X509Certificate2(filename);

            Console.WriteLine(cert.PublicKey.Key.ToXmlString(false));

            // PrivateKey is null when the file has no private key; an empty line is printed then.
            Console.WriteLine(cert.PrivateKey?.ToXmlString(false));

            // The returned provider is a new object filled from the exported XML, so later changes
            // to it do not touch the certificate.
            RSACryptoServiceProvider rsa = new RSACryptoServiceProvider();
            if (includePrivate)
            {
                if (!cert.HasPrivateKey)
                    throw new ArgumentException("没有发现私钥");

                rsa.FromXmlString(cert.PrivateKey.ToXmlString(true));
            }
            else
                rsa.FromXmlString(cert.PublicKey.Key.ToXmlString(false));

            return rsa;

        }





        public void GetCertInfo(string filename)
        {
            X509Certificate2 cert = new X509Certificate2(filename);

            Console.WriteLine("{0}Subject: {1}{0}", Environment.NewLine, cert.Subject);
            Console.WriteLine("{0}Issuer: {1}{0}", Environment.NewLine, cert.Issuer);
            Console.WriteLine("{0}Version: {1}{0}", Environment.NewLine, cert.Version);
            Console.WriteLine("{0}Valid Date: {1}{0}", Environment.NewLine, cert.NotBefore);
            Console.WriteLine("{0}Expiry Date: {1}{0}", Environment.NewLine, cert.NotAfter);
            Console.WriteLine("{0}Thumbprint: {1}{0}", Environment.NewLine, cert.Thumbprint);
            Console.WriteLine("{0}Serial Number: {1}{0}", Environment.NewLine, cert.SerialNumber);
            // This prints the friendly name of the public key algorithm OID (for example "RSA"),
            // not the certificate's friendly name.
            Console.WriteLine("{0}Friendly Name: {1}{0}", Environment.NewLine, cert.PublicKey.Oid.FriendlyName);
            // Format(true) renders the encoded key bytes as multi-line hex.
            Console.WriteLine("{0}Public Key Format: {1}{0}", Environment.NewLine, cert.PublicKey.EncodedKeyValue.Format(true));
            Console.WriteLine("{0}Raw Data Length: {1}{0}", Environment.NewLine, cert.RawData.Length);
            Console.WriteLine("{0}Certificate to string: {1}{0}", Environment.NewLine, cert.ToString(true));
            Console.WriteLine("{0}Certificate to XML String: {1}{0}", Environment.NewLine, cert.PublicKey.Key.ToXmlString(false));

            // Adds the certificate to the default store and removes it again, unless it is already
            // there. This needs write access to that store.
            X509Store st = new X509Store();
            // The parameterless X509Store opens the current user's personal store; MaxAllowed asks
            // for the widest access granted so that Add and Remove can run.
            st.Open(OpenFlags.MaxAllowed);
            if (!st.Certificates.Contains(cert))
            {
                st.Add(cert);
                st.Remove(cert);
            }
            st.Close();
        }
    }
}
