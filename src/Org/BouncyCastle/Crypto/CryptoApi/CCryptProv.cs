/*
 * Wraps one CryptoAPI provider handle, kept in m_hProv, and exposes acquisition, parameter access,
 * random generation, PIN setting, public-key export and certificate signing as calls that return
 * an HRESULT: 0 on success, otherwise AtlHresultFromLastError. Each Initialize variant acquires a
 * handle only when no live one is held, and throws InvalidOperationException otherwise. Each
 * method that uses the handle throws ObjectDisposedException when it is null, invalid or closed.
 * Outputs of variable length start with a fixed buffer (256, 512 or 8192 bytes), are retried once
 * on ERROR_MORE_DATA, and are trimmed to the returned length. The named getters and setters only
 * pass a parameter id to GetParam, SetParam, GetParamLPSTR or SetParamLPSTR.
 */
using System;
using System.Runtime.InteropServices;
using System.Security;
using System.Security.Cryptography.X509Certificates;

namespace Org.BouncyCastle.Crypto.CryptoApi
{
	public class CCryptProv : IDisposable
	{
		/// <summary>
		/// Provider handle. It is null until an Initialize call succeeds, and null again after
		/// Detach or Uninitialize.
		/// </summary>
		internal HCRYPTPROV m_hProv;

		/// <summary>
		/// Leaves m_hProv null, so any Initialize method may be called next.
		/// </summary>
		public CCryptProv()
		{
		}

		/// <summary>
		/// Takes the given handle as it is; Dispose later disposes it.
		/// </summary>
		public CCryptProv(HCRYPTPROV hProv)
		{
			m_hProv = hProv;
		}

		~CCryptProv()
		{
			Dispose(false);
		}

		/// <summary>
		/// Refuses to overwrite a live handle.
		/// </summary>
		public void Attach(HCRYPTPROV hProv)
		{
			if (m_hProv != null && !m_hProv.IsInvalid && !m_hProv.IsClosed)
			{
				throw new InvalidOperationException();
			}
			m_hProv = hProv;
		}

		/// <summary>
		/// Both objects refer to the same handle object, with no duplication. Disposing either one
		/// affects the other.
		/// </summary>
		public CCryptProv(CCryptProv prov)
		{
			if (prov == null)
			{
				throw new ArgumentNullException("prov");
			}

			m_hProv = prov.m_hProv;
		}

		/// <summary>
		/// Gives the handle to the caller and clears the field, so Dispose leaves it alone.
		/// </summary>
		public HCRYPTPROV Detach()
		{
			HCRYPTPROV tmp = m_hProv;
			m_hProv = null;
			return tmp;
		}

		public void Dispose()
		{
			Dispose(true);
			GC.SuppressFinalize(this);
		}

		/// <summary>
		/// Disposes a non-invalid handle whatever disposing is, and does not clear the field.
		/// </summary>
		protected virtual void Dispose(bool disposing)
		{
			if (m_hProv != null && !m_hProv.IsInvalid)
			{
				m_hProv.Dispose();
			}
		}

		/// <summary>
		/// cert must be non-null, because cert.Handle is read. dwKeySpec receives the key spec
		/// reported by CryptAcquireCertificatePrivateKey.
		/// </summary>
		public int Initialize(
			X509Certificate2 cert,
			uint dwFlags,
			out uint dwKeySpec)
		{
			bool bFreeKey = false;

			if (m_hProv != null && !m_hProv.IsInvalid && !m_hProv.IsClosed)
			{
				throw new InvalidOperationException();
			}

			if (!NativeMethods.CryptAcquireCertificatePrivateKey(cert.Handle, dwFlags, IntPtr.Zero, out m_hProv, out dwKeySpec, out bFreeKey))
			{
				return AtlMethods.AtlHresultFromLastError();
			}

			// When the native call says the caller is not to free the handle, AddRef is called on
			// it, so this wrapper's later release pairs with a reference it added itself.
			if (!bFreeKey)
			{
				IntPtr i;
				m_hProv.AddRef(out i);
			}

			return 0;
		}

		public int Initialize(
			uint dwProviderType,
			string szContainer,
			string szProvider,
			uint dwFlags)
		{
			if (m_hProv != null && !m_hProv.IsInvalid && !m_hProv.IsClosed)
			{
				throw new InvalidOperationException();
			}

			if (!NativeMethods.CryptAcquireContext(out m_hProv, szContainer, szProvider, dwProviderType, dwFlags))
			{
				return AtlMethods.AtlHresultFromLastError();
			}

			return 0;
		}

