using System;
using System.Security.Cryptography.X509Certificates;
using System.Runtime.InteropServices;
namespace Org.BouncyCastle.Crypto.CryptoApi
{
	public abstract class CContainerExtensionEnumT
	{
		public abstract bool OnContainerExtension(X509Extension ext);

		public unsafe int Enum(CCryptProv prov)
		{
			uint num2;
			uint dwParam = 1u;
			uint dwNoIV = 133u;
			uint pbData = 0u;
			byte[] numArray = null;
			int num3 = 0;
			// The first call passes no buffer, only to learn the size, which is then reused for
			// every later item.
			if (!NativeMethods.CryptGetProvParam(prov.GetHandle, dwNoIV, numArray, ref pbData, dwParam))
			{
				num3 = AtlMethods.AtlHresultFromLastError();
			}
			// Code 259 is read as the end of the list, so an empty container returns success.
			if (WinError.HRESULT_FROM_WIN32(259u) == num3)
			{
				return 0;
			}
			if (WinError.FAILED(num3))
			{
				return num3;
			}
			numArray = new byte[(long) pbData];
			while (num3 == 0)
			{
				num2 = pbData;
				if (!NativeMethods.CryptGetProvParam(prov.GetHandle, dwNoIV, numArray, ref num2, dwParam))
				{
					num3 = AtlMethods.AtlHresultFromLastError();
				}
				if (WinError.HRESULT_FROM_WIN32(259u) == num3)
				{
					return 0;
				}
				if (WinError.FAILED(num3))
				{
					return num3;
				}
				string strOid;
				Byte[] buffer;
				bool _bCritical;
				fixed (byte* pBuffer = numArray)
				{
					// Layout: an 8-byte header, then cbExtension value bytes, then the ANSI OID
					// string.
					CONTAINER_EXTENSION* se = (CONTAINER_EXTENSION*) pBuffer;
					int length = (int) se->cbExtension;
					_bCritical = se->bCritical;
					var p = AtlMethods.AddOffset((IntPtr) pBuffer, 8);
					buffer = new byte[length];
					Marshal.Copy(p, buffer, 0, length);
					var ptr2 = AtlMethods.AddOffset((IntPtr) pBuffer, 8 + length);
					strOid = Marshal.PtrToStringAnsi(ptr2);
				}
				var ext = new X509Extension(strOid, buffer, _bCritical);
				// A false return from the handler stops the walk and still returns 0.
				if (!this.OnContainerExtension(ext))
				{
					break;
				}
				// The first call passes 1; every later call clears bit 0.
				dwParam &= 0xfffffffe;
			}
			return 0;
		}
	}
}
