/*
 * Looks up Windows CryptoAPI OID information records by OID string, name, ALG_ID, a
 * hash/public-key ALG_ID pair, or CNG identifiers, and reads fields out of the native record the
 * lookup returns. Each Initialize method stores the returned pointer in _oidInfo, and the property
 * getters and ExtraInfo dereference it, so a successful Initialize (or SetHandle) must come before
 * any read. The static helpers chain lookups: a signature OID's extra info yields a public-key
 * ALG_ID, and a hash OID plus a public-key OID yields a signature OID. Two enumerator subclasses
 * collect the OIDs of a group into OrderedDictionary maps from OID to ALG_ID.
 */
using System;

namespace Org.BouncyCastle.Crypto.CryptoApi
{
    // ---------------------------------------------------------------------
    // CCryptOidInfo
    // ---------------------------------------------------------------------
    public class CCryptOidInfo
    {
        /// <summary>
        /// These HRESULTs are returned for two cases: a lookup that yields a null pointer, and a
        /// signature record with no usable extra info.
        /// </summary>
        private const int NTE_NOT_FOUND = unchecked((int)0x80090011);
        private const int NTE_BAD_ALGID = unchecked((int)0x80090008);

        /// <summary>
        /// Holds the native record from the most recent lookup or SetHandle. Every lookup
        /// overwrites it, and a failed lookup leaves it as IntPtr.Zero.
        /// </summary>
        private IntPtr _oidInfo;

        public uint cbSize
        {
            get
            {
                unsafe
                {
                    // Each getter reinterprets the stored pointer as the native record and reads
                    // one field, so it reflects whatever record the instance points at when it is
                    // called.
                    CRYPT_OID_INFO_COidInfo* ptr = (CRYPT_OID_INFO_COidInfo*)_oidInfo.ToPointer();
                    return (*ptr).cbSize;
                }
            }
        }

        public string pszOID
        {
            get
            {
                unsafe
                {
                    CRYPT_OID_INFO_COidInfo* ptr = (CRYPT_OID_INFO_COidInfo*)_oidInfo.ToPointer();
                    // The OID is marshalled as an ANSI string, while the name below is marshalled
                    // as UTF-16, matching the two field types.
                    return System.Runtime.InteropServices.Marshal.PtrToStringAnsi((*ptr).pszOID);
                }
            }
        }

        public string pwszName
        {
            get
            {
                unsafe
                {
                    CRYPT_OID_INFO_COidInfo* ptr = (CRYPT_OID_INFO_COidInfo*)_oidInfo.ToPointer();
                    return System.Runtime.InteropServices.Marshal.PtrToStringUni((*ptr).pwszName);
                }
            }
        }

        public uint dwGroupId
        {
            get
            {
                unsafe
                {
                    CRYPT_OID_INFO_COidInfo* ptr = (CRYPT_OID_INFO_COidInfo*)_oidInfo.ToPointer();
                    return (*ptr).dwGroupId;
                }
            }
        }

        public uint dwValue
        {
            get
            {
                unsafe
                {
                    CRYPT_OID_INFO_COidInfo* ptr = (CRYPT_OID_INFO_COidInfo*)_oidInfo.ToPointer();
                    // dwValue, Algid and dwLength all read the same union member Value, so they
                    // return the same storage under different interpretations.
                    return (*ptr).Value.dwValue;
                }
            }
        }

        public uint Algid
        {
            get
            {
                unsafe
                {
                    CRYPT_OID_INFO_COidInfo* ptr = (CRYPT_OID_INFO_COidInfo*)_oidInfo.ToPointer();
                    return (*ptr).Value.Algid;
                }
            }
        }

        public uint dwLength
        {
            get
            {
                unsafe
                {
                    CRYPT_OID_INFO_COidInfo* ptr = (CRYPT_OID_INFO_COidInfo*)_oidInfo.ToPointer();
                    return (*ptr).Value.dwLength;
                }
            }
        }

