/*
 * Creates the hash handle from an algorithm ID or from an OID. The OID overload first resolves the
 * OID to an algorithm ID and then delegates. Both overloads throw if a live handle already exists.
 */
using System;
namespace Org.BouncyCastle.Crypto.CryptoApi
{
	public class CCryptUniHash : CCryptHash
	{
		public int Initialize(CCryptProv Prov, uint algID)
		{
			if ((m_hHash != null && !m_hHash.IsInvalid) && !m_hHash.IsClosed)
			{
				throw new InvalidOperationException();
			}
			if (Prov == null)
			{
				throw new ArgumentNullException("Prov");
			}
			// A freshly constructed HCRYPTKEY is passed, so callers cannot supply a key here.
			HCRYPTKEY hKey = new HCRYPTKEY();
			int hr = HCRYPTHASH.CryptCreateHash(Prov.GetHandle, algID, hKey, 0u, out this.m_hHash);
			if (WinError.FAILED(hr))
			{
				return hr;
			}
			return 0;
		}

		public int Initialize(CCryptProv Prov, string oid)
		{
			if ((this.m_hHash != null && !this.m_hHash.IsInvalid) && !this.m_hHash.IsClosed)
			{
				throw new InvalidOperationException();
			}
			if (Prov == null)
			{
				throw new ArgumentNullException("Prov");
			}
			var info = new CCryptOidInfo();
			// A failed lookup returns its HRESULT and leaves m_hHash untouched.
			int hr = info.InitializeByOid(oid, 1u);
			if (WinError.FAILED(hr))
			{
				return hr;
			}
			return this.Initialize(Prov, info.Algid);
		}
	}
}
