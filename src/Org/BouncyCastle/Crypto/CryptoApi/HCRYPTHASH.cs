/*
 * Wraps a native CryptoAPI hash handle in a CriticalHandle, so the hash is destroyed when the
 * wrapper is released, and ties the hash's lifetime to the provider context it came from. The
 * static creators call the native function, and on success record a counted reference to the
 * provider in the new wrapper. ReleaseHandle later destroys the hash and then drops that provider
 * reference. The creators return 0 on success, or a code derived from the thread's last error on
 * failure.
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
    public class HCRYPTHASH : CriticalHandle
    {
        /// <summary>
        /// Provider context on which this wrapper holds one reference; it stays zero until a
        /// creator succeeds and is released in ReleaseHandle.
        /// </summary>
        IntPtr provhandle;

        public HCRYPTHASH()
            : base(IntPtr.Zero)
        {
            provhandle = IntPtr.Zero;
        }

        [ReliabilityContract(Consistency.WillNotCorruptState, Cer.MayFail)]
        protected override bool ReleaseHandle()
        {
            // Destroying the hash comes before releasing the provider it depends on; both steps
            // always run, and a failure in either makes the result false.
            bool ret = NativeMethods.CryptDestroyHashInternal(handle);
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
            // Takes a reference on the provider and stores the resulting handle, so the provider
            // outlives this hash even if the caller disposes its own provider handle first.
            hProv.AddRef(out this.provhandle);
        }

        public static Int32 CryptCreateHash(HCRYPTPROV hProv, UInt32 Algid, HCRYPTKEY hKey, UInt32 dwFlags, out HCRYPTHASH phHash)
        {
            Int32 ret = 0;

            RuntimeHelpers.PrepareConstrainedRegions();
            // Doing the work in the finally of a prepared constrained region keeps a thread abort
            // from landing between the native call and the reference bookkeeping, which would leak
            // the handle or leave it without its provider.
            try { }
            finally
            {
                if (!NativeMethods.CryptCreateHashInternal(hProv,
                      Algid,
                      hKey,
                      dwFlags,
                      out phHash))
                {
                    ret = AtlMethods.AtlHresultFromLastError();
                }
                else
                {
                    phHash.AddRef(hProv);
                }
            }
            return ret;
        }

        public static Int32 CryptDuplicateHash(HCRYPTHASH hHash, IntPtr pdwReserved, UInt32 dwFlags, out HCRYPTHASH phHash)
        {
            Int32 ret = 0;

            RuntimeHelpers.PrepareConstrainedRegions();
            try { }
            finally
            {
                if (!NativeMethods.CryptDuplicateHashInternal(hHash, pdwReserved, dwFlags, out phHash))
                {
                    ret = AtlMethods.AtlHresultFromLastError();
                }
                else
                {
                    // The copy shares the source's provider handle, so that context's reference
                    // count is raised by one; each of the two hashes then releases exactly one
                    // reference.
                    phHash.provhandle = hHash.provhandle;
                    NativeMethods.CryptContextAddRefInternal(hHash.provhandle, IntPtr.Zero, 0);
                }
            }
            return ret;
        }
    }
}