        /// <summary>
        /// Returns the extra-info blob as 32-bit words: null when it is empty, an exception when
        /// its byte count is not a multiple of 4, and otherwise cbData/4 ints. For example, 8 bytes
        /// give a two-element array.
        /// </summary>
        public int[] ExtraInfo()
        {
            unsafe
            {
                CRYPT_OID_INFO_COidInfo* ptr = (CRYPT_OID_INFO_COidInfo*)_oidInfo.ToPointer();
                if ((*ptr).ExtraInfo.cbData == 0)
                {
                    return null;
                }

                if ((*ptr).ExtraInfo.cbData % 4 != 0)
                {
                    throw new InvalidOperationException("cbExtraInfo");
                }

                uint count = (*ptr).ExtraInfo.cbData / 4;

                int[] data = new int[count];
                // Marshal.Copy takes an element count rather than a byte count, so the word count
                // is passed here.
                System.Runtime.InteropServices.Marshal.Copy((*ptr).ExtraInfo.pbData, data, 0, (int)count);

                return data;
            }
        }

        public IntPtr GetHandle { get { return _oidInfo; } }

        /// <summary>
        /// Points the instance at an existing record without doing a lookup; the handle is not
        /// checked.
        /// </summary>
        internal void SetHandle(IntPtr oidInfo)
        {
            _oidInfo = oidInfo;
        }

        public int InitializeByOid(string pvOid, uint dwGroupId)
        {
            return InitializeByOid(pvOid, dwGroupId, 0);
        }

        /// <summary>
        /// The key type is the OID-key constant ORed with the caller's flags. The OID string goes
        /// to the ANSI lookup, and the result is S_OK or NTE_NOT_FOUND.
        /// </summary>
        public int InitializeByOid(string pvOid, uint dwGroupId, uint dwFlags)
        {
            uint dwKeyType  =/* const */ OidInfo.CRYPT_OID_INFO_OID_KEY | dwFlags;
            int hr = CryptFindOIDInfoA(dwKeyType, pvOid, dwGroupId, out _oidInfo);
            return hr;
        }

        public int InitializeByName(string pvName, uint dwGroupId)
        {
            return InitializeByName(pvName, dwGroupId, 0);
        }

        /// <summary>
        /// Names are passed to the wide-character lookup.
        /// </summary>
        public int InitializeByName(string pvName, uint dwGroupId, uint dwFlags)
        {
            uint dwKeyType  =/* const */ OidInfo.CRYPT_OID_INFO_NAME_KEY | dwFlags;
            int hr = CryptFindOIDInfoW(dwKeyType, pvName, dwGroupId, out _oidInfo);
            return hr;
        }

        public int InitializeByAlgId(uint pvAlgId, uint dwGroupId)
        {
            return InitializeByAlgId(pvAlgId, dwGroupId, 0);
        }

        /// <summary>
        /// The ALG_ID is passed by reference because the native key is a pointer to the value.
        /// </summary>
        public int InitializeByAlgId(uint pvAlgId, uint dwGroupId, uint dwFlags)
        {
            uint dwKeyType /* const */ = OidInfo.CRYPT_OID_INFO_ALGID_KEY | dwFlags;
            int hr = CryptFindOIDInfo(dwKeyType, pvAlgId, dwGroupId, out _oidInfo);
            return hr;
        }

        public int InitializeBySign(uint algidHash, uint algidPubKey, uint dwGroupId)
        {
            return InitializeBySign(algidHash, algidPubKey, dwGroupId, 0);
        }

        /// <summary>
        /// The sign key is a two-element array with the hash ALG_ID first and the public-key ALG_ID
        /// second; that order is the key layout the lookup expects.
        /// </summary>
        public int InitializeBySign(uint algidHash, uint algidPubKey, uint dwGroupId, uint dwFlags)
        {
            uint dwKeyType = OidInfo.CRYPT_OID_INFO_SIGN_KEY | dwFlags;
            uint[] rgdw = new uint[2];
            rgdw[0] = algidHash;
            rgdw[1] = algidPubKey;
            int hr = CryptFindOIDInfo(dwKeyType, rgdw, dwGroupId, out _oidInfo);
            return hr;
        }

        public int InitializeByCngAlgId(string pvCngAlgId, uint dwGroupId)
        {
            return InitializeByCngAlgId(pvCngAlgId, dwGroupId, 0);
        }

        public int InitializeByCngAlgId(string pvCngAlgId, uint dwGroupId, uint dwFlags)
        {
            uint dwKeyType = OidInfo.CRYPT_OID_INFO_CNG_ALGID_KEY | dwFlags;
            int hr = CryptFindOIDInfoW(dwKeyType, pvCngAlgId, dwGroupId, out _oidInfo);
            return hr;
        }

