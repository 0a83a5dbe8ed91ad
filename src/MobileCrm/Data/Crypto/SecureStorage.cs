using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace MobileCrm.Data.Crypto
{
	/// <summary>
	/// Data kept encrypted in storage files with the device key of the configuration (LoadDatabaseEncryptionKey).
	/// </summary>
	public class SecureStorage
	{
		const string ScrambleKey = "MobileCrm.LoginInfo";
		readonly Configuration m_config;

		public SecureStorage(Configuration config)
		{
			m_config = config;
		}

		string Key
		{
			get { return Convert.ToBase64String(m_config.LoadDatabaseEncryptionKey()); }
		}

		public void ProtectData(string fileName, byte[] data)
		{
			var path = m_config.GetStoragePath(fileName);
			Directory.CreateDirectory(Path.GetDirectoryName(path));
			File.WriteAllBytes(path, EncryptedFile.Encrypt(data, Key));
		}

		/// <summary>
		/// The data of the file, or null when there is none (or it cannot be decrypted).
		/// </summary>
		public byte[] UnprotectData(string fileName)
		{
			var path = m_config.GetStoragePath(fileName);
			if (!File.Exists(path))
				return null;
			try
			{
				return EncryptedFile.Decrypt(File.ReadAllBytes(path), Key);
			}
			catch (CryptographicException)
			{
				return null;
			}
		}

		/// <summary>
		/// Gives the password that an external application left in the protected file (null when there is none);
		/// the file is used once.
		/// </summary>
		public void StartExternalPasswordDialog(string fileName, Action<string> passwordEntered)
		{
			string password = null;
			var data = UnprotectData(fileName);
			if (data != null)
			{
				password = Encoding.UTF8.GetString(data);
				File.Delete(m_config.GetStoragePath(fileName));
			}
			passwordEntered(password);
		}

		/// <summary>
		/// Reversibly hides a text (e.g. a saved password): encrypt gives base64 text, decrypt gives the text back
		/// (null for text that cannot be decrypted).
		/// </summary>
		public static string Scramble(string input, bool encrypt)
		{
			if (encrypt)
				return Convert.ToBase64String(EncryptedFile.Encrypt(Encoding.UTF8.GetBytes(input), ScrambleKey));
			try
			{
				return Encoding.UTF8.GetString(EncryptedFile.Decrypt(Convert.FromBase64String(input), ScrambleKey));
			}
			catch (FormatException)
			{
				return null;
			}
			catch (CryptographicException)
			{
				return null;
			}
		}
	}
}
