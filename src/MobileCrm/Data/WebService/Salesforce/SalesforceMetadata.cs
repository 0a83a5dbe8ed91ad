/*
 * Builds and caches one shared Salesforce-side view of the app's entity metadata, pairing each
 * Renvaren entity with its Salesforce object and properties. The first access to Instance parses
 * the schema file, which holds '#' header lines for entities followed by one line per property. It
 * then reads two optional storage files: record type to layout mappings, and picklist limits per
 * record type. The finished maps serve the static lookups, which also compute and cache derived
 * lists such as the entities with attachments or chatter. When Metadata clears its cache, the
 * shared instance is dropped and rebuilt on the next access; the two Save methods write the
 * optional files in the same formats the readers expect.
 */
using System;
using System.Globalization;
using System.IO;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using MobileCrm.Data.WebService.Oracle;

namespace MobileCrm.Data.WebService.Salesforce
{
    /// <summary>
	/// Salesforce connector metadata processing.
	/// Based on implementation of Oracle connector metadata configuration.
    /// </summary>
    public class SalesforceMetadata : MetadataConfigurationBase
    {
		/// <summary>
		/// Supplies the reader for the layout file; it is read only after the schema has filled
		/// both entity maps.
		/// </summary>
		private readonly Func<StreamReader> _layoutConfigStreamProvider;
        private const string LayoutConfigFileName = @"SalesforceLayoutConfig.txt";
        private const string RecordTypeMappingsConfigFileName = @"SalesforceRecordTypeConfig.txt";

		/// <summary>
		/// Schema format version taken from the first schema line; it stays 0 when Initialize
		/// returns early, so the version-gated checks then report false.
		/// </summary>
		public int Version { get; private set; }
        const string SchemaFile = "EntitySchemaSF.csv";

		static readonly object SyncRoot = new object();
        static SalesforceMetadata _instance;

        /// <summary>
        /// Static rather than per instance, so the cached user reference survives a metadata cache
        /// clear and is rebuilt only when the system user id changes.
        /// </summary>
        static IReference _currentUserId;
        /// <summary>
        /// This and the following fields are filled lazily by the static properties and live only
        /// as long as the current instance, so a cache clear also resets them.
        /// </summary>
        string[] _entitiesWithAttachment;
        string[] _entitiesWithContentDocuments;
        string[] _entitiesWithChatter;
        SalesforceEntityMetadata[] _knowledgeArticleEntities;

        /// <summary>
        /// Null means not yet computed; the matching properties fill these on first read.
        /// </summary>
        bool? _isRecordTypeEntityEnabled;
        bool? _isRecordTypeLocalizationEnabled;

        /// <summary>
        /// Uses double-checked locking: only the first caller builds the instance, and later
        /// callers skip the lock once _instance is set.
        /// </summary>
        static SalesforceMetadata Instance
        {
            get
            {
                if(_instance == null)
                {
                    lock(SyncRoot)
                    {
                        if(_instance == null)
                        {
				            // Initialize runs before the assignment below, so other threads never
				            // see a half-parsed instance through _instance.
				            var metadata = new SalesforceMetadata();
				            metadata.Initialize();
                            // Subscribes once per build; the handler removes itself, so each
                            // rebuilt instance holds exactly one subscription.
                            Metadata.CacheCleared += Metadata_CacheCleared;
					        _instance = metadata;
                        }
                    }
                }

                return _instance;
            }
        }

        /// <summary>
        /// Drops the instance under the same lock used to build it; the next Instance access parses
        /// every file again.
        /// </summary>
        private static void Metadata_CacheCleared()
        {
            lock (SyncRoot)
            {
                _instance = null;
                Metadata.CacheCleared -= Metadata_CacheCleared;
            }
        }

        /// <summary>
        /// Filled together with _entitiesByRenvarenName, and only with entities whose CanBeEnabled
        /// returns true.
        /// </summary>
        readonly Dictionary<string, SalesforceEntityMetadata> _entitiesBySalesforceName = new Dictionary<string, SalesforceEntityMetadata>();
        readonly Dictionary<string, SalesforceEntityMetadata> _entitiesByRenvarenName = new Dictionary<string, SalesforceEntityMetadata>();

        /// <summary>
        /// Every provider is optional: null falls back to reading the app's storage files, which
        /// lets other callers feed the parser from other streams instead.
        /// </summary>
        public SalesforceMetadata(Func<StreamReader> configStreamProvider = null, Func<Dictionary<string, MetaEntity>> renvarenEntitiesProvider = null, Func<StreamReader> layoutConfigStreamProvider = null) :
            base(configStreamProvider, renvarenEntitiesProvider)
        {
	        _layoutConfigStreamProvider = layoutConfigStreamProvider ?? GetDefaultLayoutConfigStreamProvider();
        }

