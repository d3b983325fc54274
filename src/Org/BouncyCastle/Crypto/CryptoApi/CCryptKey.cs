using System;
using System.Text;
using System.Runtime.InteropServices;

namespace Org.BouncyCastle.Crypto.CryptoApi
{
    /// <summary>
    /// Base class for cryptographic keys
    /// </summary>
	public class CCryptKey : IDisposable
	{
		/// <summary>
		/// Null after Detach or Uninitialize. Every operation checks for null, invalid and closed,
		/// in that order, and throws ObjectDisposedException. Native failures come back as HRESULT
		/// codes, zero on success.
		/// </summary>
		internal HCRYPTKEY m_hKey;		// The handle of the cryptographic service provider (CSP) key.

		/// <summary>
		/// These parameter ids are not in ParametersType. They are used only by the OID accessors,
		/// which read and write them as strings.
		/// </summary>
		private const uint KP_HASHOID = 103;
		private const uint KP_CIPHEROID = 104;
		private const uint KP_DHOID = 106;

		/// <summary>
		/// Constructor
		/// </summary>
        public CCryptKey()
		{
			// ExportPublicKeyBlob(out byte[]) uses an object built this way as its export key.
			this.m_hKey = new HCRYPTKEY();
		}

		/// <summary>
		/// Copy constructor.
		/// </summary>
		/// <param name="key"></param>
		public CCryptKey(CCryptKey key)
		{
			if (key == null)
			{
				throw new System.ArgumentNullException("key");
			}

			// Duplicate returns null instead of throwing when the native duplication fails, so a
			// copy can end up with a null handle, and every later call on it then throws
			// ObjectDisposedException. The copy owns its own handle, so disposing either object
			// leaves the other usable.
			m_hKey = key.Duplicate();
		}

		/// <summary>
		/// Constructor
		/// </summary>
		/// <param name="hKey"></param>
		/// <param name="bTakeOwnership"></param>
		public CCryptKey(HCRYPTKEY hKey, bool bTakeOwnership)
		{
			if (bTakeOwnership)
			{
				// With ownership the caller hands over the handle and must not close it, since
				// Dispose will.
				m_hKey = hKey;
			}
			else
			{
				// Without ownership the handle is duplicated, so this object's Dispose closes only
				// its own copy and the caller's handle stays open. A failing HRESULT throws here,
				// unlike Attach and Duplicate, which only leave a null handle.
				int hr = HCRYPTKEY.CryptDuplicateKey(hKey, IntPtr.Zero, 0, out m_hKey);

				Marshal.ThrowExceptionForHR(hr);
			}
		}

		/// <summary>
		/// Destructor
		/// </summary>
        ~CCryptKey()
		{
			// Releases the handle when the owner never called Dispose.
			Dispose(false);
		}

		/// <summary>
		/// The Attach method attaches an existing key to a CCryptKey object.
		/// </summary>
		/// <param name="hKey"></param>
		/// <param name="bTakeOwnership"></param>
		public void Attach(HCRYPTKEY hKey, bool bTakeOwnership)
		{
			// Attaching is refused while a live handle is held, because the assignment below would
			// drop that handle without closing it. A null, invalid or closed handle is simply
			// replaced.
			if (m_hKey != null)
			{
				if (!m_hKey.IsInvalid && !m_hKey.IsClosed)
				{
					throw new System.InvalidOperationException();
				}
			}

			if (bTakeOwnership)
			{
				m_hKey = hKey;
			}
			else
			{
				m_hKey = null;

				int hr = HCRYPTKEY.CryptDuplicateKey(hKey, IntPtr.Zero, 0, out m_hKey);

				// On failure the field is left null and no error is reported; the next operation
				// on this object throws ObjectDisposedException.
				if (WinError.FAILED(hr))
					m_hKey = null;
			}

		}

        /// <summary>
        /// The Detach method detaches the key that the CCryptKey object holds.
        /// </summary>
		/// <returns></returns>
		public HCRYPTKEY Detach()
		{
			// After Detach the caller owns the handle and must close it. This object holds null,
			// so Dispose releases nothing and the other methods throw ObjectDisposedException.
			HCRYPTKEY hOldKey = m_hKey;

			m_hKey = null;

			return hOldKey;
		}

        /// <summary>
        /// The Duplicate method duplicates a key. 
        /// </summary>
		/// <returns></returns>
		public HCRYPTKEY Duplicate()
		{
			// Throws on a missing, invalid or closed handle, but returns null when the native call
			// fails, so callers must check the result for null.
			if (m_hKey == null)
			{
				throw new System.ObjectDisposedException("m_hKey");
			}
			else
			{
				if (m_hKey.IsInvalid)
				{
					throw new System.ObjectDisposedException("m_hKey");
				}
				else
				{
					if (m_hKey.IsClosed)
					{
						throw new System.ObjectDisposedException("m_hKey");
					}

				}

			}



			HCRYPTKEY DuplicateKey;
			int hr = HCRYPTKEY.CryptDuplicateKey(m_hKey, IntPtr.Zero, 0, out DuplicateKey);

			if (WinError.FAILED(hr))
				return null;

			return DuplicateKey;
		}

		/// <summary>
		/// Make the key unusable
		/// </summary>
		/// <returns></returns>
		public int Uninitialize()
		{

			if (m_hKey == null)
			{
				throw new System.ObjectDisposedException("m_hKey");
			}
			else
			{
				if (m_hKey.IsInvalid)
				{
					throw new System.ObjectDisposedException("m_hKey");
				}
				else
				{
					if (m_hKey.IsClosed)
					{
						throw new System.ObjectDisposedException("m_hKey");
					}

				}

			}


			// Closes the handle now rather than at Dispose. The field is cleared, so a second
			// Uninitialize, or any other operation, throws ObjectDisposedException. Returns 0
			// whenever it gets this far.
			m_hKey.Close();
			m_hKey = null;

			return 0;
		}

