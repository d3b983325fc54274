/*
 * Signs or verifies GOST R 34.10-2012 signatures over a message fed through the wrapped digest.
 * Init selects the direction and checks that the key kind matches it, and Update and BlockUpdate
 * only feed the digest. Verification finishes the digest and hands the hash value to a native
 * CryptoAPI provider. The provider is chosen by the digest's OID and checks the signature against
 * the imported public key.
 */
using System;
using Org.BouncyCastle.Crypto.CryptoApi;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Security;

namespace Org.BouncyCastle.Crypto.Signers
{
    public partial class GOST3410_2012DigestSigner : ISigner
    {
        private readonly IDigest _digest;
        private bool _forSigning;
        private GOST3410_2012KeyParameters _parameters;

        public GOST3410_2012DigestSigner(IDigest digest)
        {
            _digest = digest;
        }

        public string AlgorithmName
        {
			get { return _digest.AlgorithmName + "withGOST3410_2012"; }
        }

		public void Init(bool forSigning, ICipherParameters parameters)
        {
			_forSigning = forSigning;
			// A parameters object of any other type throws InvalidCastException here, before the
			// key-kind checks.
			_parameters = (GOST3410_2012KeyParameters) parameters;
			if (forSigning && !_parameters.IsPrivate)
				throw new InvalidKeyException("Signing Requires Private Key.");
			if (!forSigning && _parameters.IsPrivate)
				throw new InvalidKeyException("Verification Requires Public Key.");
			// Resetting clears any bytes hashed before this Init, so the signature covers only
			// data fed afterwards.
			Reset();
        }

        public void Update(byte input)
        {
            _digest.Update(input);
        }

        public void BlockUpdate(byte[] input, int inOff, int length)
        {
            _digest.BlockUpdate(input, inOff, length);
        }

        public bool VerifySignature(byte[] signature)
        {
			if (_forSigning)
				throw new InvalidOperationException("DigestSigner not initialised for verification");

			// Both the provider lookup and the native hash object are keyed by the digest's OID,
			// so the digest name must be known to DigestUtilities.
			string objectIdentifier = DigestUtilities.GetObjectIdentifier(_digest.AlgorithmName).Id;
			CCryptProv cryptProv = WinCrypt.GetCryptProvByAlgorithmOID(objectIdentifier, 1);

			var ki = new CCryptImportKey();
			// The public key is passed DER-encoded as SubjectPublicKeyInfo; an import failure
			// throws rather than returning false.
			WinError.ThrowIfFailed(ki.Initialize(cryptProv, 1, _parameters.SubjectPublicKeyInfo.GetDerEncoded()));

			var buffer = new byte[_digest.GetDigestSize()];
			// DoFinal writes the digest into the buffer and resets the digest, so a second
			// verification needs the message fed again.
			_digest.DoFinal(buffer, 0);

			var hash = new CCryptUniHash();
			WinError.ThrowIfFailed(hash.Initialize(cryptProv, objectIdentifier));
			// The native hash takes the precomputed value directly instead of rehashing the
			// message.
			WinError.ThrowIfFailed(hash.SetValue(buffer));

			var result = hash.VerifySignature(signature, ki, 0);

			// Any failure code from the native check becomes false rather than an exception, so a
			// bad signature and a native error look the same to the caller.
			return WinError.SUCCEEDED(result);
        }

    	public void Reset()
    	{
			_digest.Reset();
		}
	}
}