        public int InitializeByCngSign(string algidHash, string algidPubKey, uint dwGroupId)
        {
            return InitializeByCngSign(algidHash, algidPubKey, dwGroupId, 0);
        }

        /// <summary>
        /// The CNG sign key uses the same order as the ALG_ID form: hash identifier first,
        /// public-key identifier second.
        /// </summary>
        public int InitializeByCngSign(string algidHash, string algidPubKey, uint dwGroupId, uint dwFlags)
        {
            uint dwKeyType = OidInfo.CRYPT_OID_INFO_CNG_SIGN_KEY | dwFlags;
            string[] rgdw = new string[2];
            rgdw[0] = algidHash;
            rgdw[1] = algidPubKey;
            int hr = CryptFindOIDInfo(dwKeyType, rgdw, dwGroupId, out _oidInfo);
            return hr;
        }

        /// <summary>
        /// Every lookup wrapper works the same way: the out pointer is always assigned, a null
        /// result becomes NTE_NOT_FOUND, and any non-null result becomes S_OK.
        /// </summary>
        internal static int CryptFindOIDInfoA(uint dwKeyType, string pvKey, uint dwGroupId, out IntPtr oidInfo)
        {
            oidInfo = NativeMethods.CryptFindOIDInfoA(dwKeyType, pvKey, dwGroupId);
            if (oidInfo == IntPtr.Zero)
            {
                return NTE_NOT_FOUND;
            }

            return WinError.S_OK;
        }

        internal static int CryptFindOIDInfoW(uint dwKeyType, string pvKey, uint dwGroupId, out IntPtr oidInfo)
        {
            oidInfo = NativeMethods.CryptFindOIDInfoW(dwKeyType, pvKey, dwGroupId);
            if (oidInfo == IntPtr.Zero)
            {
                return NTE_NOT_FOUND;
            }

            return WinError.S_OK;
        }

        internal static int CryptFindOIDInfo(uint dwKeyType, uint pvKey, uint dwGroupId, out IntPtr oidInfo)
        {
            oidInfo = NativeMethods.CryptFindOIDInfo(dwKeyType, ref pvKey, dwGroupId);
            if (oidInfo == IntPtr.Zero)
            {
                return NTE_NOT_FOUND;
            }

            return WinError.S_OK;
        }

        internal static int CryptFindOIDInfo(uint dwKeyType, uint[] pvKey, uint dwGroupId, out IntPtr oidInfo)
        {
            oidInfo = NativeMethods.CryptFindOIDInfo(dwKeyType, pvKey, dwGroupId);
            if (oidInfo == IntPtr.Zero)
            {
                return NTE_NOT_FOUND;
            }

            return WinError.S_OK;
        }

        internal static int CryptFindOIDInfo(uint dwKeyType, string[] pvKey, uint dwGroupId, out IntPtr oidInfo)
        {
            oidInfo = NativeMethods.CryptFindOIDInfo(dwKeyType, pvKey, dwGroupId);
            if (oidInfo == IntPtr.Zero)
            {
                return NTE_NOT_FOUND;
            }

            return WinError.S_OK;
        }

        internal static int CryptFindOIDInfo(uint dwKeyType, IntPtr pvKey, uint dwGroupId, out IntPtr oidInfo)
        {
            if ((oidInfo = NativeMethods.CryptFindOIDInfo(dwKeyType, pvKey, dwGroupId)) == IntPtr.Zero)
            {
                return NTE_NOT_FOUND;
            }

            return WinError.S_OK;
        }

        /// <summary>
        /// Enumerates the group through CCryptOidInfoFullEnumT. An enumeration failure returns
        /// NTE_NOT_FOUND with oidList left null. An empty result also returns NTE_NOT_FOUND, but
        /// oidList then holds the empty map.
        /// </summary>
        public static int GetOidGroup(uint dwGroupId, out System.Collections.Specialized.OrderedDictionary oidList)
        {
            oidList = null;
            CCryptOidInfoFullEnumT oidEnum = new CCryptOidInfoFullEnumT();
            int hr = oidEnum.Enum(dwGroupId);
            if (hr != WinError.S_OK)
            {
                return NTE_NOT_FOUND;
            }
            oidList = oidEnum.AlgorithmCollection;
            if (oidList == null || oidList.Count == 0)
            {
                return NTE_NOT_FOUND;
            }

            return WinError.S_OK;
        }