		#region IDisposable Members


        /// <summary>
        /// To implement Dispose, derive the class from IDisposable. 
        /// The recommended pattern allows for both disposing and finalizing:
        /// 
        /// Because the implementor controls when Dispose is called, 
        /// it should implement a finalizer or destructor on the object 
        /// to release resources in cases where the consumer fails to call Dispose.
        /// 
        /// MAKE SURE to suppress finalization in the Dispose method 
        /// if client code correctly calls it.
        /// </summary>
		public void Dispose()
		{
			Dispose(true);
			// The handle is already released, so the finalizer has nothing left to do.
			GC.SuppressFinalize(this);
		}
        #endregion

        /// <summary>
        /// Protected Dispose
        /// </summary>
        /// <param name="disposing"></param>
		protected virtual void Dispose(bool disposing)
		{

			// Runs from Dispose and from the finalizer alike. The disposing flag is not consulted,
			// so the handle is released on either path. A null handle (after Detach or
			// Uninitialize) or an invalid one is skipped.
			if (m_hKey != null)
			{
				if (!m_hKey.IsInvalid)
				{
					m_hKey.Dispose();
				}
			}
		}


		/// <summary>
		/// The Encrypt method encrypts data.
		/// Data passed to the function using pbData must not have a length (in bytes) longer 
		/// than indicated by pdwDataLen. That is, pdwDataLen must be shorter than 
		/// or equal to the length of *pbData. pdwDataLen will be set to zero on failure.
		/// </summary>
		/// <param name="final"></param>
		/// <param name="pbData"></param>
		/// <param name="pdwDataLen"></param>
		/// <param name="Hash"></param>
		/// <returns></returns>
		public int Encrypt(bool final, byte[] pbData, ref uint pdwDataLen, CCryptHash Hash)
		{

			if (m_hKey == null)
			{
				throw new System.ObjectDisposedException("m_hKey");
			}
			else
			{
				if (m_hKey.IsInvalid)
				{
					throw new System.ObjectDisposedException("m_hKey");
				}
				else
				{
					if (m_hKey.IsClosed)
					{
						throw new System.ObjectDisposedException("m_hKey");
					}

				}

			}


			// Hash is dereferenced for its handle, so it is checked before the native call.
			if (Hash == null)
			{
				throw new ArgumentNullException("Hash");
			}


			uint dwDataLen = (uint)pbData.Length;
			uint dwFlags = 0;

			// pdwDataLen goes in as the number of data bytes and comes back as the number of bytes
			// written. dwDataLen offers the whole array as capacity, so any padding must fit
			// inside pbData.
			if (!NativeMethods.CryptEncrypt(
				m_hKey,
				Hash.GetHandle,
				final,
				dwFlags,
				pbData,
				ref pdwDataLen,
				dwDataLen))
			{
				return AtlMethods.AtlHresultFromLastError();
			}

			return 0;
		}

        /// <summary>
        /// Encrypts a block of data using a CCryptkey
        /// </summary>
        /// <param name="pbPlainText">Plaintext to encrypt</param>
        /// <param name="pbCipherText">output, ciphertext encrypted</param>
        /// <param name="Hash">CCryptHash object containing the hash method</param>
        /// <returns>Returns zero (0) on success, and a negative non-zero value on error</returns>
        public int Encrypt(byte[] pbPlainText, out byte[] pbCipherText, CCryptHash Hash)
        {
            if (m_hKey == null)
            {
                throw new System.ObjectDisposedException("m_hKey");
            }
            else
            {
                if (m_hKey.IsInvalid)
                {
                    throw new System.ObjectDisposedException("m_hKey");
                }
                else
                {
                    if (m_hKey.IsClosed)
                    {
                        throw new System.ObjectDisposedException("m_hKey");
                    }

                }

            }
            
            // CryptEncrypt works in place, so the plain text is copied first and the caller's
            // array is never overwritten. A null pbPlainText throws NullReferenceException here.
            pbCipherText = (byte[])pbPlainText.Clone();
            uint dwDataLen = (uint)pbCipherText.Length;
            uint dwFlags = 0;
            

            // The cipher text can be longer than the plain text because the final block is padded,
            // so the buffer is grown by 256 bytes before the call. dwDataLen still goes in as the
            // plain-text length and comes back as the cipher-text length. Example: 10 bytes in
            // gives a 266-byte buffer, and a cipher with 8-byte blocks writes 16 bytes into it.
            uint dwReserveLen = dwDataLen + (256);
            Array.Resize(ref pbCipherText, (int)dwReserveLen);

            if (!NativeMethods.CryptEncrypt(
                m_hKey,
                Hash.GetHandle,
                true,
                dwFlags,
                pbCipherText,
                ref dwDataLen,
                dwReserveLen))
            {
                if (Marshal.GetLastWin32Error() == Win32Error.ERROR_MORE_DATA)
                {
                    // resize to required length
                    dwReserveLen = dwDataLen;
                    Array.Resize(ref pbCipherText, (int)dwReserveLen);
                    dwDataLen = (uint)pbPlainText.Length;

                    // ERROR_MORE_DATA (234) means the buffer was too small and dwDataLen held the
                    // size the call needs, so the buffer is resized to that and the call is made
                    // again with the plain-text length.
                    if (!NativeMethods.CryptEncrypt(
                        m_hKey,
                        Hash.GetHandle,
                        true,
                        dwFlags,
                        pbCipherText,
                        ref dwDataLen,
                        dwReserveLen))
                    {
                        return AtlMethods.AtlHresultFromLastError();
                    }
                }
                else
                {
                    return AtlMethods.AtlHresultFromLastError();
                }
            }

            // Trims the reserved tail so the caller gets exactly the bytes written. In the example
            // above, the 266-byte buffer shrinks to 16 bytes.
            Array.Resize(ref pbCipherText, (int)dwDataLen);

			return 0;
		}

