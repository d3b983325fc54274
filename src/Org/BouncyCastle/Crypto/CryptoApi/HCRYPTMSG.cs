/*
 * Owns a native CryptoAPI message handle and closes it when the CriticalHandle is released. A zero
 * handle counts as invalid, so release only runs after a message was actually opened.
 */
using System;
using System.Runtime.InteropServices;
using System.Security;
using System.Security.Permissions;
using System.Runtime.ConstrainedExecution;

namespace Org.BouncyCastle.Crypto.CryptoApi
{
    [SecurityPermission(SecurityAction.Demand, UnmanagedCode = true)]
    [SecurityPermission(SecurityAction.InheritanceDemand, UnmanagedCode = true)]
    public class HCRYPTMSG : CriticalHandle
    {
        public HCRYPTMSG()
            : base(IntPtr.Zero)
        {
        }

        [ReliabilityContract(Consistency.WillNotCorruptState, Cer.MayFail)]
        protected override bool ReleaseHandle()
        {
            // Unlike the key and hash wrappers, no provider reference is tracked here, so closing
            // the message is the only cleanup.
            bool ret = NativeMethods.CryptMsgClose(handle);

            return (ret);
        }

        public override bool IsInvalid
        {
            get { return (IntPtr.Zero == this.handle); }
        }
    }
}
