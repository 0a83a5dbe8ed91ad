/*
 * Loads translated UI strings from key=value language files into one static table and serves
 * lookups that fall back to the id itself. Initialize picks a language file through a chain of
 * fallbacks. It then loads, in order, the bundled English file, an optional partner file and the
 * chosen file, so later files overwrite earlier keys. After each load, a Salesforce pass copies a
 * custom created-on or modified-on label over entries still holding the English default.
 * CurrentLCID caches the loaded language's LCID until the next Initialize.
 */
using MobileCrm.Data;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

namespace MobileCrm
{
	public static class Localization
	{
		public static Dictionary<string, string> StringTable = new Dictionary<string, string>();

		public static string LangId { get; set; }

		public static string LoadedLangId
		{
			[JavascriptInvoke(true)]
			get
			{
				return rv;
			}
			private set
			{
				rv = value;
			}
		}

		public static int CurrentLCID
		{
			get
			{
				try
				{
					// Zero means not yet computed; a culture lookup that throws is cached as -1 so
					// it is not retried.
					if (m_loadedLCID == 0)
					{
						m_loadedLCID = GetLCID(LoadedLangId);
					}
				}
				catch
				{
					m_loadedLCID = -1;
				}
				return m_loadedLCID;
			}
		}

		public static int GetLCID(string langId)
		{
			return new CultureInfo(langId).LCID;
		}

		public static string[] BuiltinLanguages { get; set; }

		public static IList<string> QuerySupportedLanguages(Configuration config)
		{
			if (!string.IsNullOrEmpty(config.ExternalConfiguration))
			{
				List<string> list = new List<string>();
				string customDataConfigPath = config.GetCustomDataConfigPath(null);
				foreach (string file in config.GetFiles(customDataConfigPath))
				{
					// Length above 8 excludes gui.lang itself; the 4-character prefix and
					// 5-character suffix are cut, so gui.de-DE.lang yields de-DE.
					if (file.EndsWith(".lang") && file.Length > 8)
					{
						string language = file.Substring(4, file.Length - 4 - 5);
						list.Add(language);
					}
					if (string.Compare(file, "gui.lang", StringComparison.Ordinal) == 0)
					{
						list.Add("en-US");
					}
				}
				return list;
			}
			return BuiltinLanguages;
		}

		public static void Initialize(Configuration config)
		{
			// A new table replaces the old one, so re-initializing drops every string from a
			// previous language.
			StringTable = new Dictionary<string, string>(1600, Configuration.StringComparer);
			string languageId = LangId;
			if (string.IsNullOrEmpty(languageId))
			{
				languageId = "en-US";
			}
			bool fromAppBundle = string.IsNullOrEmpty(config.ExternalConfiguration);
			string languageFile = null;
			// Each pass tries the language file, then gui.lang. A non-English request falls back
			// to en-US, and a missing en-US falls back to the first supported language. With
			// nothing found, languageFile stays null.
			for (int i = 0; i < 3; i++)
			{
				languageFile = MakeLanguageFileName(languageId, fromAppBundle);
				if (config.DataConfigExists(languageFile))
				{
					break;
				}
				languageFile = "gui.lang";
				if (config.DataConfigExists(languageFile))
				{
					break;
				}
				languageFile = null;
				if (languageId != "en-US")
				{
					languageId = "en-US";
					continue;
				}
				IList<string> supportedLanguages = QuerySupportedLanguages(config);
				if (supportedLanguages.Count <= 0)
				{
					break;
				}
				languageId = supportedLanguages[0];
			}
			bool hasLanguageFile = !string.IsNullOrEmpty(languageFile);
			// Reset so CurrentLCID recomputes for the newly loaded language.
			m_loadedLCID = 0;
			try
			{
				string englishFile = MakeLanguageFileName("en-US", true);
				LoadedLangId = "en-US";
				Initialize(config, null, englishFile, hasLanguageFile);
			}
			catch
			{
			}
			if (hasLanguageFile)
			{
				string applicationEdition = config.ApplicationEdition;
				if (applicationEdition != "Renvaren" && applicationEdition != "RenvarenAdvantage" && applicationEdition != "RenvarenInspections")
				{
					// Partner strings sit between English and the chosen language, so the language
					// file overrides them.
					string partnerFile = "partner." + languageFile;
					if (config.DataConfigExists(null, partnerFile))
					{
						Initialize(config, null, partnerFile, false);
					}
				}
				LoadedLangId = languageId;
				Initialize(config, config.ExternalConfiguration, languageFile, false);
			}
		}

		private static string MakeLanguageFileName(string language, bool fromAppBundle)
		{
			if (fromAppBundle)
			{
				language = language.ToLower(CultureInfo.InvariantCulture).Replace('-', '_');
			}
			return "gui." + language + ".lang";
		}

