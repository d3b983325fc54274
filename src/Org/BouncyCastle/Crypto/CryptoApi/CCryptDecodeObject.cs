/*
 * Wraps the two CryptoAPI decode calls. CCryptDecodeObject decodes into a managed buffer it sizes
 * itself, retrying once at the size the API reports. CCryptDecodeObjectEx hands back the API's
 * output handle and length. Failures in either become HRESULTs built from the last Win32 error.
 * PtrToRelease frees an HGLOBAL block from its finalizer, first destroying marshalled struct
 * contents when a type was given.
 */
using System;
using System.Security.Permissions;
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;

namespace Org.BouncyCastle.Crypto.CryptoApi
{
    public class CCryptDecodeObject
    {
        /// <summary>
        /// This is the size in bytes of the first decode attempt.
        /// </summary>
        private int _bufSize;    // Default buffer size

        public CCryptDecodeObject()
        {
            _bufSize = 16384;
        }

        public CCryptDecodeObject(int bufSize)
        {
            _bufSize = bufSize;
        }

        public int Decode(uint dwCertEncodingType, IntPtr lpszStructType, byte[] pbEncoded, uint dwFlags, out byte[] pvStructInfo)
        {
            uint cbEncoded = (uint)pbEncoded.Length;

            uint cbStructInfo = (uint)_bufSize;
            pvStructInfo = new byte[cbStructInfo];

            // When the first attempt fails with ERROR_MORE_DATA, cbStructInfo holds the required
            // size. The array is grown to that size and the call is repeated once. Any other error
            // returns at once.
            if (!NativeMethods.CryptDecodeObject(dwCertEncodingType, lpszStructType, pbEncoded, cbEncoded, dwFlags, pvStructInfo, ref cbStructInfo))
            {
                if (Win32Error.ERROR_MORE_DATA == System.Runtime.InteropServices.Marshal.GetLastWin32Error())
                {
                    Array.Resize<Byte>(ref pvStructInfo, (int)cbStructInfo);
                    if (!NativeMethods.CryptDecodeObject(dwCertEncodingType, lpszStructType, pbEncoded, cbEncoded, dwFlags, pvStructInfo, ref cbStructInfo))
                    {
                        return AtlMethods.AtlHresultFromLastError();
                    }
                }
                else
                {
                    return AtlMethods.AtlHresultFromLastError();
                }
            }

            // The decoded structure may hold pointers into this same array, so it is not trimmed
            // into a copy, and those pointers stay valid only while the bytes do not move.
            return WinError.S_OK;
        }
    }

    public static class CCryptDecodeObjectEx
    {
        public static int Decode(uint dwCertEncodingType, IntPtr lpszStructType, byte[] pbEncoded, uint dwFlags, out HLOCAL pvStructInfo, out uint pcbStructInfo)
        {
            uint cbEncoded = (uint)pbEncoded.Length;

            // Flags pass through unchanged. When they ask the API to allocate, pvStructInfo
            // receives that memory and freeing it falls to the caller.
            if (!NativeMethods.CryptDecodeObjectEx(dwCertEncodingType, lpszStructType, pbEncoded, cbEncoded, dwFlags, IntPtr.Zero, out pvStructInfo, out pcbStructInfo))
            {
                return AtlMethods.AtlHresultFromLastError();
            }

            return WinError.S_OK;
        }
    }

    #region Object to Release class
    class PtrToRelease
    {
        private IntPtr ptr;
        private Type structType;

        public PtrToRelease(IntPtr ptr)
        {
            this.ptr = ptr;
        }

        public PtrToRelease(IntPtr ptr, Type structType)
        {
            this.ptr = ptr;
            this.structType = structType;
        }

        /// <summary>
        /// DestroyStructure runs before FreeHGlobal so that memory referenced by marshalled fields
        /// is released before the block holding those fields.
        /// </summary>
        ~PtrToRelease()
        {
            if (structType != null)
                Marshal.DestroyStructure(ptr, structType);
            Marshal.FreeHGlobal(ptr);
        }
    }
    #endregion Object to Release class
}
