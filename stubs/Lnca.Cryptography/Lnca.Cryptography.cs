// 替身（stand-in）：CA 的 USBKEY SDK（Lnca.Cryptography）在本机不可得，此程序集只实现
// CredManager 调用到的成员。USBKEY 中的证书以文件代替：环境变量 LNCA_KEY_DIR 指向的文件夹
// 就是插入的 USBKEY，每种 CAType 一个子文件夹（LN_CA、PWD），其中每个 DER 或 PEM 格式的
// 证书文件（*.cer、*.crt、*.pem）是一张证书。没有该文件夹即没有插入 USBKEY。
// 企业纳税人识别号取自证书主题（Subject）中的 SERIALNUMBER 属性（OID 2.5.4.5）。
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography.X509Certificates;
using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.X509;

namespace Lnca.Cryptography
{
    /// <summary>
    /// 证书类型：企业证书（LN_CA）或个人证书（PWD）
    /// </summary>
    public enum CAType
    {
        LN_CA,
        PWD
    }

    /// <summary>
    /// USBKEY 引擎，caType 选择读取哪一类证书
    /// </summary>
    public class LnEngine
    {
        public static CAType caType;

        private const string KeyDirVariable = "LNCA_KEY_DIR";

        internal readonly CAType type = caType;

        internal string CertDirectory
        {
            get
            {
                string root = Environment.GetEnvironmentVariable(KeyDirVariable);
                return string.IsNullOrEmpty(root) ? null : Path.Combine(root, type.ToString());
            }
        }
    }

    /// <summary>
    /// USBKEY 中的一张证书
    /// </summary>
    public class LnCertificate : X509Certificate2
    {
        private const string DateFormat = "yyyy-MM-dd HH:mm:ss";

        public LnCertificate(byte[] rawData)
            : base(rawData)
        {
        }

        private string SubjectValue(DerObjectIdentifier oid)
        {
            IList values = new X509CertificateParser().ReadCertificate(RawData).SubjectDN.GetValueList(oid);
            return values.Count > 0 ? (string)values[0] : null;
        }

        /// <summary>
        /// 企业纳税人识别号（Subject 的 SERIALNUMBER）
        /// </summary>
        public string GetEnterpriseLocalTaxID()
        {
            return SubjectValue(X509Name.SerialNumber);
        }

        /// <summary>
        /// Subject 的 CN
        /// </summary>
        public string GetDnCN()
        {
            return SubjectValue(X509Name.CN);
        }

        /// <summary>
        /// 生效日期（本地时间）
        /// </summary>
        public string GetEffectiveDateString()
        {
            return NotBefore.ToString(DateFormat);
        }

        /// <summary>
        /// 到期日期（本地时间）
        /// </summary>
        public string GetExpirationDateString()
        {
            return NotAfter.ToString(DateFormat);
        }
    }

    /// <summary>
    /// USBKEY 中当前 CAType 的证书集合
    /// </summary>
    public class LnCertificateCollection : IEnumerable<LnCertificate>
    {
        private readonly LnEngine engine;
        private readonly List<LnCertificate> certs = new List<LnCertificate>();

        public LnCertificateCollection(LnEngine engine)
        {
            this.engine = engine;
        }

        /// <summary>
        /// 从 USBKEY 读取证书；没有插入 USBKEY 时集合为空
        /// </summary>
        public void InitCert()
        {
            certs.Clear();
            string dir = engine.CertDirectory;
            if (dir == null || !Directory.Exists(dir))
            {
                return;
            }
            string[] files = Directory.GetFiles(dir);
            Array.Sort(files, StringComparer.Ordinal);
            foreach (string file in files)
            {
                string ext = Path.GetExtension(file).ToLowerInvariant();
                if (ext == ".cer" || ext == ".crt" || ext == ".pem")
                {
                    byte[] der = new X509CertificateParser().ReadCertificate(File.ReadAllBytes(file)).GetEncoded();
                    certs.Add(new LnCertificate(der));
                }
            }
        }

        /// <summary>
        /// 查找证书，只支持 FindByTimeValid：保留在 findValue 时刻有效的证书
        /// </summary>
        public LnCertificateCollection Find(X509FindType findType, object findValue, bool validOnly)
        {
            if (findType != X509FindType.FindByTimeValid)
            {
                throw new NotSupportedException(findType.ToString());
            }
            DateTime time = (DateTime)findValue;
            LnCertificateCollection found = new LnCertificateCollection(engine);
            found.certs.AddRange(certs.FindAll(c => c.NotBefore <= time && time <= c.NotAfter));
            return found;
        }

        public IEnumerator<LnCertificate> GetEnumerator()
        {
            return certs.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }
}
