using System;
using System.IO;
using System.Text.Json.Nodes;
using MobileCrm.Data;

namespace MobileCrm.Data.Customization
{
	/// <summary>
	/// Applies the settings that the mobile project sets for the user (its settings file) as server-sourced settings.
	/// </summary>
	public static class ServerSettings
	{
		const string FileName = "ServerSettings.json";

		/// <summary>
		/// Replaces the server-sourced settings by those of the customization folder (relative to the storage folder, or a full path).
		/// When the previous customization folder holds the same settings file, nothing changes.
		/// </summary>
		public static void Apply(Configuration config, string customizationDirectory, string previousConfiguration, Action<string, object[]> log)
		{
			string text = ReadFile(string.IsNullOrEmpty(customizationDirectory) ? null : config.GetStoragePath(customizationDirectory));
			if (previousConfiguration != null && text == ReadFile(previousConfiguration))
				return;

			var settings = config.Settings;
			settings.Clear();
			if (text != null && JsonNode.Parse(text) is JsonObject values)
			{
				settings.FromJsonDictionary(values, LocalSettingSource.Server);
				log("ServerSettings: {0} applied\n", new object[] { values.Count });
			}
			config.SaveSettings();
		}

		static string ReadFile(string directory)
		{
			string path = directory == null ? null : Path.Combine(directory, FileName);
			return path != null && File.Exists(path) ? File.ReadAllText(path) : null;
		}
	}
}