        /// <summary>
        /// Performs two lookups. First it finds the signature OID in the signature group and takes
        /// word 0 of its extra info as the public-key ALG_ID. Then it finds that ALG_ID in the
        /// public-key group and returns its OID. Failed lookups pass their HRESULT through, and
        /// missing extra info gives NTE_BAD_ALGID.
        /// </summary>
        public static int FindPublicKeyAlgorithmOid(string signatureAlgorithm, out string publicKeyAlgorithm)
        {
            publicKeyAlgorithm = null;
            CCryptOidInfo info = new CCryptOidInfo();
            int hr = info.InitializeByOid(signatureAlgorithm, CryptoApiConstants.CRYPT_SIGN_ALG_OID_GROUP_ID);
            if (WinError.FAILED(hr))
            {
                return hr;
            }

            int[] extraInfo = info.ExtraInfo();
            if (extraInfo == null || extraInfo.Length < 1)
            {
                return NTE_BAD_ALGID;
            }
            // The cast back to uint keeps the bit pattern, so an ALG_ID with the high bit set
            // survives the round trip through int.
            uint algidPubKey = (uint)extraInfo[0];

            CCryptOidInfo infoPublicKeyAlgorithm = new CCryptOidInfo();
            hr = infoPublicKeyAlgorithm.InitializeByAlgId(algidPubKey, CryptoApiConstants.CRYPT_PUBKEY_ALG_OID_GROUP_ID);
            if (WinError.FAILED(hr))
            {
                return hr;
            }

            publicKeyAlgorithm = infoPublicKeyAlgorithm.pszOID;

            return WinError.S_OK;
        }

        /// <summary>
        /// Collects every hash OID that, when paired with the signature's public-key ALG_ID, maps
        /// back to exactly this signature OID.
        /// </summary>
        public static int FindHashAlgorithmOids(string signatureAlgorithm, out System.Collections.Specialized.OrderedDictionary hashAlgorithms)
        {
            hashAlgorithms = null;
            CCryptOidInfo info = new CCryptOidInfo();
            int hr = info.InitializeByOid(signatureAlgorithm, CryptoApiConstants.CRYPT_SIGN_ALG_OID_GROUP_ID);
            if (WinError.FAILED(hr))
            {
                return hr;
            }

            // get the public key algid associated with the signature algorithm
            int[] extraInfo = info.ExtraInfo();
            // As in FindPublicKeyAlgorithmOid, one or more words are accepted and word 0 is used.
            if (extraInfo == null || extraInfo.Length < 1)
            {
                return NTE_BAD_ALGID;
            }
            uint algidPubKey = (uint)extraInfo[0];

            // enumerate all the hash algorithms and search for ones that match the 
            // specified signature and public key algorithm
            CCryptOidInfoFindHashAlgEnumT enumHashes = new CCryptOidInfoFindHashAlgEnumT(algidPubKey, signatureAlgorithm);
            // An enumeration failure and an empty match set both give NTE_NOT_FOUND. After an
            // enumeration failure, hashAlgorithms stays null.
            hr = enumHashes.Enum();
            if (hr != WinError.S_OK)
            {
                return NTE_NOT_FOUND;
            }
            hashAlgorithms = enumHashes.HashAlgorithmCollection;
            if (hashAlgorithms == null || hashAlgorithms.Count == 0)
            {
                return NTE_NOT_FOUND;
            }

            return WinError.S_OK;
        }

        /// <summary>
        /// Reuses one instance for three lookups: hash OID to hash ALG_ID, public-key OID to
        /// public-key ALG_ID, then the ALG_ID pair to the signature OID. The first failing step's
        /// HRESULT is returned, and signtureAlgorithm stays null in that case.
        /// </summary>
        public static int FindSignatureAlgorithmOid(string publicKeyAlgorithm, string hashAlgorithm, out string signtureAlgorithm)
        {
            signtureAlgorithm = null;
            CCryptOidInfo info = new CCryptOidInfo();
            int hr = info.InitializeByOid(hashAlgorithm, CryptoApiConstants.CRYPT_HASH_ALG_OID_GROUP_ID);
            if (WinError.FAILED(hr))
            {
                return hr;
            }

            // The value is copied now because the next Initialize call replaces the record pointer
            // this property reads.
            uint algidHash = info.Algid;

            // get the public key algid
            hr = info.InitializeByOid(publicKeyAlgorithm, CryptoApiConstants.CRYPT_PUBKEY_ALG_OID_GROUP_ID);
            if (WinError.FAILED(hr))
            {
                return hr;
            }

            uint algidPubKey = info.Algid;

            hr = info.InitializeBySign(algidHash, algidPubKey, CryptoApiConstants.CRYPT_SIGN_ALG_OID_GROUP_ID);
            if (WinError.FAILED(hr))
            {
                return hr;
            }

            signtureAlgorithm = info.pszOID;

            return WinError.S_OK;
        }

