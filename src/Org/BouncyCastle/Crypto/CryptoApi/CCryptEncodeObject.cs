/*
 * Encodes a native structure with CryptEncodeObject into a byte array. It tries an 8192-byte
 * buffer first by default, grows it once to the size the API reports on ERROR_MORE_DATA, and trims
 * the result to the encoded length. Other failures return an HRESULT built from the last Win32
 * error.
 */
using System;

namespace Org.BouncyCastle.Crypto.CryptoApi
{
    public class CCryptEncodeObject
    {
        private int _bufSize;    // Default buffer size

        public CCryptEncodeObject()
        {
            _bufSize = 8192;
        }

        public CCryptEncodeObject(int bufSize)
        {
            _bufSize = bufSize;
        }

        public int Encode(uint dwCertEncodingType, IntPtr lpszStructType, IntPtr pvStructInfo, out byte[] pbEncoded)
        {
            uint cbEncoded = (uint)_bufSize;
            pbEncoded = new byte[cbEncoded];

            if (!NativeMethods.CryptEncodeObject(dwCertEncodingType, lpszStructType, pvStructInfo, pbEncoded, ref cbEncoded))
            {
                if (Win32Error.ERROR_MORE_DATA == System.Runtime.InteropServices.Marshal.GetLastWin32Error())
                {
                    Array.Resize<Byte>(ref pbEncoded, (int)cbEncoded);
                    if (!NativeMethods.CryptEncodeObject(dwCertEncodingType, lpszStructType, pvStructInfo, pbEncoded, ref cbEncoded))
                    {
                        return AtlMethods.AtlHresultFromLastError();
                    }
                }
                else
                {
                    return AtlMethods.AtlHresultFromLastError();
                }
            }

            // cbEncoded now holds the number of bytes written, so the array is cut to that length.
            // For example, a 300-byte encoding in the default buffer leaves a 300-byte array.
            Array.Resize<Byte>(ref pbEncoded, (int)cbEncoded);
            return WinError.S_OK;
        }
    }
}
