/*
 * Wraps one CryptoAPI hash handle, kept in m_hHash, and turns hashing, parameter queries, signing
 * and verification into calls that return an HRESULT: 0 on success, or the value from
 * AtlHresultFromLastError when the native call fails. Each method that uses the handle first
 * checks that it is not null, invalid or closed, and throws ObjectDisposedException if it is.
 * Constructors and Attach either take ownership of a given handle or hold a copy made with
 * CryptDuplicateHash. Detach hands the handle out and clears the field, so Dispose no longer frees
 * it. Outputs of variable length start with a 256-byte buffer, are retried once on
 * ERROR_MORE_DATA, and are trimmed to the length reported.
 */
using System;
using System.Runtime.InteropServices;

namespace Org.BouncyCastle.Crypto.CryptoApi
{
	public class CCryptHash : IDisposable
	{
		/// <summary>
		/// Owned hash handle. It is null after Detach or Uninitialize, and null after Attach if
		/// duplication failed.
		/// </summary>
		internal HCRYPTHASH m_hHash;

		public CCryptHash()
		{
			m_hHash = new HCRYPTHASH();
		}

		/// <summary>
		/// The new object gets its own duplicated handle, independent of the source. Duplicate
		/// returns null on native failure, so m_hHash can end up null here.
		/// </summary>
		public CCryptHash(CCryptHash hash)
		{
			if (hash == null)
			{
				throw new ArgumentNullException("hash");
			}

			m_hHash = hash.Duplicate();
		}

		public CCryptHash(HCRYPTHASH hHash, bool bTakeOwnership)
		{
			if (hHash == null)
			{
				throw new ArgumentNullException("hHash");
			}

			// A closed or invalid handle is rejected before it is taken or duplicated.
			if (hHash.IsInvalid || hHash.IsClosed)
			{
				throw new ObjectDisposedException("hHash");
			}

			if (bTakeOwnership)
			{
				m_hHash = hHash;
			}
			else
			{
				// Without ownership the handle is duplicated, so the caller keeps and disposes its
				// own handle. A failing HRESULT is raised as an exception; 0 throws nothing.
				int hr = HCRYPTHASH.CryptDuplicateHash(hHash, IntPtr.Zero, 0, out m_hHash);
				Marshal.ThrowExceptionForHR(hr);
			}
		}

		~CCryptHash()
		{
			Dispose(false);
		}

		/// <summary>
		/// Refuses to replace a live handle. Unlike the constructor, a failed duplication leaves
		/// m_hHash null instead of throwing.
		/// </summary>
		public void Attach(HCRYPTHASH hHash, bool bTakeOwnership)
		{
			if (m_hHash != null && !m_hHash.IsInvalid && !m_hHash.IsClosed)
			{
				throw new InvalidOperationException();
			}

			if (bTakeOwnership)
			{
				m_hHash = hHash;
			}
			else
			{
				m_hHash = null;
				int hr = HCRYPTHASH.CryptDuplicateHash(hHash, IntPtr.Zero, 0, out m_hHash);
				if (WinError.FAILED(hr))
				{
					m_hHash = null;
				}
			}
		}

		/// <summary>
		/// Gives the handle and its ownership to the caller. After this, methods that need the
		/// handle throw ObjectDisposedException.
		/// </summary>
		public HCRYPTHASH Detach()
		{
			HCRYPTHASH tmp = m_hHash;
			m_hHash = null;
			return tmp;
		}

		/// <summary>
		/// Returns a separate handle that the caller must dispose, or null if CryptDuplicateHash
		/// fails.
		/// </summary>
		public HCRYPTHASH Duplicate()
		{
			if (m_hHash == null || m_hHash.IsInvalid || m_hHash.IsClosed)
			{
				throw new ObjectDisposedException("m_hHash");
			}

			HCRYPTHASH hNew;
			int hr = HCRYPTHASH.CryptDuplicateHash(m_hHash, IntPtr.Zero, 0, out hNew);
			if (WinError.FAILED(hr))
			{
				return null;
			}
			return hNew;
		}

		/// <summary>
		/// Closes the handle and clears the field, then returns 0. A second call throws, because
		/// the field is now null.
		/// </summary>
		public int Uninitialize()
		{
			if (m_hHash == null || m_hHash.IsInvalid || m_hHash.IsClosed)
			{
				throw new ObjectDisposedException("m_hHash");
			}

			m_hHash.Close();
			m_hHash = null;

			return 0;
		}

		public int Detach(out HCRYPTHASH phHash)
		{
			phHash = m_hHash;
			m_hHash = null;

			return 0;
		}

		public void Dispose()
		{
			Dispose(true);
			GC.SuppressFinalize(this);
		}

		/// <summary>
		/// Disposes the handle whether or not disposing is set, and leaves the field unchanged.
		/// </summary>
		protected virtual void Dispose(bool disposing)
		{
			if (m_hHash != null && !m_hHash.IsInvalid)
			{
				m_hHash.Dispose();
			}
		}

		public int AddData(
			byte[] pbData,
			uint dwDataLen,
			uint dwFlags)
		{
			if (m_hHash == null || m_hHash.IsInvalid || m_hHash.IsClosed)
			{
				throw new ObjectDisposedException("m_hHash");
			}

			if (!NativeMethods.CryptHashData(m_hHash, pbData, dwDataLen, dwFlags))
			{
				return AtlMethods.AtlHresultFromLastError();
			}

			return 0;
		}