		/// <summary>
		/// Decrypts data
		/// </summary>
		/// <param name="final"></param>
		/// <param name="pbData"></param>
		/// <param name="pdwDataLen"></param>
		/// <param name="Hash"></param>
		/// <returns></returns>
		public int Decrypt(bool final, byte[] pbData, ref uint pdwDataLen, CCryptHash Hash)
		{
			if (m_hKey == null)
			{
				throw new System.ObjectDisposedException("m_hKey");
			}
			else
			{
				if (m_hKey.IsInvalid)
				{
					throw new System.ObjectDisposedException("m_hKey");
				}
				else
				{
					if (m_hKey.IsClosed)
					{
						throw new System.ObjectDisposedException("m_hKey");
					}

				}

			}


			if (Hash == null)
			{
				throw new ArgumentNullException("Hash");
			}

			

			uint dwFlags = 0;

			// pdwDataLen goes in as the cipher-text length and comes back as the plain-text
			// length. With final set the padding is removed, so it may shrink. The result stays in
			// pbData.
			if (!NativeMethods.CryptDecrypt(
				m_hKey,
				Hash.GetHandle,
				final,
				dwFlags,
				pbData,
				ref pdwDataLen))
			{
				return AtlMethods.AtlHresultFromLastError();
			}

			return 0;
		}

        /// <summary>
        /// Decrypts a block of data using a CCryptkey
        /// </summary>
        /// <param name="pbCipherText">Ciphertext to decrypt</param>
        /// <param name="pbPlainText">output, plaintext decrypted</param>
        /// <param name="Hash">CCryptHash object containing the hash method</param>
        /// <returns>Returns zero (0) on success, and a negative non-zero value on error</returns>
        public int Decrypt(byte[] pbCipherText, out byte[] pbPlainText, CCryptHash Hash)
        {
            if (m_hKey == null)
            {
                throw new System.ObjectDisposedException("m_hKey");
            }
            else
            {
                if (m_hKey.IsInvalid)
                {
                    throw new System.ObjectDisposedException("m_hKey");
                }
                else
                {
                    if (m_hKey.IsClosed)
                    {
                        throw new System.ObjectDisposedException("m_hKey");
                    }

                }

            }

            // Decryption also works in place, so the copy keeps the caller's cipher text intact.
            pbPlainText = (byte[])pbCipherText.Clone();
            uint dwDataLen = (uint)pbPlainText.Length;
            uint dwFlags = 0;

            // Plain text with padding removed is not longer than the cipher text, so the copied
            // buffer is used as it is and no extra room is reserved.
            if (!NativeMethods.CryptDecrypt(
                m_hKey,
                Hash.GetHandle,
                true,
                dwFlags,
                pbPlainText,
                ref dwDataLen))
            {
                return AtlMethods.AtlHresultFromLastError();
            }

            // dwDataLen now holds the plain-text length with the padding stripped. Example: 16
            // bytes of cipher text that carry 10 bytes of data end as a 10-byte array. On failure
            // pbPlainText is still the full-length copy and is not plain text.
            Array.Resize(ref pbPlainText, (int)dwDataLen);

            return 0;
        }

        /// <summary>
        /// Coverts the given string (Unicode) to a byte[] and Encrypts
        /// applies the specified hash
        /// </summary>
        /// <param name="szPlainText">The string to encrypt</param>
        /// <param name="pbCipherText">The encrypted ciphertext</param>
        /// <param name="Hash">The CCryptHash object</param>
        /// <returns>Returns zero (0) on success, and a negative non-zero value on error</returns>
        public int EncryptString(string szPlainText, out byte[] pbCipherText, CCryptHash Hash)
        {

            System.Text.Encoding enc = System.Text.Encoding.Unicode;
            // Unicode here is UTF-16 little-endian, two bytes per character, so "abc" becomes 6
            // bytes before encryption. Decryption has to read the result back with the same
            // encoding. A null string throws ArgumentNullException from GetBytes.
            byte[] pbPlainText = enc.GetBytes(szPlainText);
            
            return this.Encrypt(pbPlainText, out pbCipherText, Hash);
        }

        /// <summary>
        /// Coverts the given string (UTF8) to a byte[] and Encrypts
        /// applies the specified hash
        /// </summary>
        /// <param name="szPlainText">The string to encrypt</param>
        /// <param name="pbCipherText">The encrypted ciphertext</param>
        /// <param name="Hash">The CCryptHash object</param>
        /// <returns>Returns zero (0) on success, and a negative non-zero value on error</returns>
        public int EncryptStringAsUTF8(string szPlainText, out byte[] pbCipherText, CCryptHash Hash)
        {
            System.Text.Encoding enc = System.Text.Encoding.UTF8;
            // UTF-8 gives one byte per ASCII character, so "abc" becomes 3 bytes, and the cipher
            // text differs from EncryptString's for the same text.
            byte[] pbPlainText = enc.GetBytes(szPlainText);

            return this.Encrypt(pbPlainText, out pbCipherText, Hash);
        }

