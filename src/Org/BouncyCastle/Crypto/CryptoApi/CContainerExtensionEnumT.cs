/*
 * Enumerates a container's extensions through CryptGetProvParam, decoding each returned buffer
 * into an X509Extension and handing it to OnContainerExtension. It returns 0 when the end-of-items
 * code is seen or the callback returns false, and otherwise returns the failing HRESULT.
 */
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
			uint cbData;
			uint dwFlags = 1u;
			uint dwParam = 133u;
			uint cbBuffer = 0u;
			byte[] pbData = null;
			int hr = 0;
			// The first call passes a null buffer only to learn the required size in cbBuffer;
			// that one buffer is then reused for every item.
			if (!NativeMethods.CryptGetProvParam(prov.GetHandle, dwParam, pbData, ref cbBuffer, dwFlags))
			{
				hr = AtlMethods.AtlHresultFromLastError();
			}
			if (WinError.HRESULT_FROM_WIN32(259u) == hr)
			{
				return 0;
			}
			if (WinError.FAILED(hr))
			{
				return hr;
			}
			pbData = new byte[cbBuffer];
			while (hr == 0)
			{
				// cbData is reset each pass because the call overwrites it with the size of the
				// item it returns.
				cbData = cbBuffer;
				if (!NativeMethods.CryptGetProvParam(prov.GetHandle, dwParam, pbData, ref cbData, dwFlags))
				{
					hr = AtlMethods.AtlHresultFromLastError();
				}
				if (WinError.HRESULT_FROM_WIN32(259u) == hr)
				{
					return 0;
				}
				if (WinError.FAILED(hr))
				{
					return hr;
				}
				string strOid;
				Byte[] buffer;
				bool bCritical;
				fixed (byte* pBuffer = pbData)
				{
					// Layout: a header whose value bytes start at offset 8, cbExtension bytes
					// long, followed directly by an ANSI OID string.
					CONTAINER_EXTENSION* se = (CONTAINER_EXTENSION*) pBuffer;
					int length = (int) se->cbExtension;
					bCritical = se->bCritical;
					var pValue = AtlMethods.AddOffset((IntPtr) pBuffer, 8);
					buffer = new byte[length];
					Marshal.Copy(pValue, buffer, 0, length);
					var pOid = AtlMethods.AddOffset((IntPtr) pBuffer, 8 + length);
					strOid = Marshal.PtrToStringAnsi(pOid);
				}
				var ext = new X509Extension(strOid, buffer, bCritical);
				if (!this.OnContainerExtension(ext))
				{
					break;
				}
				// The low flag bit is set only for the first call and is cleared for every call
				// after it.
				dwFlags &= 0xfffffffe;
			}
			return 0;
		}
	}
}
