using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Xml.Linq;
using MobileCrm.Data.WebService;

namespace MobileCrm.Data.Customization
{
	/// <summary>
	/// Downloads the organization's mobile project (the customization) after the licence check, verifies its signature
	/// and unpacks it into a new folder of the storage; also reads the installed project's description.
	/// </summary>
	public static class Service
	{
		/// <summary>Description of the installed project, written into its folder: Id, Name, Version, Hash, Signature, License.</summary>
		const string ProjectFile = "Project.info.xml";
		const string ProjectEntity = "renvaren_mobileproject";

		/// <summary>Deletes the replaced customization folder once the new one is in use.</summary>
		public class CustomizationFinalizer
		{
			readonly Configuration m_config;
			readonly string m_oldDirectory;

			internal CustomizationFinalizer(Configuration config, string oldDirectory)
			{
				m_config = config;
				m_oldDirectory = oldDirectory;
			}

			public void Finish()
			{
				if (!string.IsNullOrEmpty(m_oldDirectory) && m_oldDirectory != m_config.CustomizationDirectory && m_config.DirectoryExists(m_oldDirectory))
					Directory.Delete(m_config.GetStoragePath(m_oldDirectory), true);
			}
		}

		/// <summary>
		/// Checks the licence (a failed or unreachable check ends as a CustomizationException: unlicensed), then downloads
		/// the project when the server holds another version. Returns true when a new project was unpacked.
		/// </summary>
		public static bool Execute(ICrmService service, Configuration config, ref string customizationDirectory, ref string projectVersion,
			ref int customizationLevel, Action<string, object[]> log, Action checkAbort, out CustomizationFinalizer finalizer)
		{
			finalizer = null;
			string license = CheckLicense(service, config, log);
			checkAbort();

			string idAttr = service.ServerVersion == 1000 ? "id" : ProjectEntity + "id";
			var meta = new MetaEntity(ProjectEntity, idAttr);
			meta.Add(new MetaProperty(idAttr, Renvaren.Common.CrmType.UniqueIdentifier));
			foreach (var name in new[] { "renvaren_name", "renvaren_version", "renvaren_package", "renvaren_signature" })
				meta.Add(new MetaProperty(name, Renvaren.Common.CrmType.String));
			meta.Add(new MetaProperty("renvaren_customizationlevel", Renvaren.Common.CrmType.Integer));
			string fetch = "<fetch count='1'><entity name='" + ProjectEntity + "'><all-attributes/><order attribute='renvaren_customizationlevel' descending='true'/></entity></fetch>";

			int start = Environment.TickCount;
			var project = service.ExecuteFetch(meta, fetch).FirstOrDefault();
			if (project == null)
			{
				log("Customization NOT FOUND\n", null);
				return false;
			}
			string id = Convert.ToString(Get(project, idAttr));
			string version = Get(project, "renvaren_version") as string;
			if (version == projectVersion && !string.IsNullOrEmpty(customizationDirectory))
			{
				log("Customization NOT MODIFIED\n", null);
				return false;
			}

			byte[] package = Convert.FromBase64String(Get(project, "renvaren_package") as string ?? "");
			string hash = Configuration.CalculateHash(id, Convert.ToBase64String(package));
			string signature = Get(project, "renvaren_signature") as string;
			if (!MobileLicenseBase.VerifyData(id + "|" + version + "|" + hash, signature))
				throw new CustomizationException("Customization ERROR: invalid project signature");
			log("<CustomizationWWW Size={0} Download={1}ms/>\n", new object[] { package.Length, Environment.TickCount - start });
			checkAbort();

			start = Environment.TickCount;
			string directory = "Customization" + DateTime.UtcNow.Ticks;
			using (var stream = new MemoryStream(package, false))
				Unpack(config, stream, directory);
			new XElement("Project", new XAttribute("Id", id), new XAttribute("Name", Get(project, "renvaren_name") as string ?? ""),
				new XAttribute("Version", version ?? ""), new XAttribute("Hash", hash), new XAttribute("Signature", signature),
				new XAttribute("License", license)).Save(config.GetStoragePath(Path.Combine(directory, ProjectFile)));
			log("New Customization\nCustomizationUnpack={0}ms\n", new object[] { Environment.TickCount - start });

			finalizer = new CustomizationFinalizer(config, customizationDirectory);
			customizationDirectory = directory;
			projectVersion = version;
			customizationLevel = Convert.ToInt32(Get(project, "renvaren_customizationlevel") ?? 0);
			return true;
		}

