using Org.BouncyCastle.Crypto.Parameters;

namespace Org.BouncyCastle.Crypto.Tls
{
    /// <summary>
    /// A helper class for handling the Supported Elliptic Curves Extension from RFC 4492.
    /// </summary>
    internal class NamedCurveHelper
    {
        /// <summary>RFC 4492 5.1.1</summary>
        internal static ECDomainParameters GetECParameters(int namedCurve)
        {
            // Yields null rather than throwing when the id is invalid, has no name, or names a
            // curve missing from the SEC table.
            if (!NamedCurve.IsValid(namedCurve))
                return null;

            string name = TlsEccUtilities.GetNameOfNamedCurve(namedCurve);
            var x9 = name == null ? null : Asn1.Sec.SecNamedCurves.GetByName(name);
            if (x9 == null)
                return null;

            return new ECDomainParameters(x9.Curve, x9.G, x9.N, x9.H, x9.GetSeed());
        }
    }
}