        void Initialize()
        {
            var line = 0L;
            StreamReader reader = null;

            try
            {
                // Returning here leaves the whole method, so the layout and record type files are
                // not read either, both maps stay empty and Version stays 0.
                if(!Configuration.Instance.Settings.IsConnectedToSalesforce)
                    return;

                reader = ConfigStreamProvider();
                // A missing schema file is treated as no Salesforce entities, not as an error.
                if(reader == null)
                    return;

                string firstLine = reader.ReadLine();
                if(string.IsNullOrEmpty(firstLine))
                    throw new Exception("The salesforce metadata appears to be empty.");

                // The two characters right after the 16-character prefix hold the version, so a
                // first line starting with "//AUTOGEN_SCHEMA20" gives version 20.
                var version = int.Parse(firstLine.Substring("//AUTOGEN_SCHEMA".Length, 2), NumberFormatInfo.InvariantInfo);
                // Version 20 is the newest accepted; it also enables the extra header and property
                // columns read further down.
                if(version > 20)
                    throw new Exception("Unknown schema file version:" + version + " You probably need to update version of your Norvale MobileCRM app.");
                Version = version;

                ++line;

                SalesforceEntityMetadata currentEntity = null;
                string[] compoundEntityFields = null;
                Dictionary<string, int[]> dependentPicklists = null;
                bool? replicationForAll = null;
                // Reused for every line; LoadSeparatorIndexes refills it with the separator
                // positions of the current line before any value is read.
                int[] separatorIndexes = new int[14];

                while(true)
                {
                    var dataLine = reader.ReadLine();
                    ++line;

                    // A '#' header and end of file both close the entity being built, so the last
                    // entity is registered even with no header after it.
                    if(dataLine == null || dataLine.StartsWith("#"))
                    {
                        // finishing previous entity
                        if(currentEntity != null)
                        {
                            // An entity is registered under both names only if it can be enabled;
                            // otherwise the matching shared entity gets PermissionMask 0.
                            // Dictionary.Add throws on a duplicate name, which the catch below
                            // reports with the line number.
                            if(currentEntity.CanBeEnabled())
                            {
                                _entitiesBySalesforceName.Add(currentEntity.SalesforceName, currentEntity);
                                _entitiesByRenvarenName.Add(currentEntity.RenvarenName, currentEntity);
                            }
                            else
                            {
                                var meta = Metadata.TryGetEntity(currentEntity.RenvarenName);
                                if(meta != null)
                                    meta.PermissionMask = 0;
                            }
                        }


                        if(dataLine == null)
                            // end of file
                            break;

                        // Header columns, by separator: Salesforce name, compound field list, the
                        // can-modify-all flag, and an optional replicate-for-all flag.
                        LoadSeparatorIndexes(dataLine, ';', separatorIndexes);
                        var entityName = GetValue(dataLine, separatorIndexes[0]);
                        if(!string.IsNullOrEmpty(entityName))
                        {
                            if(separatorIndexes[4] >= 0)
                            {
                                // The flag is stored as a number, so "1" gives true and "0" gives
                                // false. It is declared outside the loop, so a header without this
                                // column keeps the value of the previous header.
                                replicationForAll = Convert.ToBoolean(int.Parse(GetValue(dataLine, separatorIndexes[4])));
                            }

                            // Starts at index 1 to skip the '#', so the text up to the first
                            // separator is the Renvaren entity name.
                            var renvarenName = GetValue(dataLine, 1, separatorIndexes[0]);


                            MetaEntity renvarenEntity;
                            // Every Salesforce entity must match an entity already loaded on the
                            // Renvaren side; otherwise parsing stops.
                            if(!RenvarenEntities.TryGetValue(renvarenName, out renvarenEntity))
                                throw new InvalidOperationException("Failed to prepare metadata for Salesforce entity " + entityName + ". Metadata entry for matching XRM entity " + renvarenName + " cannot be found.");

                            var renvarenMetaEntity = renvarenEntity;

                            // The record id column name is the same for every entity.
                            var idColumn = "id2";
                            // Schema files older than version 20 have no permission column, so the
                            // flag stays null for them.
                            bool? canModifyAllPermission = version >= 20 ? Convert.ToBoolean(int.Parse(GetValue(dataLine, separatorIndexes[2], separatorIndexes[3]))) : default(bool?);

                            currentEntity = new SalesforceEntityMetadata(renvarenMetaEntity, renvarenName, entityName, idColumn, canModifyAllPermission, replicationForAll);

                            if(version >= 20)
                            {
                                // Property lines of this entity pick compound field names from
                                // this list by index.
                                compoundEntityFields = ParseCompoundFields(GetValue(dataLine, separatorIndexes[1], separatorIndexes[2]));
                            }
                        }
                    }
                    else
                    {
                        // Property lines that come before the first header are skipped.
                        if(currentEntity == null)
                            continue;

                        LoadSeparatorIndexes(dataLine, ';', separatorIndexes);
                        
                        // The text before the first ';' is the Renvaren property name; the value
                        // after it is the Salesforce field name.
                        var renvarenName = GetValue(dataLine, 0);
                        var msName = GetValue(dataLine, separatorIndexes[0]);

                        if (renvarenName == "") throw new Exception("The Norvale property name is empty!");
                        if (msName == "") throw new Exception("The Salesforce name of property "+ renvarenName + " is empty!");

                        PropertyPermission? createPermission = null;
                        var isRequired = false;
                        string compoundProperty = null;
                        string defaultValue = null;

                        string[] picklistValues = null;

                        string dependentPicklistToValue = null;

                        string relatedObjectName = null;

                        // Older schema versions give only the two names, so every other argument
                        // keeps the defaults set above.
                        if(version >= 20)
                        {
                            var flagsIndex = separatorIndexes[1];
                            var flagsString = GetValue(dataLine, flagsIndex);
                            if(!string.IsNullOrEmpty(flagsString))
                            {
                                // The flags column holds the numeric value of a
                                // PropertyPermission.
                                createPermission = (PropertyPermission)int.Parse(flagsString);
                            }

                            var compoundIndexString = GetValue(dataLine, separatorIndexes[2]);
                            if(!string.IsNullOrEmpty(compoundIndexString))
                            {
                                var compoundIndex = int.Parse(compoundIndexString);
                                // An index must fall inside the list from the current header, so
                                // index 2 needs at least three compound fields.
                                if(compoundEntityFields == null || compoundIndex >= compoundEntityFields.Length)
                                    throw new Exception("Metadata parse error: Compound property index is bigger than total number of entities compound properties.");
                                compoundProperty = compoundEntityFields[compoundIndex];
                            }

                            // Only the exact text "1" marks the property as required.
                            isRequired = GetValue(dataLine, separatorIndexes[3]) == "1";

                            defaultValue = GetValue(dataLine, separatorIndexes[4]);
                            // The literal text "null" in the file means no default value.
                            if (defaultValue == "null") { defaultValue = null; }

                            var picklistValuesString = GetValue(dataLine, separatorIndexes[5]);
                            var dependentPicklistConfig = GetValue(dataLine, separatorIndexes[6]);
                            dependentPicklistToValue = GetValue(dataLine, separatorIndexes[7]);

                            // Picklist values are '|'-separated and escaped, so each value is
                            // decoded after splitting.
                            picklistValues = ParseCompoundFields(picklistValuesString);
                            if(picklistValues != null && picklistValues.Length > 0)
                            {
                                // decode the picklist values
                                for(var i = 0; i < picklistValues.Length; i++)
                                {
                                    picklistValues[i] = DecodeSerializedValue(picklistValues[i]);
                                }
                            }

                            // The parsed dictionary is kept outside the loop and is replaced only
                            // when both columns are non-empty, so later properties receive the
                            // last parsed dictionary.
                            if(!string.IsNullOrEmpty(dependentPicklistConfig) && !string.IsNullOrEmpty(dependentPicklistToValue))
                                dependentPicklists = ParseDependentPicklistConfig(dependentPicklistConfig);

                            // The related object column is read only when the line has that
                            // separator.
                            if(separatorIndexes[8] != -1)
                                relatedObjectName = GetValue(dataLine, separatorIndexes[8]);
                        }

                        currentEntity.AddProperty(renvarenName, msName, createPermission, compoundProperty, isRequired, defaultValue, dependentPicklistToValue, picklistValues, dependentPicklists, relatedObjectName);
                    }
                }
            }
            catch(Exception ex)
            {
                // Wraps every failure, including ones from Dictionary.Add, int.Parse and
                // Substring, so the message gives the line number while the inner exception keeps
                // the details.
                throw new InvalidOperationException("Salesforce metadata processing error at line " + line + ": " + ex.Message, ex);
            }
            finally
            {
                // Both the underlying stream and the reader are disposed, even when parsing
                // failed.
                if(reader != null)
                {
                    if(reader.BaseStream != null)
                        reader.BaseStream.Dispose();
                    reader.Dispose();
                }
            }

			// Layout and record-type files are read only after both lookup maps are filled,
			// because their '#' lines are matched against _entitiesByRenvarenName.
			InitializeLayoutConfiguration();

			// record type mapping is only possible if the record type entity was properly synced
			if(CheckIsRecordTypeEntityEnabled())
				InitializeRecordTypeMappingsConfiguration();
        }
        
