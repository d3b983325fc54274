/*
 * Mirrors native CryptoAPI certificate, CRL, chain, key-provider and OID structures with
 * sequential layout, so they can be read from or passed to native memory by marshalling. Most
 * pointer-sized fields are left as IntPtr, and the caller marshals whatever they point to. Counts
 * such as cbData, cElement or cExtension give the byte or element length of the memory behind the
 * pointer paired with them. Fields typed as String carry a MarshalAs attribute choosing ANSI or
 * UTF-16, matching the native field. Structures that start with cbSize expect it to hold the
 * structure's marshalled size so the native side can tell versions apart.
 */
using System;
using System.Security;
using System.Runtime.InteropServices;

namespace Org.BouncyCastle.Crypto.CryptoApi
{
    /// <summary>
    /// Read from a chain's element array, where each entry describes one certificate and its trust
    /// status.
    /// </summary>
    internal struct CERT_CHAIN_ELEMENT
    {
        public uint cbSize;
        public IntPtr pCertContext;
        public CERT_TRUST_STATUS TrustStatus;
        public IntPtr pRevocationInfo;
        public IntPtr pIssuanceUsage;
        public IntPtr pApplicationUsage;
        /// <summary>
        /// Marshalled as a UTF-16 string; a null native pointer arrives as a null String.
        /// </summary>
        [MarshalAs(UnmanagedType.LPWStr)]
        public String pwszExtendedErrorInfo;
    };

    internal struct CERT_CONTEXT
    {
        public uint dwCertEncodingType;
        public IntPtr pbCertEncoded;
        public uint cbCertEncoded;
        public IntPtr pCertInfo;
        public IntPtr hCertStore;
    }

    internal struct CERT_EXTENSION
    {
        public IntPtr pszObjId;
        [MarshalAs(UnmanagedType.Bool)]
        public bool fCritical;
        public CRYPT_OBJID_BLOB Value;
    }

    internal struct CERT_EXTENSION_OUT
    {
        [MarshalAs(UnmanagedType.LPStr)]
        public String pszObjId;
        [MarshalAs(UnmanagedType.Bool)]
        public bool fCritical;
        public uint cbData;
        /// <summary>
        /// Carries the extension bytes as a managed array, and cbData is expected to match the
        /// array's length.
        /// </summary>
        public byte[] pbData;
    }

    internal struct CERT_NAME_BLOB
    {
        public uint cbData;
        public IntPtr pbData;
    }

    internal struct CERT_PUBLIC_KEY_INFO
    {
        public CRYPT_ALGORITHM_IDENTIFIER Algorithm;
        public CRYPT_BIT_BLOB PublicKey;
    }

    internal struct CERT_REVOCATION_CRL_INFO
    {
        public uint cbSize;
        public IntPtr pBaseCrlContext;
        public IntPtr pDeltaCrlContext;
        public IntPtr pCrlEntry;
        /// <summary>
        /// A bool without MarshalAs still marshals as a 4-byte Win32 BOOL inside a struct, so it
        /// matches the native field width.
        /// </summary>
        public bool fDeltaCrlEntry;
    }

    internal struct CERT_REVOCATION_INFO
    {
        public uint cbSize;
        public uint dwRevocationResult;
        [MarshalAs(UnmanagedType.LPStr)]
        public String pszRevocationOid;
        public IntPtr pvOidSpecificInfo;
        public bool fHasFreshnessTime;
        public uint dwFreshnessTime;
        public IntPtr pCrlInfo;
    }

    internal struct CERT_SIMPLE_CHAIN
    {
        public uint cbSize;
        public CERT_TRUST_STATUS TrustStatus;
        public uint cElement;
        /// <summary>
        /// Points to cElement consecutive pointers, each to one CERT_CHAIN_ELEMENT, not to an
        /// inline array of structures.
        /// </summary>
        public IntPtr rgpElement;
        public IntPtr pTrustListInfo;
        public bool fHasRevocationFreshnessTime;
        public uint dwRevocationFreshnessTime;
    }

    internal struct CERT_TRUST_STATUS
    {
        public uint dwErrorStatus;
        public uint dwInfoStatus;
    }

    internal struct CONTAINER_EXTENSION
    {
        [MarshalAs(UnmanagedType.Bool)]
        public bool bCritical;
        public uint cbExtension;
    }

    internal struct CRL_INFO
    {
        public uint dwVersion;
        public CRYPT_ALGORITHM_IDENTIFIER SignatureAlgorithm;
        public CERT_NAME_BLOB Issuer;
        public FILE_TIME ThisUpdate;
        public FILE_TIME NextUpdate;
        public uint cCRLEntry;
        /// <summary>
        /// Points to cCRLEntry entries; rgExtension likewise holds cExtension CERT_EXTENSION
        /// records.
        /// </summary>
        public IntPtr rgCRLEntry;
        public uint cExtension;
        public IntPtr rgExtension;
    }

    internal struct CRYPT_ALGORITHM_IDENTIFIER
    {
        public IntPtr pszObjId;
        public CRYPT_OBJID_BLOB Parameters;
    }

    internal struct CRYPT_BIT_BLOB
    {
        public uint cbData;
        public IntPtr pbData;
        /// <summary>
        /// Counts the unused low-order bits in the last byte of pbData, so the bit length is cbData
        /// * 8 - cUnusedBits; for example, 3 bytes with 4 unused bits give 20 bits.
        /// </summary>
        public uint cUnusedBits;
    }

    internal struct CRYPT_DATA_BLOB
    {
        public uint cbData;
        public IntPtr pbData;
    }

    internal struct CRYPT_INTEGER_BLOB
    {
        public uint cbData;
        public IntPtr pbData;
    }

    /// <summary>
    /// Public, unlike the other structures here, so code outside this assembly can build or read
    /// key-provider information.
    /// </summary>
    public struct CRYPT_KEY_PROV_INFO
    {
        [MarshalAs(UnmanagedType.LPWStr)]
        public String pwszContainerName;
        [MarshalAs(UnmanagedType.LPWStr)]
        public String pwszProvName;
        public uint dwProvType;
        public uint dwFlags;
        public uint cProvParam;
        public IntPtr rgProvParam;
        public uint dwKeySpec;
    }

    internal struct CRYPT_OBJID_BLOB
    {
        public uint cbData;
        public IntPtr pbData;
    }

    internal struct CRYPT_OID_INFO_COidInfo
    {
        public uint cbSize;
        public IntPtr pszOID;
        public IntPtr pwszName;
        public uint dwGroupId;
        public CRYPT_OID_INFO_Union Value;
        public CRYPT_DATA_BLOB ExtraInfo;
    }

    /// <summary>
    /// All three fields share offset 0, so they alias one 32-bit value and writing any of them
    /// overwrites the others.
    /// </summary>
    [StructLayout(LayoutKind.Explicit)]
    internal struct CRYPT_OID_INFO_Union
    {
        [FieldOffset(0)]
        public uint dwValue;
        [FieldOffset(0)]
        public uint Algid;
        [FieldOffset(0)]
        public uint dwLength;
    }

    /// <summary>
    /// Four 32-bit fields give the 16-byte size of a native GUID; the fields are raw words, not the
    /// usual GUID parts.
    /// </summary>
    internal struct GUID
    {
        public uint Dword1;
        public uint Dword2;
        public uint Dword3;
        public uint Dword4;
    }
}
