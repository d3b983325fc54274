/*
 * Runs CryptEnumOIDInfo for one group and passes each entry to OnOidInfo, whose false return stops
 * the enumeration.
 */
using System;
namespace Org.BouncyCastle.Crypto.CryptoApi
{
	public abstract class CCryptOidInfoEnumT
	{
		private CCryptOidInfo _info = new CCryptOidInfo();

		protected abstract bool OnOidInfo(CCryptOidInfo info);

		public int Enum(uint dwGroupId)
		{
			NativeMethods.PFN_CRYPT_ENUM_OID_INFO callback = (pInfo, pvArg) =>
			{
				// One CCryptOidInfo is reused for every entry, so subclasses must copy any data
				// they keep.
				_info.SetHandle(pInfo);
				return OnOidInfo(_info);
			};
			if (!NativeMethods.CryptEnumOIDInfo(dwGroupId, 0u, IntPtr.Zero, callback))
			{
				return 1;
			}
			return 0;
		}
	}
}