		private void InitializeLayoutConfiguration()
		{
			// Layout file format: "V1" first, then "#" plus a Renvaren entity name, then
			// "recordTypeId:layoutId" lines, where a leading '*' marks the default record type.
			var layoutConfigReader = _layoutConfigStreamProvider();
			if(layoutConfigReader != null)
            {
				try
				{
					// check format version
					string firstLine = layoutConfigReader.ReadLine();
                    // An empty file is treated as no configuration.
                    if(firstLine == null)
						return;
                    // Any other first line stops loading with an error, which goes on to the
                    // caller of Instance.
                    if(firstLine != "V1")
						throw new InvalidOperationException("Unsupported version of Salesforce Layout Configuration file.");

					// process
					SalesforceEntityMetadata currentEntity = null;
					Dictionary<string, string> currentLayoutMap = null;
                    var currentDefaultRecordTypeId = string.Empty;

					while(true)
					{
						// The null-conditional keeps a null at end of file, so the loop can tell
						// end of file apart from blank lines.
						var dataLine = layoutConfigReader.ReadLine()?.Trim();

                        // skip empty lines
						if(dataLine == string.Empty)
							continue;

						// lines starting with '#' contain entity names
                        // finish with the current entity map - or do this when reading EOF
                        if(dataLine == null || dataLine.StartsWith("#"))
                        {
                            // store the current map in entity
                            if(currentEntity != null)
                            {
								// Replaces the entity's map even with an empty one, so an entity
								// header with no pair lines clears its earlier layout mapping.
								currentEntity.RecordTypeLayoutMap = currentLayoutMap;
                                currentEntity.DefaultRecordTypeId = currentDefaultRecordTypeId;
                            }
							
                            // finish if EOF
                            if(dataLine == null) break;

                            // invalid '#' line
							if(dataLine.Length == 1)
								throw new InvalidOperationException("Invalid line in Salesforce Layout Configuration file. Entity name is empty.");

                            // start a new map
							if(_entitiesByRenvarenName.TryGetValue(dataLine.Substring(1), out currentEntity))
							{
								// A fresh map per header, so a second header for the same entity
								// replaces the pairs of the first.
								currentLayoutMap = new Dictionary<string, string>();
                                currentDefaultRecordTypeId = string.Empty;
							}
							else
							{
								// Entities unknown to the schema leave currentEntity null, so
								// their pair lines are skipped until the next header.
								currentLayoutMap = null;
                                currentDefaultRecordTypeId = string.Empty;
							}
                        }
                        else
                        {
                            // not a new entity, append current data to the current map
							if(currentEntity != null)
							{
								// Text after a second ':' is ignored; a line with no ':' is an
								// error.
								var strings = dataLine.Split(':');
                                if(strings.Length < 2)
                                    throw new InvalidOperationException("Invalid line in Salesforce Layout Configuration file: '" + dataLine + "'");

                                var recordTypeId = strings[0];
                                var layoutId = strings[1];
                                // For example "*rt1:lay1" maps rt1 to lay1 and makes rt1 the
                                // default record type.
                                if(recordTypeId.StartsWith("*", StringComparison.Ordinal))
                                {
                                    recordTypeId = recordTypeId.Substring(1);
                                    currentDefaultRecordTypeId = recordTypeId;
                                }
                                    
								// The indexer makes a repeated record type id keep the last layout
								// seen.
								currentLayoutMap[recordTypeId] = layoutId;
							}
                        }
					}
				}
				finally
				{
					// Disposed in finally, so the stream is closed on errors and on the early
					// return after an empty first line.
					layoutConfigReader.BaseStream.Dispose();
					layoutConfigReader.Dispose();
				}
            }
        }

