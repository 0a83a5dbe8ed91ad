/*
 * Builds entity queries from a Fetch tree and runs them either inline against the local database,
 * by translating the fetch to SQL, or by queuing request objects on OnlineRepository when the call
 * is online or Configuration.AsyncOffline is set. DynamicRepository holds the Fetch, a flat
 * ordered list of property descriptors derived from it, and the type used to instantiate entities.
 * Static GetInstance caches one repository per MetaEntity. Load, save, delete and update methods
 * follow one pattern: in queued mode they return the request as the IDisposable handle and report
 * through its callback. Otherwise they call the completion delegate before returning and return
 * null. OnlineBaseQuery reuses one paged LoadRequest and appends each finished page to a shared
 * list until paging stops.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Renvaren.Common;
using Renvaren.Data;

using MobileCrm.Data.FetchXml;
using MobileCrm.Data.Offline;
using MobileCrm.Data.Online;
using Attribute = MobileCrm.Data.FetchXml.Attribute;

namespace MobileCrm.Data
{
    public class DynamicRepository
    {
        public static Dictionary<string, Type> TypeRegistry { get; } = new Dictionary<string, Type>();
        /// <summary>
        /// Called once per finished page; completed is true on error or when no more records
        /// remain, and returning false while not completed makes AsyncLoadListCompleted queue the
        /// same request again for the next page.
        /// </summary>
        public delegate bool LoadListCompletedHandler(List<DynamicEntity> entities, Exception loadException, bool completed);

        public static IEnumerable<DynamicEntity> ExecuteFetch(Fetch fetch, bool formatValues = false)
        {
            return ExecuteFetch<DynamicEntity>(fetch, formatValues);
        }

        public static IEnumerable<T> ExecuteFetch<T>(Fetch fetch, bool formatValues = false) where T : DynamicEntity
        {
            // Passing null for isDefaultRepository leaves IsDefaultRepository to be computed
            // lazily on first use.
            var entityRepository = new DynamicRepository(fetch, typeof(T), formatValues, (bool?)null);
            return entityRepository.Execute<T>();
        }

        /// <summary>
        /// Resolves and caches the repository on meta.Repository; once that cached repository has a
        /// non-null NativeType, the nativeType argument is ignored and the cached instance is
        /// returned unchanged.
        /// </summary>
        public static DynamicRepository GetInstance(MetaEntity meta, Type nativeType)
        {
            if (meta.Repository?.NativeType == null)
            {
                Type entityType;
                if (TypeRegistry.TryGetValue(meta.Name, out entityType))
                {
                    // The registered type replaces the requested one when none was requested or
                    // when it derives from it; e.g. a request for a base type whose registry entry
                    // is a subclass yields the subclass, while an unrelated registered type is
                    // ignored.
                    if (nativeType == null)
                        nativeType = entityType;
                    else if (nativeType.IsAssignableFrom(entityType))
                        nativeType = entityType;
                }
                if (nativeType == null && meta.IsSalesforce)
                    nativeType = TypeRegistry["@SalesforceEntity"];

                // NativeType's setter turns typeof(DynamicEntity) into null, so a repository
                // resolved to that type keeps re-entering this resolution on later calls.
                if (meta.Repository == null)
                    meta.Repository = new DynamicRepository(meta.Name, nativeType);
                else if (meta.Repository.NativeType == null)
                    meta.Repository.NativeType = nativeType;
            }
            return meta.Repository;
        }

        public static DynamicRepository GetInstance(MetaEntity meta)
        {
            return GetInstance(meta, null);
        }

        public static DynamicRepository GetInstance(string entityName)
        {
            return GetInstance(entityName, null);
        }

        /// <summary>
        /// Returns null for names missing from Metadata.Entities unless throwIfNotFound is set.
        /// </summary>
        public static DynamicRepository GetInstance(string entityName, Type nativeType, bool throwIfNotFound = false)
        {
            MetaEntity meta;
            DynamicRepository entityRepository = null;
            if (Metadata.Entities.TryGetValue(entityName, out meta))
                entityRepository = GetInstance(meta, nativeType);

            if (throwIfNotFound && entityRepository == null)
                throw new InvalidOperationException("Unable to create repository of " + entityName + " because it is not enabled in mobile project or you don't have the required permission.");

            return entityRepository;
        }

        public static IDisposable LoadInstanceById<T>(bool online, string entityName, Guid id, Action<DynamicEntity, Exception> completed, Func<IDisposable> pleaseWait)
            where T : DynamicEntity
        {
            return LoadInstanceById(online, entityName, typeof(T), id, completed, pleaseWait);
        }

        public static System.Threading.Tasks.Task<DynamicEntity> LoadInstanceById<T>(bool online, string entityName, Guid id, Func<IDisposable> pleaseWait)
            where T : DynamicEntity
        {
            return LoadInstanceAsync(online, entityName, typeof(T), id, pleaseWait);
        }

        /// <summary>
        /// An unknown entity name throws here synchronously instead of being reported through
        /// completed.
        /// </summary>
        public static IDisposable LoadInstanceById(bool online, string entityName, Type nativeType, Guid id, Action<DynamicEntity, Exception> completed, Func<IDisposable> pleaseWait)
        {
            var entityRepository = GetInstance(entityName, nativeType);
            if (entityRepository == null)
                throw new ArgumentException("EntityName invalid '" + entityName + "'");

            return entityRepository.LoadInstanceById(online, id, completed, pleaseWait);
        }

        public static System.Threading.Tasks.Task<DynamicEntity> LoadInstanceAsync(bool online, string entityName, Type nativeType, Guid id, Func<IDisposable> pleaseWait = null)
        {
            var entityRepository = GetInstance(entityName, nativeType);
            if (entityRepository == null)
                throw new ArgumentException("EntityName invalid '" + entityName + "'");

            return entityRepository.LoadInstanceAsync(online, id, pleaseWait);
        }

        public DynamicRepository(string entityName, Type nativeType)
            : this(entityName, nativeType, false, null)
        { }

        /// <summary>
        /// Initializes repository from metaEntity
        /// </summary>
        public DynamicRepository(string entityName, Type nativeType, bool formatValues, IEnumerable<string> properties)
        {
            // Builds a fetch that selects every meta property of the entity, or only the named
            // ones in the given order, so Properties index i matches Fetch.Entity.Attributes index
            // i.
            Fetch = new Fetch(entityName);
            NativeType = nativeType;
            FormatValues = formatValues;
            m_properties = new PropertyDescriptorCollection();

            Entity fe = Fetch.Entity;
            fe.Attributes = new List<Attribute>();
            IEnumerable<MetaProperty> metaProperties = MetaEntity.Properties;
            if (properties != null)
                metaProperties = properties.Select(p => fe.Meta[p]);

            foreach (MetaProperty mp in metaProperties)
            {
                Attribute fa = new FetchXml.Attribute(mp);
                fa.LazyLookup = true;
                fe.Attributes.Add(fa);
                m_properties.Add(fa);
            }
        }

        public DynamicRepository(string entityName)
            : this(entityName, null)
        { }

        public DynamicRepository(Fetch fetchXml)
            : this(fetchXml, null, false)
        { }

        public DynamicRepository(Fetch fetchXml, Type nativeType)
            : this(fetchXml, nativeType, false)
        { }

        /// <summary>
        /// Initializes repository from FetchXml
        /// </summary>
        public DynamicRepository(Fetch fetchXml, Type nativeType, bool formatValues, bool? isDefaultRepository = null)
        {
            // Unlike the name-based constructor, this one keeps the caller's Fetch object and
            // annotates its attributes and link aliases in place through InitializeProperties.
            Fetch = fetchXml;
            NativeType = nativeType;
            FormatValues = formatValues;
            m_properties = new PropertyDescriptorCollection();
            // One alias set is shared by the whole recursive walk, so link aliases become unique
            // across the entire link tree, not only among siblings.
            HashSet<string> hs = new HashSet<string>();
            InitializeProperties(null, fetchXml.Entity, hs);
            // An explicit value skips the lazy CanCopy comparison in IsDefaultRepository.
            if (isDefaultRepository.HasValue)
                _isDefaultRepository = isDefaultRepository;
        }

        /// <summary>
        /// Walks the entity depth-first, giving each attribute its MetaProperty and FullName and
        /// appending it to m_properties in this order: non-late attributes of this entity, then
        /// every linked entity's properties recursively, then this entity's late attributes.
        /// </summary>
        private void InitializeProperties(string prefix, Entity entity, HashSet<string> aliases)
        {
            bool needsLateReload = false;
            if (entity.Attributes != null)
            {
                MetaEntity me = entity.Meta;

                foreach (Attribute attr in entity.Attributes)
                {
                    string fullName = attr.Name;
                    MetaProperty mp = me[fullName];
                    // Aggregated attributes get a derived meta property and date-grouped ones a
                    // synthetic DateTime property named "dategroupby"; other attributes use the
                    // entity's own meta property.
                    if (attr.Aggregate != null)
                        mp = mp.CreateAggregate(attr.Aggregate);
                    else if (attr.DateGrouping != null)
                        mp = new MetaProperty("dategroupby", CrmType.DateTime) { Entity = me };

                    attr.MetaProperty = mp;
                    // An alias wins over the link prefix; e.g. attribute "name" inside a link
                    // aliased "acc" becomes "acc.name", but with alias "n" it is just "n", and
                    // root attributes keep their plain name because the root prefix is null.
                    if (attr.Alias != null)
                        fullName = attr.Alias;
                    else if (!string.IsNullOrEmpty(prefix))
                        fullName = prefix + "." + fullName;
                    attr.FullName = fullName;
                    if (attr.IsLate)
                        needsLateReload = true;
                    else
                        m_properties.Add(attr);
                }
            }
            if (entity.Links != null)
            {
                foreach (LinkEntity link in entity.Links)
                {
                    // Nested links are prefixed only by their own alias, not by their parent's, so
                    // an attribute two links deep is still named "alias.attr".
                    prefix = link.Alias;
                    int iter = aliases.Count;
                    // A missing or already used alias is replaced by "CL" plus a counter starting
                    // at the current number of used aliases; e.g. two unaliased links under the
                    // root get CL0 (count 0) and then CL1 (count 1).
                    while (string.IsNullOrEmpty(prefix) || !aliases.Add(prefix))
                        prefix = "CL" + iter++;

                    link.Alias = prefix; // OPT set link alias always

                    // A link with neither attributes nor links adds no properties but still
                    // reserves its alias in the set.
                    if (link.Links != null || link.Attributes != null)
                        InitializeProperties(prefix, link, aliases);
                }
            }

            // Late attributes are added only after all link properties, so their indexes come
            // after those of every nested link.
            if (needsLateReload)
            {
                foreach (Attribute attr in entity.Attributes)
                {
                    if (attr.IsLate)
                        m_properties.Add(attr);
                }
            }
        }

        /// <summary>
        /// Searches a link subtree for the entity whose attribute list holds attr; when attr's
        /// FullName starts with this link's alias the answer is this link or null, and only
        /// otherwise are child links searched.
        /// </summary>
        private FetchXml.Entity GetAttributeEntity(LinkEntity fe, Attribute attr)
        {
            if (attr.FullName.StartsWith(fe.Alias))
            {
                if (fe.Attributes.Contains(attr))
                    return fe;
            }
            else if (fe.Links != null)
            {
                foreach (LinkEntity link in fe.Links)
                {
                    FetchXml.Entity res = GetAttributeEntity(link, attr);
                    if (res != null)
                        return res;
                }
            }
            return null;
        }

        /// <summary>
        /// Returns the Properties index of the primary name column joined for a lookup attribute,
        /// or -1. It first finds the entity owning attr (the root for undotted names, a link for
        /// dotted ones), then looks under that entity for a link to entityName joined on attr.Name
        /// and returns the index of "alias.primaryfield"; e.g. a link aliased CL0 to that entity,
        /// whose primary field is "name", yields the index of "CL0.name".
        /// </summary>
        public int IndexOfPrimaryNameColumn(Attribute attr, string entityName)
        {
            FetchXml.Entity root = Fetch.Entity;
            // Without any links no joined name column can exist, so even root attributes return
            // -1.
            if (root.Links == null) return -1;

            FetchXml.Entity ee = null;
            if (attr.FullName.IndexOf('.') < 0)
            {
                if (root.Attributes.Contains(attr))
                    ee = root;
            }
            else
            {
                foreach (LinkEntity link in root.Links)
                {
                    if ((ee = GetAttributeEntity(link, attr)) != null)
                        break;
                }
            }
            if (ee == null) return -1;

            if (ee.Links != null)
            {
                foreach (LinkEntity le in ee.Links)
                {
                    if (le.Name == entityName && le.To == attr.Name)
                    {
                        string name = le.Alias + "." + le.Meta.PrimaryFieldName;
                        int idx;
                        if (Properties.TryGetIndex(name, out idx))
                            return idx;
                    }
                }
            }

            // Fallback used only when the owning entity is a direct link of the root: it returns
            // the index of the root's own primary field name.
            if (root.Links.Contains(ee))
            {
                string name = root.Meta.PrimaryFieldName;
                int idx;
                if (Properties.TryGetIndex(name, out idx))
                    return idx;
            }
            return -1;
        }

        /// <summary>
        /// Fetch-XML definition
        /// </summary>
        public Fetch Fetch { get; private set; }

        Type m_nativeType;

        /// <summary>
        /// Gets and sets the native type of the repository
        /// </summary>
        public Type NativeType
        {
            get
            {
                return m_nativeType;
            }
            // Storing null for the plain DynamicEntity type makes CreateEntityInstance use the
            // DynamicEntity(EntityName) constructor, which receives the entity name.
            private set
            {
                if (value == typeof(DynamicEntity))
                    value = null;
                m_nativeType = value;
            }
        }

        /// <summary>
        /// Gets the name of the entity
        /// </summary>
        public string EntityName
        {
            get { return Fetch.Entity.Name; }
        }

        /// <summary>
        /// Gets or sets whether the projections' formatted values are exposed
        /// </summary>
        public bool FormatValues
        {
            get;
            set;
        }

        /// <summary>
        /// Gets the entity's meta
        /// </summary>
        public MetaEntity MetaEntity
        {            
            get { return Fetch.Entity.Meta; }
        }
        
        /// <summary>
        /// Positions in this collection are the value indexes of entities created by this
        /// repository; DeepCompare reads a[i] for Properties[i], and CanCopy relies on that match.
        /// </summary>
        readonly PropertyDescriptorCollection m_properties;

        /// <summary>
        /// Gets the available properties on the entity
        /// </summary>
        public PropertyDescriptorCollection Properties
        {
            get { return m_properties; }
        }

        /// <summary>
        /// Gets or sets the converter used to convert values from the database
        /// </summary>
        public Func<DynamicEntity, int, object, object> ValueConverter
        {
            get;
            set;
        }

        /// <summary>
        /// Gets or sets the delegate called when a new instance is created
        /// </summary>
        public Action<DynamicEntity> PostCreate
        {
            get;
            set;
        }

        /// <summary>
        /// Gets or sets the delegate used to construct a new instance
        /// </summary>
        public Func<DynamicRepository, DynamicEntity> EntityConstructor
        {
            get;
            set;
        }

        /// <summary>
        /// Null until first computed or set by the constructor.
        /// </summary>
        bool? _isDefaultRepository;

        internal bool IsDefaultRepository
        {
            get
            {
                // Computed once: true only when the repository GetInstance returns for this entity
                // name has the same property full names in the same order; that call may create
                // and cache the default repository as a side effect.
                if (!_isDefaultRepository.HasValue)
                {
                    var rp = GetInstance(this.EntityName, null);
                    _isDefaultRepository = rp == null ? false : rp.CanCopy(this);
                }
                return _isDefaultRepository.Value;
            }
        }

        internal DynamicEntity CreateEntityInstance()
        {
            DynamicEntity entity;
            // Precedence is EntityConstructor, then NativeType through its parameterless
            // constructor (Activator throws if there is none), then a plain DynamicEntity.
            if (EntityConstructor != null)
                entity = EntityConstructor(this);
            else if (NativeType != null)
                entity = (DynamicEntity)Activator.CreateInstance(NativeType);
            else
                entity = new DynamicEntity(EntityName);

            // The repository is assigned before PostCreate runs, so the hook can already read
            // Properties and EntityName through the entity.
            entity.Repository = this;
            PostCreate?.Invoke(entity);
            return entity;
        }

        public IEnumerable<T> Execute<T>() where T : DynamicEntity
        {
            return Execute<T>(Fetch);
        }

        public IEnumerable<T> Execute<T>(Fetch fetch) where T : DynamicEntity
        {
            List<Object> args = new List<object>();
            // Translation fills args with the query parameters referenced by the generated SQL;
            // each row entity comes from CreateEntityInstance so its values line up with
            // Properties.
            string sql = FetchXmlToSql.Translate(fetch, args);

            return DatabaseRepository<T>.Execute(sql, args, () => (T)CreateEntityInstance());
        }

        public IDisposable LoadInstanceById(bool online, Guid id, Action<DynamicEntity, Exception> completed, Func<IDisposable> pleaseWait)
        {
            // Uses a filtered clone, so this repository's own Fetch keeps its original filter.
            Fetch fetch = MakePrimaryKeyFetch(id);
            return LoadSingle(online, fetch, completed, pleaseWait);
        }

        public async System.Threading.Tasks.Task<DynamicEntity> LoadInstanceByIdAsync(bool online, Guid id, Func<IDisposable> pleaseWait)
        {
            Fetch fetch = MakePrimaryKeyFetch(id);
            return await LoadSingleAsync(online, fetch, pleaseWait);
        }

        public IDisposable LoadSingle(bool online, Fetch fetch, Action<DynamicEntity, Exception> completed, Func<IDisposable> pleaseWait = null)
        {
            // Queued whenever the call is online or AsyncOffline is set; the completion delegate
            // travels in Tag to the static callback, and MaxCount 1 limits the load to one row.
            if (Configuration.AsyncOffline || online)
            {
                LoadRequest req = new LoadRequest
                {
                    Repository = this,
                    Fetch = fetch,
                    Tag = completed,
                    MaxCount = 1,
                    IsOnline = online,
                    Callback = AsyncLoadInstanceByIdCompleted
                };
                if (pleaseWait != null)
                    req.WaitWindow = pleaseWait();

                OnlineRepository.AddRequest(req, online);
                return req;
            }

            // Inline path: completed runs before this method returns, with the first row or null,
            // and the method returns null instead of a handle.
            try
            {
                var res = Execute<DynamicEntity>(fetch).FirstOrDefault();
                completed(res, null);
            }
            catch (Exception ex)
            {
                completed(null, ex);
            }
            return null;
        }

        /// <summary>
        /// Passes null as the entity when the request failed or produced no result, together with
        /// whatever exception the request holds.
        /// </summary>
        private static void AsyncLoadInstanceByIdCompleted(object ctx)
        {
            LoadRequest req = (LoadRequest)ctx;

            DynamicEntity ent = null;
            if (req.Exception == null && req.Result != null)
                ent = req.Result.FirstOrDefault();

            ((Action<DynamicEntity, Exception>)req.Tag)(ent, req.Exception);
        }

        // Task is better than custom awaitable object because it can be awaited many times
        public async System.Threading.Tasks.Task<DynamicEntity> LoadSingleAsync(bool online, Fetch fetch = null, Func<IDisposable> pleaseWait = null)
        {
            // There is no inline database branch here; the online flag goes to ExecuteAsync, and a
            // null fetch falls back to this repository's own Fetch, not a clone.
            LoadRequest req = new LoadRequest
            {
                Repository = this,
                Fetch = fetch ?? this.Fetch,
                MaxCount = 1,
                IsOnline = online
            };
            if (pleaseWait != null)
                req.WaitWindow = pleaseWait();

            var res = await req.ExecuteAsync(online);
            return res.FirstOrDefault();
        }

        public System.Threading.Tasks.Task<DynamicEntity> LoadInstanceAsync(bool online, Guid id, Func<IDisposable> pleaseWait = null)
        {
            Fetch fetch = MakePrimaryKeyFetch(id);
            return LoadSingleAsync(online, fetch, pleaseWait);
        }

        /// <summary>
        /// Unlike LoadSingle, the queued request carries no Fetch and no MaxCount; only the
        /// repository, handler and online flag are set.
        /// </summary>
        public IDisposable LoadList(bool online, LoadListCompletedHandler completed, Func<IDisposable> pleaseWait = null)
        {
            if (Configuration.AsyncOffline || online)
            {
                LoadRequest req = new LoadRequest
                {
                    Repository = this,
                    Tag = completed,
                    IsOnline = online,
                    Callback = AsyncLoadListCompleted
                };
                if (pleaseWait != null)
                    req.WaitWindow = pleaseWait();

                OnlineRepository.AddRequest(req, online);
                return req;
            }

            // Inline path delivers every row in one handler call with completed true.
            try
            {
                var results = Execute<DynamicEntity>(Fetch).ToList();
                completed(results, null, true);
            }
            catch (Exception ex)
            {
                completed(null, ex, true);
            }
            return null;
        }

        public async System.Threading.Tasks.Task<List<DynamicEntity>> LoadListAsync(bool online, Fetch fetch = null, Func<IDisposable> pleaseWait = null)
        {
            LoadRequest req = new LoadRequest
            {
                Repository = this,
                Fetch = fetch ?? this.Fetch,
                IsOnline = online
            };
            if (pleaseWait != null)
                req.WaitWindow = pleaseWait();

            var results = await req.ExecuteAsync(online);
            return results;
        }

        private static void AsyncLoadListCompleted(object ctx)
        {
            LoadRequest req = (LoadRequest)ctx;
            // Example: a page that succeeded with more records pending gives completed false; if
            // the handler then returns false the request is queued again with the same online
            // flag, while returning true stops paging.
            bool completed = req.Exception != null || !req.HasMoreRecords;
            if (!((LoadListCompletedHandler)req.Tag)(req.Result, req.Exception, completed))
            {
                if (!completed)
                    OnlineRepository.AddRequest(req, req.IsOnline);
            }
        }

        /// <summary>
        /// Queued mode returns a lazily paged OnlineEntityQuery; otherwise the rows come straight
        /// from Execute.
        /// </summary>
        public IEnumerable<T> LoadSequence<T>(bool online) where T : DynamicEntity
        {
            if (Configuration.AsyncOffline || online)
                return new OnlineEntityQuery<T>(this, online);

            return Execute<T>();
        }

        /// <summary>
        /// Loads a single in the background.
        /// </summary>
        public IDisposable LoadSingle(bool online, Action<DynamicEntity, Exception> completed, Func<IDisposable> pleaseWait)
        {
            // Passes a clone of the repository fetch rather than the Fetch object itself.
            return LoadSingle(online, Fetch.Clone(), completed, pleaseWait);
        }

        /// <summary>
        /// Loads a single entity by its ID.
        /// </summary>
        public DynamicEntity LoadInstanceById(Guid id)
        {
            Fetch fetch = MakePrimaryKeyFetch(id);
            return Execute<DynamicEntity>(fetch).FirstOrDefault();
        }

        /// <summary>
        /// Clones the fetch XML used to query the entity and filters it by the primary key.
        /// </summary>
        public Fetch MakePrimaryKeyFetch(Guid id)
        {
            // The filter is assigned, not combined, so any root filter of the original fetch is
            // dropped in the clone and only the primary key "eq" id condition remains.
            Fetch fetch = Fetch.Clone();
            Entity fe = fetch.Entity;
            fe.Filter = new Filter(fe.Meta.PrimaryKeyName, id, "eq");
            return fetch;
        }

        public static IDisposable SaveInstance(DynamicEntity entity, Action<Exception> completed, Func<IDisposable> pleaseWait = null)
        {
            // Queuing depends on the entity's own IsOnline flag, not on a parameter; completed
            // receives null on success and the exception otherwise.
            if (Configuration.AsyncOffline || entity.IsOnline)
            {
                SaveRequest req = new SaveRequest
                {
                    Entity = entity,
                    Callback = (_r) => completed(((SaveRequest)_r).Exception)
                };
                if (pleaseWait != null)
                    req.WaitWindow = pleaseWait();

                OnlineRepository.AddRequest(req, entity.IsOnline);
                return req;
            }

            try
            {
                entity.Save(true);
                completed(null);
            }
            catch (Exception ex)
            {
                completed(ex);
            }
            return null;
        }

        public static IDisposable DeleteInstance(DynamicEntity entity, Action<Exception> completed, Func<IDisposable> pleaseWait)
        {
            // Same queue-or-inline choice as SaveInstance, keyed on entity.IsOnline.
            if (Configuration.AsyncOffline || entity.IsOnline)
            {
                DeleteRequest req = new DeleteRequest
                {
                    Entity = entity,
                    Callback = (_r) => completed(((DeleteRequest)_r).Exception)
                };
                if (pleaseWait != null)
                    req.WaitWindow = pleaseWait();

                OnlineRepository.AddRequest(req, entity.IsOnline);
                return req;
            }

            try
            {
                entity.Delete();
                completed(null);
            }
            catch (Exception ex)
            {
                completed(ex);
            }
            return null;
        }

        public static IDisposable SaveMultiple(bool online, List<DynamicEntity> updateList, List<DynamicEntity> deletedList,
            Action<Exception> completed, Func<IDisposable> pleaseWait = null)
        {
            // Always queued, whatever AsyncOffline says, so completion is reported only through
            // the request callback.
            SaveMultipleRequest req = new SaveMultipleRequest
            {
                Entities = updateList,
                DeletedEntities = deletedList,
                Callback = (_r) => completed(((SaveMultipleRequest)_r).Exception)
            };

            if (pleaseWait != null)
                req.WaitWindow = pleaseWait();

            OnlineRepository.AddRequest(req, online);
            return req;
        }

        /// <summary>
        /// Updates a single entity identified by its ID
        /// </summary>
        /// <param name="online">Indicates if the query should be a queued online or an offline</param>
        public IDisposable UpdateEntity(bool online, Guid id, Action<DynamicEntity> update, Action<Exception> completed, Func<IDisposable> pleaseWait)
        {
            // When no row matches, the thrown InvalidOperationException reaches completed: the
            // inline path catches it in UpdateEntities.
            Fetch fetch = MakePrimaryKeyFetch(id);
            return UpdateEntities(online, fetch, (list) =>
            {
                var instance = list.FirstOrDefault();
                if (instance == null)
                    throw new InvalidOperationException("Entity not found:" + id);
                else
                    update(instance);
            }, completed, pleaseWait);
        }

        public IDisposable UpdateEntities(bool online, Action<List<DynamicEntity>> update, Action<Exception> completed, Func<IDisposable> pleaseWait)
        {
            // Works on a clone so the update run cannot change this repository's Fetch object.
            Fetch fetch = Fetch.Clone();
            return UpdateEntities(online, fetch, update, completed, pleaseWait);
        }

        public IDisposable UpdateEntities(bool online, Fetch fetch, Action<List<DynamicEntity>> update, Action<Exception> completed, Func<IDisposable> pleaseWait)
        {
            if (Configuration.AsyncOffline || online)
            {
                // Queued mode hands update to the request as AfterLoadCallback; completed is
                // reported from the request's exception in Callback.
                var req = new UpdateRequest
                {
                    Repository = this,
                    Fetch = fetch,
                    AfterLoadCallback = update,
                    Tag = completed,
                    IsOnline = online,
                    Callback = _r => completed(((UpdateRequest)_r).Exception),
                    WaitWindow = pleaseWait?.Invoke()
                };

                OnlineRepository.AddRequest(req, online);
                return req;
            }

            try
            {
                // Inline path loads the rows, lets update change them, then saves each one inside
                // a single transaction.
                var results = Execute<DynamicEntity>(fetch).ToList();
                update(results);

                using (ITransaction trans = Database.Instance.BeginTransaction())
                {
                    foreach (var res in results)
                        res.Save(true);
                    // Commit runs only after every save succeeded; an exception skips it, disposes
                    // the uncommitted transaction and goes to completed.
                    trans.Commit();
                }
                completed(null);
            }
            catch (Exception ex)
            {
                completed(ex);
            }
            return null;
        }

        /// <summary>
        /// True for the same instance or for repositories of the same entity whose property full
        /// names match position by position, e.g. both ["name", "CL0.name"]; equal counts in
        /// another order return false.
        /// </summary>
        private bool CanCopy(DynamicRepository entityRepository)
        {
            if (entityRepository == this)
                return true;

            if (entityRepository == null || entityRepository.EntityName != this.EntityName
                || entityRepository.Properties.Count != this.Properties.Count)
                return false;

            for (int i = 0; i < entityRepository.Properties.Count; ++i)
            {
                if (entityRepository.Properties[i].FullName != this.Properties[i].FullName)
                    return false;
            }
            return true;
        }

        public DynamicEntity TryCopy(IReference source)
        {
            var entitySource = source as DynamicEntity;
            // Returns null when the source is not a DynamicEntity or its repository's property
            // layout differs from this one.
            if (entitySource != null && CanCopy(entitySource.Repository))
            {
                var result = CreateEntityInstance();
                result.Copy(entitySource);
                return result;
            }
            return null;
        }

        public DynamicEntity CreateNewInstance()
        {
            var entity = CreateEntityInstance();
            // Unlike CreateEntityInstance, the result is also initialized as a new record through
            // InitializeNewEntity.
            entity.InitializeNewEntity();
            return entity;
        }

        public static IDisposable InitializeFrom(DynamicEntity target, DynamicEntity source, Func<IDisposable> pleaseWait = null, Func<DynamicEntity, string, bool> copyFilter= null)
        {
            var lookup = Metadata.Entities;
            // Returns null without loading when either mapping entity is absent from metadata or
            // source or target is null.
            if (!lookup.ContainsKey("attributemap") || !lookup.ContainsKey("entitymap") || source == null || target == null)
                return null;

            // Queries attributemap rows inner-joined to the entitymap matching the source and
            // target entity names, loaded online or offline as the source entity is.
            var fetch = new MobileCrm.Data.FetchXml.Fetch("attributemap");
            fetch.Entity.AddAttribute("sourceattributename", false);
            fetch.Entity.AddAttribute("targetattributename", false);
            var entityMap = fetch.Entity.AddLink("entitymap", "entitymapid", "entitymapid", "inner");
            entityMap.Filter.Where("sourceentityname", source.EntityName);
            entityMap.Filter.Where("targetentityname", target.EntityName);
            var repo = new DynamicRepository(fetch, null, false);
            return repo.LoadList(source.IsOnline, (list, exception, completed) =>
            {
                // Mappings are applied only on the final, error-free handler call.
                if (exception == null && completed)
                {
                    foreach (var attributeMap in list)
                    {
                        var sourceАttribute = attributeMap.TryGetValue<string>("sourceattributename");
                        var tagetAttribute = attributeMap.TryGetValue<string>("targetattributename");
                        if (!string.IsNullOrEmpty(sourceАttribute) && !string.IsNullOrEmpty(tagetAttribute))
                        {

                            object value;
                            if (source.TryGetValue(sourceАttribute, out value))
                            {
                                // A mapping of the source primary key receives the source entity
                                // itself instead of its raw id value.
                                if (sourceАttribute == source.Meta.PrimaryKeyName)
                                    value = source;

                                // copyFilter returning true for an attribute skips that mapping.
                                if (copyFilter == null || !copyFilter(source, sourceАttribute))
                                    target.TrySetValue(tagetAttribute, value);
                            }
                        }
                    }
                }
                // Returning false asks for the next page, but the request is queued again only
                // when the load is not yet complete.
                return false;
            }, pleaseWait);
        }

        /// <summary>
        /// Equal only when both entities share the same repository instance and Id and every
        /// positional value matches; a null argument throws NullReferenceException when its
        /// Repository is read.
        /// </summary>
        public static bool DeepCompare(DynamicEntity a, DynamicEntity b, bool shallowStringCompare = false)
        {
            var entityRepository = a.Repository;
            if (entityRepository != b.Repository)
                return false;

            if (!a.Id.Equals(b.Id))
                return false;

            var ps = entityRepository.Properties;

            for (int i = 0, sz = ps.Count; i < sz; ++i)
            {
                var va = a[i];
                var vb = b[i];

                if (!object.Equals(va, vb))
                {
                    var name = ps[i].Name;
                    // Differences in createdon and modifiedon are ignored.
                    if (name != "createdon" && name != "modifiedon")
                    {
                        // With shallowStringCompare, null and an empty string count as equal in
                        // either direction; any other difference returns false.
                        if (shallowStringCompare)
                        {
                            if (va == null && vb is string && ((string)vb).Length == 0)
                                continue;
                            if (vb == null && va is string && ((string)va).Length == 0)
                                continue;
                        }
                        return false;
                    }
                }
            }
            return true;
        }
    }

    /// <summary>
    /// Owns one reusable paged LoadRequest; SendNextRequest queues it, and each finished page is
    /// appended to m_data until Completed turns true.
    /// </summary>
    public class OnlineBaseQuery
    {
        protected List<object> m_data;
        protected LoadRequest m_request;

        /// <summary>
        /// Rows per page; offline queries with orders use three times this, 180.
        /// </summary>
        const int LoadBatchSize = 60;

        public OnlineBaseQuery(DynamicRepository localRepository, bool online)
        {
            m_data = new List<object>();
            m_request = new LoadRequest();
            m_request.IsOnline = online;
            m_request.Repository = localRepository;
            m_request.PageSize = LoadBatchSize;
            m_request.Callback = OnRequestFinished;
            Fetch fetch = localRepository.Fetch;
            // Aggregate fetches skip the distinct check and keep the request's default.
            if (!fetch.IsAggregate)
                m_request.IsDistinct = fetch.CheckNeedsDistinct();
            if (!online)
            {
                var orders = fetch.Entity.Orders;
                if (orders != null && orders.Count > 0)
                    m_request.PageSize = LoadBatchSize * 3;
            }

            int maxCount;
            // A numeric fetch Count becomes the request's MaxCount; empty or unparsable counts
            // leave it unset.
            if (!string.IsNullOrEmpty(fetch.Count) && int.TryParse(fetch.Count, out maxCount))
                m_request.MaxCount = maxCount;
        }

        public bool IsOnline
        {
            get { return m_request.IsOnline; }
            set { m_request.IsOnline = value; }
        }

        public DynamicRepository Repository
        {
            get { return m_request.Repository; }
        }

        /// <summary>
        /// Gets whether all entities of current query were loaded
        /// </summary>
        public bool Completed { get; protected set; }

        /// <summary>
        /// Gets load error
        /// </summary>
        public Exception Exception { get { return m_request.Exception; } }

        /// <summary>
        /// Method called every time a load request finishes
        /// </summary>
        protected virtual void OnRequestCompleted()
        { }

        /// <summary>
        /// Queuing is skipped once all pages arrived or while a page is still in flight, so
        /// repeated calls cannot queue the same request twice.
        /// </summary>
        public void SendNextRequest()
        {
            if (Completed)
                return;

            if (m_request.InProgress)
                return;

            OnlineRepository.AddRequest(m_request, m_request.IsOnline);
        }

        private void OnRequestFinished(object data)
        {
            var results = m_request.Result;
            // Paging stops when there is no result list, no more records, or an error.
            Completed = results == null || !m_request.HasMoreRecords || m_request.Exception != null;

            if (results != null)
            {
                if (results.Count > 0)
                    m_data.AddRange(m_request.Result);
                // The request's result list is cleared after copying, so each later page arrives
                // in an empty list while m_data keeps the accumulated rows.
                results.Clear();
            }
            // The hook runs after the page was appended and Completed updated, so overrides see
            // the new data.
            OnRequestCompleted();
        }
    }
}