        /// <summary>
        /// Converts an OID in the given group to its ALG_ID, using no extra lookup flags. AlgId
        /// stays 0 unless the lookup succeeds, and a null or empty OID is rejected before any
        /// lookup.
        /// </summary>
        public static int GetAlgId(out uint AlgId, string OID, uint GroupId)
        {
            int hr = WinError.S_OK;
            AlgId = 0;

            if (String.IsNullOrEmpty(OID))
            {
                // Argument "OID" was empty
                hr = unchecked((int)0x80070057); // ERROR_INVALID_PARAMETER
            }
            else
            {
                CCryptOidInfo OidInfo = new CCryptOidInfo();

                if (WinError.SUCCEEDED(hr = OidInfo.InitializeByOid(OID, GroupId)))
                {
                    AlgId = OidInfo.Algid;
                }
            }
            return hr;
        }
    }

    /// <summary>
    /// Collects every record of an enumerated group into an OID-to-ALG_ID map in first-seen order,
    /// keeping only the first record for a repeated OID, and returns true for every record.
    /// </summary>
    internal class CCryptOidInfoFullEnumT : CCryptOidInfoEnumT
    {
        protected override bool OnOidInfo(CCryptOidInfo info)
        {
            string key = info.pszOID;
            // The Contains check is needed because OrderedDictionary.Add throws on a key that
            // already exists.
            if (!_algorithms.Contains(key))
            {
                _algorithms.Add(key, info.Algid);
            }
            return true;
        }

        public System.Collections.Specialized.OrderedDictionary AlgorithmCollection { get { return _algorithms; } }
        private System.Collections.Specialized.OrderedDictionary _algorithms = new System.Collections.Specialized.OrderedDictionary();
    }

    /// <summary>
    /// Walks the hash group and keeps a hash OID only when the signature record found for (that
    /// hash's ALG_ID, the stored public-key ALG_ID) has exactly the stored signature OID.
    /// </summary>
    internal class CCryptOidInfoFindHashAlgEnumT : CCryptOidInfoEnumT
    {
        private uint _algidPubKey;
        private string _signatureAlgorithm;
        /// <summary>
        /// A single instance is reused for the sign lookup in each callback, so its pointer changes
        /// on every record.
        /// </summary>
        private CCryptOidInfo _infoSignature = new CCryptOidInfo();
        private System.Collections.Specialized.OrderedDictionary _hashAlgorithms = new System.Collections.Specialized.OrderedDictionary();

        public CCryptOidInfoFindHashAlgEnumT(uint algidPubKey, string signatureAlgorithm)
        {
            _algidPubKey = algidPubKey;
            _signatureAlgorithm = signatureAlgorithm;
        }

        public int Enum()
        {
            uint groupId = CryptoApiConstants.CRYPT_HASH_ALG_OID_GROUP_ID;

            return Enum(groupId);
        }

        protected override bool OnOidInfo(CCryptOidInfo info)
        {
            uint algidHash = info.Algid;

            // A pair with no signature record is skipped, and true is still returned.
            int hr = _infoSignature.InitializeBySign(algidHash, _algidPubKey, CryptoApiConstants.CRYPT_SIGN_ALG_OID_GROUP_ID);
            if (WinError.FAILED(hr))
            {
                return true;
            }

            // C# string equality is ordinal and case-sensitive, so an OID that differs only in
            // case does not match.
            if (_infoSignature.pszOID == _signatureAlgorithm)
            {
                string key = info.pszOID;
                if (!_hashAlgorithms.Contains(key))
                {
                    _hashAlgorithms.Add(key, info.Algid);
                }
            }
            return true;
        }
        public System.Collections.Specialized.OrderedDictionary HashAlgorithmCollection { get { return _hashAlgorithms; } }
    }
}