        private void InitializeRecordTypeMappingsConfiguration()
        {
            // Always reads the storage file; unlike the layout file, this reader cannot be
            // supplied through the constructor.
            var recordTypeMappingConfigReader = GetDefaultRecordTypeMappingConfigStreamProvider()();
            if(recordTypeMappingConfigReader != null)
            {
                try
                {
                    // check format version
                    string firstLine = recordTypeMappingConfigReader.ReadLine();
                    if(firstLine == null)
                        return;
                    if(firstLine != "V1")
                        throw new InvalidOperationException("Unsupported version of Salesforce Record Type Mapping Configuration file.");

                    // process
                    SalesforceEntityMetadata currentEntity = null;
                    // Filled for the current entity; it is assigned only when it has at least one
                    // entry, so an entity without lines keeps its current picklist constraints.
                    var currentMapList = new List<SalesforceEntityMetadata.PicklistForRecordType>();

                    while(true)
                    {
                        var dataLine = recordTypeMappingConfigReader.ReadLine()?.Trim();

                        // skip empty lines
                        if(dataLine == string.Empty)
                            continue;

                        // lines starting with '#' contain entity names
                        // finish with the current entity map - or do this when reading EOF
                        if(dataLine == null || dataLine.StartsWith("#"))
                        {
                            // store the current map in entity
                            if(currentEntity != null && currentMapList.Count > 0)
                            {
                                currentEntity.PicklistsForRecordType = currentMapList.ToArray();
                            }

                            // finish if EOF
                            if(dataLine == null) break;

                            // invalid '#' line
                            if(dataLine.Length == 1)
                                throw new InvalidOperationException("Invalid line in Salesforce Salesforce Record Type Mapping Configuration file. Entity name is empty.");

                            // start a new map
                            _entitiesByRenvarenName.TryGetValue(dataLine.Substring(1), out currentEntity);
                            // An unknown entity name leaves currentEntity null, so its lines are
                            // skipped.
                            currentMapList = new List<SalesforceEntityMetadata.PicklistForRecordType>();
                        }
                        else
                        {
                            // not a new entity, append current data to the current map
                            if(currentEntity != null)
                            {
                                if(dataLine.Length == 0)
                                    throw new InvalidOperationException("Invalid line in Salesforce Record Type Mapping Configuration file: '" + dataLine + "'");

                                // Each non-empty line describes one picklist for one record type,
                                // in the format written by SerializePicklistsForRecordType.
                                currentMapList.Add(DeserializePicklistForRecordType(dataLine));
                            }
                        }
                    }
                }
                finally
                {
                    // Closes the stream whether reading succeeded or threw.
                    recordTypeMappingConfigReader.BaseStream.Dispose();
                    recordTypeMappingConfigReader.Dispose();
                }
            }
        }