		private static void Initialize(Configuration config, string externalConfiguration, string localizationFile, bool customOnly = false)
		{
			using (StreamReader streamReader = config.OpenDataConfig(externalConfiguration, localizationFile))
			{
				bool inGeneratedRegion = false;
				string line;
				while ((line = streamReader.ReadLine()) != null)
				{
					bool isComment = line.Length > 0 && line[0] == '#';
					if (customOnly)
					{
						if (isComment)
						{
							if (line == "#region AutoGenerated")
							{
								inGeneratedRegion = true;
							}
							else if (line == "#endregion AutoGenerated")
							{
								inGeneratedRegion = false;
							}
						}
						if (inGeneratedRegion)
						{
							continue;
						}
					}
					if (isComment)
					{
						continue;
					}
					int separator = line.IndexOf('=');
					// Lines without '=' or with an empty key are skipped; for a=b=c the key is a
					// and the value b=c.
					if (separator <= 0)
					{
						continue;
					}
					string key = line.Substring(0, separator);
					string value = line.Substring(separator + 1);
					if (value.IndexOf('\\') >= 0)
					{
						// Only the two-character escapes \n and \r become real line breaks; later
						// keys overwrite earlier ones.
						value = value.Replace("\\n", "\n").Replace("\\r", "\r");
					}
					StringTable[key] = value;
				}
				FixSalesforceSystemDateFields(config, localizationFile, externalConfiguration);
			}
		}

		private static void FixSalesforceSystemDateFields(Configuration config, string localizationFile, string externalConfiguration)
		{
			// Runs only for Salesforce and not for the English file itself, judged by the name
			// MakeLanguageFileName gives for this source.
			if (!config.Settings.IsConnectedToSalesforce || !(localizationFile != MakeLanguageFileName("en-US", string.IsNullOrEmpty(externalConfiguration))))
			{
				return;
			}
			string createdOnLabel = null;
			string modifiedOnLabel = null;
			List<KeyValuePair<string, string>> relabels = new List<KeyValuePair<string, string>>();
			// The first .createdon or .modifiedon value differing from the English default becomes
			// the label copied to later keys still holding that default; earlier default entries
			// stay unchanged. Changes are collected first because the dictionary cannot be
			// modified while enumerated.
			foreach (KeyValuePair<string, string> stringTable in StringTable)
			{
				if (stringTable.Key.EndsWith(".createdon"))
				{
					if (createdOnLabel != null && stringTable.Value == "Created On")
					{
						relabels.Add(new KeyValuePair<string, string>(stringTable.Key, createdOnLabel));
					}
					else if (createdOnLabel == null && stringTable.Value != "Created On")
					{
						createdOnLabel = stringTable.Value;
					}
				}
				else if (stringTable.Key.EndsWith(".modifiedon"))
				{
					if (modifiedOnLabel != null && stringTable.Value == "Modified On")
					{
						relabels.Add(new KeyValuePair<string, string>(stringTable.Key, modifiedOnLabel));
					}
					else if (modifiedOnLabel == null && stringTable.Value != "Modified On")
					{
						modifiedOnLabel = stringTable.Value;
					}
				}
			}
			foreach (KeyValuePair<string, string> item in relabels)
			{
				StringTable[item.Key] = item.Value;
			}
		}

		public static string GetTextOrDefault(string id, string defaultString)
		{
			if (!StringTable.TryGetValue(id, out string value))
			{
				value = defaultString;
			}
			return value;
		}

		public static string GetComponentLabel(string entityName, string componentType, string viewName)
		{
			// Tries entity.type.view, then type.view; for a Salesforce DetailView named Main_LID_5
			// it retries with Main, otherwise the view name itself is returned.
			if (!StringTable.TryGetValue(entityName + "." + componentType + "." + viewName, out string value) && !StringTable.TryGetValue(componentType + "." + viewName, out value))
			{
				if (componentType == "DetailView" && Configuration.Instance.Settings.IsConnectedToSalesforce)
				{
					int lidIndex = string.IsNullOrEmpty(viewName) ? (-1) : viewName.IndexOf("_LID_", StringComparison.Ordinal);
					if (lidIndex >= 0)
					{
						return GetComponentLabel(entityName, componentType, viewName.Substring(0, lidIndex));
					}
				}
				value = viewName;
			}
			return value;
		}

		public static string Get(string id)
		{
			return GetTextOrDefault(id, id);
		}

		public static string GetPlural(string id)
		{
			// Plural texts are stored under the id with +s appended.
			return Get(id + "+s");
		}

		public static string MakeId(string section, string id)
		{
			return section + "." + id;
		}

		public static string Get(string section, string id)
		{
			return Get(MakeId(section, id));
		}

		public static string Format(string id, params object[] args)
		{
			string format = Get(id);
			return string.Format(CultureInfo.CurrentCulture, format, args);
		}

		public static string FormatParameters(string id, params string[] args)
		{
			string format = Get(id);
			if (args != null && args.Length != 0)
			{
				// Each argument is itself looked up, so unknown ones pass through as their own
				// text.
				args = args.Select((string s) => Get(s)).ToArray();
			}
			return string.Format(CultureInfo.CurrentCulture, format, args);
		}

		public static string FormatParameters(string id, string arg)
		{
			string format = Get(id);
			arg = Get(arg);
			return string.Format(CultureInfo.CurrentCulture, format, arg);
		}

		private static string rv;

		private static int m_loadedLCID;

		public const string FallbackLanguage = "en-US";
	}
}
