using System;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace TelvoLia.Common.Extensions;

/// <summary>
/// Crypto extensions methods.
/// </summary>
public static class CryptoExtensions
{
	extension(byte[] value)
	{
		public string SHA1Hash
		{
			get
			{
				if (value == null)
				{
					throw new ArgumentNullException(nameof(value));
				}

				using (var algo = SHA1.Create())
				{
					// The hash is written as lowercase hex, two characters per byte, giving 40
					// characters.
					return string.Concat(algo.ComputeHash(value).Select(item => item.ToString("x2")));
				}
			}
		}
	}

	extension(string value)
	{
		public string SHA1Hash
		{
			get
			{
				// The string is hashed as UTF-8 bytes.
				return Encoding.UTF8.GetBytes(value).SHA1Hash;
			}
		}

		/// <summary>
		/// Converts the string to an array of bytes.
		/// </summary>
		public byte[] Bytes
		{
			get
			{
				return Encoding.UTF8.GetBytes(value);
			}
		}
	}

	/// <summary>
	/// Encrypts the data with the current user's data protection key. 
	/// </summary>
	public static string Encrypt(this string value, string? entropy = null)
	{
		// Only the same Windows user, with the same entropy, can decrypt the result.
		return Convert.ToBase64String(ProtectedData.Protect(value.Bytes
			, entropy != null ? entropy.Bytes : null, DataProtectionScope.CurrentUser));
	}

	/// <summary>
	/// Decrypts the data with the current user's data protection key. 
	/// </summary>
	public static string Decrypt(this string value, string? entropy = null)
	{
		// The entropy must match the value given to Encrypt, or Unprotect throws; invalid Base64
		// throws FormatException.
		return Encoding.UTF8.GetString(ProtectedData.Unprotect(Convert.FromBase64String(value), entropy != null ? entropy.Bytes : null, DataProtectionScope.CurrentUser));
	}
}
