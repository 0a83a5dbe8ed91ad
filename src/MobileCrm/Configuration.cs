/*
 * Holds the process-wide application settings, the storage folder helpers and the lookup of
 * configuration files. Initialize must run first; until then Instance is null. Every
 * storage-relative name goes through GetStoragePath under StorageDirectory. Settings and
 * SecuritySettings load lazily from XML on first access and stay cached; ReloadPassword drops the
 * settings cache, and saving the settings also writes a signed hash file when a password is
 * usable. Every configuration lookup goes through OpenConfig, and the integration configs cached
 * here are dropped whenever CustomizationDirectory changes or Wipe runs.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Xml.Serialization;
using MobileCrm.Data;

namespace MobileCrm
{
	/// <summary>
	/// The application's storage folder and files, its settings, and its configuration files: the
	/// customization folder (downloaded into the storage folder), a legacy configuration zip, and the
	/// application's content files, searched in that order.
	/// </summary>
	public class Configuration
	{
		/// <summary>
		/// Names relative to the storage folder; Wipe keeps only SettingsFile and
		/// SecuritySettingsFile, so the hash and key files are deleted with the user's data.
		/// </summary>
		const string SettingsFile = "CrmLoginInfo.xml";
		const string SecuritySettingsFile = "SecuritySettings.xml";
		const string SettingsHashFile = "CrmLoginInfo.hash";
		const string DatabaseKeyFile = "Database.key";
		const string DatabaseScriptFile = "Database.sqlite";

		public enum DiscountCalculationMethodEnum
		{
			PricePerUnit = 1
		}

		/// <summary>
		/// Assigned only by Initialize; reading it earlier gives null.
		/// </summary>
		public static Configuration Instance { get; private set; }

		/// <summary>Storage folder: a name under the user's local application data, or a full path.</summary>
		public static string StorageFolderName { get; set; }

		public static bool AsyncOffline { get; set; }
		public static bool IsDataReadOnly { get; set; }
		public static readonly StringComparer StringComparer = System.StringComparer.OrdinalIgnoreCase;
		public static IDictionary<string, object> MDMConfig { get; set; }
		public static Func<string> GetMDMStatus { get; set; }

		readonly Assembly m_assembly;
		readonly Type m_settingsType;
		readonly Func<LoginInfo, IIdentityProvider> m_identityProviderFactory;
		LoginInfo m_settings;
		ApplicationSecuritySettings m_securitySettings;
		/// <summary>
		/// Keyed by normalized zip entry names, compared case-insensitively; stays null until
		/// InitializeLegacyConfig runs, and OpenLegacy then finds nothing.
		/// </summary>
		Dictionary<string, byte[]> m_legacyConfig;
		/// <summary>
		/// Lazy caches filled by the Exchange, Google and AIVision getters; cleared by the
		/// CustomizationDirectory setter and Wipe so the next access reloads against the current
		/// folder.
		/// </summary>
		Data.Integration.Config m_exchange, m_google;
		Data.Integration.AIVision.AIVisionConfiguration m_aiVision;
		string m_customizationDirectory;

		Configuration(Assembly entryAssembly, object applicationContext, Type settingsType, Func<LoginInfo, IIdentityProvider> identityProviderFactory)
		{
			m_assembly = entryAssembly;
			ApplicationContext = applicationContext;
			m_settingsType = settingsType;
			m_identityProviderFactory = identityProviderFactory;
		}

		/// <summary>
		/// A null storageFolderName keeps the previous StorageFolderName; calling again replaces
		/// Instance with a new object whose caches are empty.
		/// </summary>
		public static void Initialize(Assembly entryAssembly, object applicationContext, Type settingsType, Func<LoginInfo, IIdentityProvider> identityProviderFactory = null, string storageFolderName = null)
		{
			if (storageFolderName != null)
				StorageFolderName = storageFolderName;
			Instance = new Configuration(entryAssembly, applicationContext, settingsType, identityProviderFactory);
		}

		public object ApplicationContext { get; private set; }

		#region Application

		public string AssemblyName { get { return m_assembly.GetName().Name; } }
		public string ApplicationVersion { get { return GetAssemblyVersion(m_assembly); } }
		public string ApplicationEdition { get { return "Windows"; } }
		public string GetPlatform() { return Environment.OSVersion.Platform.ToString(); }

		public static string GetAssemblyVersion(Assembly assembly)
		{
			return assembly.GetName().Version.ToString();
		}

		public static byte[] SHA1ComputeHash(byte[] data)
		{
			using (var sha = SHA1.Create())
				return sha.ComputeHash(data);
		}

		/// <summary>Base64 SHA-1 of key and data together.</summary>
		public static string CalculateHash(string key, string data)
		{
			// Key and data are joined with no separator and hashed as UTF-8; the 20-byte SHA-1
			// digest always encodes to 28 Base64 characters.
			return Convert.ToBase64String(SHA1ComputeHash(Encoding.UTF8.GetBytes(key + data)));
		}

		/// <summary>The license servers to ask, in order; a setting can name this machine's own.</summary>
		public static string[] GetLicenseServers(string preferred)
		{
			// The preferred server comes first, then the MOBILECRM_LICENSE_SERVER environment
			// variable; the array is empty when neither is set, and a server given both ways
			// appears twice.
			var servers = new List<string>();
			if (!string.IsNullOrEmpty(preferred))
				servers.Add(preferred);
			string configured = Environment.GetEnvironmentVariable("MOBILECRM_LICENSE_SERVER");
			if (!string.IsNullOrEmpty(configured))
				servers.Add(configured);
			return servers.ToArray();
		}

		#endregion

		#region State

		public bool IsOnline { get; set; }
		public bool IsBackgroundSync { get; set; }
		public bool IsReportSync { get; set; }
		public string ProjectVersion { get; set; }
		public string LegacyVersion { get; set; }
		public int CustomizationLevel { get; set; }
		public object GlobalConstants { get; set; }
		public string ExternalPasswordFileName { get { return GetStoragePath("ExternalPassword.txt"); } }

		public Data.Integration.Config Exchange
		{
			// A null result from Load is not cached, since ?? tries Load again on the next access.
			get { return m_exchange ?? (m_exchange = Data.Integration.Config.Load(this, "Exchange")); }
		}

		public Data.Integration.Config Google
		{
			get { return m_google ?? (m_google = Data.Integration.Config.Load(this, "Google")); }
		}

		public Data.Integration.AIVision.AIVisionConfiguration AIVision
		{
			get { return m_aiVision ?? (m_aiVision = new Data.Integration.AIVision.AIVisionConfiguration()); }
		}

		#endregion

		#region Storage

		public string StorageDirectory
		{
			get
			{
				// Null or empty falls back to the entry assembly's name.
				string name = string.IsNullOrEmpty(StorageFolderName) ? AssemblyName : StorageFolderName;
				// When StorageFolderName is a rooted path, Path.Combine returns it unchanged,
				// which is how a full path replaces the local application data folder.
				return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), name);
			}
		}

		public string GetStoragePath(string name)
		{
			// A null name yields the storage folder itself.
			return Path.Combine(StorageDirectory, name ?? "");
		}

		/// <summary>Makes sure the storage folder (and the folder of the given file) exists.</summary>
		public void PrepareStorage(string fileName)
		{
			// For "Forms/a.xml" this creates StorageDirectory/Forms; for a plain file name it
			// creates the storage folder.
			Directory.CreateDirectory(Path.GetDirectoryName(GetStoragePath(fileName)));
		}

		public bool FileExists(string name) { return File.Exists(GetStoragePath(name)); }
		public bool DirectoryExists(string name) { return Directory.Exists(GetStoragePath(name)); }
		public void CreateDirectory(string name) { Directory.CreateDirectory(GetStoragePath(name)); }

		public void DeleteFile(string name)
		{
			string path = GetStoragePath(name);
			if (File.Exists(path))
				File.Delete(path);
		}

		public void MoveFile(string from, string to)
		{
			// The target is removed first because File.Move throws when the destination already
			// exists.
			DeleteFile(to);
			File.Move(GetStoragePath(from), GetStoragePath(to));
		}

		/// <summary>Names of the files in a storage subfolder (the storage folder itself when null).</summary>
		public string[] GetFiles(string directory = null)
		{
			string dir = GetStoragePath(directory);
			if (!Directory.Exists(dir))
				return new string[0];
			// Returns bare file names of the top level only; subfolders are not searched.
			return Directory.GetFiles(dir).Select(Path.GetFileName).ToArray();
		}

		public Stream OpenFile(string name, FileMode mode)
		{
			string path = GetStoragePath(name);
			// Open and Truncate require an existing file, so only the other modes create the
			// folder.
			if (mode != FileMode.Open && mode != FileMode.Truncate)
				Directory.CreateDirectory(Path.GetDirectoryName(path));
			// FileMode.Append is accepted by FileStream only with write-only access;
			// FileShare.Read lets other readers open the file meanwhile.
			return new FileStream(path, mode, mode == FileMode.Append ? FileAccess.Write : FileAccess.ReadWrite, FileShare.Read);
		}

		public StreamReader OpenStorageReader(string name)
		{
			return new StreamReader(GetStoragePath(name), Encoding.UTF8);
		}

		public StreamWriter OpenStorageWriter(string name, bool append)
		{
			string path = GetStoragePath(name);
			Directory.CreateDirectory(Path.GetDirectoryName(path));
			// UTF8Encoding(false) writes no byte order mark.
			return new StreamWriter(path, append, new UTF8Encoding(false));
		}

		/// <summary>Opens a content file shipped with the application (relative to its folder).</summary>
		public Stream OpenContentFile(string relativePath, bool throwIfMissing)
		{
			// Backslashes in the relative path are turned into the platform separator so
			// Windows-style paths resolve on any platform.
			string path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, relativePath.Replace('\\', Path.DirectorySeparatorChar));
			if (!File.Exists(path))
			{
				if (throwIfMissing)
					throw new FileNotFoundException("Content file not found", relativePath);
				return null;
			}
			return File.OpenRead(path);
		}

		static string TempDirectory
		{
			get { return Path.Combine(Path.GetTempPath(), "MobileCrm"); }
		}

		public static string GetTempFilePath(string name)
		{
			// The temp folder is created on every call, since CleanupTempFiles may have deleted
			// it.
			Directory.CreateDirectory(TempDirectory);
			return Path.Combine(TempDirectory, name);
		}

		public static void CleanupTempFiles()
		{
			// Files still in use stop the recursive delete; IO and access errors are swallowed,
			// leaving the folder partly removed instead of throwing.
			try
			{
				if (Directory.Exists(TempDirectory))
					Directory.Delete(TempDirectory, true);
			}
			catch (IOException)
			{
			}
			catch (UnauthorizedAccessException)
			{
			}
		}

		/// <summary>Deletes the user's data: storage files and folders except the settings, which are reset.</summary>
		public void Wipe()
		{
			// The in-memory state is reset first, then files are deleted, then the two kept files
			// are rewritten so they hold the reset state.
			Settings.Wipe();
			SecuritySettings.Wipe();
			CustomizationDirectory = null;
			ProjectVersion = null;
			CustomizationLevel = 0;
			m_exchange = m_google = null;
			m_aiVision = null;
			string dir = StorageDirectory;
			if (Directory.Exists(dir))
			{
				foreach (var f in Directory.GetFiles(dir))
				{
					string n = Path.GetFileName(f);
					// The comparison is exact and case-sensitive, so only these two names survive.
					if (n != SettingsFile && n != SecuritySettingsFile)
						File.Delete(f);
				}
				// Subfolders, including the downloaded customization, are removed recursively.
				foreach (var d in Directory.GetDirectories(dir))
					Directory.Delete(d, true);
			}
			SaveSettings(false);
			SaveSecuritySettings();
		}

		#endregion

		#region Settings

		public LoginInfo Settings
		{
			get
			{
				if (m_settings == null)
				{
					LoginInfo s = null;
					if (FileExists(SettingsFile))
					{
						try
						{
							// The raw bytes are read once so the hash is computed over exactly
							// what was deserialized.
							byte[] data = File.ReadAllBytes(GetStoragePath(SettingsFile));
							using (var r = new StreamReader(new MemoryStream(data), Encoding.UTF8))
								s = (LoginInfo)new XmlSerializer(m_settingsType).Deserialize(r);
							s.FileHash = SHA1ComputeHash(data);
							if (FileExists(SettingsHashFile))
								s.StoredFileHash = File.ReadAllText(GetStoragePath(SettingsHashFile));
						}
						catch (InvalidOperationException)
						{
						}
					}
					// A missing file or one XmlSerializer rejects (InvalidOperationException)
					// gives a default instance of m_settingsType; other IO errors propagate.
					s = s ?? (LoginInfo)Activator.CreateInstance(m_settingsType);
					// The identity provider is attached each time the settings are loaded,
					// including after ReloadPassword.
					if (m_identityProviderFactory != null)
						s.IdentityProvider = m_identityProviderFactory(s);
					m_settings = s;
				}
				return m_settings;
			}
		}

		/// <param name="saveProtected">also encrypt the protected settings again with the current password</param>
		public void SaveSettings(bool saveProtected = false)
		{
			var s = Settings;
			if (saveProtected && !string.IsNullOrEmpty(s.Password))
				s.SerializeProtectedSettings(s.Password);
			// Runs before serialization so the XML includes its result.
			s.UpdateLegacyPassword();
			var buffer = new MemoryStream();
			using (var w = new StreamWriter(buffer, new UTF8Encoding(false)))
				new XmlSerializer(m_settingsType).Serialize(w, s);
			// MemoryStream.ToArray still works after the writer disposed the stream, and these
			// bytes are both written and hashed.
			byte[] data = buffer.ToArray();
			PrepareStorage(SettingsFile);
			File.WriteAllBytes(GetStoragePath(SettingsFile), data);
			// The file's hash is signed with the password (VerifyFileHash); without a usable password (none in memory, or
			// forgotten while the login screen asks for it) the last signed hash stays.
			if (s.CanUsePassword)
			{
				s.SignFileHash(SHA1ComputeHash(data), s.Password);
				File.WriteAllText(GetStoragePath(SettingsHashFile), s.StoredFileHash);
			}
		}

		/// <summary>Forgets the loaded settings and loads them again, unlocking the protected part with the password.</summary>
		public void ReloadPassword(string password)
		{
			m_settings = null;
			// Reading Settings here reloads from disk; a null password uses the one held by the
			// freshly loaded settings.
			Settings.LoadProtectedSettings(password ?? Settings.Password);
		}

		/// <summary>Encrypts the protected settings with the new password and stores the password's hash.</summary>
		public void PasswordChanged(string oldPassword, string newPassword)
		{
			ProtectedSettings.PasswordChanged(Settings, oldPassword, newPassword);
			SaveSettings(false);
		}

		/// <summary>Stores the settings' current password (as its hash) and protected data; without a password in memory the stored hash stays.</summary>
		public void UpdateSavedPassword(LoginInfo settings)
		{
			if (!string.IsNullOrEmpty(settings.Password))
				settings.SetPassword(settings.Password);
			SaveSettings(false);
		}

		public ApplicationSecuritySettings SecuritySettings
		{
			get
			{
				if (m_securitySettings == null)
				{
					if (FileExists(SecuritySettingsFile))
					{
						try
						{
							using (var r = OpenStorageReader(SecuritySettingsFile))
								m_securitySettings = (ApplicationSecuritySettings)new XmlSerializer(typeof(ApplicationSecuritySettings)).Deserialize(r);
						}
						catch (InvalidOperationException)
						{
						}
					}
					// A missing or unreadable file gives default security settings; the cache then
					// lasts for the Configuration's lifetime.
					m_securitySettings = m_securitySettings ?? new ApplicationSecuritySettings();
				}
				return m_securitySettings;
			}
		}

		public void SaveSecuritySettings()
		{
			using (var w = OpenStorageWriter(SecuritySettingsFile, false))
				new XmlSerializer(typeof(ApplicationSecuritySettings)).Serialize(w, SecuritySettings);
		}

		public string GetSecurityRules()
		{
			return SecuritySettings.RulesXml;
		}

		public void SetSecurityRules(string rulesXml)
		{
			SecuritySettings.RulesXml = rulesXml;
			SaveSecuritySettings();
		}

		/// <summary>The stored access token of the named server account.</summary>
		public string GetServerAccountAccessToken(string accountName)
		{
			// Accounts are loaded anew on every call; the first exact, case-sensitive name match
			// wins, and its Password field holds the token.
			var account = ServerAccount.Load(this).FirstOrDefault(a => a.Name == accountName);
			return account != null ? account.Password : null;
		}

		/// <summary>The key of the local database, created (random, 32 bytes) on first use.</summary>
		public byte[] LoadDatabaseEncryptionKey()
		{
			string path = GetStoragePath(DatabaseKeyFile);
			if (File.Exists(path))
			{
				byte[] key = File.ReadAllBytes(path);
				// A key file shorter than 16 bytes is ignored and overwritten below with a new
				// 32-byte key.
				if (key.Length >= 16)
					return key;
			}
			var newKey = new byte[32];
			using (var rng = RandomNumberGenerator.Create())
				rng.GetBytes(newKey);
			// The storage folder may not exist yet on first run, and File.WriteAllBytes does not
			// create it.
			Directory.CreateDirectory(StorageDirectory);
			File.WriteAllBytes(path, newKey);
			return newKey;
		}

		public void ClearDatabaseKey()
		{
			DeleteFile(DatabaseKeyFile);
		}

		#endregion

		#region Customization

		/// <summary>The customization folder, relative to the storage folder (null: none).</summary>
		public string CustomizationDirectory
		{
			get { return m_customizationDirectory; }
			set
			{
				// Dropping the caches makes Exchange, Google and AIVision reload from the new
				// folder.
				m_customizationDirectory = value;
				m_exchange = m_google = null;
				m_aiVision = null;
			}
		}

		/// <summary>Full path of the customization folder, or null.</summary>
		public string ExternalConfiguration
		{
			get { return string.IsNullOrEmpty(CustomizationDirectory) ? null : GetStoragePath(CustomizationDirectory); }
		}

		/// <summary>Storage-relative path of a file (or of the folder, for null) of the customization.</summary>
		public string GetCustomDataConfigPath(string fileName)
		{
			if (string.IsNullOrEmpty(CustomizationDirectory))
				return null;
			return fileName == null ? CustomizationDirectory : Path.Combine(CustomizationDirectory, fileName);
		}

		/// <summary>Uses the configuration files packed in a zip (the legacy configuration) where no customization has them.</summary>
		public void InitializeLegacyConfig(Func<Stream> openZip)
		{
			var files = new Dictionary<string, byte[]>(StringComparer.OrdinalIgnoreCase);
			using (var stream = openZip())
			using (var zip = new ZipArchive(stream, ZipArchiveMode.Read))
			{
				foreach (var entry in zip.Entries)
				{
					// Folder entries (zero length, name ending in "/") carry no data and are
					// skipped.
					if (entry.Length == 0 && entry.FullName.EndsWith("/"))
						continue;
					using (var s = entry.Open())
					using (var ms = new MemoryStream())
					{
						s.CopyTo(ms);
						// Names differing only in case or slash style map to one key, so the later
						// entry wins.
						files[NormalizeName(entry.FullName)] = ms.ToArray();
					}
				}
			}
			m_legacyConfig = files;
		}

		static string NormalizeName(string name)
		{
			// For example "\Forms\Main.xml" becomes "Forms/Main.xml", matching how zip entries are
			// stored.
			return name.Replace('\\', '/').TrimStart('/');
		}

		string FindFile(string directory, string name)
		{
			if (string.IsNullOrEmpty(directory))
				return null;
			// ExternalConfiguration is already a full path; GetStoragePath keeps it because
			// Path.Combine returns a rooted second argument unchanged.
			string path = Path.Combine(GetStoragePath(directory), name.Replace('\\', Path.DirectorySeparatorChar));
			return File.Exists(path) ? path : null;
		}

		Stream OpenLegacy(string name)
		{
			byte[] data;
			if (m_legacyConfig != null && m_legacyConfig.TryGetValue(NormalizeName(name), out data))
				return new MemoryStream(data, false);
			return null;
		}

		/// <summary>Finds a configuration file: in the folder, then the legacy configuration, then the content files.</summary>
		Stream OpenConfig(string directory, string name, Type type)
		{
			// For name "Main" the order is folder/Main, legacy Main, folder/Main.xml, legacy
			// Main.xml.
			foreach (var candidate in new[] { name, name + ".xml" })
			{
				string path = FindFile(directory, candidate);
				if (path != null)
					return File.OpenRead(path);
				var legacy = OpenLegacy(candidate);
				if (legacy != null)
					return legacy;
			}
			if (type != null)
			{
				// For "Forms/Main" the suffix is ".Forms.Main", matching resource names ending in
				// it or in ".Forms.Main.xml"; the first match in resource order is used.
				string suffix = "." + name.Replace('\\', '.').Replace('/', '.');
				string res = type.Assembly.GetManifestResourceNames().FirstOrDefault(r => r.EndsWith(suffix, StringComparison.OrdinalIgnoreCase) || r.EndsWith(suffix + ".xml", StringComparison.OrdinalIgnoreCase));
				if (res != null)
					return type.Assembly.GetManifestResourceStream(res);
			}
			// Content files are tried with the exact name only, without the .xml variant.
			return OpenContentFile(name, false);
		}

		public bool DataConfigExists(string fileName)
		{
			return DataConfigExists(ExternalConfiguration, fileName);
		}

		public bool DataConfigExists(string directory, string fileName)
		{
			// The stream is opened only to test existence and disposed at once; data lookups pass
			// no type, so embedded resources are skipped.
			using (var s = OpenConfig(directory ?? ExternalConfiguration, fileName, null))
				return s != null;
		}

		public StreamReader OpenDataConfig(string fileName)
		{
			return OpenDataConfig(ExternalConfiguration, fileName);
		}

		/// <summary>Opens a data configuration file; throws when it is missing.</summary>
		public StreamReader OpenDataConfig(string directory, string fileName)
		{
			var s = OpenConfig(directory ?? ExternalConfiguration, fileName, null);
			if (s == null)
				throw new FileNotFoundException("Configuration file not found", fileName);
			return new StreamReader(s, Encoding.UTF8);
		}

		public bool UIConfigExists(Type type)
		{
			return UIConfigExists(type, null);
		}

		public bool UIConfigExists(Type type, string name)
		{
			using (var s = OpenConfig(ExternalConfiguration, name ?? type.Name, type))
				return s != null;
		}

		public StreamReader OpenUIConfig(string name)
		{
			return OpenUIConfig(null, name);
		}

		public StreamReader OpenUIConfig(Type type)
		{
			return OpenUIConfig(type, null);
		}

		/// <summary>
		/// Opens the UI configuration file 'name' (the type's name when null) from externalDir or the customization.
		/// A missing file gives null when allowMissing, else throws.
		/// </summary>
		public StreamReader OpenUIConfig(Type type, string name, bool allowMissing = false, string externalDir = null)
		{
			// With a null name the type must be non-null, or this throws.
			name = name ?? type.Name;
			var s = OpenConfig(externalDir ?? ExternalConfiguration, name, type);
			if (s == null)
			{
				if (allowMissing)
					return null;
				throw new FileNotFoundException("Configuration file not found", name);
			}
			return new StreamReader(s, Encoding.UTF8);
		}

		public string GetCustomImageFolder(string imageFolder, string legacyImageFolder)
		{
			string dir = ExternalConfiguration;
			if (dir == null)
				return null;
			foreach (var name in new[] { imageFolder, legacyImageFolder })
			{
				string path = Path.Combine(dir, name);
				// The legacy folder is used only when imageFolder does not exist.
				if (Directory.Exists(path))
					return path;
			}
			return null;
		}

		public string GetCustomFontFolder()
		{
			string dir = ExternalConfiguration;
			if (dir == null)
				return null;
			string path = Path.Combine(dir, "Fonts");
			return Directory.Exists(path) ? path : null;
		}

		/// <summary>The database schema script of the customization; hash gets its SHA-1 (40 hex digits).</summary>
		public string ParseDatabaseScript(out string hash)
		{
			return ParseDatabaseScript(ExternalConfiguration, out hash);
		}

		public string ParseDatabaseScript(string directory, out string hash)
		{
			string script;
			using (var r = OpenDataConfig(directory, DatabaseScriptFile))
				script = r.ReadToEnd();
			// The hash is taken over the decoded text re-encoded as UTF-8, so a byte order mark in
			// the file does not change it; "X2" gives uppercase hex.
			hash = string.Concat(SHA1ComputeHash(Encoding.UTF8.GetBytes(script)).Select(b => b.ToString("X2")));
			return script;
		}

		#endregion
	}
}