		/// <summary>
		/// Passes a null container and ORs CRYPT_VERIFYCONTEXT into the caller's flags.
		/// </summary>
		public int InitVerifyContext(uint dwProviderType, string szProvider, uint dwFlags)
		{
			if (m_hProv != null && !m_hProv.IsInvalid && !m_hProv.IsClosed)
			{
				throw new InvalidOperationException();
			}

			if (!NativeMethods.CryptAcquireContext(out m_hProv, null, szProvider, dwProviderType, NativeMethods.CRYPT_VERIFYCONTEXT | dwFlags))
			{
				return AtlMethods.AtlHresultFromLastError();
			}

			return 0;
		}

		/// <summary>
		/// ORs CRYPT_NEWKEYSET into the flags to create the named container.
		/// </summary>
		public int InitCreateKeySet(uint dwProviderType, string szContainer, string szProvider, uint dwFlags)
		{
			if (m_hProv != null && !m_hProv.IsInvalid && !m_hProv.IsClosed)
			{
				throw new InvalidOperationException();
			}

			if (!NativeMethods.CryptAcquireContext(out m_hProv, szContainer, szProvider, dwProviderType, NativeMethods.CRYPT_NEWKEYSET | dwFlags))
			{
				return AtlMethods.AtlHresultFromLastError();
			}

			return 0;
		}

		/// <summary>
		/// Static: it uses CRYPT_DELETEKEYSET with a local handle and never touches any instance.
		/// </summary>
		public static int DeleteKeySet(uint dwProviderType, string szContainer, string szProvider, uint dwFlags)
		{
			HCRYPTPROV hProv;
			if (!NativeMethods.CryptAcquireContext(out hProv, szContainer, szProvider, dwProviderType, NativeMethods.CRYPT_DELETEKEYSET | dwFlags))
			{
				return AtlMethods.AtlHresultFromLastError();
			}

			return 0;
		}

		/// <summary>
		/// Closes and clears the handle and returns 0. Calling it again throws.
		/// </summary>
		public int Uninitialize()
		{
			if (m_hProv == null || m_hProv.IsInvalid || m_hProv.IsClosed)
			{
				throw new ObjectDisposedException("m_hProv");
			}

			m_hProv.Close();
			m_hProv = null;

			return 0;
		}

		public int GetParam(
			uint dwParam,
			out byte[] pbData,
			uint dwFlags)
		{
			if (m_hProv == null || m_hProv.IsInvalid || m_hProv.IsClosed)
			{
				throw new ObjectDisposedException("m_hProv");
			}

			// Starts with a 256-byte buffer. If the call fails with ERROR_MORE_DATA, the buffer is
			// grown to the length written back into dwLen and the call is retried once. Any other
			// error returns at once.
			uint dwLen = 256;
			pbData = new byte[dwLen];
			if (!NativeMethods.CryptGetProvParam(m_hProv, dwParam, pbData, ref dwLen, dwFlags))
			{
				if (Win32Error.ERROR_MORE_DATA == Marshal.GetLastWin32Error())
				{
					Array.Resize<byte>(ref pbData, (int)dwLen);
					if (!NativeMethods.CryptGetProvParam(m_hProv, dwParam, pbData, ref dwLen, dwFlags))
					{
						return AtlMethods.AtlHresultFromLastError();
					}
				}
				else
				{
					return AtlMethods.AtlHresultFromLastError();
				}
			}

			// Trims the buffer to the byte count the provider reported.
			Array.Resize<byte>(ref pbData, (int)dwLen);
			return 0;
		}


		public int GetParam(
			uint dwParam,
			out uint pbData,
			uint dwFlags)
		{
			if (m_hProv == null || m_hProv.IsInvalid || m_hProv.IsClosed)
			{
				throw new ObjectDisposedException("m_hProv");
			}

			// A DWORD parameter is read into a 4-byte slot with no retry.
			uint dwLen = sizeof(uint);
			if (!NativeMethods.CryptGetProvParam_DWORD(m_hProv, dwParam, out pbData, ref dwLen, dwFlags))
			{
				return AtlMethods.AtlHresultFromLastError();
			}

			return 0;
		}

