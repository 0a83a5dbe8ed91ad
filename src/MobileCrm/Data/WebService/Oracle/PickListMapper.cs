/*
 * Translates between integer picklist values and external string ids, using per-field maps keyed
 * "entity.field" and read from a CSV configuration. The static lookups go through a singleton
 * built on first use under a double-checked lock. When built, it subscribes to
 * Metadata.CacheCleared. That handler drops the instance and unsubscribes, so the next lookup
 * rereads the file.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;

namespace MobileCrm.Data.WebService.Oracle
{
	public class PickListMapper : MetadataConfigurationBase
	{
		private const string PicklistMapFile = "PicklistMapOracle.csv";

		private static readonly object SyncRoot = new object();

		private Dictionary<string, Dictionary<string/*externalValue*/, int>> _oraclePicklistMap;
		
		private static volatile PickListMapper _instance;

		private static PickListMapper Instance
		{
			get
			{
				if (_instance == null)
				{
					lock(SyncRoot)
					{
						if (_instance == null)
						{
							// The instance is fully loaded before it is published to the volatile
							// field, so other threads never see a half-filled map.
							var instance = new PickListMapper();
							instance.Initialize();
							_instance = instance;
							
							Metadata.CacheCleared += Metadata_CacheCleared;
						}
					}
				}
				return _instance;
			}
		}

		public PickListMapper(Func<StreamReader> configStreamProvider = null)
			:base(configStreamProvider)
		{
		}

		public static int GetPicklistValueFromExternalValue(string renvarenEntityName, string renvarenFieldName, string externalId)
		{
			Dictionary<string, int> fieldMap;
			// An unknown field or external id yields -1.
			if (Instance._oraclePicklistMap != null && Instance._oraclePicklistMap.TryGetValue(renvarenEntityName + "." + renvarenFieldName, out fieldMap))
			{
				int value;
				if (fieldMap.TryGetValue(externalId, out value))
					return value;
			}
			return -1;
		}

		public static string GetPicklistValueFromRenvarenValue(string renvarenEntityName, string renvarenFieldName, int renvarenValue)
		{
			Dictionary<string, int> fieldMap;
			if (Instance._oraclePicklistMap != null && Instance._oraclePicklistMap.TryGetValue(renvarenEntityName + "." + renvarenFieldName, out fieldMap))
			{
				// This is a linear scan; if several ids share a value, whichever the dictionary
				// enumerates first is returned.
				foreach (var externalIdToValue in fieldMap)
				{
					if (externalIdToValue.Value == renvarenValue)
						return externalIdToValue.Key;
				}
			}
			return String.Empty;
		}

		private void Initialize()
		{
			var newPicklistMap = new Dictionary<string, Dictionary<string, int>>();

			using (var reader = ConfigStreamProvider())
			{
				var versionLine = reader.ReadLine();
				if(versionLine == null)
					throw new InvalidOperationException("The picklist configuration is empty.");
			
				// The two characters after the prefix's length are parsed, so "//AUTOGEN_SCHEMA07"
				// gives 7; the prefix text itself is not checked.
				var configFileVersion = int.Parse(versionLine.Substring("//AUTOGEN_SCHEMA".Length, 2), NumberFormatInfo.InvariantInfo);
				if (configFileVersion > 10)
					throw new InvalidOperationException("Unsupported picklist file version:" + configFileVersion);

				string line;
				Dictionary<string, int> currentMapping = null;
				while ((line = reader.ReadLine()) != null)
				{
					// A line such as "#Account.Status" starts a new section; a repeated header
					// replaces the earlier one, and lines before any header are ignored.
					if (line.StartsWith("#"))
					{
						line = line.Substring(1);
						currentMapping = new Dictionary<string, int>();
						newPicklistMap[line] = currentMapping;
					}
					else if (currentMapping != null)
					{
						var separator = line.IndexOf(',');
						// For "3,OPEN", id "OPEN" maps to 3; lines with no comma or an empty value
						// are skipped, and a duplicate id keeps the last value.
						if (separator > 0)
						{
							var value = int.Parse(line.Substring(0, separator));
							var id = line.Substring(separator + 1);
							currentMapping[id] = value;
						}
					}
				}
			}

			_oraclePicklistMap = newPicklistMap;
		}

		protected override Func<StreamReader> GetDefaultConfigStreamProvider()
		{
			return () => GetConfigFileReader(PicklistMapFile);
		}

		private static void Metadata_CacheCleared()
		{
			lock (SyncRoot)
			{
				_instance = null;
				
				Metadata.CacheCleared -= Metadata_CacheCleared;
			}
		}
	}
}
