/*
 * Encrypts and decrypts byte buffers with AES in CCM mode through Bouncy Castle, using a key and a
 * 13-byte nonce held by each instance. A static constructor picks a process-wide default key from
 * the command line. Constructors that take no key keep that default, while the others set their
 * own. Three of the four constructors build the nonce from a PAN id, short address and frame
 * count, so both sides must pass the same three values and key for decryption to match encryption.
 */
using System;
using ApplicationSuiteLibrary;
using Org.BouncyCastle.Crypto.Engines;
using Org.BouncyCastle.Crypto.Modes;
using Org.BouncyCastle.Crypto.Parameters;

namespace Crypto
{
	public class BouncyCrypto
	{
		static ByteArray DefaultKey { get; set; }
		/// <summary>
		/// Set from DefaultKey when each instance is created, which happens after the static
		/// constructor has run; the constructors that take a key then replace it.
		/// </summary>
		ByteArray Key { get; set; } = DefaultKey;
		ByteArray Vector { get; set; }

		static BouncyCrypto()
		{
			CommandLineArguments args = new CommandLineArguments();
			// When the key argument is missing, or present with an empty value, a fixed fallback
			// string is parsed instead; a supplied value uses '.' between bytes, unlike the
			// space-separated string on this branch.
			if (!args.Exists("key"))
			{
				DefaultKey = new ByteArray("00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00",
									' ');
			}
			else
			{
				string value = args.GetString("key", "");
				if (value.Length == 0)
				{
					value = @"00.00.00.00.00.00.00.00.00.00.00.00.00.00.00.00";
				}
				DefaultKey = new ByteArray(value, '.');
			}
		}

		public BouncyCrypto(ByteArray panId,
							ByteArray shortAddress,
							int frameCount)
		{
			// Nonce layout is PAN id high then low byte, short address high then low, those four
			// bytes repeated, frame count most significant byte first, then a trailing 5. With
			// panId 0x1234 and shortAddress 0x0001, bytes 0 to 7 are 12 34 00 01 12 34 00 01.
			Vector = new ByteArray(13);
			int j = 0;
			// Element 1 is written before element 0, so each two-byte input lands reversed; both
			// inputs need at least two bytes.
			Vector.Data[j++] = panId.Data[1];
			Vector.Data[j++] = panId.Data[0];
			Vector.Data[j++] = shortAddress.Data[1];
			Vector.Data[j++] = shortAddress.Data[0];
			Vector.Data[j++] = panId.Data[1];
			Vector.Data[j++] = panId.Data[0];
			Vector.Data[j++] = shortAddress.Data[1];
			Vector.Data[j++] = shortAddress.Data[0];
			// On a little-endian host, indexes 3 down to 0 give most significant byte first, so
			// frameCount 258 becomes 00 00 01 02.
			byte[] frameCountData = BitConverter.GetBytes(frameCount);
			Vector.Data[j++] = frameCountData[3];
			Vector.Data[j++] = frameCountData[2];
			Vector.Data[j++] = frameCountData[1];
			Vector.Data[j++] = frameCountData[0];
			Vector.Data[j++] = 5;
		}

		public BouncyCrypto(ushort panId,
							ushort shortAddress,
							int frameCount)
		{
			Vector = new ByteArray(13);
			int j = 0;
			// BitConverter returns host byte order, so on a little-endian host element 1 is the
			// high byte.
			byte[] data = BitConverter.GetBytes(panId);
			Vector.Data[j++] = data[1];
			Vector.Data[j++] = data[0];
			data = BitConverter.GetBytes(shortAddress);
			Vector.Data[j++] = data[1];
			Vector.Data[j++] = data[0];
			data = BitConverter.GetBytes(panId);
			Vector.Data[j++] = data[1];
			Vector.Data[j++] = data[0];
			data = BitConverter.GetBytes(shortAddress);
			Vector.Data[j++] = data[1];
			Vector.Data[j++] = data[0];
			byte[] frameCountData = BitConverter.GetBytes(frameCount);
			Vector.Data[j++] = frameCountData[3];
			Vector.Data[j++] = frameCountData[2];
			Vector.Data[j++] = frameCountData[1];
			Vector.Data[j++] = frameCountData[0];
			Vector.Data[j++] = 5;
		}

		public BouncyCrypto(ByteArray key,
							ushort panId,
							ushort shortAddress,
							int frameCount)
		{
			Key = new ByteArray(key);
			Vector = new ByteArray(13);
			int j = 0;
			byte[] data = BitConverter.GetBytes(panId);
			Vector.Data[j++] = data[1];
			Vector.Data[j++] = data[0];
			data = BitConverter.GetBytes(shortAddress);
			Vector.Data[j++] = data[1];
			Vector.Data[j++] = data[0];
			data = BitConverter.GetBytes(panId);
			Vector.Data[j++] = data[1];
			Vector.Data[j++] = data[0];
			data = BitConverter.GetBytes(shortAddress);
			Vector.Data[j++] = data[1];
			Vector.Data[j++] = data[0];
			byte[] frameCountData = BitConverter.GetBytes(frameCount);
			Vector.Data[j++] = frameCountData[3];
			Vector.Data[j++] = frameCountData[2];
			Vector.Data[j++] = frameCountData[1];
			Vector.Data[j++] = frameCountData[0];
			Vector.Data[j++] = 5;
		}

		/// <summary>
		/// The given nonce is used as is; CCM accepts nonces of 7 to 13 bytes.
		/// </summary>
		public BouncyCrypto(ByteArray key,
							ByteArray vector)
		{
			Key = new ByteArray(key);
			Vector = new ByteArray(vector);
		}

		public ByteArray Encrypt(ByteArray ba)
		{
			ByteArray encodedData = null;

			CcmBlockCipher modeBlockCipher = new CcmBlockCipher(new AesFastEngine());
			// A 32-bit MAC size appends a 4-byte tag, so the output is 4 bytes longer than the
			// input; no associated data is authenticated.
			CcmParameters modeCipherParameters = new CcmParameters(new
				KeyParameter(Key.Data),
				32,
				Vector.Data,
				null);
			modeBlockCipher.Init(true, modeCipherParameters);

			byte[] cipherText = new byte[modeBlockCipher.GetOutputSize(ba.Length)];
			int position = modeBlockCipher.ProcessBytes(ba.Data,
													      0,
													      ba.Length,
													      cipherText,
													      0);
			// DoFinal writes the remaining output after position, including the tag.
			modeBlockCipher.DoFinal(cipherText, position);

			encodedData = new ByteArray(cipherText);

			return encodedData;
		}

		public ByteArray Decrypt(ByteArray encodedData)
		{
			ByteArray ba = null;

			CcmBlockCipher modeBlockCipher = new CcmBlockCipher(new
																AesFastEngine());
			// Decryption needs the same key, nonce and MAC size as Encrypt, and the output buffer
			// comes out 4 bytes shorter than the input.
			CcmParameters modeCipherParameters = new CcmParameters(new
				KeyParameter(Key.Data),
				32,
				Vector.Data,
				null);
			modeBlockCipher.Init(false, modeCipherParameters);

			byte[] plainText = new byte[modeBlockCipher.GetOutputSize(encodedData.Length)];
			int position = modeBlockCipher.ProcessBytes(encodedData.Data,
													      0,
													      encodedData.Length,
													      plainText,
													      0);
			// DoFinal checks the tag and throws InvalidCipherTextException on a mismatch, so a
			// wrong key or nonce, or altered data, fails here.
			modeBlockCipher.DoFinal(plainText, position);

			ba = new ByteArray(plainText);

			return ba;
		}
	}
}
