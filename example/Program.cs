/*
 * Runs a console demonstration of the security library. It sets the enterprise taxpayer ID in
 * GlobalInfo before any CredManager call and exits with 1 when IsKeyConnected reports no key. It
 * then prints the key certificate's subject and validity and reads a token data object. Finally it
 * signs a UTF-8 text with a fresh RSA key and verifies the signature with the same parameters.
 */
using System;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using PeldaLin.IEDP;
using PeldaLin.IEDP.Generic.Security;
using PeldaLin.IEDP.Generic.Security.Cryptography;
using PeldaLin.IEDP.Generic.Security.Token;

namespace Security.Example
{
    /// <summary>
    /// 示例：调用程序如何使用 Security 类库——检查 USBKEY 证书、读取 Token 数据对象、签名并验证。
    /// </summary>
    internal static class Program
    {
        private static int Main()
        {
            // 宿主程序加载企业后设置纳税人识别号
            GlobalInfo.EnterpriseInfo.NSRSBH = "91210100MA0000001X";

            if (!CredManager.IsKeyConnected())
            {
                Console.WriteLine("没有插入USBKEY");
                return 1;
            }
            X509Certificate cert = CredManager.GetLnCertficate();
            // The tests show this array holds NotBefore then NotAfter, printed here as start and
            // end dates.
            DateTime[] life = CredManager.GetLnCertLifeTime();
            Console.WriteLine("证书：" + cert.Subject);
            Console.WriteLine("有效期：" + life[0].ToString("yyyy-MM-dd") + " 至 " + life[1].ToString("yyyy-MM-dd"));

            string data = null;
            // A status of 0 means success; any other status is printed in place of the data.
            uint status = TokenLoader.ExportData("IEDP", "enterprise", ref data, 0, null);
            Console.WriteLine("Token 数据对象：" + (status == 0 ? data : "读取失败，错误码 " + status));

            byte[] text = Encoding.UTF8.GetBytes("2026年12月增值税申报表");
            RSAParameters key;
            using (RSACryptoServiceProvider rsa = new RSACryptoServiceProvider(1024))
            {
                key = rsa.ExportParameters(true);
            }
            byte[] signature = CryptoUtils.HashAndSignBytes(text, key);
            Console.WriteLine("签名验证：" + (CryptoUtils.VerifySignedHash(text, signature, key) ? "通过" : "失败"));
            return 0;
        }
    }
}
