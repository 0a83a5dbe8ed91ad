using System;
using System.Collections.Generic;
using System.Linq;
using MobileCrm.Data.FetchXml;
using MobileCrm.Data.Online;
using System.Threading.Tasks;

namespace MobileCrm.Data
{
    /// <summary>
    /// Named string settings stored as renvaren_usersettings records grouped by kind, loaded and
    /// saved as one set.
    /// </summary>
    public class UserSettings
    {
        /// <summary>
        /// Name of the entity that keeps this information in CRM MobileService database.
        /// </summary>
        public const string EntityName = "renvaren_usersettings";
        /// <summary>
        /// Value of Kind field of an entity that contains our JSON object with the route plan.
        /// </summary>
        public const string RoutePlanKind = "RoutePlan";
        private const string AppSettingsPrefix = "App.";
        private const string GlobalSettingsPrefix = "Global.";
        /// <summary>
        /// Not enforced anywhere in this class.
        /// </summary>
        private const int MaxValueLength = 5000;
        private const string KindFieldName = "renvaren_kind";
        private const string ValueFieldName = "renvaren_value";
        private const string OwnerFieldName = "ownerid";

        /// <summary>
        /// Keyed by each record's primary name; only the first record per name is kept.
        /// </summary>
        private Dictionary<string, DynamicEntity> _settings;
        private Dictionary<string, DynamicEntity> _deletedSettings;
        private List<DynamicEntity> _entities;
        private MetaEntity _meta;
        private IReference _owner;
        private string _kind;
        private bool _online;

        /// <summary>
        /// True if we can work with user settigs, false if entity renvaren_usersettings is not supported.
        /// </summary>
        public static bool AreSupported
        {
            get { return Metadata.TryGetEntity(EntityName) != null; }
        }

        /// <summary>
        /// True if there are unsaved changes, false otherwise.
        /// </summary>
        public bool IsDirty
        {
            get { return  _entities.FirstOrDefault(e => e.IsDirty) != null; }
        }

        /// <summary>
        /// Gets list of entities that were changed and need to be saved
        /// </summary>
        public IEnumerable<DynamicEntity> EntitiesTosave
        {
            get
            {
                return _entities.Where(e => e.IsDirty);
            }
        }

        /// <summary>
        /// Gets list of entities that were deleted and need to be saved
        /// </summary>
        public IEnumerable<DynamicEntity> EntitiesToDelete
        {
            get
            {
                return _deletedSettings.Values;
            }
        }

        private UserSettings(bool isOnline, string kind, IReference owner, MetaEntity meta, List<DynamicEntity> entities = null)
        {
            _online = isOnline;
            _entities = entities ?? new List<DynamicEntity>();
            // Records arrive newest first by modifiedon, so duplicates of one name resolve to the
            // most recent record; the others stay in _entities.
            _settings = (from e in _entities
                group e by e.PrimaryName
                into g
                select g.First()).ToDictionary(k => k.PrimaryName, d => d);
            _deletedSettings = new Dictionary<string, DynamicEntity>();
            _kind = kind;
            _owner = owner;
            _meta = meta;
        }

        /// <summary>
        /// Loads user settings
        /// </summary>
        /// <param name="online">True to load from server, false to load from local database. If null, configuration's IsOnline will be used.</param>
        /// <param name="kind">Name of settings group</param>
        /// <param name="instance">Instance name - used for instances like Route Plan, where kind is UserSettings.RoutePlanKind and instance is route plan's name.</param>
        /// <param name="owner">Owner of these settings or null if we want to load settings of current user.</param>
        /// <param name="globalSettings">True if this settings are for all users of this organization, the admin should set these.</param>
        /// <returns>Instance of UserSettings object</returns>
        public static async Task<UserSettings> Load(bool? online, string kind, string instance = null, IReference owner = null, bool globalSettings = false)
        {
            // A null online flag takes the configured online mode.
            bool isOnline = online ?? Configuration.Instance.IsOnline;
            // Kind becomes "App.<kind>" or "Global.<kind>", with ":<instance>" appended when an
            // instance is given, e.g. "App.RoutePlan:Monday".
            string fullKind = MakeKindPrefix(kind, instance, globalSettings);
            var meta = Metadata.TryGetEntity(EntityName);
            if (meta == null)
            {
                throw new Exception("UserSettings entity is not enabled.");
            }
            var fetch = new Fetch(meta);
            var queryEntity = fetch.Entity;
            queryEntity.AddAttributes();
            // With no owner, loads the current user's records and leaves new records unowned.
            if (owner == null)
            {
                queryEntity.Filter.IsCurrentUser(OwnerFieldName);
            }
            else
            {
                queryEntity.Filter.Where(OwnerFieldName, owner.Id);
            }
            queryEntity.Filter.Where(KindFieldName, fullKind);
            queryEntity.OrderBy("modifiedon", true);

            var loadRequest = new LoadRequest {Repository = DynamicRepository.GetInstance(meta), Fetch = fetch};
            var entities = await loadRequest.ExecuteAsync(isOnline);
            return new UserSettings(isOnline, fullKind, owner, meta, entities);
        }