        /// <summary>
        /// Export the key in a simple key blob to another recepient. 
        /// The key is typically used to encrypt session keys.
        /// </summary>
        /// <param name="ExpKey"></param>
        /// <param name="dwFlags"></param>
        /// <param name="pbData"></param>
        /// <returns></returns>
        public int ExportSimpleBlob(CCryptKey ExpKey, uint dwFlags, out byte[] pbData)
        {
            if (m_hKey == null)
            {
                throw new System.ObjectDisposedException("m_hKey");
            }
            else
            {
                if (m_hKey.IsInvalid)
                {
                    throw new System.ObjectDisposedException("m_hKey");
                }
                else
                {
                    if (m_hKey.IsClosed)
                    {
                        throw new System.ObjectDisposedException("m_hKey");
                    }

                }

            }

            // 100 bytes is only a first guess, and a larger blob is fetched by the retry below.
            // Example: if the call reports 140 bytes, the array grows to 140 and the export is
            // repeated.
            uint dwBlobLen = (uint)100;
            pbData = new byte[dwBlobLen];

            if (!NativeMethods.CryptExportKey(
                m_hKey,
                ExpKey.GetHandle,
                (uint)BlobHeaderConstants.SimpleBlob,
                dwFlags,
                pbData,
                ref dwBlobLen))
            {
                if (Marshal.GetLastWin32Error() == Win32Error.ERROR_MORE_DATA)
                {
                    // resize to required length
                    Array.Resize(ref pbData, (int)dwBlobLen);

                    // ERROR_MORE_DATA (234) leaves dwBlobLen at the size needed, and this second
                    // call uses a buffer of exactly that size.
                    if (!NativeMethods.CryptExportKey(
                        m_hKey,
                        ExpKey.GetHandle,
                        (uint)BlobHeaderConstants.SimpleBlob,
                        dwFlags,
                        pbData,
                        ref dwBlobLen))
                    {
                        return AtlMethods.AtlHresultFromLastError();
                    }
                }
                else
                {
                    return AtlMethods.AtlHresultFromLastError();
                }
            }

            // Trims the guess down to the blob's real length. For example, a 100-byte buffer
            // holding 76 bytes comes back as 76 bytes.
            Array.Resize(ref pbData, (int)dwBlobLen);

            return 0;
        }

        /// <summary>
        /// Export the public key in a public key blob to another recepient
        /// </summary>
        /// <param name="ExpKey"></param>
        /// <param name="dwFlags"></param>
        /// <param name="pbData"></param>
        /// <returns></returns>
        public int ExportPublicKeyBlob(CCryptKey ExpKey, uint dwFlags, out byte[] pbData)
        {
            if (m_hKey == null)
            {
                throw new System.ObjectDisposedException("m_hKey");
            }
            else
            {
                if (m_hKey.IsInvalid)
                {
                    throw new System.ObjectDisposedException("m_hKey");
                }
                else
                {
                    if (m_hKey.IsClosed)
                    {
                        throw new System.ObjectDisposedException("m_hKey");
                    }

                }

            }

            if (ExpKey == null)
            {
                throw new ArgumentNullException("ExpKey");
            }

            // 256 bytes is a first guess. Larger public-key blobs go through the ERROR_MORE_DATA
            // retry, and shorter ones are trimmed at the end.
            uint dwBlobLen = (uint)256; // good estimate?
            pbData = new byte[dwBlobLen];

            if (!NativeMethods.CryptExportKey(
                m_hKey,
                ExpKey.GetHandle,
                (uint)BlobHeaderConstants.PublicKeyBlob,
                dwFlags,
                pbData,
                ref dwBlobLen))
            {
                if (Marshal.GetLastWin32Error() == Win32Error.ERROR_MORE_DATA)
                {
                    // resize to required length
                    Array.Resize(ref pbData, (int)dwBlobLen);

                    if (!NativeMethods.CryptExportKey(
                        m_hKey,
                        ExpKey.GetHandle,
                        (uint)BlobHeaderConstants.PublicKeyBlob,
                        dwFlags,
                        pbData,
                        ref dwBlobLen))
                    {
                        return AtlMethods.AtlHresultFromLastError();
                    }
                }
                else
                {
                    return AtlMethods.AtlHresultFromLastError();
                }
            }

            // Cuts the buffer to the length the export reported.
            Array.Resize(ref pbData, (int)dwBlobLen);

            return 0;
        }

        /// <summary>
        /// Export the plain public key in a public key blob
        /// </summary>
        /// <param name="pbData"></param>
        /// <returns></returns>
        public int ExportPublicKeyBlob(out byte[] pbData)
        {

            if (m_hKey == null)
            {
                throw new System.ObjectDisposedException("m_hKey");
            }
            else
            {
                if (m_hKey.IsInvalid)
                {
                    throw new System.ObjectDisposedException("m_hKey");
                }
                else
                {
                    if (m_hKey.IsClosed)
                    {
                        throw new System.ObjectDisposedException("m_hKey");
                    }

                }

            }




            // A default-constructed key serves as the export key, so none of the caller's keys is
            // passed to the export. It is disposed straight after the export, whatever the result.
            CCryptKey ExpKey = new CCryptKey();
            int retVal = ExportPublicKeyBlob(ExpKey, 0, out pbData);
            ExpKey.Dispose();
            return retVal;
        }