		/// <summary>
		/// String form of GetParam. The builder starts with a capacity of 256. On ERROR_MORE_DATA
		/// its capacity is raised to dwLen and the call is retried once.
		/// </summary>
		public int GetParamLPSTR(
			uint dwParam,
			out string pbData,
			uint dwFlags)
		{
			if (m_hProv == null || m_hProv.IsInvalid || m_hProv.IsClosed)
			{
				throw new ObjectDisposedException("m_hProv");
			}

			uint dwLen = 256;
			System.Text.StringBuilder szBuf = new System.Text.StringBuilder((int)dwLen);
			// Gives the out string a value on every error return.
			pbData = "";
			if (!NativeMethods.CryptGetProvParam_LPSTR(m_hProv, dwParam, szBuf, ref dwLen, dwFlags))
			{
				if (Win32Error.ERROR_MORE_DATA == Marshal.GetLastWin32Error())
				{
					szBuf.EnsureCapacity((int)dwLen);
					if (!NativeMethods.CryptGetProvParam_LPSTR(m_hProv, dwParam, szBuf, ref dwLen, dwFlags))
					{
						return AtlMethods.AtlHresultFromLastError();
					}
				}
				else
				{
					return AtlMethods.AtlHresultFromLastError();
				}
			}

			pbData = szBuf.ToString();
			return 0;
		}

		public int SetParam(
			uint dwParam,
			byte[] pbData,
			uint dwFlags)
		{
			if (m_hProv == null || m_hProv.IsInvalid || m_hProv.IsClosed)
			{
				throw new ObjectDisposedException("m_hProv");
			}

			if (!NativeMethods.CryptSetProvParam(m_hProv, dwParam, pbData, dwFlags))
			{
				return AtlMethods.AtlHresultFromLastError();
			}

			return 0;
		}

		public int SetParamLPSTR(
			uint dwParam,
			string pbData,
			uint dwFlags)
		{
			if (m_hProv == null || m_hProv.IsInvalid || m_hProv.IsClosed)
			{
				throw new ObjectDisposedException("m_hProv");
			}

			if (!NativeMethods.CryptSetProvParam_LPSTR(m_hProv, dwParam, pbData, dwFlags))
			{
				return AtlMethods.AtlHresultFromLastError();
			}

			return 0;
		}

		/// <summary>
		/// The extension structure is passed by reference to the native setter.
		/// </summary>
		internal int SetParam(
			uint dwParam,
			CERT_EXTENSION_OUT pbData,
			uint dwFlags)
		{
			if (m_hProv == null || m_hProv.IsInvalid || m_hProv.IsClosed)
			{
				throw new ObjectDisposedException("m_hProv");
			}

			if (!NativeMethods.CryptSetProvParam_CERT_EXTENSION(m_hProv, dwParam, ref pbData, dwFlags))
			{
				return AtlMethods.AtlHresultFromLastError();
			}

			return 0;
		}

		public int GetName(
			out string szBuf)
		{
			return GetParamLPSTR(NativeMethods.PP_NAME, out szBuf, 0);
		}

		public int GetContainer(
			out string szBuf)
		{
			return GetParamLPSTR(NativeMethods.PP_CONTAINER, out szBuf, 0);
		}

		public int GetImpType(out uint pdwImpType)
		{
			return GetParam(NativeMethods.PP_IMPTYPE, out pdwImpType, 0);
		}

		public int GetVersion(
			out uint pdwVersion)
		{
			return GetParam(NativeMethods.PP_VERSION, out pdwVersion, 0);
		}

		public int GetProvType(
			out uint pdwType)
		{
			return GetParam(NativeMethods.PP_PROVTYPE, out pdwType, 0);
		}

		public int GenRandom(uint nLength, out byte[] pbBuffer)
		{
			if (m_hProv == null || m_hProv.IsInvalid || m_hProv.IsClosed)
			{
				throw new ObjectDisposedException("m_hProv");
			}

			// The buffer has exactly nLength bytes. With 0, an empty array is passed.
			pbBuffer = new byte[nLength];
			if (!NativeMethods.CryptGenRandom(m_hProv, nLength, pbBuffer))
			{
				return AtlMethods.AtlHresultFromLastError();
			}

			return 0;
		}