        /// <summary>
        /// Does nothing when there are no changes or deletions.
        /// </summary>
        public async Task Save()
        {
            var entitiesToSave = EntitiesTosave.ToArray();
            var entitiesToDelete = EntitiesToDelete.ToArray();
            if (entitiesToSave.Length + entitiesToDelete.Length == 0)
                return;

            var saveReq = new SaveMultipleRequest
            {
                Entities = entitiesToSave,
                DeletedEntities = entitiesToDelete
            };
            // Saving is issued in the same mode the settings were loaded in.
            await saveReq.ExecuteAsync(_online);
        }

        private static string MakeKindPrefix(string kind, string instance = null, bool globalSettings = false)
        {
            string res = (globalSettings ? GlobalSettingsPrefix : AppSettingsPrefix) + kind;
            if (instance != null)
                res += ":" + instance;
            return res;
        }

        /// <summary>
        /// Finds value of setting
        /// </summary>
        /// <param name="name">Name of requested value</param>
        /// <param name="defaultVal">Default value, if requested setting does not exist.</param>
        /// <returns>Value of a given setting or defaultVal if such value does not exist.</returns>
        public string GetValue(string name, string defaultVal = null)
        {
            if (string.IsNullOrEmpty(name)) throw new Exception("UserSettings object requires non-empty name.");
            DynamicEntity entity;
            object val;
            // Non-string values count as missing and return defaultVal.
            if (_settings.TryGetValue(name, out entity) && entity.TryGetValue(ValueFieldName, out val))
            {
                var strVal = val as string;
                if (strVal != null)
                    return strVal;
            }
            return defaultVal;
        }

        /// <summary>
        /// Sets value of given setting. Either updates value of existing setting with a given name or creates new setting.
        /// </summary>
        /// <param name="name">Name of the setting to set</param>
        /// <param name="value">New value for this setting</param>
        public void SetValue(string name, string value)
        {
            if (string.IsNullOrEmpty(name)) throw new Exception("UserSettings object requires non-empty name.");
            DynamicEntity entity;
            if (!_settings.TryGetValue(name, out entity))
            {
                // Reusing a pending deleted record turns the delete back into an update.
                if (_deletedSettings.TryGetValue(name, out entity))
                {
                    _deletedSettings.Remove(name);
                }
                else
                {
                    if (_meta == null)
                    {
                        throw new Exception("UserSettings are not initialized correctly.");
                    }
                    entity = _meta.Repository.CreateNewInstance();
                    entity[_meta.PrimaryFieldName] = name;
                    entity[KindFieldName] = _kind;
                    if (_owner != null)
                    {
                        entity[OwnerFieldName] = _owner;
                    }
                }
                _entities.Add(entity);
                _settings[name] = entity;
            }
            entity[ValueFieldName] = value;
        }

        /// <summary>
        /// Deletes value of setting with a given name. If the record does not exist in database, this is a no-op.
        /// </summary>
        /// <param name="name">Name of the setting to delete</param>
        public void DeleteValue(string name)
        {
            if (string.IsNullOrEmpty(name)) throw new Exception("UserSettings object requires non-empty name.");
            DynamicEntity entity;
            if (_settings.TryGetValue(name, out entity))
            {
                _settings.Remove(name);
                _entities.Remove(entity);
                // New records that were never stored are just dropped; stored ones are queued for
                // deletion on Save.
                if (!entity.IsNew)
                    _deletedSettings[name] = entity;
            }
        }
    }
}
