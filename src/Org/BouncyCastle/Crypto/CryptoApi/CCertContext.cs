/*
 * Wraps one reference to a native Windows CryptoAPI certificate context and exposes its contents
 * as managed values. An instance gets its handle in one of three ways: `Initialize` decodes
 * encoded certificate bytes, a constructor or `Attach` adopts or duplicates an existing handle, or
 * the copy constructor duplicates another instance's handle. Property and name methods call
 * `CertGetCertificateContextProperty`, `CertSetCertificateContextProperty` and `CertGetNameString`
 * on the held handle. They return 0 on success or an HRESULT built from the last Win32 error. The
 * accessors read the native `CERT_CONTEXT` and `CERT_INFO` structures through unsafe pointers and
 * copy each field into managed arrays, strings or structs. `Uninitialize`, `Detach` or `Dispose`
 * release the reference or hand it back to the caller.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;
using System.Runtime.InteropServices.ComTypes;
using System.Security.Cryptography.X509Certificates;

namespace Org.BouncyCastle.Crypto.CryptoApi
{
    /// <summary>
    /// Holds at most one certificate handle, which is either absent (null), live, or
    /// invalid/closed. The action methods throw `ObjectDisposedException` when the handle is not
    /// live. The accessors instead return null, zero, `IntPtr.Zero` or a zero `FILETIME`, so
    /// callers can probe a half-built instance without exceptions.
    /// </summary>
    public class CCertContext : IDisposable
    {
        /// <summary>
        /// Null before `Initialize` or `Attach` and after `Detach` or `Uninitialize`. `Initialize`
        /// and `Attach` treat an invalid or closed handle here the same as null and overwrite it.
        /// After `Dispose` the field is not nulled, so the guards then see a closed handle.
        /// </summary>
        internal PCCERT_CONTEXT m_pUserCert;

        #region - Builders -

        /// <summary>
        /// 默认构造函数 
        /// </summary>
        public CCertContext()
        {
        }
        /// <summary>
        /// 拷贝构造函数
        /// </summary>
        /// <param name="ctx"></param>
        public CCertContext(CCertContext ctx)
        {
            // Rejects null up front with `ArgumentNullException` instead of failing inside
            // `Duplicate` with a null reference.
            if (ctx == null) { throw new ArgumentNullException("ctx"); }
            // `Duplicate` returns a separate reference, so this instance and `ctx` each release
            // their own handle independently. It throws `ObjectDisposedException` if `ctx` holds
            // no live handle.
            m_pUserCert = ctx.Duplicate();
        }

        /// <summary>
        /// 构造函数
        /// </summary>
        /// <param name="pUserCert"></param>
        /// <param name="bTakeOwnership"></param>
        public CCertContext(PCCERT_CONTEXT pUserCert, bool bTakeOwnership)
        {
            // `true` adopts the caller's handle, and this instance will dispose it. `false` takes
            // a new reference through `CertDuplicateCertificateContext`, leaving the caller's
            // handle for the caller to release.
            if (bTakeOwnership)
                m_pUserCert = pUserCert;
            else
                m_pUserCert = NativeMethods.CertDuplicateCertificateContext(pUserCert);
        }

        #endregion - Builders -

        #region - Destructor -

        /// <summary>
        /// Runs only when `Dispose` was never called, and still releases the handle through the
        /// same path.
        /// </summary>
        ~CCertContext()
        {
            Dispose(false);
        }
        /// <summary>
        /// IDispose member.
        /// IDispose 的成员
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            // The handle is already released, so the finalizer would have nothing left to do.
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Releases the handle whether called from `Dispose` or from the finalizer; the `disposing`
        /// flag is not consulted. A null or already invalid handle is skipped.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (m_pUserCert != null && !m_pUserCert.IsInvalid)
                m_pUserCert.Dispose();
        }

        #endregion - Destructor -

        #region - Action -

        /// <summary>
        /// 从外部attach一个实体进来，并增加其内部全局引用计数。
        /// </summary>
        /// <param name="pUserCert"></param>
        /// <param name="bTakeOwnership"></param>
        public void Attach(PCCERT_CONTEXT pUserCert, bool bTakeOwnership)
        {
            // Only an empty, invalid or closed slot may be replaced. A live handle must first go
            // through `Uninitialize` or `Detach`, otherwise the reference it holds would be
            // overwritten and never released here.
            if (m_pUserCert != null && !m_pUserCert.IsInvalid && !m_pUserCert.IsClosed) {
                throw new InvalidOperationException();
            }

            // Same ownership rule as the constructor: adopt the handle as is, or take an extra
            // reference and leave the caller's handle with the caller.
            if (bTakeOwnership)
                m_pUserCert = pUserCert;
            else
                m_pUserCert = NativeMethods.CertDuplicateCertificateContext(pUserCert);
        }

        /// <summary>
        /// 从CCertContext的内部分离出其指向的实体
        /// </summary>
        /// <returns></returns>
        public PCCERT_CONTEXT Detach()
        {
            // Hands ownership of the handle to the caller, who must release it. With the field
            // null afterwards, `Dispose` and the finalizer release nothing, and accessors return
            // their defaults.
            PCCERT_CONTEXT pTemp = m_pUserCert;
            m_pUserCert = null;
            return pTemp;
        }

        /// <summary>
        /// 从CCertContext实体复制出一个相同的元素
        /// </summary>
        /// <returns></returns>
        public PCCERT_CONTEXT Duplicate()
        {
            // Duplicating needs an open context, so a missing, invalid or closed handle is
            // reported as disposed.
            if (m_pUserCert == null || m_pUserCert.IsInvalid || m_pUserCert.IsClosed) {
                throw new ObjectDisposedException("m_pUserCert");
            }

            // The returned handle is a new reference owned by the caller, independent of this
            // instance's own handle.
            PCCERT_CONTEXT pCertContext = NativeMethods.CertDuplicateCertificateContext(m_pUserCert);
            return pCertContext;
        }

        /// <summary>
        /// 释放CertContext 分配的资源。（善后工作）
        /// 相当于 delete pUserCert
        /// 置空 
        /// </summary>
        /// <returns></returns>
        public Int32 Uninitialize()
        {
            // Unlike `Dispose`, this throws when there is no live handle, so calling it twice
            // raises `ObjectDisposedException` the second time.
            if (m_pUserCert == null || m_pUserCert.IsInvalid || m_pUserCert.IsClosed) {
                throw new ObjectDisposedException("m_pUserCert");
            }

            // `Close` releases the reference now. Nulling the field then lets `Initialize` or
            // `Attach` reuse this instance. The method only ever returns 0; failure is reported by
            // exception.
            m_pUserCert.Close();
            m_pUserCert = null;
            return 0;
        }

        /// <summary>
        /// 作用为：主体。
        /// 解码，解析，并分配元素资源
        /// 相当于 new CERT_CONTEXT()
        /// 初始化其内容
        /// </summary>
        /// <param name="pbCertEncoded"></param>
        /// <param name="dwCertEncodingType"></param>
        /// <returns></returns>
        public Int32 Initialize(byte[] pbCertEncoded, uint dwCertEncodingType)
        {
            // Refuses to overwrite a live handle, for the same reason as `Attach`.
            if (m_pUserCert != null && !m_pUserCert.IsInvalid && !m_pUserCert.IsClosed) {
                throw new InvalidOperationException();
            }

            // The whole array is taken as the encoded certificate; a null array throws at
            // `.Length` before any native call.
            UInt32 lpSize = (uint)pbCertEncoded.Length;
            // On success the native call yields a fresh context with its own reference, which this
            // instance then owns.
            m_pUserCert = NativeMethods.CertCreateCertificateContext(dwCertEncodingType, pbCertEncoded, lpSize);
            // On failure the invalid handle stays in the field and the HRESULT of the last error
            // is returned. A later `Initialize` or `Attach` is still allowed, because the guard
            // accepts an invalid handle.
            if (m_pUserCert == null || m_pUserCert.IsInvalid) {
                return AtlMethods.AtlHresultFromLastError();
            }
            return 0;
        }

        /// <summary>
        /// 衍生。都是 CertCreateCertificateContext 函数，只是支持的重载函数不同而已。
        /// 相当于 new CERT_CONTEXT()
        /// 初始化其内容  
        /// </summary>
        /// <param name="pbCertEncoded"></param>
        /// <returns></returns>
        public Int32 Initialize(Byte[] pbCertEncoded)
        {
            // Forwards the bytes with the fixed encoding type `1u`.
            return this.Initialize(pbCertEncoded, 1u);
        }

        /// <summary>
        /// 获的属性。
        /// 并没有字段用来存储此处获得的属性值
        /// </summary>
        /// <param name="dwPropId"></param>
        /// <param name="pbData"></param>
        /// <returns></returns>
        public Int32 GetProperty(uint dwPropId, out byte[] pbData)
        {
            // Property reads need an open context, so a missing or closed handle throws rather
            // than returning an error code.
            if (m_pUserCert == null || m_pUserCert.IsInvalid || m_pUserCert.IsClosed) {
                throw new ObjectDisposedException("m_pUserCert");
            }

            // A 256-byte first buffer lets short properties succeed in one call without a separate
            // size query.
            uint pcbData = 256;
            pbData = new byte[pcbData];

            if (!NativeMethods.CertGetCertificateContextProperty(m_pUserCert, dwPropId, pbData, ref pcbData)) {
                var err = Marshal.GetLastWin32Error();
                // A larger property fails with `ERROR_MORE_DATA`, and `pcbData` then holds the
                // needed size. For example, 300 bytes grows the array from 256 to 300, and the
                // second call fills it. Any other error returns the HRESULT at once, with `pbData`
                // left as the unused 256-byte buffer.
                if (err == NativeMethods.ERROR_MORE_DATA) {
                    Array.Resize(ref pbData, (int)pcbData);
                    if (!NativeMethods.CertGetCertificateContextProperty(m_pUserCert, dwPropId, pbData, ref pcbData)) {
                        return AtlMethods.AtlHresultFromLastError();
                    }
                }
                else {
                    return AtlMethods.AtlHresultFromLastError();
                }
            }
            // Trims to the length actually written. For example, a 20-byte property leaves
            // `pcbData` at 20, so the 256-byte buffer shrinks to 20.
            Array.Resize(ref pbData, (int)pcbData);
            return 0;
        }

        /// <summary>
        /// WINCRYPT32API CRYPTOAPI_BLOB, DWORD, LPVOID; BOOL WINAPI
        /// CertSetCertificateContextProperty( IN PCCERT_CONTEXT pCertContext, IN
        /// DWORD dwPropId, IN DWORD dwFlags, IN OPTIONAL const void *pvData);
        /// </summary>
        /// <param name="dwPropId"></param>
        /// <param name="dwFlags"></param>
        /// <param name="pvData"></param>
        /// <returns></returns>
        public Int32 SetProperty(uint dwPropId, uint dwFlags, byte[] pvData)
        {
            if (m_pUserCert == null || m_pUserCert.IsInvalid || m_pUserCert.IsClosed) {
                throw new ObjectDisposedException("m_pUserCert");
            }

            // `pvData` and `dwFlags` are passed through unchanged; success returns 0 and failure
            // returns the HRESULT of the last error.
            if (!NativeMethods.CertSetCertificateContextProperty(m_pUserCert, dwPropId, dwFlags, pvData)) {
                return AtlMethods.AtlHresultFromLastError();
            }
            return 0;
        }

        public Int32 GetKeyIdentifier(out byte[] pbData)
        {
            // Reads the key identifier property through the generic size-retrying `GetProperty`.
            return this.GetProperty(NativeMethods.CERT_CONTEXT_PROP.CERT_KEY_IDENTIFIER_PROP_ID, out pbData);
        }

        public Int32 SetKeyIdentifier(byte[] keyId)
        {
            // Writes the key identifier with flags 0, through `SetProperty`.
            return this.SetProperty(NativeMethods.CERT_CONTEXT_PROP.CERT_KEY_IDENTIFIER_PROP_ID, 0, keyId);
        }

        public Int32 GetKeyProvInfo(out byte[] pbData)
        {
            // Returns the key provider info property as raw bytes; the structure is not parsed
            // here.
            return this.GetProperty(NativeMethods.CERT_CONTEXT_PROP.CERT_KEY_PROV_INFO_PROP_ID, out pbData);
        }

        /// <summary>
        /// Shared body for the name-type requests that take a numeric type parameter, such as the
        /// string format used by `GetSubjectNameStringToStr`. The count from `CertGetNameString` is
        /// in characters, including the terminating zero.
        /// </summary>
        public Int32 GetNameString(uint dwType, uint dwFlags, uint pvTypePara, out string pszNameString)
        {
            // Starts with a 256-character buffer, so most names are read in a single call.
            uint cwchCount = 256;
            var sb = new StringBuilder((int)cwchCount);
            pszNameString = "";
            // `pvTypePara` goes by reference, so the native call receives a pointer to this local
            // copy rather than the number itself.
            uint cch = NativeMethods.CertGetNameString(m_pUserCert, dwType, dwFlags, ref pvTypePara, sb, cwchCount);
            if (cch == 0) {
                var err = Marshal.GetLastWin32Error();
                if (err == NativeMethods.ERROR_MORE_DATA) {
                    sb.EnsureCapacity((int)cch);
                    cch = NativeMethods.CertGetNameString(m_pUserCert, dwType, dwFlags, ref pvTypePara, sb, cwchCount);
                    if (cch == 0) {
                        return AtlMethods.AtlHresultFromLastError();
                    }
                }
                else {
                    return AtlMethods.AtlHresultFromLastError();
                }
            }
            // A name that does not fit is cut to the buffer without an error, so a full buffer is
            // filled again at the size that a call without a buffer reports.
            if (cch == cwchCount) {
                cwchCount = NativeMethods.CertGetNameString(m_pUserCert, dwType, dwFlags, ref pvTypePara, null, 0);
                sb.EnsureCapacity((int)cwchCount);
                NativeMethods.CertGetNameString(m_pUserCert, dwType, dwFlags, ref pvTypePara, sb, cwchCount);
            }

            // `StringBuilder.ToString` stops at the builder's length, so the terminating zero
            // written by the native call is not part of the result.
            pszNameString = sb.ToString();
            return 0;
        }

        /// <summary>
        /// Same flow as the numeric overload, but the type parameter is a string, used for the
        /// attribute OID requests.
        /// </summary>
        public Int32 GetNameString(uint dwType, uint dwFlags, string pvTypePara, out string pszNameString)
        {
            uint cwchCount = 256;
            var sb = new StringBuilder((int)cwchCount);
            Encoding enc = System.Text.Encoding.ASCII;
            // The attribute OID is handed over as zero-terminated ASCII bytes. A null OID passes no
            // type parameter, which the email, display, DNS, URL and UPN name types use.
            byte[] pvStructInfo = pvTypePara == null ? null : enc.GetBytes(pvTypePara + "\0");
            pszNameString = "";
            // Passes the byte array, or null, in place of the numeric parameter; the retry and
            // resize steps below mirror the numeric overload.
            uint cch = NativeMethods.CertGetNameString(m_pUserCert, dwType, dwFlags, pvStructInfo, sb, cwchCount);
            if (cch == 0) {
                var err = Marshal.GetLastWin32Error();
                if (err == NativeMethods.ERROR_MORE_DATA) {
                    sb.EnsureCapacity((int)cch);
                    cch = NativeMethods.CertGetNameString(m_pUserCert, dwType, dwFlags, pvStructInfo, sb, cwchCount);
                    if (cch == 0) {
                        return AtlMethods.AtlHresultFromLastError();
                    }
                }
                else {
                    return AtlMethods.AtlHresultFromLastError();
                }
            }
            // A count equal to the buffer size means the name may have been cut. The size query
            // with a null buffer then gives the full length, and the name is read again at that
            // size.
            if (cch == cwchCount) {
                cwchCount = NativeMethods.CertGetNameString(m_pUserCert, dwType, dwFlags, pvStructInfo, null, 0);
                sb.EnsureCapacity((int)cwchCount);
                NativeMethods.CertGetNameString(m_pUserCert, dwType, dwFlags, pvStructInfo, sb, cwchCount);
            }
            pszNameString = sb.ToString();
            return 0;
        }

        public Int32 GetSubjectNameString(uint dwType, uint pvTypePara, out string pszNameString)
        {
            // Flags 0 select the subject name.
            return this.GetNameString(dwType, 0, pvTypePara, out pszNameString);
        }

        public Int32 GetSubjectNameString(uint dwType, string pvTypePara, out string pszNameString)
        {
            return this.GetNameString(dwType, 0, pvTypePara, out pszNameString);
        }

        public Int32 GetIssuerNameString(uint dwType, uint pvTypePara, out string pszNameString)
        {
            // `CERT_NAME_ISSUER_FLAG` makes the same call read the issuer name instead of the
            // subject.
            return this.GetNameString(dwType, NativeMethods.CERT_NAME_FLAGS.CERT_NAME_ISSUER_FLAG, pvTypePara, out pszNameString);
        }

        public Int32 GetIssuerNameString(uint dwType, string pvTypePara, out string pszNameString)
        {
            return this.GetNameString(dwType, NativeMethods.CERT_NAME_FLAGS.CERT_NAME_ISSUER_FLAG, pvTypePara, out pszNameString);
        }

        /// <summary>
        /// Each shortcut below fixes the name type and flags. Types that need no parameter pass
        /// null, which selects the string overload with no OID.
        /// </summary>
        public Int32 GetSubjectNameStringEmail(out string pszNameString)
        {
            return this.GetSubjectNameString(NativeMethods.CERT_NAME_TYPE.CERT_NAME_EMAIL_TYPE, null, out pszNameString);
        }

        public Int32 GetSubjectNameStringToStr(uint dwStrType, out string pszNameString)
        {
            // Passes `dwStrType` as the numeric parameter, which chooses how the whole
            // distinguished name is formatted.
            return this.GetSubjectNameString(NativeMethods.CERT_NAME_TYPE.CERT_NAME_STR_TYPE, dwStrType, out pszNameString);
        }

        public Int32 GetSubjectNameStringAttr(string szAttrOid, out string pszNameString)
        {
            // Passes the attribute OID, so only that attribute's value is returned.
            return this.GetSubjectNameString(NativeMethods.CERT_NAME_TYPE.CERT_NAME_ATTR_TYPE, szAttrOid, out pszNameString);
        }

        public Int32 GetSubjectNameStringSimple(out string pszNameString)
        {
            return this.GetSubjectNameString(NativeMethods.CERT_NAME_TYPE.CERT_NAME_SIMPLE_DISPLAY_TYPE, null, out pszNameString);
        }

        public Int32 GetSubjectNameStringFriendlyDisplay(out string pszNameString)
        {
            return this.GetSubjectNameString(NativeMethods.CERT_NAME_TYPE.CERT_NAME_FRIENDLY_DISPLAY_TYPE, null, out pszNameString);
        }

        public Int32 GetSubjectNameStringDns(out string pszNameString)
        {
            return this.GetSubjectNameString(NativeMethods.CERT_NAME_TYPE.CERT_NAME_DNS_TYPE, null, out pszNameString);
        }

        public Int32 GetSubjectNameStringUrl(out string pszNameString)
        {
            return this.GetSubjectNameString(NativeMethods.CERT_NAME_TYPE.CERT_NAME_URL_TYPE, null, out pszNameString);
        }

        public Int32 GetSubjectNameStringUpn(out string pszNameString)
        {
            return this.GetSubjectNameString(NativeMethods.CERT_NAME_TYPE.CERT_NAME_UPN_TYPE, null, out pszNameString);
        }

        /// <summary>
        /// The issuer shortcuts mirror the subject ones above, differing only in the issuer flag.
        /// </summary>
        public Int32 GetIssuerNameStringEmail(out string pszNameString)
        {
            return this.GetIssuerNameString(NativeMethods.CERT_NAME_TYPE.CERT_NAME_EMAIL_TYPE, null, out pszNameString);
        }

        public Int32 GetIssuerNameStringToStr(uint dwStrType, out string pszNameString)
        {
            return this.GetIssuerNameString(NativeMethods.CERT_NAME_TYPE.CERT_NAME_STR_TYPE, dwStrType, out pszNameString);
        }

        public Int32 GetIssuerNameStringAttr(string szAttrOid, out string pszNameString)
        {
            return this.GetIssuerNameString(NativeMethods.CERT_NAME_TYPE.CERT_NAME_ATTR_TYPE, szAttrOid, out pszNameString);
        }

        public Int32 GetIssuerNameStringSimple(out string pszNameString)
        {
            return this.GetIssuerNameString(NativeMethods.CERT_NAME_TYPE.CERT_NAME_SIMPLE_DISPLAY_TYPE, null, out pszNameString);
        }

        public Int32 GetIssuerNameStringFriendlyDisplay(out string pszNameString)
        {
            return this.GetIssuerNameString(NativeMethods.CERT_NAME_TYPE.CERT_NAME_FRIENDLY_DISPLAY_TYPE, null, out pszNameString);
        }

        public Int32 GetIssuerNameStringDns(out string pszNameString)
        {
            return this.GetIssuerNameString(NativeMethods.CERT_NAME_TYPE.CERT_NAME_DNS_TYPE, null, out pszNameString);
        }

        public Int32 GetIssuerNameStringUrl(out string pszNameString)
        {
            return this.GetIssuerNameString(NativeMethods.CERT_NAME_TYPE.CERT_NAME_URL_TYPE, null, out pszNameString);
        }

        public Int32 GetIssuerNameStringUpn(out string pszNameString)
        {
            return this.GetIssuerNameString(NativeMethods.CERT_NAME_TYPE.CERT_NAME_UPN_TYPE, null, out pszNameString);
        }

        #endregion - Action -

        #region - Accessor -

        /// <summary>
        /// 衍生功能函数，返回托管码->非托管码的转换过的引用
        /// </summary>
        public PCCERT_CONTEXT GetHandle { get { return m_pUserCert; } }

        /// <summary>
        /// 输入数据类型
        /// </summary>
        public unsafe uint dwCertEncodingType {
            // Returns 0 when there is no live handle, so 0 also means "nothing loaded".
            get {
                if (m_pUserCert == null || m_pUserCert.IsInvalid || m_pUserCert.IsClosed) {
                    return 0;
                }
                // Reads the native structure in place; the pointer is only valid while the handle
                // stays open.
                CERT_CONTEXT* pnative = m_pUserCert.ToCertContextPtr();
                return pnative->dwCertEncodingType;
            }
        }

        /// <summary>
        /// pbCertEncoded 编码后的字节流
        /// </summary>
        public unsafe byte[] pbCertEncoded()
        {
            byte[] result;
            // Returns null rather than throwing when no live handle is held, matching the other
            // accessors.
            if (m_pUserCert == null || m_pUserCert.IsInvalid || m_pUserCert.IsClosed) {
                return null;
            }
            CERT_CONTEXT* pCert = m_pUserCert.ToCertContextPtr();
            // An empty encoding yields null, not an empty array.
            if (pCert->cbCertEncoded == 0) {
                return null;
            }

            // Copies the encoded bytes into a managed array, so the result stays usable after the
            // handle is released.
            result = new byte[pCert->cbCertEncoded];
            Marshal.Copy((pCert->pbCertEncoded), result, 0, (int)pCert->cbCertEncoded);
            return result;
        }

        /// <summary>
        /// hCertStore 在证书存储文件中的句柄
        /// </summary>
        public unsafe IntPtr hCertStore {
            // Returns the store handle value read from the context, without taking a new reference
            // on the store.
            get {
                if (m_pUserCert == null || m_pUserCert.IsInvalid || m_pUserCert.IsClosed) {
                    return IntPtr.Zero;
                }
                CERT_CONTEXT* pnative = m_pUserCert.ToCertContextPtr();
                return pnative->hCertStore;
            }
        }

        /// <summary>
        /// 版本号
        /// </summary>
        public unsafe uint dwVersion {
            // Yields 0 both when nothing is loaded and when `pCertInfo` is null, as well as for a
            // stored version of 0.
            get {
                if (m_pUserCert == null || m_pUserCert.IsInvalid || m_pUserCert.IsClosed) {
                    return 0;
                }
                CERT_CONTEXT* pnative = m_pUserCert.ToCertContextPtr();
                if (pnative->pCertInfo == IntPtr.Zero) {
                    return 0;
                }
                CERT_INFO* pCertInfo = (CERT_INFO*)pnative->pCertInfo;
                return pCertInfo->dwVersion;
            }
        }

        // 证书号
        public unsafe Byte[] SerialNumber()
        {
            // Like the other blob accessors, it returns null for no handle, no `CERT_INFO`, or a
            // zero-length field, and otherwise a managed copy.
            Byte[] result;
            if (m_pUserCert == null || m_pUserCert.IsInvalid || m_pUserCert.IsClosed) {
                return null;
            }
            else {
                CERT_CONTEXT* pnative = m_pUserCert.ToCertContextPtr();
                if (pnative->pCertInfo == IntPtr.Zero) {
                    return null;
                }
                CERT_INFO* pCertInfo = (CERT_INFO*)pnative->pCertInfo;
                if (pCertInfo->SerialNumber.cbData == 0) {
                    return null;
                }
            }

            // Re-reads the `CERT_INFO` pointer after the checks above and copies exactly `cbData`
            // bytes.
            CERT_INFO* pInfo = (CERT_INFO*)m_pUserCert.ToCertContextPtr()->pCertInfo;
            result = new byte[pInfo->SerialNumber.cbData];
            Marshal.Copy(pInfo->SerialNumber.pbData, result, 0, (int)pInfo->SerialNumber.cbData);
            return result;
        }


        // 证书签名算法
        public unsafe string SignatureAlgorithm {
            // Returns the signature algorithm OID as an ANSI string, or null when no handle, no
            // `CERT_INFO` or no OID pointer is present.
            get {
                if (m_pUserCert == null || m_pUserCert.IsInvalid || m_pUserCert.IsClosed) {
                    return null;
                }
                else {
                    CERT_CONTEXT* pnative = m_pUserCert.ToCertContextPtr();
                    if (pnative->pCertInfo == IntPtr.Zero) {
                        return null;
                    }
                    CERT_INFO* pCertInfo = (CERT_INFO*)pnative->pCertInfo;
                    if (pCertInfo->SignatureAlgorithm.pszObjId == IntPtr.Zero) {
                        return null;
                    }
                }

                CERT_INFO* pInfo = (CERT_INFO*)m_pUserCert.ToCertContextPtr()->pCertInfo;
                return Marshal.PtrToStringAnsi(pInfo->SignatureAlgorithm.pszObjId);
            }
        }

        // Algorithm Parameters 签名算法参数
        public unsafe Byte[] SignatureAlgorithmParameters()
        {
            // Returns the encoded signature algorithm parameters; absent or empty parameters give
            // null.
            Byte[] result;

            if (m_pUserCert == null || m_pUserCert.IsInvalid || m_pUserCert.IsClosed) {
                return null;
            }
            else {
                CERT_CONTEXT* pnative = m_pUserCert.ToCertContextPtr();
                if (pnative->pCertInfo == IntPtr.Zero) {
                    return null;
                }
                CERT_INFO* pCertInfo = (CERT_INFO*)pnative->pCertInfo;
                if (pCertInfo->SignatureAlgorithm.Parameters.cbData == 0) {
                    return null;
                }
            }

            CERT_INFO* pInfo = (CERT_INFO*)m_pUserCert.ToCertContextPtr()->pCertInfo;
            result = new byte[pInfo->SignatureAlgorithm.Parameters.cbData];
            Marshal.Copy(pInfo->SignatureAlgorithm.Parameters.pbData, result, 0, (int)pInfo->SignatureAlgorithm.Parameters.cbData);
            return result;
        }

        // ISSUER
        public unsafe Byte[] Issuer()
        {
            // Returns the encoded issuer name blob exactly as stored in `CERT_INFO`; use
            // `GetIssuerNameString` for readable forms.
            Byte[] result;
            if (m_pUserCert == null || m_pUserCert.IsInvalid || m_pUserCert.IsClosed) {
                return null;
            }
            else {
                CERT_CONTEXT* pnative = m_pUserCert.ToCertContextPtr();
                if (pnative->pCertInfo == IntPtr.Zero) {
                    return null;
                }
                CERT_INFO* pCertInfo = (CERT_INFO*)pnative->pCertInfo;
                if (pCertInfo->Issuer.cbData == 0) {
                    return null;
                }
            }

            CERT_INFO* pInfo = (CERT_INFO*)m_pUserCert.ToCertContextPtr()->pCertInfo;
            result = new byte[pInfo->Issuer.cbData];
            Marshal.Copy(pInfo->Issuer.pbData, result, 0, (int)pInfo->Issuer.cbData);
            return result;
        }

        // 在此之后失效
        public unsafe System.Runtime.InteropServices.ComTypes.FILETIME NotAfter {
            // Returns the raw `FILETIME` without conversion. When nothing is loaded the result is
            // `AtlMethods.FILETIME_Zero`, so callers must check for it before comparing dates.
            get {
                if (m_pUserCert == null || m_pUserCert.IsInvalid || m_pUserCert.IsClosed) {
                    return AtlMethods.FILETIME_Zero;
                }
                else {
                    CERT_CONTEXT* pnative = m_pUserCert.ToCertContextPtr();
                    if (pnative->pCertInfo == IntPtr.Zero) {
                        return AtlMethods.FILETIME_Zero;
                    }
                }
                CERT_INFO* pInfo = (CERT_INFO*)m_pUserCert.ToCertContextPtr()->pCertInfo;
                return pInfo->NotAfter;
            }
        }

        // 在此之前处于未生效状态
        public unsafe System.Runtime.InteropServices.ComTypes.FILETIME NotBefore {
            // Same rules as `NotAfter`, reading the start of the validity period.
            get {
                if (m_pUserCert == null || m_pUserCert.IsInvalid || m_pUserCert.IsClosed) {
                    return AtlMethods.FILETIME_Zero;
                }
                else {
                    CERT_CONTEXT* pnative = m_pUserCert.ToCertContextPtr();
                    if (pnative->pCertInfo == IntPtr.Zero) {
                        return AtlMethods.FILETIME_Zero;
                    }
                }
                CERT_INFO* pInfo = (CERT_INFO*)m_pUserCert.ToCertContextPtr()->pCertInfo;
                return pInfo->NotBefore;
            }
        }

        // SUBJECT
        public unsafe Byte[] Subject()
        {
            // Returns the encoded subject name blob exactly as stored; the `GetSubjectNameString`
            // methods give readable forms.
            Byte[] result;
            if (m_pUserCert == null || m_pUserCert.IsInvalid || m_pUserCert.IsClosed) {
                return null;
            }
            else {
                CERT_CONTEXT* pnative = m_pUserCert.ToCertContextPtr();
                if (pnative->pCertInfo == IntPtr.Zero) {
                    return null;
                }
                CERT_INFO* pCertInfo = (CERT_INFO*)pnative->pCertInfo;
                if (pCertInfo->Subject.cbData == 0) {
                    return null;
                }
            }

            CERT_INFO* pInfo = (CERT_INFO*)m_pUserCert.ToCertContextPtr()->pCertInfo;
            result = new byte[pInfo->Subject.cbData];
            Marshal.Copy(pInfo->Subject.pbData, result, 0, (int)pInfo->Subject.cbData);
            return result;
        }

        // Subject Public Key Algorithm 主题公钥算法
        public unsafe string SubjectPublicKeyAlgorithm {
            // Returns the public key algorithm OID as an ANSI string, with the same null rules as
            // `SignatureAlgorithm`.
            get {
                if (m_pUserCert == null || m_pUserCert.IsInvalid || m_pUserCert.IsClosed) {
                    return null;
                }
                else {
                    CERT_CONTEXT* pnative = m_pUserCert.ToCertContextPtr();
                    if (pnative->pCertInfo == IntPtr.Zero) {
                        return null;
                    }
                    CERT_INFO* pCertInfo = (CERT_INFO*)pnative->pCertInfo;
                    if (pCertInfo->SubjectPublicKeyInfo.Algorithm.pszObjId == IntPtr.Zero) {
                        return null;
                    }
                }

                CERT_INFO* pInfo = (CERT_INFO*)m_pUserCert.ToCertContextPtr()->pCertInfo;
                return System.Runtime.InteropServices.Marshal.PtrToStringAnsi(pInfo->SubjectPublicKeyInfo.Algorithm.pszObjId);
            }
        }

        // Subject Public Key Parameters 主题公钥参数
        public unsafe Byte[] SubjectPublicKeyAlgorithmParameters()
        {
            // Returns the encoded key algorithm parameters; null when they are absent or empty.
            Byte[] result;

            if (m_pUserCert == null || m_pUserCert.IsInvalid || m_pUserCert.IsClosed) {
                return null;
            }
            else {
                CERT_CONTEXT* pnative = m_pUserCert.ToCertContextPtr();
                if (pnative->pCertInfo == IntPtr.Zero) {
                    return null;
                }
                CERT_INFO* pCertInfo = (CERT_INFO*)pnative->pCertInfo;
                if (pCertInfo->SubjectPublicKeyInfo.Algorithm.Parameters.cbData == 0) {
                    return null;
                }
            }

            CERT_INFO* pInfo = (CERT_INFO*)m_pUserCert.ToCertContextPtr()->pCertInfo;
            result = new byte[pInfo->SubjectPublicKeyInfo.Algorithm.Parameters.cbData];
            Marshal.Copy(pInfo->SubjectPublicKeyInfo.Algorithm.Parameters.pbData, result, 0, (int)pInfo->SubjectPublicKeyInfo.Algorithm.Parameters.cbData);
            return result;
        }

        // Subject Public Key 主题公钥
        public unsafe Byte[] SubjectPublicKey()
        {
            // Copies the public key bytes from `SubjectPublicKeyInfo` into a managed array; a
            // zero-length key yields null.
            Byte[] result;

            if (m_pUserCert == null || m_pUserCert.IsInvalid || m_pUserCert.IsClosed) {
                return null;
            }
            else {
                CERT_CONTEXT* pnative = m_pUserCert.ToCertContextPtr();
                if (pnative->pCertInfo == IntPtr.Zero) {
                    return null;
                }
                CERT_INFO* pCertInfo = (CERT_INFO*)pnative->pCertInfo;
                if (pCertInfo->SubjectPublicKeyInfo.PublicKey.cbData == 0) {
                    return null;
                }
            }

            CERT_INFO* pInfo = (CERT_INFO*)m_pUserCert.ToCertContextPtr()->pCertInfo;
            result = new byte[pInfo->SubjectPublicKeyInfo.PublicKey.cbData];
            Marshal.Copy(pInfo->SubjectPublicKeyInfo.PublicKey.pbData, result, 0, (int)pInfo->SubjectPublicKeyInfo.PublicKey.cbData);
            return result;
        }

        // ISSUER UNIQUE ID 
        public unsafe Byte[] IssuerUniqueId()
        {
            // The issuer unique ID is optional, so its absence shows up as a zero length and a
            // null result.
            Byte[] result;
            if (m_pUserCert == null || m_pUserCert.IsInvalid || m_pUserCert.IsClosed) {
                return null;
            }
            else {
                CERT_CONTEXT* pnative = m_pUserCert.ToCertContextPtr();
                if (pnative->pCertInfo == IntPtr.Zero) {
                    return null;
                }
                CERT_INFO* pCertInfo = (CERT_INFO*)pnative->pCertInfo;
                if (pCertInfo->IssuerUniqueId.cbData == 0) {
                    return null;
                }
            }
            CERT_INFO* pInfo = (CERT_INFO*)m_pUserCert.ToCertContextPtr()->pCertInfo;
            result = new byte[pInfo->IssuerUniqueId.cbData];
            Marshal.Copy(pInfo->IssuerUniqueId.pbData, result, 0, (int)pInfo->IssuerUniqueId.cbData);
            return result;
        }

        // SUBJECT  UNIQUE  ID 
        public unsafe Byte[] SubjectUniqueId()
        {
            // Same rules as `IssuerUniqueId`, for the subject's optional unique ID.
            Byte[] result;
            if (m_pUserCert == null || m_pUserCert.IsInvalid || m_pUserCert.IsClosed) {
                return null;
            }
            else {
                CERT_CONTEXT* pnative = m_pUserCert.ToCertContextPtr();
                if (pnative->pCertInfo == IntPtr.Zero) {
                    return null;
                }
                CERT_INFO* pCertInfo = (CERT_INFO*)pnative->pCertInfo;
                if (pCertInfo->SubjectUniqueId.cbData == 0) {
                    return null;
                }
            }

            CERT_INFO* pInfo = (CERT_INFO*)m_pUserCert.ToCertContextPtr()->pCertInfo;
            result = new byte[pInfo->SubjectUniqueId.cbData];
            Marshal.Copy(pInfo->SubjectUniqueId.pbData, result, 0, (int)pInfo->SubjectUniqueId.cbData);
            return result;
        }

        // 可选内容
        public unsafe X509ExtensionCollection Extensions {
            // Returns null, not an empty collection, when there is no handle, no `CERT_INFO` or no
            // extensions.
            get {
                if (m_pUserCert == null || m_pUserCert.IsInvalid || m_pUserCert.IsClosed) {
                    return null;
                }
                else {
                    CERT_CONTEXT* pnative = m_pUserCert.ToCertContextPtr();
                    if (pnative->pCertInfo == IntPtr.Zero) {
                        return null;
                    }
                    CERT_INFO* pCertInfo = (CERT_INFO*)pnative->pCertInfo;
                    if (pCertInfo->cExtension == 0) {
                        return null;
                    }
                }
                CERT_INFO* pInfo = (CERT_INFO*)m_pUserCert.ToCertContextPtr()->pCertInfo;
                X509ExtensionCollection exts = new X509ExtensionCollection();
                // Walks the `rgExtension` array for `cExtension` entries, in stored order. For
                // example, three stored extensions produce three `X509Extension` objects at
                // indexes 0 to 2.
                for (int count = 0; count < pInfo->cExtension; count++) {
                    CERT_EXTENSION* pExt = (CERT_EXTENSION*)pInfo->rgExtension;
                    String oid = System.Runtime.InteropServices.Marshal.PtrToStringAnsi(pExt[count].pszObjId);
                    Byte[] value = new byte[pExt[count].Value.cbData];

                    // Each value is copied into its own array, so the collection no longer depends
                    // on native memory once the handle is released.
                    Marshal.Copy(pExt[count].Value.pbData, value, 0, (int)pExt[count].Value.cbData);
                    bool critical = pExt[count].fCritical;
                    // Builds each extension from its OID string, copied raw value and critical
                    // flag; the value is not decoded here.
                    X509Extension ext = new X509Extension(oid, value, critical);
                    exts.Add(ext);
                }
                return exts;
            }
        }

        #endregion - Accessor -
    }
}
