/*
 * Gathers small interop helpers for the CryptoAPI wrappers: turning the last Win32 error into an
 * HRESULT, a debug-only check that does nothing, copying one key parameter from one key to
 * another, and pointer arithmetic on IntPtr.
 */
namespace Org.BouncyCastle.Crypto.CryptoApi
{
    using System;
    using System.Diagnostics;
    using System.Runtime.ConstrainedExecution;
    using System.Runtime.InteropServices;

    /// <summary>
    /// Helpers from ATL used by other Helpers.
    /// </summary>
    public static class AtlMethods
    {
        #region Error Methods
        [ReliabilityContract(Consistency.WillNotCorruptState, Cer.Success)]
        internal static int AtlHresultFromLastError()
        {
            // Reads the error saved by the most recent P/Invoke call, so call it right after that
            // call, before another one overwrites it.
            return Marshal.GetHRForLastWin32Error();
        }

        /// <summary>
        /// Builds without DEBUG defined drop every call to this method, and its argument is never
        /// evaluated.
        /// </summary>
        [Conditional("DEBUG")]
        internal static void ATLENSURE(bool expression)
        {
            //we don't have ASERT in managed code that will break
            //when expression is false so we just ignore it
        }
        #endregion

        #region Handy Helpers

        public static int CopyKeyParam(CCryptKey keyDst, UInt32 pp, CCryptKey keySrc,
            UInt32 dwSetFlags)
        {
            if (keyDst == null)
            {
                throw new ArgumentNullException("keyDst");
            }

            if (keySrc == null)
            {
                throw new ArgumentNullException("keySrc");
            }

            byte[] pbData;
            // On failure, the HRESULT is returned unchanged and keyDst is never touched.
            int dwRet = keySrc.GetParam(pp, out pbData, 0);
            if (WinError.FAILED(dwRet))
            {
                return dwRet;
            }

            // Whether it succeeds or fails, SetParam's code becomes the result.
            dwRet = keyDst.SetParam(pp, pbData, dwSetFlags);
            if (WinError.FAILED(dwRet))
            {
                return dwRet;
            }

            return dwRet;
        }

        #endregion

        public static System.Runtime.InteropServices.ComTypes.FILETIME FILETIME_Zero
        {
            get
            {
                System.Runtime.InteropServices.ComTypes.FILETIME ft;
                ft.dwHighDateTime = 0;
                ft.dwLowDateTime = 0;
                return ft;
            }
        }

        public static IntPtr AddOffset(IntPtr pointer, int offset)
        {
            unchecked
            {
                // A negative offset sign-extends to a huge ulong, so the unchecked add wraps
                // around into a subtraction: 0x1000 plus -16 gives 0xFF0.
                return new IntPtr((long) ((ulong) pointer.ToInt64() + (ulong) offset));
            }
        }
    }
}
