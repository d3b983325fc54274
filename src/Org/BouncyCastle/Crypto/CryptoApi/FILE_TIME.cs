/*
 * Splits a 64-bit file time into low and high 32-bit halves and rejoins them, e.g. 0x100000002 →
 * low 2, high 1.
 */
namespace Org.BouncyCastle.Crypto.CryptoApi
{
	internal struct FILE_TIME
	{
		internal uint ftTimeLow;
		internal uint ftTimeHigh;

		public FILE_TIME(long fileTime)
		{
			this.ftTimeLow = (uint) fileTime;
			this.ftTimeHigh = (uint) (fileTime >> 32);
		}

		public long ToTicks()
		{
			return ((long) this.ftTimeHigh << 32) + this.ftTimeLow;
		}
	}
}