        /// <summary>
        /// Export the private key in a private key blob to another recepient
        /// </summary>
        /// <param name="ExpKey"></param>
        /// <param name="dwFlags"></param>
        /// <param name="pbData"></param>
        /// <returns></returns>
        public int ExportPrivateKeyBlob(CCryptKey ExpKey, uint dwFlags, out byte[] pbData)
        {
            if (m_hKey == null)
            {
                throw new System.ObjectDisposedException("m_hKey");
            }
            else
            {
                if (m_hKey.IsInvalid)
                {
                    throw new System.ObjectDisposedException("m_hKey");
                }
                else
                {
                    if (m_hKey.IsClosed)
                    {
                        throw new System.ObjectDisposedException("m_hKey");
                    }

                }

            }

            // Same first guess as the public-key export. Private blobs above 256 bytes take the
            // retry path below.
            uint dwBlobLen = (uint)256; // good estimate
            pbData = new byte[dwBlobLen];

            if (!NativeMethods.CryptExportKey(
                m_hKey,
                ExpKey.GetHandle,
                (uint)BlobHeaderConstants.PrivateKeyBlob,
                dwFlags,
                pbData,
                ref dwBlobLen))
            {
                if (Marshal.GetLastWin32Error() == Win32Error.ERROR_MORE_DATA)
                {
                    // resize to required length
                    Array.Resize(ref pbData, (int)dwBlobLen);

                    if (!NativeMethods.CryptExportKey(
                        m_hKey,
                        ExpKey.GetHandle,
                        (uint)BlobHeaderConstants.PrivateKeyBlob,
                        dwFlags,
                        pbData,
                        ref dwBlobLen))
                    {
                        return AtlMethods.AtlHresultFromLastError();
                    }
                }
                else
                {
                    return AtlMethods.AtlHresultFromLastError();
                }
            }

            // Cuts the buffer to the length the export reported.
            Array.Resize(ref pbData, (int)dwBlobLen);

            return 0;
        }

        /// <summary>
        /// Get a buffer
        /// </summary>
        /// <param name="dwParam">Identify which key is being retrieved</param>
        /// <param name="pbData">A (verified already to work) type, 
        /// that is allocated by the caller</param>
        /// <param name="dwFlags">A flag</param>
        /// <returns></returns>
        public int GetParam(
            uint dwParam,
            out byte[] pbData,
            uint dwFlags)
        {
            if (m_hKey == null)
            {
                throw new System.ObjectDisposedException("m_hKey");
            }
            else
            {
                if (m_hKey.IsInvalid)
                {
                    throw new System.ObjectDisposedException("m_hKey");
                }
                else
                {
                    if (m_hKey.IsClosed)
                    {
                        throw new System.ObjectDisposedException("m_hKey");
                    }

                }

            }

          
            uint cbData = 0;
            pbData = null;

            // A null buffer asks only for the size, and cbData then holds the byte count of this
            // parameter. If this query fails, pbData stays null.
            if (!NativeMethods.CryptGetKeyParam(m_hKey, dwParam, pbData, ref cbData, dwFlags))
            {
                return AtlMethods.AtlHresultFromLastError();
            }

            // The second call fills an array of exactly the reported size.
            pbData = new byte[cbData];

            if (!NativeMethods.CryptGetKeyParam(m_hKey, dwParam, pbData, ref cbData, dwFlags))
            {
                return AtlMethods.AtlHresultFromLastError();
            }

            return 0;
        }

        /// <summary>
        /// Get the key parameter dwParam for the key object and return it 
        /// into the buffer pbData using a DWORD
        /// </summary>
        /// <param name="dwParam">Which key you are referring</param>
        /// <param name="pbData">The data</param>
        /// <param name="dwFlags">A flag</param>
        /// <returns></returns>
        public int GetParam(
            uint dwParam,
            out uint pbData,
            uint dwFlags)
        {
            if (m_hKey == null)
            {
                throw new System.ObjectDisposedException("m_hKey");
            }
            else
            {
                if (m_hKey.IsInvalid)
                {
                    throw new System.ObjectDisposedException("m_hKey");
                }
                else
                {
                    if (m_hKey.IsClosed)
                    {
                        throw new System.ObjectDisposedException("m_hKey");
                    }

                }

            }

            
            // The value is a 4-byte DWORD, and cbData tells the call how much room there is.
            uint cbData = sizeof(uint);

            if (!NativeMethods.CryptGetKeyParam_DWORD(m_hKey, dwParam, out pbData, ref cbData, dwFlags))
            {
                return AtlMethods.AtlHresultFromLastError();
            }

            return 0;
        }

        /// <summary>
        /// Get the key parameter for the key, store it in a string
        /// </summary>
        /// <param name="dwParam"></param>
        /// <param name="pbData"></param>
        /// <param name="dwFlags"></param>
        /// <returns></returns>
        public int GetParamLPSTR(
            uint dwParam,
            out string pbData,
            uint dwFlags)
        {
            if (m_hKey == null)
            {
                throw new System.ObjectDisposedException("m_hKey");
            }
            else
            {
                if (m_hKey.IsInvalid)
                {
                    throw new System.ObjectDisposedException("m_hKey");
                }
                else
                {
                    if (m_hKey.IsClosed)
                    {
                        throw new System.ObjectDisposedException("m_hKey");
                    }

                }

            }              
            
            // 256 characters is the first guess. On ERROR_MORE_DATA, cbData holds the needed size,
            // the capacity is raised and the call is repeated.
            uint cbData = 256;

            System.Text.StringBuilder sbTemp = new StringBuilder((int)cbData);
            // Starts as an empty string so the out value is set even when an error code is
            // returned.
            pbData = "";

            if (!NativeMethods.CryptGetKeyParam_LPSTR(m_hKey, dwParam, sbTemp, ref cbData, dwFlags))
            {
                if (Marshal.GetLastWin32Error() == Win32Error.ERROR_MORE_DATA)
                {
                    // resize to required length
                    sbTemp.EnsureCapacity((int)cbData);

                    if (!NativeMethods.CryptGetKeyParam_LPSTR(m_hKey, dwParam, sbTemp, ref cbData, dwFlags))
                    {
                        return AtlMethods.AtlHresultFromLastError();
                    }
                }
                else
                {
                    return AtlMethods.AtlHresultFromLastError();
                }
            }

            pbData = sbTemp.ToString();

            return 0;
        }

