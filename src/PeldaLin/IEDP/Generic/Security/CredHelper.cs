/*
 * Holds a read-only description of one certificate: an id, subject, issuer, expiry, credential
 * type and a validity flag. The values can only be set through the six-argument constructor, and
 * the class exposes them through getters only. The parameterless constructor leaves the strings
 * null, CredType at its default value and IsValid false.
 */
using PeldaLin.IEDP.Types;

namespace PeldaLin.IEDP.Generic.Security
{
    public class CredHelper
    {
        private string _id;
        private string _subject;
        private string _issuer;
        /// <summary>
        /// Expiry is stored as the string passed in; it is never parsed into a date here.
        /// </summary>
        private string _notafter;
        private CredType _credtype;
        private bool _isvalid;//是否有效
        /// <summary>
        /// 证书标识号
        /// </summary>
        public string Id
        {
            get { return _id; }
        }
        /// <summary>
        /// 证书识别使用人
        /// </summary>
        public string Subject
        {
            get { return _subject; }
        }
        /// <summary>
        /// 签发机构
        /// </summary>
        public string Issuer
        {
            get { return _issuer; }
        }
        /// <summary>
        /// 证书有效期
        /// </summary>
        public string NotAfter
        {
            get { return _notafter; }
        }
        /// <summary>
        /// 证书类型
        /// </summary>
        public CredType CredType
        {
            get { return _credtype; }
        }
        /// <summary>
        /// 是否有效
        /// </summary>
        public bool IsValid
        {
            get { return _isvalid; }
        }

        public CredHelper()
        {
            ;
        }

        /// <summary>
        /// Copies each argument into its field without checks, so null or empty strings are kept as
        /// given.
        /// </summary>
        public CredHelper(string id, string subject, string issuer, string notafter, CredType credtype, bool isvalid)
        {
            this._id = id;
            this._subject = subject;
            this._issuer = issuer;
            this._notafter = notafter;
            this._credtype = credtype;
            this._isvalid = isvalid;
        }
    }
}