        /// <summary>
        /// Deletes the Salesforce layout configuration file
        /// </summary>
        public static void WipeLayoutConfiguration()
        {
            // Checks first, so deleting an absent file does nothing.
            if(Configuration.Instance.FileExists(LayoutConfigFileName))
				Configuration.Instance.DeleteFile(LayoutConfigFileName);
        }

		/// <summary>
		/// Saves the current Salesforce layout configuration file - containing entity RecordType to Layout-ID mappings.
		/// </summary>
        /// <param name="writerDelegate">(Optional) Custom stream writer - if not supplied, the storage file will be used</param>
		public static void SaveLayoutConfiguration(Func<string, StreamWriter> writerDelegate = null)
		{
            // By default the file is opened in storage with append set to false, so each save
            // replaces the previous file.
            writerDelegate = writerDelegate ?? (fileName => Configuration.Instance.OpenStorageWriter(fileName, false));
			using(var writer = writerDelegate.Invoke(LayoutConfigFileName))
			{
				// The version line must match the "V1" check in InitializeLayoutConfiguration for
				// the file to load again.
				writer.WriteLine("V1");

				foreach(var entity in Entities)
				{
					// Entities without mappings are left out entirely, so after reload their map
					// is not set from this file.
					if(entity.RecordTypeLayoutMap == null || entity.RecordTypeLayoutMap.Count <= 0) continue;

					// write entity name
					writer.WriteLine("#" + entity.RenvarenName);

					// write recordTypeId:layoutId pairs
					foreach(var keyValuePair in entity.RecordTypeLayoutMap)
					{
						// The '*' marker round-trips the default record type, since the reader
						// strips it and sets DefaultRecordTypeId.
						if(keyValuePair.Key == entity.DefaultRecordTypeId)
						    writer.Write("*");
						writer.Write(keyValuePair.Key);
                        writer.Write(":");
                        writer.WriteLine(keyValuePair.Value);
					}

                }
			}
		}

        /// <summary>
        /// Saves the current picklist constraints file for record types - these depend on separately synced data, so they have to be saved independently from layout configs
        /// </summary>
        /// <param name="writerDelegate">(Optional) Custom stream writer - if not supplied, the storage file will be used</param>
        public static void SaveRecordTypeMappingsXml(Func<string, StreamWriter> writerDelegate = null)
        {
            writerDelegate = writerDelegate ?? (fileName => Configuration.Instance.OpenStorageWriter(fileName, false));
            // Only entities that already have picklist constraints are written; an entity name
            // line is followed by all its picklists.
            var entitiesWithPicklistsForRecordType = Entities.Where(e => e.HasPicklistsForRecordType);
            using(var writer = writerDelegate.Invoke(RecordTypeMappingsConfigFileName))
            {
                writer.WriteLine("V1");
                foreach(var sfEntity in entitiesWithPicklistsForRecordType)
                {
                    // Repeats the filter above, so every entity written has picklists.
                    if(!sfEntity.HasPicklistsForRecordType) continue;

                    // write entity name
                    writer.WriteLine("#" + sfEntity.RenvarenName);

                    // write serialized data about picklists
                    writer.WriteLine(SerializePicklistsForRecordType(sfEntity));
                }
            }
        }

        /// <summary>
        /// Writes one line per picklist as "name;recordTypeId;value1|value2;default", so picklist
        /// Stage for record type rt1 with values New and Won and default New gives
        /// "Stage;rt1;New|Won;New".
        /// </summary>
        static string SerializePicklistsForRecordType(SalesforceEntityMetadata sfMeta)
        {
            var serializedString = new StringBuilder();
            foreach(var picklist in sfMeta.PicklistsForRecordType)
            {
                serializedString.Append(EncodeSerializedValue(picklist.PicklistName)).Append(';')
                    .Append(picklist.RecordTypeId).Append(';');
                // serialize individual values
                for(var v = 0; v < picklist.Values.Count - 1; v++)
                {
                    // Every value except the last is followed by '|', so no trailing separator is
                    // written.
                    serializedString.Append(EncodeSerializedValue(picklist.Values[v])).Append('|');
                }
                // final pick list val
                if(picklist.Values.Count > 0)
                {
                    serializedString.Append(EncodeSerializedValue(picklist.Values[picklist.Values.Count - 1]));
                }

                // The default value and record type id are written unescaped, while names and
                // values are escaped.
                serializedString.Append(';').Append(picklist.DefaultValue);
                serializedString.AppendLine();
            }
            return serializedString.ToString();
        }

