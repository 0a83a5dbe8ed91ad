/*
 * Caches two kinds of server metadata as local text files. One holds, for each entity, which
 * lookup columns point at a single target entity and which name a column holding the target type.
 * The other maps numeric type codes to entity names. Each map's constructor reads its file from
 * configuration storage and queries the service only when the file is absent, writing the result
 * back so later constructions read from disk. Both files start with a "V1" header, and ClearCache
 * removes the relationship file so the next construction downloads it again.
 */
using MobileCrm.Data.Synchronization;
using MobileCrm.Data.WebService.Crm2011;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;

namespace MobileCrm.Data.FetchXml
{
    public class RelationshipMap
    {
        /// <summary>
        /// Keyed by entity name; an entity with no key here gets no lookup answers.
        /// </summary>
        private Dictionary<string, List<LookupDescriptor>> m_entityLookpsMap; // this maps entity name -> list of <LookupName, SingleTarget, MultiTargetTypeColumn>

        const string FileName = "RelationshipMap.csv";
        /// <summary>
        /// Load returns null only when the file does not exist, so an unreadable file throws
        /// instead of falling back to a download.
        /// </summary>
        public RelationshipMap(Configuration config, CrmService2011 service)
        {
            m_entityLookpsMap = Load(config);
            if (m_entityLookpsMap == null)
            {
                m_entityLookpsMap = DownloadRelationshipMap(service);
                Save(config, m_entityLookpsMap);
            }
        }

        /// <summary>
        /// Returns the single target entity with isSingleTarget true, otherwise the type column
        /// name with false, otherwise null. If both are set, the single target wins. For a
        /// descriptor ("a_id", "", "a_type") the call returns "a_type" with isSingleTarget false.
        /// </summary>
        public string GetLookupTargetOrTypeColumn(MetaProperty prop, out bool isSingleTarget)
        {
            isSingleTarget = false;
            List<LookupDescriptor> descs;
            if (m_entityLookpsMap.TryGetValue(prop.Entity.Name, out descs))
            {
                // Takes the first descriptor whose name matches exactly, with case counting.
                var desc = descs.Find((LookupDescriptor lookup) => lookup.LookupName == prop.Name);
                if (desc != null)
                {
                    if (!string.IsNullOrEmpty(desc.SingleTarget))
                    {
                        isSingleTarget = true;
                        return desc.SingleTarget;
                    }
                    if (!string.IsNullOrEmpty(desc.MultiTargetTypeColumn))
                    {
                        return desc.MultiTargetTypeColumn;
                    }
                }
            }
            return null;
        }

        private Dictionary<string, List<LookupDescriptor>> DownloadRelationshipMap(CrmService2011 service)
        {
            Dictionary<string, List<LookupDescriptor>> map = new Dictionary<string, List<LookupDescriptor>>();
            // Keeps only entities that are not virtual, not upload-only, not private, supported by
            // Dataverse.TdsSupported and not in SyncEngine.ExcludedEntityNames.
            var metas = Metadata.Entities.Where(meta => !meta.Value.IsVirtual && !meta.Value.UploadOnly && (meta.Value.Attributes & EntityMetaAttributes.Private) == 0 && Dataverse.TdsSupported(meta.Value) && !SyncEngine.ExcludedEntityNames.Contains(meta.Value.Name)).Select(meta => meta.Value).ToList();
            var rels = service.GetEntityRelationships(metas);
            foreach (var item in rels)
            {
                List<LookupDescriptor> descriptors = new List<LookupDescriptor>();
                foreach (var tuple in item.Value)
                {
                    descriptors.Add(new LookupDescriptor(tuple));
                }
                // Every entity the service returns becomes a key, even one whose list is empty.
                map[item.Key] = descriptors;
            }
            return map;
        }

        /// <summary>
        /// Removes only the relationship file; the type code file stays cached.
        /// </summary>
        public void ClearCache(Configuration config)
        {
            string path = GetFilePath(config);
            if (config.FileExists(path))
            {
                config.DeleteFile(path);
            }
        }

        private Dictionary<string, List<LookupDescriptor>> Load(Configuration config)
        {
            var sw = Stopwatch.StartNew();
            string path = GetFilePath(config);

            if (!File.Exists(path))
                return null;

            Dictionary<string, List<LookupDescriptor>> map = new Dictionary<string, List<LookupDescriptor>>();
            // Read the file
            try
            {
                using (StreamReader reader = config.OpenStorageReader(path))
                {
                    string line = reader.ReadLine();
                    // With any other header the method returns an empty map rather than null, so
                    // the constructor does not download.
                    if (line == "V1")
                    {
                        string currEntName = null;
                        List<LookupDescriptor> lookupNames = new List<LookupDescriptor>();
                        while ((line = reader.ReadLine()) != null)
                        {
                            string[] strNames = line.Split(';');
                            //every single entity in the file starts with a '#'
                            if (strNames[0][0] == '#')
                            {
                                // A header that directly follows another header with no lookups in
                                // between adds no entry for the earlier entity. The list is only
                                // replaced once it has been stored.
                                if (currEntName != null && lookupNames.Count > 0)
                                {
                                    map[currEntName] = lookupNames;
                                    lookupNames = new List<LookupDescriptor>();
                                }
                                currEntName = strNames[1];
                            }
                            else
                            {
                                // Lookup lines are "name;target;typeColumn". A line with a
                                // different field count, for example because a value contains ';',
                                // gives a descriptor whose fields are all null.
                                LookupDescriptor desc = new LookupDescriptor(strNames);
                                lookupNames.Add(desc);
                            }
                        }
                        // The last entity is stored here even if it has no lookups.
                        if (currEntName != null)
                        {
                            map[currEntName] = lookupNames;
                        }
                    }
                }
            }
            catch (Exception e)
            {
                // Any read or parse failure is wrapped with the file name, so callers see one
                // exception type.
                throw new Exception("Invalid metadata file " + FileName, e);
            }
            return map;
        }