		public HCRYPTPROV GetHandle
		{
			get { return m_hProv; }
		}

		public static int SetClientHwnd(IntPtr hWnd)
		{
			// Static: it uses a new wrapper not tied to any instance, and passes hWnd by
			// reference.
			HCRYPTPROV hProv = new HCRYPTPROV();

			if (!NativeMethods.CryptSetProvParam_HWND(hProv, NativeMethods.PP_CLIENT_HWND, ref hWnd, 0))
			{
				return AtlMethods.AtlHresultFromLastError();
			}

			return 0;
		}

		public int SetKeyExchangePin(
			SecureString szPin)
		{
			if (m_hProv == null || m_hProv.IsInvalid || m_hProv.IsClosed)
			{
				throw new ObjectDisposedException("m_hProv");
			}

			// The SecureString is handed straight to the native binding.
			if (!NativeMethods.CryptSetProvParam_LPCSTR(m_hProv, NativeMethods.PP_KEYEXCHANGE_PIN, szPin, 0))
			{
				return AtlMethods.AtlHresultFromLastError();
			}

			return 0;

		}

		public int SetSignaturePin(
			SecureString szPin)
		{
			if (m_hProv == null || m_hProv.IsInvalid || m_hProv.IsClosed)
			{
				throw new ObjectDisposedException("m_hProv");
			}

			if (!NativeMethods.CryptSetProvParam_LPCSTR(m_hProv, NativeMethods.PP_SIGNATURE_PIN, szPin, 0))
			{
				return AtlMethods.AtlHresultFromLastError();
			}

			return 0;
		}

		public int SetUseHardwareRng()
		{
			// Sets the parameter with null data and flags 0.
			return SetParam(NativeMethods.PP_USE_HARDWARE_RNG, null, 0);
		}

		public int ExportPublicKeyInfo(
			out byte[] pInfo,
			uint dwKeySpec,
			uint dwCertEncodingType)
		{
			if (m_hProv == null || m_hProv.IsInvalid || m_hProv.IsClosed)
			{
				throw new ObjectDisposedException("m_hProv");
			}

			// Export starts at 512 bytes and uses the same single grow-and-retry as GetParam.
			uint dwInfoLen = 512;
			pInfo = new byte[dwInfoLen];
			if (!NativeMethods.CryptExportPublicKeyInfo(m_hProv, dwKeySpec, dwCertEncodingType, pInfo, ref dwInfoLen))
			{
				if (Win32Error.ERROR_MORE_DATA == Marshal.GetLastWin32Error())
				{
					Array.Resize<byte>(ref pInfo, (int)dwInfoLen);
					if (!NativeMethods.CryptExportPublicKeyInfo(m_hProv, dwKeySpec, dwCertEncodingType, pInfo, ref dwInfoLen))
					{
						return AtlMethods.AtlHresultFromLastError();
					}
				}
				else
				{
					return AtlMethods.AtlHresultFromLastError();
				}
			}

			Array.Resize<byte>(ref pInfo, (int)dwInfoLen);
			return 0;
		}

		public int GetUniqueContainer(out string szBuf)
		{
			return GetParamLPSTR(NativeMethods.PP_UNIQUE_CONTAINER, out szBuf, 0);
		}

		public int GetSelectContainer(out string szBuf, bool bFullyQualified)
		{
			// bFullyQualified selects flag value 16, otherwise 0. Parameter id 110 is passed
			// unchanged.
			uint dwFlags = bFullyQualified ? 16u : 0u;
			return GetParamLPSTR(110, out szBuf, dwFlags);
		}

		public int GetHashOid(
			out string szBuf)
		{
			// Each Get/Set pair below reads and writes the same parameter id through the string
			// helpers.
			return GetParamLPSTR(92, out szBuf, 0);
		}

		public int SetHashOid(string Value)
		{
			return SetParamLPSTR(92, Value, 0);
		}

		public int GetCipherOid(out string szBuf)
		{
			return GetParamLPSTR(93, out szBuf, 0);
		}

		public int SetCipherOid(string Value)
		{
			return SetParamLPSTR(93, Value, 0);
		}

		public int GetSignatureOid(out string szBuf)
		{
			return GetParamLPSTR(94, out szBuf, 0);
		}

		public int SetSignatureOid(string Value)
		{
			return SetParamLPSTR(94, Value, 0);
		}

