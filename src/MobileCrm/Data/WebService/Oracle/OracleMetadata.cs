/*
 * Loads the mapping between Renvaren and Oracle entities and properties from a semicolon-separated
 * schema file and answers lookups by either name. A shared instance is built lazily under a lock
 * and is subscribed to Metadata.CacheCleared. The handler drops the instance and unsubscribes, so
 * the next lookup rebuilds it and subscribes again. When the organization URL is not an Oracle
 * URL, or the stream provider returns null, the entity list is empty and every lookup returns
 * null.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

using Renvaren.Data;


namespace MobileCrm.Data.WebService.Oracle
{
	public class OracleMetadata : MetadataConfigurationBase
	{
		private const string SchemaFile = "EntitySchemaOracle.csv";
		private List<OracleEntityMetadata> _oracleEntities;

		private static readonly object SyncObject = new object();
		private static OracleMetadata _instance;

		/// <summary>
		/// Double-checked locking: _instance is assigned only after Initialize succeeds, so other
		/// threads never see a half-loaded instance. If Initialize throws, the next access tries
		/// again.
		/// </summary>
		private static OracleMetadata Instance
		{
			get {
				if (_instance == null) {
					lock (SyncObject) {
						if (_instance == null) {
							OracleMetadata newInstance = new OracleMetadata();
							newInstance.Initialize();
							Metadata.CacheCleared += Metadata_CacheCleared;
							_instance = newInstance;
						}
					}
				}
				return _instance;
			}
		}

		private static void Metadata_CacheCleared()
		{
			lock (SyncObject) {
				_instance = null;
				Metadata.CacheCleared -= Metadata_CacheCleared;
			}
		}

		protected override Func<StreamReader> GetDefaultConfigStreamProvider()
		{
			return () => GetConfigFileReader(SchemaFile);
		}

		public OracleMetadata(Func<StreamReader> configStreamProvider = null, Func<Dictionary<string, MetaEntity>> renvarenEntitiesProvider = null)
			: base(configStreamProvider, renvarenEntitiesProvider)
		{
		}

		/// <summary>
		/// Matching is ordinal and case-sensitive. The first match wins, and null is returned when
		/// none matches.
		/// </summary>
		public static OracleEntityMetadata GetEntityByRenvarenName(string renvarenEntityName)
		{
			return Instance._oracleEntities.FirstOrDefault(x => string.CompareOrdinal(x.RenvarenName, renvarenEntityName) == 0);
		}

		public static OracleEntityMetadata GetEntityByOracleName(string oracleEntityName)
		{
			return Instance._oracleEntities.FirstOrDefault(x => string.CompareOrdinal(x.OracleName, oracleEntityName) == 0);
		}

		private void Initialize()
		{
			long line = 0;
			StreamReader rdr = null;
			List<OracleEntityMetadata> oracleEntities = new List<OracleEntityMetadata>();

			// little hack that prevents this type from wasting time initializing itself
			// when it is only used in PhoneOrganizationService with standard Adfcrm* url
			if (!OracleService.IsOracleUrl(Configuration.Instance.Settings.OrganizationUrl)) {
				_oracleEntities = oracleEntities;
				return;
			}

			try {
				rdr = ConfigStreamProvider();

				if (rdr != null) {
					string line1 = rdr.ReadLine();

					if (line1 == null) throw new InvalidOperationException("The oracle metadata configuration stream is empty.");

					int schemaVersion = int.Parse(line1.Substring("//AUTOGEN_SCHEMA".Length, 2), NumberFormatInfo.InvariantInfo);
					if (schemaVersion > 10) {
						throw new InvalidOperationException("Unsupported oracle configuration file schema version:" + schemaVersion);
					}

					line++;

					OracleEntityMetadata currentEntity = null;
					List<OraclePropertyMetadata> properties = new List<OraclePropertyMetadata>();

					// Reused for every line. A header line uses four separator positions and a
					// property line uses one.
					int[] sepIndexes = new int[10];

					while (true) {

						string lineText = rdr.ReadLine();

						line++;

						// A # line or end of file closes the current entity and stores its
						// collected properties. A # header with an empty api field leaves no
						// current entity, so following property lines are ignored.
						if (lineText == null || lineText.StartsWith("#")) {
							if (currentEntity != null) {
								currentEntity.PropertyMap = properties.ToArray();
								properties.Clear();
								oracleEntities.Add(currentEntity);
								currentEntity = null;
							}
							if (lineText == null) break; // end of file, break out of the line loop!
							LoadSeparatorIndexes(lineText, ';', sepIndexes, 3);
							string api = GetValue(lineText, sepIndexes[0], sepIndexes[1]);
							if (!string.IsNullOrEmpty(api)) {
								currentEntity = new OracleEntityMetadata(this.RenvarenEntities,
										GetValue(lineText, 1, sepIndexes[0]),
										api,
										GetValues(lineText, sepIndexes[3], -1, "scopes:"),
										GetValues(lineText, sepIndexes[1], sepIndexes[2]),
										GetValue(lineText, sepIndexes[2], sepIndexes[3], "api:"));
							}

						}
						else {
							if (currentEntity == null) continue;
							LoadSeparatorIndexes(lineText, ';', sepIndexes, 1);
							string resName = GetValue(lineText, 0, sepIndexes[0]);
							string oracleName = GetValue(lineText, sepIndexes[0], -1);

							if (resName == "") throw new InvalidOperationException("Renvaren property name is empty!");
							if (oracleName == "") throw new InvalidOperationException("Oracle property name is empty!");
							// A line whose two names are equal and whose first character is
							// unchanged by lowercasing is treated as a primary key and skipped.
							bool isPrimaryKeyAttr = resName == oracleName &&
							                        oracleName[0].ToString() == oracleName[0].ToString().ToLowerInvariant(); 
							// Skip oracle primary keys, they do not exist in oracle cloud DB as separate props

							if (isPrimaryKeyAttr) {
								continue;
							}

							// Every mapped property must exist on the Renvaren entity. If it does
							// not, loading fails.
							MetaProperty mp = currentEntity.RenvarenMetaEntity.FindProperty(resName);
							if (mp == null)
							{
								throw new InvalidOperationException(string.Format(
										"Failed to prepare metadata for Oracle entity {0}. Metadata entry for property {1}.{2} cannot be found.",
										currentEntity.OracleName, currentEntity.RenvarenName, resName));
							}
							properties.Add(new OraclePropertyMetadata(currentEntity, oracleName, mp));
						}
					}
				}
				_oracleEntities = oracleEntities;
			}
			catch (Exception ex) {
				throw new InvalidOperationException("OracleMetadata processing error at line " + line + ": " + ex.Message, ex);
			}
			finally {
				// The base stream and the reader are disposed whether loading succeeded or failed.
				if (rdr != null) {
					if (rdr.BaseStream != null) {
						rdr.BaseStream.Dispose();
					}
					rdr.Dispose();
				}
			}
		}
	}
}