        /// <summary>
        /// Customize various aspects of a key's operations
        /// </summary>
        /// <param name="dwParam"></param>
        /// <param name="pbData"></param>
        /// <param name="dwFlags"></param>
        /// <returns></returns>
        public int SetParam(
            uint dwParam,
            byte[] pbData,
            uint dwFlags)
        {
            if (m_hKey == null)
            {
                throw new System.ObjectDisposedException("m_hKey");
            }
            else
            {
                if (m_hKey.IsInvalid)
                {
                    throw new System.ObjectDisposedException("m_hKey");
                }
                else
                {
                    if (m_hKey.IsClosed)
                    {
                        throw new System.ObjectDisposedException("m_hKey");
                    }

                }

            }
                       
            if (!NativeMethods.CryptSetKeyParam(m_hKey, dwParam, pbData, dwFlags))
            {
                return AtlMethods.AtlHresultFromLastError();
            }

            return 0;

        }

        /// <summary>
        /// Customize various aspects of a key's operations
        /// </summary>
        /// <param name="dwParam"></param>
        /// <param name="pbData"></param>
        /// <param name="dwFlags"></param>
        /// <returns></returns>
        public int SetParam(
            uint dwParam,
            uint pbData,
            uint dwFlags)
        {
            if (m_hKey == null)
            {
                throw new System.ObjectDisposedException("m_hKey");
            }
            else
            {
                if (m_hKey.IsInvalid)
                {
                    throw new System.ObjectDisposedException("m_hKey");
                }
                else
                {
                    if (m_hKey.IsClosed)
                    {
                        throw new System.ObjectDisposedException("m_hKey");
                    }

                }

            }
            

            if (!NativeMethods.CryptSetKeyParam_DWORD(m_hKey, dwParam, ref pbData, dwFlags))
            {
                return AtlMethods.AtlHresultFromLastError();
            }

            return 0;
        }

        /// <summary>
        /// Customize various aspects of a key's operations
        /// </summary>
        /// <param name="dwParam"></param>
        /// <param name="pbData"></param>
        /// <param name="dwFlags"></param>
        /// <returns></returns>
        public int SetParamLPSTR(
            uint dwParam,
            string pbData,
            uint dwFlags)
        {
            if (m_hKey == null)
            {
                throw new System.ObjectDisposedException("m_hKey");
            }
            else
            {
                if (m_hKey.IsInvalid)
                {
                    throw new System.ObjectDisposedException("m_hKey");
                }
                else
                {
                    if (m_hKey.IsClosed)
                    {
                        throw new System.ObjectDisposedException("m_hKey");
                    }

                }

            }
            

            if (!NativeMethods.CryptSetKeyParam_LPSTR(m_hKey, dwParam, pbData, dwFlags))
            {
                return AtlMethods.AtlHresultFromLastError();
            }

            return 0;

        }

        /// <summary>
        /// Get the key algorithm identifier. 
		/// Understanding the algorithm identifiers is critical when you import a key using the high-level method.
        /// </summary>
		/// <param name="pAlgId"></param>
		/// <returns></returns>
		public int GetAlgId(out uint pAlgId)
		{
			return GetParam((uint)ParametersType.KP_ALGID, out pAlgId, 0);
		}

		/// <summary>
		/// Configure the algorithm identifier.
		/// </summary>
		/// <param name="AlgId"></param>
		/// <param name="dwFlags"></param>
		/// <returns></returns>
		public int SetAlgId(uint AlgId, uint dwFlags)
		{
			return this.SetParam((uint)ParametersType.KP_ALGID, AlgId, dwFlags);
		}

        /// <summary>
        /// Gets the block size of the cipher for the key. 
        /// </summary>
        /// <param name="pdwBlockLen"></param>
        /// <returns></returns>
        public int GetBlockLength(out uint pdwBlockLen)
        {
            return GetParam((uint)ParametersType.KP_BLOCKLEN, out pdwBlockLen, 0);
        }


        /// <summary>
        /// Get the key length for the current CSP
        /// </summary>
        /// <param name="pdwKeyLen"></param>
        /// <returns></returns>
        public int GetKeyLength(out uint pdwKeyLen)
        {
            return GetParam((uint)ParametersType.KP_KEYLEN, out pdwKeyLen, 0);
        }

        /// <summary>
		/// Retrieve and set the salt value.
        /// </summary>
        /// <param name="pbSalt"></param>
        /// <returns></returns>
        public int GetSalt(out byte[] pbSalt)
        {
            return GetParam((uint)ParametersType.KP_SALT, out pbSalt, 0);
        }

		/// <summary>
		/// Retrieve and set the salt value.
		/// </summary>
		/// <param name="pbSalt"></param>
		/// <returns></returns>
		public int SetSalt(byte[] pbSalt)
		{
			return SetParam((uint)ParametersType.KP_SALT, pbSalt, 0);
		}

        /// <summary>
        /// Gets the permissions for the key. 
		/// Typically, benign CSPs return the encryption and export permissions flags, 
		/// and Cryptography API (CryptoAPI) leaves the permissions enabled for unrestricted secret key blobs. 
		/// Some implementations allow all session keys to be exported by leaving the export permission enabled.
        /// </summary>
        /// <param name="pdwPerms"></param>
        /// <returns></returns>
        public int GetPermissions(out uint pdwPerms)
        {
            return GetParam((uint)ParametersType.KP_PERMISSIONS, out pdwPerms, 0);
        }