		/// <summary>The ids of the projects (apps) on the server, which the user can switch between.</summary>
		public static string[] LoadAppIDs(LoginInfo login, ICrmService service)
		{
			string idAttr = service.ServerVersion == 1000 ? "id" : ProjectEntity + "id";
			var meta = new MetaEntity(ProjectEntity, idAttr);
			meta.Add(new MetaProperty(idAttr, Renvaren.Common.CrmType.UniqueIdentifier));
			string fetch = "<fetch><entity name='" + ProjectEntity + "'><attribute name='" + idAttr + "'/></entity></fetch>";
			return service.ExecuteFetch(meta, fetch).Select(project => Convert.ToString(Get(project, idAttr))).ToArray();
		}

		static object Get(ServerEntity entity, string name)
		{
			return entity.TryGetValue(name, out object value) ? value : null;
		}

		/// <summary>The licence check of the licence servers (or the licence stored in the CRM); anything but a licence refuses.</summary>
		static string CheckLicense(ICrmService service, Configuration config, Action<string, object[]> log)
		{
			string status;
			try
			{
				var licenses = MobileLicense.GetLicenses(new List<MobileLicense.Product> { MobileLicense.Product.Core }, service, config, log);
				if (licenses != null)
				{
					if (licenses.ValidationStatus != MobileLicense.ValidationStatus.Licensed)
						throw new CustomizationException("LICENSE: " + licenses.ValidationStatus);
					status = licenses.ValidationStatus.ToString();
				}
				else
				{
					var legacy = MobileLicenseLegacy.GetLicense(service, config, log);
					if (legacy.Status == MobileLicenseLegacy.LicenseStatus.TrialExpired)
						throw new CustomizationException("LICENSE: EXPIRED");
					status = legacy.Status.ToString();
				}
			}
			catch (CustomizationException)
			{
				throw;
			}
			catch (Exception ex)
			{
				throw new CustomizationException("LICENSE: NOT VERIFIED", ex);
			}
			log("License: {0}\n", new object[] { status });
			return status;
		}

		/// <summary>Extracts a zip stream into the storage folder (directory relative to it; "" is the storage folder itself).</summary>
		public static void Unpack(Configuration config, Stream stream, string directory)
		{
			string root = config.GetStoragePath(directory);
			using (var zip = new ZipArchive(stream, ZipArchiveMode.Read))
			{
				foreach (var entry in zip.Entries)
				{
					string path = Path.Combine(root, entry.FullName.Replace('\\', '/').TrimStart('/').Replace('/', Path.DirectorySeparatorChar));
					if (entry.FullName.EndsWith("/"))
					{
						Directory.CreateDirectory(path);
						continue;
					}
					Directory.CreateDirectory(Path.GetDirectoryName(path));
					using (var source = entry.Open())
					using (var target = File.Create(path))
						source.CopyTo(target);
				}
			}
		}

		static XElement ReadProject(Configuration config)
		{
			string dir = (config ?? Configuration.Instance).ExternalConfiguration;
			string path = dir == null ? null : Path.Combine(dir, ProjectFile);
			return path != null && File.Exists(path) ? XElement.Load(path) : null;
		}

		/// <summary>The installed project's id (null: none) and the licence status it was installed under.</summary>
		public static string GetProjectId(Configuration config, out string license)
		{
			var project = ReadProject(config);
			license = (string)project?.Attribute("License");
			return (string)project?.Attribute("Id");
		}

		/// <summary>"Name Version" of the installed project, or null.</summary>
		public static string GetProjectInfo(Configuration config)
		{
			var project = ReadProject(config);
			return project == null ? null : ((string)project.Attribute("Name") + " " + (string)project.Attribute("Version")).Trim();
		}

		/// <summary>False when the installed project's description no longer carries a valid signature.</summary>
		public static bool VerifyCustomization()
		{
			var project = ReadProject(null);
			if (project == null)
				return true;
			return MobileLicenseBase.VerifyData((string)project.Attribute("Id") + "|" + (string)project.Attribute("Version") + "|" + (string)project.Attribute("Hash"), (string)project.Attribute("Signature"));
		}
	}
}