        /// <summary>
        /// Reverses SerializePicklistsForRecordType: fields 0 to 2 must be present, and the default
        /// value in field 3 is optional.
        /// </summary>
        static SalesforceEntityMetadata.PicklistForRecordType DeserializePicklistForRecordType(string currentLine)
        {
            var separator = currentLine.Split(';');
            // Passes the decoded record type id first and the decoded picklist name second.
            var picklistForRecordTypeData = new SalesforceEntityMetadata.PicklistForRecordType(
                DecodeSerializedValue(separator[1]),
                DecodeSerializedValue(separator[0]));
            if(separator.Length > 3)
                picklistForRecordTypeData.DefaultValue = separator[3];

            // Values are split on '|' before decoding, so an escaped '|' inside a value does not
            // split it.
            var serializedPicklistValues = separator[2].Split('|');
            foreach(var picklistValue in serializedPicklistValues)
            {
                picklistForRecordTypeData.Values.Add(DecodeSerializedValue(picklistValue));
            }
            return picklistForRecordTypeData;
        }

        /// <summary>
        /// Restores the four escaped characters, braces, '|' and ';', which would otherwise be read
        /// as delimiters in the schema and record type files.
        /// </summary>
        static string DecodeSerializedValue(string input)
        {
            return new StringBuilder(input).Replace("%7B", "{").Replace("%7D", "}").Replace("%7C", "|").Replace("%3B", ";").ToString();
        }

        /// <summary>
        /// Escapes only the two separators of the record type file; braces are written unchanged.
        /// </summary>
        static string EncodeSerializedValue(string input)
        {
            return new StringBuilder(input).Replace("|", "%7C").Replace(";", "%3B").ToString();
        }

        /// <summary>
        /// Parses entries such as "Stage{0,2}", separated by '|', into a map from controlling
        /// picklist name to valid value indexes.
        /// </summary>
        static Dictionary<string, int[]> ParseDependentPicklistConfig(string config)
        {
            var dataLines = config.Split(new[] { '|' }, StringSplitOptions.RemoveEmptyEntries);
            var dependentPicklists = new Dictionary<string, int[]>();

            foreach(var dataLine in dataLines)
            {
                // An entry without '{' makes Substring throw, which Initialize reports with the
                // line number.
                var separatorIndex = dataLine.IndexOf('{');
                var dependentPicklistName = dataLine.Substring(0, separatorIndex);
                // Subtracts the two braces, assuming the entry ends with '}': for "Stage{0,2}"
                // this is 10 - 5 - 2 = 3, taking "0,2" and giving indexes 0 and 2.
                var validPicklistValuesCount = dataLine.Length - dependentPicklistName.Length - 2;

                // An entry with nothing between the braces, such as "A{}", is skipped.
                if(validPicklistValuesCount > 0)
                {
                    // Decoded after slicing, so escaped braces inside the name do not shift the
                    // brace positions.
                    dependentPicklistName = DecodeSerializedValue(dependentPicklistName);
                    var validPicklistValues = dataLine.Substring(separatorIndex + 1, validPicklistValuesCount).Split(',');

                    var validPicklistIndexes = new int[validPicklistValues.Length];
                    for(var j = 0; j < validPicklistValues.Length; j++)
                    {
                        validPicklistIndexes[j] = int.Parse(validPicklistValues[j]);
                    }

                    // Check if the dependent pick list values are already there
                    int[] existingPicklistValues;
                    // When the same name appears again and adds at least one new index, the stored
                    // array becomes the old indexes followed by the new ones, for example [0,2]
                    // then [2,3] gives [0,2,3].
                    if(dependentPicklists.TryGetValue(dependentPicklistName, out existingPicklistValues))
                    {
                        var distinctList = new List<int>(existingPicklistValues);
                        foreach(var validPICValue in validPicklistIndexes)
                        {
                            if(!existingPicklistValues.Contains(validPICValue))
                                distinctList.Add(validPICValue);
                        }
                        if(distinctList.Count > existingPicklistValues.Length)
                        {
                            validPicklistIndexes = distinctList.ToArray();
                        }
                    }

                    dependentPicklists[dependentPicklistName] = validPicklistIndexes;
                    
                }
            }
            return dependentPicklists;
        }

        /// <summary>
        /// Returns null rather than an empty array for an empty column; callers check for null.
        /// </summary>
        string[] ParseCompoundFields(string configData)
        {
            return string.IsNullOrEmpty(configData)
                ? null
                : configData.Split('|');
        }

        /// <summary>
        /// The default schema reader comes from the base class helper and the schema file name.
        /// </summary>
        protected override Func<StreamReader> GetDefaultConfigStreamProvider()
        {
            return () => GetConfigFileReader(SchemaFile);
        }

        private Func<StreamReader> GetDefaultLayoutConfigStreamProvider()
        {
            // Returns a null reader when the file is absent, which the loader treats as nothing to
            // load.
            return () => Configuration.Instance.FileExists(LayoutConfigFileName) ? Configuration.Instance.OpenStorageReader(LayoutConfigFileName) : null;
        }

        private Func<StreamReader> GetDefaultRecordTypeMappingConfigStreamProvider()
        {
            return () => Configuration.Instance.FileExists(RecordTypeMappingsConfigFileName) ? Configuration.Instance.OpenStorageReader(RecordTypeMappingsConfigFileName) : null;
        }

        /// <summary>
        /// Reading this builds the instance if needed, so the schema is parsed on first use.
        /// </summary>
        public static bool IsSupportedSyncPermissions { get { return Instance.Version >= 20; } }