        /// <summary>
        /// Set the permissions for the key. 
		/// Typically, benign CSPs return the encryption and export permissions flags, 
		/// and Cryptography API (CryptoAPI) leaves the permissions enabled for unrestricted secret key blobs. 
		/// Some implementations allow all session keys to be exported by leaving the export permission enabled.
        /// </summary>
        /// <param name="dwPerms"></param>
        /// <returns></returns>
        public int SetPermissions(uint dwPerms)
        {
            return SetParam((uint)ParametersType.KP_PERMISSIONS, dwPerms, 0);
        }

        /// <summary>
		/// Retrieves the DSS/Diffie-Hellman P value 
        /// </summary>
        /// <param name="pbP"></param>
        /// <returns></returns>
        public int GetP(out byte[] pbP)
        {
            return GetParam((uint)ParametersType.KP_P, out pbP, 0);
        }

        /// <summary>
        /// Sets the DSS/Diffie-Hellman P value 
        /// </summary>
        /// <param name="pbP"></param>
        /// <returns></returns>
        public int SetP(byte[] pbP)
        {
            return SetParam((uint)ParametersType.KP_P, pbP, 0);
        }

        /// <summary>
		/// Retrieves the DSS/Diffie-Hellman Q value 
        /// </summary>
        /// <param name="pbQ"></param>
        /// <returns></returns>
        public int GetQ(out byte[] pbQ)
        {
            return GetParam((uint)ParametersType.KP_Q, out pbQ, 0);
        }

        /// <summary>
        /// Sets the DSS/Diffie-Hellman Q value 
        /// </summary>
        /// <param name="pbQ"></param>
        /// <returns></returns>
        public int SetQ(byte[] pbQ)
        {
            return SetParam((uint)ParametersType.KP_Q, pbQ, 0);
        }

        /// <summary>
        /// Retrieves the  DSS/Diffie-Hellman G value.
        /// </summary>
        /// <param name="pbG"></param>
        /// <returns></returns>
        public int GetG(out byte[] pbG)
        {
            return GetParam((uint)ParametersType.KP_G, out pbG, 0);
        }

        /// <summary>
        /// Sets the  DSS/Diffie-Hellman G value.
        /// </summary>
        /// <param name="pbG"></param>
        /// <returns></returns>
        public int SetG(byte[] pbG)
        {
            return SetParam((uint)ParametersType.KP_G, pbG, 0);
        }

        /// <summary>
        /// Sets the DSS X value. 
        /// </summary>
        /// <returns></returns>
        public int SetX()
        {
            return SetParam((uint)ParametersType.KP_X, null, 0);
        }

        /// <summary>
        /// Queries RC2 or RC4 key for the length of the effective encryption key.
        /// </summary>
        /// <param name="pdwEffKeyLen"></param>
        /// <returns></returns>
        public int GetEffKeyLen(out uint pdwEffKeyLen)
        {
            return GetParam((uint)ParametersType.KP_EFFECTIVE_KEYLEN, out pdwEffKeyLen, 0);
        }

        /// <summary>
        /// Sets the effective length (in bits) of the RC2 or RC4 encryption key.
        /// </summary>
        /// <param name="dwEffKeyLen"></param>
        /// <returns></returns>
        public int SetEffKeyLen(uint dwEffKeyLen)
        {
            return SetParam((uint)ParametersType.KP_EFFECTIVE_KEYLEN, dwEffKeyLen, 0);
        }

        /// <summary>
        /// Gets the padding mode for the key. 
        /// </summary>
        /// <param name="pdwPadding"></param>
        /// <returns></returns>
        public int GetPadding(out uint pdwPadding)
        {
            return GetParam((uint)ParametersType.KP_PADDING, out pdwPadding, 0);
        }

        /// <summary>
        /// Sets the padding mode for the key. 
        /// </summary>
        /// <param name="dwPadding"></param>
        /// <returns></returns>
        public int SetPadding(uint dwPadding)
        {
            return SetParam((uint)ParametersType.KP_PADDING, dwPadding, 0);
        }

        /// <summary>
        /// Gets the initialization vector (IV). 
        /// Once set, the value of the IV is reset to its initial value 
		/// every time the key encrypts any data. 
		/// An application can use the value of the IV for chaining between 
		/// successive encryptions by always calling CryptGetKeyParameters with the dwParam set to KP_IV 
		/// whenever the key encrypts or decrypts data.
        /// </summary>
        /// <param name="pbIV"></param>
        /// <returns></returns>
        public int GetIV(out byte[] pbIV)
        {
            return GetParam((uint)ParametersType.KP_IV, out pbIV, 0);
        }

        /// <summary>
        /// Sets the initialization vector (IV). 
        /// Once set, the value of the IV is reset to its initial value 
		/// every time the key encrypts any data. 
		/// An application can use the value of the IV for chaining between 
		/// successive encryptions by always calling CryptGetKeyParameters with the dwParam set to KP_IV 
		/// whenever the key encrypts or decrypts data.
        /// </summary>
        /// <param name="pbIV"></param>
        /// <returns></returns>
        public int SetIV(byte[] pbIV)
        {
            return SetParam((uint)ParametersType.KP_IV, pbIV, 0);
        }

        /// <summary>
        /// Gets the cipher mode for the key. 
        /// </summary>
        /// <param name="pdwMode"></param>
        /// <returns></returns>
        public int GetMode(out uint pdwMode)
        {
            return GetParam((uint)ParametersType.KP_MODE, out pdwMode, 0);
        }