		public int AddString(
			string szData,
			uint dwFlags)
		{
			if (m_hHash == null || m_hHash.IsInvalid || m_hHash.IsClosed)
			{
				throw new ObjectDisposedException("m_hHash");
			}

			if (szData == null)
			{
				throw new ArgumentNullException("szData");
			}

			// The length is in bytes at two per UTF-16 character, with no terminator. For example,
			// "abc" hashes 6 bytes.
			uint dwLen = (uint)szData.Length * 2;
			if (!NativeMethods.CryptHashData_LPCWSTR(m_hHash, szData, dwLen, dwFlags))
			{
				return AtlMethods.AtlHresultFromLastError();
			}

			return 0;
		}

		public int GetParam(
			uint dwParam,
			out byte[] pbData,
			uint dwFlags)
		{
			if (m_hHash == null || m_hHash.IsInvalid || m_hHash.IsClosed)
			{
				throw new ObjectDisposedException("m_hHash");
			}

			uint dwLen = 256;
			pbData = new byte[dwLen];
			if (!NativeMethods.CryptGetHashParam(m_hHash, dwParam, pbData, ref dwLen, dwFlags))
			{
				// If the call fails with ERROR_MORE_DATA, the buffer is grown to the length reported
				// in dwLen and the call is retried once. On success the array is trimmed to dwLen,
				// for example 20 bytes for a 160-bit hash value.
				if (Win32Error.ERROR_MORE_DATA == Marshal.GetLastWin32Error())
				{
					Array.Resize<byte>(ref pbData, (int)dwLen);
					if (!NativeMethods.CryptGetHashParam(m_hHash, dwParam, pbData, ref dwLen, dwFlags))
					{
						return AtlMethods.AtlHresultFromLastError();
					}
				}
				else
				{
					return AtlMethods.AtlHresultFromLastError();
				}
			}
			// Trims the buffer to the length actually written.
			Array.Resize<byte>(ref pbData, (int)dwLen);
			return 0;
		}

		public int GetParam(
			uint dwParam,
			out uint pbData,
			uint dwFlags)
		{
			if (m_hHash == null || m_hHash.IsInvalid || m_hHash.IsClosed)
			{
				throw new ObjectDisposedException("m_hHash");
			}

			// A DWORD parameter has a fixed 4-byte size, so no retry is needed.
			uint dwLen = sizeof(uint);
			if (!NativeMethods.CryptGetHashParam_DWORD(m_hHash, dwParam, out pbData, ref dwLen, dwFlags))
			{
				return AtlMethods.AtlHresultFromLastError();
			}
			return 0;
		}

		public int SetParam(
			uint dwParam,
			byte[] pbData,
			uint dwFlags)
		{
			if (m_hHash == null || m_hHash.IsInvalid || m_hHash.IsClosed)
			{
				throw new ObjectDisposedException("m_hHash");
			}

			if (!NativeMethods.CryptSetHashParam(m_hHash, dwParam, pbData, dwFlags))
			{
				return AtlMethods.AtlHresultFromLastError();
			}

			return 0;
		}

		public int GetAlgId(
			out uint pAlgId)
		{
			return GetParam(NativeMethods.HP_ALGID, out pAlgId, 0);
		}

		public int GetSize(
			out uint pdwSize)
		{
			return GetParam(NativeMethods.HP_HASHSIZE, out pdwSize, 0);
		}

		public int GetValue(
			out byte[] pBuf)
		{
			return GetParam(NativeMethods.HP_HASHVAL, out pBuf, 0);
		}

		public int SetValue(
			byte[] pBuf)
		{
			return SetParam(NativeMethods.HP_HASHVAL, pBuf, 0);
		}

		public int Sign(
			out byte[] pbSignature,
			uint dwFlags,
			uint dwKeySpec)
		{
			if (m_hHash == null || m_hHash.IsInvalid || m_hHash.IsClosed)
			{
				throw new ObjectDisposedException("m_hHash");
			}

			uint dwLen = 256;
			pbSignature = new byte[dwLen];

			// No description string is passed. The same 256-byte grow-and-retry pattern as
			// GetParam is used for the signature.
			if (!NativeMethods.CryptSignHash(m_hHash, dwKeySpec, null, dwFlags, pbSignature, ref dwLen))
			{
				if (Win32Error.ERROR_MORE_DATA == Marshal.GetLastWin32Error())
				{
					Array.Resize<byte>(ref pbSignature, (int)dwLen);
					if (!NativeMethods.CryptSignHash(m_hHash, dwKeySpec, null, dwFlags, pbSignature, ref dwLen))
					{
						return AtlMethods.AtlHresultFromLastError();
					}
				}
				else
				{
					return AtlMethods.AtlHresultFromLastError();
				}
			}

			Array.Resize<byte>(ref pbSignature, (int)dwLen);

			return 0;
		}

		public int VerifySignature(
			byte[] pbSignature,
			CCryptKey PubKey,
			uint dwFlags)
		{
			if (m_hHash == null || m_hHash.IsInvalid || m_hHash.IsClosed)
			{
				throw new ObjectDisposedException("m_hHash");
			}

			if (PubKey == null)
			{
				throw new ArgumentNullException("PubKey");
			}

			// The signature is first tried in the caller's byte order, then reversed. Only the
			// second attempt's error is returned.
			if (!NativeMethods.CryptVerifySignature(m_hHash, pbSignature, (uint)pbSignature.Length,
				PubKey.GetHandle, null, dwFlags))
			{
				// The reversal is done on a copy, so the caller's array keeps its order.
				pbSignature = (byte[])pbSignature.Clone();
				Array.Reverse(pbSignature);
				if (!NativeMethods.CryptVerifySignature(m_hHash, pbSignature, (uint)pbSignature.Length,
					PubKey.GetHandle, null, dwFlags))
				{
					return AtlMethods.AtlHresultFromLastError();
				}
			}

			return 0;
		}

		public HCRYPTHASH GetHandle
		{
			get { return m_hHash; }
		}
	}
}