        /// <summary>
        /// Returns null for an unknown name instead of throwing.
        /// </summary>
        public static SalesforceEntityMetadata GetEntityBySalesforceName(string sfName)
        {
            SalesforceEntityMetadata result;
            Instance._entitiesBySalesforceName.TryGetValue(sfName, out result);
            return result;
        }

        public static SalesforceEntityMetadata GetEntityByRenvarenName(string renvarenName)
        {
            SalesforceEntityMetadata result;
            Instance._entitiesByRenvarenName.TryGetValue(renvarenName, out result);
            return result;
        }

        /// <summary>
        /// Null and empty names return false without touching the map.
        /// </summary>
        public static bool IsSalesforceEntity(string entityRenvarenName)
        {
            return !string.IsNullOrEmpty(entityRenvarenName) && Instance._entitiesByRenvarenName.ContainsKey(entityRenvarenName);
        }

        public static bool IsTransparentlyMappedToSalesforceObject(string renvarenEntityName)
        {
            if(string.IsNullOrEmpty(renvarenEntityName))
                return false;
            var sfEntity = GetEntityByRenvarenName(renvarenEntityName);
            return sfEntity != null && sfEntity.IsTransparentlyMappedToSalesforceObject;
        }

        /// <summary>
        /// Lists only entities that passed CanBeEnabled, because disabled ones never enter the map.
        /// </summary>
        public static IEnumerable<SalesforceEntityMetadata> Entities {
            get { return Instance._entitiesByRenvarenName.Values; }
        }

        public static IReference CurrentUserId
        {
            get
            {
                // When no system user is known, the last cached reference is returned, which is
                // null until a user was seen.
                var systemUserId = Metadata.SystemUserId;
                if(systemUserId != null)
                {
                    // Rebuilds the reference only when the id changes, so repeated reads return
                    // the same object.
                    if(_currentUserId == null || _currentUserId.Id != systemUserId.Id)
                        _currentUserId = new Reference(systemUserId.Id, "sf_user", Configuration.Instance.Settings.SystemUserName, true);
                }
                return _currentUserId;
            }
        }

        public static bool IsEntityWithAttachments(string entityRenvarenName)
        {
            var xrmMetadata = GetEntityByRenvarenName(entityRenvarenName);
            return xrmMetadata != null && xrmMetadata.IsWithAttachments;
        }

        public static string[] EntitiesWithAttachment
        {
            get
            {
                var instance = Instance;
                if(instance._entitiesWithAttachment == null)
                {
                    string[] attachmentParentNames = null;
                    // Entities with attachments are the lookup targets of the attachment's
                    // parentid property.
                    var attachmentMeta = Metadata.TryGetEntity("sf_attachment");
                    if(attachmentMeta != null)
                    {
                        var meta = attachmentMeta.FindProperty("parentid");
                        if(meta != null && meta.Targets != null)
                        {
                            attachmentParentNames = meta.Targets;
                        }
                    }

                    // Caches an empty array when the metadata is missing, so the lookup is not
                    // repeated until the cache is cleared.
                    instance._entitiesWithAttachment = attachmentParentNames ?? new string[0];
                }
                return instance._entitiesWithAttachment;
            }
        }

        public static string[] EntitiesWithContentDocuments
        {
            get
            {
                var instance = Instance;
                if(instance._entitiesWithContentDocuments == null)
                {
                    string[] entipiesWithLinkedDocuments = null;
                    // Content documents count only when both the document and version entities are
                    // enabled; the linkedentityid targets then name the parent entities.
                    var contentDocumentLinkMeta =
                        (Metadata.IsEntityEnabled("sf_contentdocument") &&
                         Metadata.IsEntityEnabled("sf_contentversion")) 
                        ?
                        Metadata.TryGetEntity("sf_contentdocumentlink")
                        :
                        null;
                    if(contentDocumentLinkMeta != null)
                    {
                        var meta = contentDocumentLinkMeta.FindProperty("linkedentityid");
                        if(meta != null && meta.Targets != null)
                        {
                            entipiesWithLinkedDocuments = meta.Targets;
                        }
                    }

                    instance._entitiesWithContentDocuments = entipiesWithLinkedDocuments ?? new string[0];
                }
                return instance._entitiesWithContentDocuments;
            }
        }

        public static string[] EntitiesWithChatter
        {
            get
            {
                var instance = Instance;

                if(instance._entitiesWithChatter == null)
                {
                    // Uses the Renvaren entities passed to the base, not the Salesforce map, so it
                    // includes entities that failed CanBeEnabled.
                    instance._entitiesWithChatter =
                        instance.RenvarenEntities.Values
                            .Where(e => e.Attributes.HasFlag(Renvaren.Common.EntityAttributes.ChatterEnabled))
                            .Select(e => e.Name)
                            .ToArray();
                }

                return instance._entitiesWithChatter;
            }
        }

        public static bool IsKnowledgeArticleVersionEntity(string entityRenvarenName)
        {
            // Needs both a registered Salesforce entity and the "__kav" name suffix.
            return IsSalesforceEntity(entityRenvarenName) && entityRenvarenName.EndsWith("__kav");
        }

