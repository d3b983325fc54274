/*
 * Checks that NamedCurveHelper maps the secp256r1 id to a curve with the same order N as
 * BouncyCastle's SEC table, and returns null for the arbitrary explicit prime curves id.
 */
using Org.BouncyCastle.Asn1.Sec;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Tls;
using Xunit;

namespace Security.Tests
{
    public class NamedCurveHelperTests
    {
        [Fact]
        public void GetECParametersFindsTheCurveOfANamedCurveId()
        {
            ECDomainParameters parameters = NamedCurveHelper.GetECParameters(NamedCurve.secp256r1);

            Assert.Equal(SecNamedCurves.GetByName("secp256r1").N, parameters.N);
            Assert.Null(NamedCurveHelper.GetECParameters(NamedCurve.arbitrary_explicit_prime_curves));
        }
    }
}