        /// <summary>
        /// Sets the cipher mode for the key. 
        /// </summary>
        /// <param name="dwMode"></param>
        /// <returns></returns>
        public int SetMode(uint dwMode)
        {
            return SetParam((uint)ParametersType.KP_MODE, dwMode, 0);
        }

        /// <summary>
        /// Gets the number of bits to feed back when in feedback mode. 
        /// </summary>
        /// <param name="pdwModeBits"></param>
        /// <returns></returns>
        public int GetModeBits(out uint pdwModeBits)
        {
            return GetParam((uint)ParametersType.KP_MODE_BITS, out pdwModeBits, 0);
        }

        /// <summary>
        /// Sets the number of bits to feed back when in feedback mode. 
        /// </summary>
        /// <param name="dwModeBits"></param>
        /// <returns></returns>
        public int SetModeBits(uint dwModeBits)
        {
            return SetParam((uint)ParametersType.KP_MODE_BITS, dwModeBits, 0);
        }

        /// <summary>
        /// Returns the underlying handle of the cryptographic service provider (CSP) key.
        /// </summary>
        public HCRYPTKEY GetHandle
        {
            get
            {
                // Returns the held handle itself, not a copy. It stays owned by this object, is
                // null after Detach, and is not usable once this object is disposed or
                // uninitialized.
                return m_hKey;
            }
        }

        /// <summary>
        /// Get the KP_CERTIFICATE. is a X509 certificate.
        /// </summary>
        /// <param name="pbCertificate"></param>
        /// <returns></returns>
        public int GetCertificate(out byte[] pbCertificate)
        {
            return GetParam((uint)ParametersType.KP_CERTIFICATE, out pbCertificate, 0);
        }

        /// <summary>
        /// Set the KP_CERTIFICATE. This value is a X509 certificate.
        /// </summary>
        /// <param name="pbCertificate"></param>
        /// <returns></returns>
        public int SetCertificate(byte[] pbCertificate)
        {
            return SetParam((uint)ParametersType.KP_CERTIFICATE, pbCertificate, 0);
        }

        /// <summary>
        /// Get OID.
        /// </summary>
        /// <param name="Result">result</param>
        /// <returns>HRESULT</returns>
        public int GetHashOid(out string Result)
        {
            return GetParamLPSTR(KP_HASHOID, out Result, 0);
        }

        /// <summary>
        /// Set OID.
        /// </summary>
        /// <param name="Value"></param>
        /// <returns></returns>
        public int SetHashOid(string Value)
        {
            return SetParamLPSTR(KP_HASHOID, Value, 0);
        }

        /// <summary>
        /// Get DH Security OID.
        /// </summary>
        /// <param name="Result">result</param>
        /// <returns></returns>
        public int GetDhOid(out string Result)
        {
            return GetParamLPSTR(KP_DHOID, out Result, 0);
        }

        /// <summary>
        /// Set DH Security OID.
        /// </summary>
        /// <param name="Value"></param>
        /// <returns></returns>
        public int SetDhOid(string Value)
        {
            return SetParamLPSTR(KP_DHOID, Value, 0);
        }

        /// <summary>
        /// Get Cipher OID.
        /// </summary>
        /// <param name="Result">result</param>
        /// <returns></returns>
        public int GetCipherOid(out string Result)
        {
            return GetParamLPSTR(KP_CIPHEROID, out Result, 0);
        }

        /// <summary>
        /// Set Cipher OID.
        /// </summary>
        /// <param name="Value"></param>
        /// <returns></returns>
        public int SetCipherOid(string Value)
        {
            return SetParamLPSTR(KP_CIPHEROID, Value, 0);
        }

        /// <summary>
        /// Returns the key specification, either AT_EXCHANGE or AT_SIGNATURE. 
        /// Secret keys generated by means of the CryptGenKey function with the CRYPT_CREATE_SALT flag 
        /// set always return AT_SIGNATURE. This is because a session key can have some parameters changed, 
        /// such as the salt value or the effective key length, that can be used when the session key is exported. 
        /// Therefore, the key is considered to be as if it were freshly created.
        /// 
        /// Session keys created by CryptGenKey that do not use the CRYPT_CREATE_SALT flag always return AT_EXCHANGE 
        /// when CRYPT_KEY_EXPORT_SPEC is passed. Session keys not created by using CryptGenKey, whether imported 
        /// by means of a CryptImportKey call or pulled from asymmetric blobs, always return AT_SIGNATURE.
        /// </summary>
        /// <param name="pdwKeySpec"></param>
        /// <returns></returns>
        /// <remarks>The call will always succeed when used with key handles obtained using CryptGenKey or CryptAcquireKey. 
        /// Otherwise, the caller should ensure that the CSP has the required algorithm.</remarks>
        public int GetKeySpec(out uint pdwKeySpec)
        {
            // Callers see zero when the algorithm query fails.
            pdwKeySpec = 0;

            uint iAlgId;
            int nRetval = this.GetAlgId(out iAlgId);

            if (WinError.FAILED(nRetval))
                return nRetval;

            // The key spec is inferred from the algorithm class, not read from the key. A
            // signature-class algorithm gives AT_SIGNATURE, and every other class, data encryption
            // included, gives AT_KEYEXCHANGE.
            pdwKeySpec = WinCrypt.GET_ALG_CLASS(iAlgId) == (uint)AlgClass.ALG_CLASS_SIGNATURE ? (uint)KeySpec.AT_SIGNATURE : (uint)KeySpec.AT_KEYEXCHANGE;
            return nRetval;

        }




    }
}