        private static void Save(Configuration config, Dictionary<string, List<LookupDescriptor>> map)
        {
            var sw = Stopwatch.StartNew();
            string path = GetFilePath(config);
            using (StreamWriter writer = config.OpenStorageWriter(path, false))
            {
                writer.WriteLine("V1");
                foreach (var entry in map)
                {
                    writer.WriteLine("#;" + entry.Key);
                    foreach (var desc in entry.Value)
                    {
                        // Null targets are written as empty strings and load back as "", which
                        // GetLookupTargetOrTypeColumn treats the same as null.
                        writer.WriteLine(string.Join(";", desc.LookupName, desc.SingleTarget ?? "", desc.MultiTargetTypeColumn ?? ""));
                    }
                }
            }
        }

        private static string GetFilePath(Configuration config)
        {
            string relative = config.GetCustomDataConfigPath(FileName);
            return config.GetStoragePath(relative);
        }
    }

    /// <summary>
    /// Describes one lookup column. Its target is given either by SingleTarget, an entity name, or
    /// by MultiTargetTypeColumn, the column that holds the target type.
    /// </summary>
    public class LookupDescriptor
    {
        public string LookupName;
        public string SingleTarget;
        public string MultiTargetTypeColumn;

        public LookupDescriptor(string name)
        {
            this.LookupName = name;
        }

        public LookupDescriptor(Tuple<string, string, string> tuple)
        {
            LookupName = tuple.Item1;
            SingleTarget = tuple.Item2;
            MultiTargetTypeColumn = tuple.Item3;
        }

        /// <summary>
        /// Expects the fields in the order name, target, type column, as Save writes them.
        /// </summary>
        public LookupDescriptor(string[] args)
        {
            if (args.Length == 3)
            {
                LookupName = args[0];
                SingleTarget = args[1];
                MultiTargetTypeColumn = args[2];
            }
        }
    }

    public class TypecodeMap
    {
        private Dictionary<int, string> m_typeCodeMap; //typecode mapped to the name of the entity

        const string FileName = "TypecodeMap.txt";
        /// <summary>
        /// An unknown code returns the number itself as invariant text, so 10012 gives "10012".
        /// </summary>
        public string TypeCodeToEntityName(int tc)
        {
            string name;
            if (!m_typeCodeMap.TryGetValue(tc, out name))
                return tc.ToString(CultureInfo.InvariantCulture);
            return name;
        }

        /// <summary>
        /// Same load-or-download order as RelationshipMap; this cache has no ClearCache.
        /// </summary>
        public TypecodeMap(Configuration config, CrmService2011 service)
        {
            m_typeCodeMap = Load(config);
            if (m_typeCodeMap == null)
            {
                m_typeCodeMap = service.GetServerTypeCodeMap();
                Save(config, m_typeCodeMap);
            }
        }

        private static string GetFilePath(Configuration config)
        {
            string relative = config.GetCustomDataConfigPath(FileName);
            return config.GetStoragePath(relative);
        }

        private static void Save(Configuration config, Dictionary<int, string> map)
        {
            var sw = Stopwatch.StartNew();
            string path = GetFilePath(config);
            using (StreamWriter writer = config.OpenStorageWriter(path, false))
            {
                writer.WriteLine("V1");
                foreach (var entry in map)
                {
                    // Each line is "code=name", with the code written in invariant culture.
                    writer.WriteLine(entry.Key.ToString(CultureInfo.InvariantCulture) + "=" + entry.Value);
                }
            }
        }

        private static Dictionary<int, string> Load(Configuration config)
        {
            var sw = Stopwatch.StartNew();
            string path = GetFilePath(config);
            if (!File.Exists(path))
                return null;

            Dictionary<int, string> map = new Dictionary<int, string>();
            // Read the file
            try
            {
                using (StreamReader reader = config.OpenStorageReader(path))
                {
                    // Read the stream header
                    string line = reader.ReadLine();
                    if (line == "V1")
                    {
                        while ((line = reader.ReadLine()) != null)
                        {
                            string[] typeCode = line.Split('=');
                            // Lines without '=' are skipped. If a name contains '=', only the text
                            // before the second '=' is kept.
                            if (typeCode.Length > 1)
                            {
                                // A non-numeric code, or a code repeated in the file, throws here
                                // and is wrapped as an invalid file.
                                int tc = int.Parse(typeCode[0]);
                                string name = typeCode[1];
                                map.Add(tc, name);
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                throw new Exception("Invalid metadata file " + FileName, e);
            }

            return map;
        }
    }
}
