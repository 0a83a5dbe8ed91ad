using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace MobileCrm.Data.Crypto
{
	/// <summary>
	/// Password based encryption of streams (AES-256-CBC, key from PBKDF2 over the password; the stream starts
	/// with the 16 byte salt and the 16 byte IV), random bytes and HMAC-SHA256.
	/// </summary>
	public static class EncryptedFile
	{
		const int SaltSize = 16;
		const int Iterations = 10000;

		public static byte[] GetRandomBytes(int length)
		{
			var bytes = new byte[length];
			using (var rng = RandomNumberGenerator.Create())
				rng.GetBytes(bytes);
			return bytes;
		}

		/// <summary>
		/// HMAC-SHA256 keyed by the UTF-8 key over salt followed by data.
		/// </summary>
		public static byte[] CalculateHMACSHA256(string key, byte[] salt, byte[] data)
		{
			using (var hmac = new HMACSHA256(Encoding.UTF8.GetBytes(key ?? string.Empty)))
			{
				hmac.TransformBlock(salt, 0, salt.Length, null, 0);
				hmac.TransformFinalBlock(data, 0, data.Length);
				return hmac.Hash;
			}
		}

		static Aes CreateAes(string password, byte[] salt, byte[] iv)
		{
			var aes = Aes.Create();
			aes.Mode = CipherMode.CBC;
			aes.Padding = PaddingMode.PKCS7;
			using (var kdf = new Rfc2898DeriveBytes(password, salt, Iterations))
				aes.Key = kdf.GetBytes(32);
			aes.IV = iv;
			return aes;
		}

		/// <summary>
		/// A stream that encrypts what is written into output; disposing it writes the final block.
		/// </summary>
		public static Stream CreateEncryptStream(Stream output, string password)
		{
			var salt = GetRandomBytes(SaltSize);
			var iv = GetRandomBytes(16);
			output.Write(salt, 0, salt.Length);
			output.Write(iv, 0, iv.Length);
			var aes = CreateAes(password, salt, iv);
			return new CryptoStream(output, aes.CreateEncryptor(), CryptoStreamMode.Write);
		}

		/// <summary>
		/// A stream reading the decrypted content of input (written by CreateEncryptStream with the same password).
		/// </summary>
		public static Stream CreateDecryptStream(Stream input, string password)
		{
			var salt = ReadExactly(input, SaltSize);
			var iv = ReadExactly(input, 16);
			var aes = CreateAes(password, salt, iv);
			return new CryptoStream(input, aes.CreateDecryptor(), CryptoStreamMode.Read);
		}

		static byte[] ReadExactly(Stream input, int count)
		{
			var buffer = new byte[count];
			int read = 0;
			while (read < count)
			{
				int n = input.Read(buffer, read, count - read);
				if (n <= 0)
					throw new CryptographicException("The encrypted data is too short.");
				read += n;
			}
			return buffer;
		}

		public static byte[] Encrypt(byte[] data, string password)
		{
			var buffer = new MemoryStream();
			using (var stream = CreateEncryptStream(buffer, password))
				stream.Write(data, 0, data.Length);
			return buffer.ToArray();
		}

		public static byte[] Decrypt(byte[] data, string password)
		{
			using (var stream = CreateDecryptStream(new MemoryStream(data), password))
			using (var result = new MemoryStream())
			{
				stream.CopyTo(result);
				return result.ToArray();
			}
		}
	}
}
