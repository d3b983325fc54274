/*
 * Owns a block of local-heap memory returned by native calls and frees it with LocalFree on
 * release. GetHandle exposes the raw pointer for reading, while this object keeps ownership of the
 * memory.
 */
using System;
using System.Security;
using System.Security.Permissions;
using System.Runtime.InteropServices;
using System.Runtime.ConstrainedExecution;

namespace Org.BouncyCastle.Crypto.CryptoApi
{
    [SecurityPermission(SecurityAction.Demand, UnmanagedCode = true)]
    [SecurityPermission(SecurityAction.InheritanceDemand, UnmanagedCode = true)]
    public class HLOCAL : CriticalHandle
    {
        public HLOCAL()
            : base(IntPtr.Zero)
        {
        }

        [ReliabilityContract(Consistency.WillNotCorruptState, Cer.MayFail)]
        protected override bool ReleaseHandle()
        {
            // LocalFree returns null on success and the original pointer on failure, so comparing
            // with zero gives the release result.
            return (NativeMethods.LocalFree(handle) == IntPtr.Zero);
        }

        public override bool IsInvalid
        {
            get { return (IntPtr.Zero == this.handle); }
        }

        /// <summary>
        /// The returned pointer stays valid only while this wrapper is unreleased; callers must not
        /// free it themselves or keep it after disposal.
        /// </summary>
        public IntPtr GetHandle
        {
            get { return handle; }
        }
    }
}
