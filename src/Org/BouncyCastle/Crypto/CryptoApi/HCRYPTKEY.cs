/*
 * Wraps a native CryptoAPI key handle in a CriticalHandle and keeps the provider context that
 * produced the key alive for as long as the key exists. Every creator (generate, fetch the user
 * key, import a blob, import public key info, derive from a hash, duplicate) follows the same
 * pattern. It makes the native call inside the finally of a constrained region. On success the new
 * wrapper takes a reference on the provider, and on failure the code is derived from the last
 * error and no reference is taken. ReleaseHandle destroys the key first and then releases that
 * provider reference, so the two operations stay paired.
 */
using System;
using System.Runtime.InteropServices;
using System.Security;
using System.Security.Permissions;
using System.Runtime.ConstrainedExecution;
using System.Runtime.CompilerServices;

namespace Org.BouncyCastle.Crypto.CryptoApi
{
    [SecurityPermission(SecurityAction.Demand, UnmanagedCode = true)]
    [SecurityPermission(SecurityAction.InheritanceDemand, UnmanagedCode = true)]
    public class HCRYPTKEY : CriticalHandle
    {
        /// <summary>
        /// Counted provider reference owned by this key; zero until a creator succeeds, and
        /// released exactly once in ReleaseHandle.
        /// </summary>
        IntPtr provhandle;

        public HCRYPTKEY()
            : base(IntPtr.Zero)
        {
            provhandle = IntPtr.Zero;
        }

        [ReliabilityContract(Consistency.WillNotCorruptState, Cer.MayFail)]
        protected override bool ReleaseHandle()
        {
            // Key destruction is attempted before releasing its provider, and the release still
            // runs if destruction fails; the result is true only when both succeed.
            bool ret = NativeMethods.CryptDestroyKeyInternal(handle);
            if (!NativeMethods.CryptReleaseContextInternal(provhandle, 0))
            {
                ret = false;
            }
            return ret;
        }

        public override bool IsInvalid
        {
            get { return (IntPtr.Zero == this.handle); }
        }

        [ReliabilityContract(Consistency.WillNotCorruptState, Cer.Success)]
        void AddRef(HCRYPTPROV hProv)
        {
            // Stores the provider handle returned by the provider wrapper's AddRef, so the key
            // holds its own reference independent of the caller's.
            hProv.AddRef(out this.provhandle);
        }

        public static Int32 CryptGenKey(HCRYPTPROV hProv, UInt32 Algid, UInt32 dwFlags, out HCRYPTKEY phKey)
        {
            Int32 ret = 0;

            RuntimeHelpers.PrepareConstrainedRegions();
            // The empty try with the work in finally is a constrained region, so a thread abort
            // cannot separate a successful native call from the reference taken on the provider.
            try { }
            finally
            {
                if (!NativeMethods.CryptGenKeyInternal(hProv,
                    Algid,
                    dwFlags,
                    out phKey))
                {
                    // On failure the out key gets no provider reference, so its provhandle stays
                    // zero.
                    ret = AtlMethods.AtlHresultFromLastError();
                }
                else
                {
                    phKey.AddRef(hProv);
                }
            }
            return ret;
        }

        public static Int32 CryptGetUserKey(HCRYPTPROV hProv, UInt32 dwKeySpec, out HCRYPTKEY phUserKey)
        {
            Int32 ret = 0;

            RuntimeHelpers.PrepareConstrainedRegions();
            try { }
            finally
            {
                // Fetches an existing key pair of the container by key spec rather than creating
                // one; ownership of the provider reference works the same as for a generated key.
                if (!NativeMethods.CryptGetUserKeyInternal(hProv, dwKeySpec, out phUserKey))
                {
                    ret = AtlMethods.AtlHresultFromLastError();
                }
                else
                {
                    phUserKey.AddRef(hProv);
                }
            }
            return ret;
        }

        public static Int32 CryptImportKey(HCRYPTPROV hProv, byte[] pbData, UInt32 dwDataLen, HCRYPTKEY hPubKey, UInt32 dwFlags, out HCRYPTKEY phKey)
        {
            Int32 ret = 0;

            RuntimeHelpers.PrepareConstrainedRegions();
            try { }
            finally
            {
                // hPubKey is passed through for the native import, and the imported key references
                // hProv, not the provider behind hPubKey.
                if (!NativeMethods.CryptImportKeyInternal(hProv, pbData, dwDataLen, hPubKey, dwFlags, out phKey))
                {
                    ret = AtlMethods.AtlHresultFromLastError();
                }
                else
                {
                    phKey.AddRef(hProv);
                }
            }
            return ret;
        }

        public static Int32 CryptImportPublicKeyInfo(HCRYPTPROV hProv, UInt32 dwCertEncodingType, IntPtr pInfo, out HCRYPTKEY phKey)
        {
            Int32 ret = 0;

            RuntimeHelpers.PrepareConstrainedRegions();
            try { }
            finally
            {
                // Same call-then-reference pattern, here building a key from a public key info
                // structure that the caller supplies as a raw pointer.
                if (!NativeMethods.CryptImportPublicKeyInfo(hProv, dwCertEncodingType, pInfo, out phKey))
                {
                    ret = AtlMethods.AtlHresultFromLastError();
                }
                else
                {
                    phKey.AddRef(hProv);
                }
            }

            return ret;
        }

        public static Int32 CryptDeriveKey(HCRYPTPROV hProv, UInt32 Algid, HCRYPTHASH hBaseData, UInt32 dwFlags, out HCRYPTKEY phKey)
        {
            Int32 ret = 0;

            RuntimeHelpers.PrepareConstrainedRegions();
            try { }
            finally
            {
                // The derived key takes its reference on hProv; the base hash keeps its own
                // provider reference, so releasing the hash afterwards does not affect the key.
                if (!NativeMethods.CryptDeriveKeyInternal(hProv, Algid, hBaseData, dwFlags, out phKey))
                {
                    ret = AtlMethods.AtlHresultFromLastError();
                }
                else
                {
                    phKey.AddRef(hProv);
                }
            }

            return ret;
        }

        public static Int32 CryptDuplicateKey(HCRYPTKEY hKey, IntPtr pdwReserved, UInt32 dwFlags, out HCRYPTKEY phKey)
        {
            Int32 ret = 0;

            RuntimeHelpers.PrepareConstrainedRegions();
            try { }
            finally
            {
                if (!NativeMethods.CryptDuplicateKeyInternal(hKey, pdwReserved, dwFlags, out phKey))
                {
                    ret = AtlMethods.AtlHresultFromLastError();
                }
                else
                {
                    // A duplicate shares the source key's provider handle directly, so the
                    // context's reference count is raised once to balance the extra release the
                    // copy will do.
                    phKey.provhandle = hKey.provhandle;
                    NativeMethods.CryptContextAddRefInternal(hKey.provhandle, IntPtr.Zero, 0);
                }
            }

            return ret;
        }
    }
}