		public int GetDhOid(out string szBuf)
		{
			return GetParamLPSTR(95, out szBuf, 0);
		}

		public int SetDhOid(string Value)
		{
			return SetParamLPSTR(95, Value, 0);
		}

		public int SetContainerExtension(X509Extension ext)
		{
			if (ext == null)
			{
				throw new ArgumentNullException("ext");
			}

			// Copies the extension's Critical flag, raw bytes, byte count and OID string into the
			// structure. For example, a 5-byte extension gives cbData 5.
			CERT_EXTENSION_OUT data;
			data.fCritical = ext.Critical;
			data.cbData = (uint)ext.RawData.Length;
			data.pbData = ext.RawData;
			data.pszObjId = ext.Oid.Value;

			return SetParam(132, data, 0);
		}

		/// <summary>
		/// cbEncodedToBeSigned is passed separately from the array, so the caller keeps the two
		/// consistent. Output starts at 8192 bytes and is trimmed.
		/// </summary>
		public int SignCertificate(
			uint dwKeySpec,
			uint dwCertEncodingType,
			byte[] pbEncodedToBeSigned,
			uint cbEncodedToBeSigned,
			IntPtr pSignatureAlgorithm,
			IntPtr pvHashAuxInfo,
			out byte[] pbSignature)
		{
			if (m_hProv == null || m_hProv.IsInvalid || m_hProv.IsClosed)
			{
				throw new ObjectDisposedException("m_hProv");
			}

			uint cbSignature = 8192;
			pbSignature = new byte[cbSignature];

			if (!NativeMethods.CryptSignCertificate(m_hProv, dwKeySpec, dwCertEncodingType, pbEncodedToBeSigned, cbEncodedToBeSigned, pSignatureAlgorithm, pvHashAuxInfo, pbSignature, ref cbSignature))
			{
				if (Win32Error.ERROR_MORE_DATA == Marshal.GetLastWin32Error())
				{
					Array.Resize<byte>(ref pbSignature, (int)cbSignature);
					if (!NativeMethods.CryptSignCertificate(m_hProv, dwKeySpec, dwCertEncodingType, pbEncodedToBeSigned, cbEncodedToBeSigned, pSignatureAlgorithm, pvHashAuxInfo, pbSignature, ref cbSignature))
					{
						return AtlMethods.AtlHresultFromLastError();
					}
				}
				else
				{
					return AtlMethods.AtlHresultFromLastError();
				}
			}

			Array.Resize<byte>(ref pbSignature, (int)cbSignature);
			return 0;
		}

		/// <summary>
		/// The pointer arguments are passed through unchanged. The encoded result is grown once if
		/// needed, then trimmed to cbEncoded.
		/// </summary>
		public int SignAndEncodeCertificate(
			uint dwKeySpec,
			uint dwCertEncodingType,
			IntPtr lpszStructType,
			IntPtr pvStructInfo,
			IntPtr pSignatureAlgorithm,
			IntPtr pvHashAuxInfo,
			out byte[] pbEncoded)
		{
			if (m_hProv == null || m_hProv.IsInvalid || m_hProv.IsClosed)
			{
				throw new ObjectDisposedException("m_hProv");
			}

			uint cbEncoded = 8192;
			pbEncoded = new byte[cbEncoded];

			if (!NativeMethods.CryptSignAndEncodeCertificate(m_hProv, dwKeySpec, dwCertEncodingType, lpszStructType, pvStructInfo, pSignatureAlgorithm, pvHashAuxInfo, pbEncoded, ref cbEncoded))
			{
				if (Win32Error.ERROR_MORE_DATA == Marshal.GetLastWin32Error())
				{
					Array.Resize<byte>(ref pbEncoded, (int)cbEncoded);
					if (!NativeMethods.CryptSignAndEncodeCertificate(m_hProv, dwKeySpec, dwCertEncodingType, lpszStructType, pvStructInfo, pSignatureAlgorithm, pvHashAuxInfo, pbEncoded, ref cbEncoded))
					{
						return AtlMethods.AtlHresultFromLastError();
					}
				}
				else
				{
					return AtlMethods.AtlHresultFromLastError();
				}
			}

			Array.Resize<byte>(ref pbEncoded, (int)cbEncoded);
			return 0;
		}
	}
}