        public static SalesforceEntityMetadata[] KnowledgeArticleEntities
        {
            get
            {
                var instance = Instance;
                if(instance._knowledgeArticleEntities == null)
                {
                    // Computed once from Entities and cached until the cache is cleared.
                    instance._knowledgeArticleEntities = Entities.Where(e => IsKnowledgeArticleVersionEntity(e.RenvarenName)).ToArray();
                }
				return instance._knowledgeArticleEntities;
            }
        }

        public static bool IsRecordTypeEntityEnabled
        {
            get
            {
                var instance = Instance;
                // Caches the first result; later changes to sync settings are seen only after a
                // cache clear.
                if(instance._isRecordTypeEntityEnabled == null)
                    instance._isRecordTypeEntityEnabled = CheckIsRecordTypeEntityEnabled();
                return instance._isRecordTypeEntityEnabled.Value;
            }
        }

        /// <summary>
        /// Static and free of Instance so Initialize can call it while _instance is still null;
        /// going through Instance there would start another build.
        /// </summary>
        private static bool CheckIsRecordTypeEntityEnabled()
        {
            var isEnabled = false;
            var recordTypeMeta = Metadata.TryGetEntity("sf_recordtype");
            if(recordTypeMeta != null && Metadata.IsEntityEnabled(recordTypeMeta))
            {
                // Record types are usable only when the entity and all five properties used for
                // them are enabled.
                isEnabled =
                    Metadata.IsPropertyEnabled(recordTypeMeta, "developername") &&
                    Metadata.IsPropertyEnabled(recordTypeMeta, "name") &&
                    Metadata.IsPropertyEnabled(recordTypeMeta, "sobjecttype") &&
                    Metadata.IsPropertyEnabled(recordTypeMeta, "isactive") &&
                    Metadata.IsPropertyEnabled(recordTypeMeta, "id2");
            }
            return isEnabled;
        }

        public static bool IsRecordTypeLocalizationEnabled
        {
            get
            {
                var instance = Instance;
                if(instance._isRecordTypeLocalizationEnabled == null)
                {
                    var recordTypeLocMeta = Metadata.TryGetEntity("sf_recordtypelocalization");
                    // Same rule for localized record type names: the entity and its language,
                    // parentid and value properties must all be enabled.
                    instance._isRecordTypeLocalizationEnabled =
                        recordTypeLocMeta != null &&
                        Metadata.IsEntityEnabled(recordTypeLocMeta) &&
                        Metadata.IsPropertyEnabled(recordTypeLocMeta, "language") &&
                        Metadata.IsPropertyEnabled(recordTypeLocMeta, "parentid") &&
                        Metadata.IsPropertyEnabled(recordTypeLocMeta, "value");
                }
                return instance._isRecordTypeLocalizationEnabled.Value;
            }
        }

        public static bool CanUserSetRecordType(string entityName)
        {
            // False for every entity while record types themselves are not synced.
            if(IsRecordTypeEntityEnabled)
            {
                var sfEntity = GetEntityByRenvarenName(entityName);
                return sfEntity != null && sfEntity.CanUserSetRecordType;
            }
            return false;
        }

        /// <summary>
        /// Builds feed metadata for a chatter-enabled parent by cloning the sf_feeditem template
        /// under a parent-specific Salesforce name.
        /// </summary>
        public static SalesforceEntityMetadata CreateFeedEntityMetadata(string parentEntityRenvarenName)
        {
            if(EntitiesWithChatter.Contains(parentEntityRenvarenName))
            {
                var tempLateSfMeta = Entities.FirstOrDefault(e => e.RenvarenName == "sf_feeditem");              
                if(tempLateSfMeta != null)
                {
                    var parentEntity = Entities.FirstOrDefault(e => e.RenvarenName == parentEntityRenvarenName);
                    if(parentEntity != null)
                    {
                        var newSalesforceName = SalesforceSchema.BaseObjectFeed.GetObjectFeedEntitySalesforceName(parentEntity.SalesforceName);
                        // The cloned parentid property targets only the given parent entity; all
                        // other properties are reused as they are.
                        var newRenvarenMeta = tempLateSfMeta.RenvarenMetaEntity.Clone(property => property.Name == "parentid" ? property.Clone(new[] { parentEntity.RenvarenName }) : property);
                        // The clone keeps only the base feed fields; returning null for the others
                        // leaves them out of the new metadata.
                        var newSfMeta = tempLateSfMeta.Clone(newSalesforceName, newRenvarenMeta, (sfMeta, sfProp) =>
                        {
                            if(!SalesforceSchema.BaseObjectFeed.BaseFields.Contains(sfProp.RenvarenName))
                                return null;
                            return sfProp.Clone(sfMeta, newRenvarenMeta.FindProperty(sfProp.RenvarenName));
                        });
                        return newSfMeta;
                    }
                }
            }
            // Reached when the parent has no chatter, when the feed template is not registered, or
            // when the parent is not a registered Salesforce entity.
            throw new InvalidOperationException("Unable to create ObjectFeed metadata for " + parentEntityRenvarenName + ". The entity or feed synchronization is not enabled in Woodford.");
        }
    }
}
