using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Linq;
using System.Threading.Tasks;
using Renvaren.Common;
using Renvaren.Data;
using MobileCrm.Data.FetchXml;
using MobileCrm.Data.Offline;
using MobileCrm.Data.Online;

namespace MobileCrm.Data
{
	/// <summary>
	/// An entity record of a MetaEntity: its property values held by the index of the repository's properties,
	/// with a changed flag for each, its custom (not persisted) properties and its child collections.
	/// Saved through the offline DatabaseService (which keeps the rs_changelog tables) or the online service.
	/// </summary>
	public class DynamicEntity : IReference, INotifyPropertyChanged
	{
		public static readonly string[] LatitudeSuffixes = { "latitude", "_lat", "lat" };
		public static readonly string[] LongitudeSuffixes = { "longitude", "_lon", "lon", "lng" };

		public static event EventHandler<EntityModifiedEventArgs> Modified;

		public event PropertyChangedEventHandler PropertyChanged;
		public event PropertyChangedEventHandler DynamicPropertyChanged;

		readonly string m_entityName;
		DynamicRepository m_repository;
		object[] m_values;
		bool[] m_changed;
		bool m_isDirty;
		Dictionary<string, object> m_customProperties;
		Dictionary<string, CrmType> m_customTypes;
		Dictionary<string, DynamicEntityCollection> m_children;

		public DynamicEntity(string entityName)
		{
			m_entityName = entityName;
			IsTracked = true;
		}

		#region Identity

		public DynamicRepository Repository
		{
			get
			{
				if (m_repository == null)
				{
					var type = GetType();
					m_repository = DynamicRepository.GetInstance(m_entityName, type == typeof(DynamicEntity) ? null : type, true);
				}
				return m_repository;
			}
			internal set
			{
				m_repository = value;
				m_values = null;
				m_changed = null;
			}
		}

		public virtual MetaEntity Meta
		{
			get { return Repository.MetaEntity; }
		}

		public string EntityName
		{
			get { return m_repository != null ? m_repository.EntityName : (string.IsNullOrEmpty(m_entityName) ? Repository.EntityName : m_entityName); }
		}

		public Guid Id
		{
			get { return TryGetValue<Guid>(Meta.PrimaryKeyName); }
			set { TrySetValue(Meta.PrimaryKeyName, value); }
		}

		public virtual string PrimaryName
		{
			get
			{
				object v;
				return TryGetValue(Meta.PrimaryFieldName, out v) && v != null ? v.ToString() : string.Empty;
			}
		}

		/// <summary>
		/// The record's id in an external system (address book, mail server).
		/// </summary>
		public string ExternalId { get; set; }

		public override string ToString()
		{
			return PrimaryName;
		}

		/// <summary>
		/// Equality uses only the Id, as Reference's does, so a record equals any reference to it.
		/// </summary>
		public override bool Equals(object obj)
		{
			return ReferenceExtensions.Compare(this, obj);
		}

		public override int GetHashCode()
		{
			return Id.GetHashCode();
		}

		#endregion

		#region State flags

		public bool IsNew { get; set; }
		public bool IsLoaded { get; set; }
		public bool IsOnline { get; set; }
		public bool IsTracked { get; set; }
		public bool IsSelected { get; set; }
		public virtual bool IsExternal { get; set; }
		public bool? IsNewForServer { get; set; }
		public DateTime? LoadedModifiedOn { get; set; }
		public Dictionary<string, object> ExtendedStatusInfo { get; set; }

		/// <summary>
		/// True when a property or a child collection has changed since load or save.
		/// Setting true marks every property changed (all are written); setting false clears the changed flags.
		/// </summary>
		public bool IsDirty
		{
			get
			{
				if (m_isDirty)
					return true;
				if (m_changed != null && m_changed.Any(c => c))
					return true;
				if (m_values != null && m_values.Any(v => (v as ActivityPartyList)?.IsDirty == true))
					return true;
				return m_children != null && m_children.Values.Any(c => c.IsDirty);
			}
			set
			{
				m_isDirty = value;
				if (value)
				{
					var values = Values; // makes the changed flags
					for (int i = 0; i < m_changed.Length; i++)
						m_changed[i] = true;
				}
				else if (m_values != null)
				{
					Array.Clear(m_changed, 0, m_changed.Length);
					foreach (var list in m_values.OfType<ActivityPartyList>())
						list.IsDirty = false;
				}
			}
		}

		public virtual bool IsEditable
		{
			get
			{
				if (IsExternal)
					return false;
				var meta = Meta;
				if (IsNew ? !meta.CanCreate() : !meta.CanWrite())
					return false;
				return IsNew || meta.StatusField == null || IsEditableStatus(meta, StatusValue);
			}
		}

		public int StatusValue
		{
			get
			{
				var f = Meta.StatusField;
				return f == null ? 0 : TryGetValue<int>(f.Name);
			}
		}

		/// <summary>
		/// The invariant name of the state that the record's status belongs to.
		/// </summary>
		public string State
		{
			get
			{
				var map = Meta.StateStatusMap;
				if (map == null)
					return null;
				int status = StatusValue;
				var m = map.FirstOrDefault(s => s.Status == status);
				return m == null ? null : m.StateInvariantName;
			}
		}

		/// <summary>
		/// The state (0 open, 1 closed, ...) that the record's status belongs to; 0 without a state map.
		/// </summary>
		public int StateValue
		{
			get { return Metadata.GetState(EntityName, StatusValue); }
		}

		/// <summary>
		/// The mark of the server the record came from: Ⓔ for Exchange, Ⓖ for Google, null otherwise.
		/// </summary>
		public string SourceLabel
		{
			get
			{
				var source = TryGetValue<int?>("renvaren_source");
				return source == (int)Integration.Source.Exchange ? "Ⓔ" : source == (int)Integration.Source.Google ? "Ⓖ" : null;
			}
		}

		public static bool IsEditableStatus(string entityName, int status)
		{
			MetaEntity meta;
			return !Metadata.Entities.TryGetValue(entityName, out meta) || IsEditableStatus(meta, status);
		}

		/// <summary>
		/// A status is editable when it belongs to the first (active/open) state, or for an activity to the scheduled
		/// state (3); entities without a state map are always editable.
		/// </summary>
		public static bool IsEditableStatus(MetaEntity meta, int status)
		{
			var map = meta.StateStatusMap;
			if (map == null || map.Count == 0)
				return true;
			var m = map.FirstOrDefault(s => s.Status == status);
			return m == null || m.State == 0 || (m.State == 3 && (meta.Attributes & EntityMetadataFlags.Activity) != 0);
		}

		#endregion

		#region Values

		object[] Values
		{
			get
			{
				if (m_values == null)
				{
					int count = Repository.Properties.Count;
					m_values = new object[count];
					m_changed = new bool[count];
				}
				return m_values;
			}
		}

		public object this[int index]
		{
			get { return GetPropertyValue(index); }
			set { SetPropertyValue(index, value); }
		}

		public object this[string propertyName]
		{
			get
			{
				object value;
				TryGetValue(propertyName, out value);
				return value;
			}
			set
			{
				if (!TrySetValue(propertyName, value))
					throw new ArgumentException("Property not found: " + propertyName);
			}
		}

		/// <summary>
		/// Enumerates the property values in repository order.
		/// </summary>
		public IEnumerator<object> GetEnumerator()
		{
			return ((IEnumerable<object>)Values).GetEnumerator();
		}

		public bool TryGetPropertyIndex(string propertyName, out int index)
		{
			return Repository.Properties.TryGetIndex(propertyName, out index);
		}

		public string GetPropertyName(int index)
		{
			return Repository.Properties[index].FullName;
		}

		public CrmType GetPropertyType(int index)
		{
			return Repository.Properties[index].MetaProperty.Type;
		}

		public virtual bool TryGetValue(string propertyName, out object value)
		{
			int index;
			if (TryGetPropertyIndex(propertyName, out index))
			{
				value = Values[index];
				return true;
			}
			if (m_customProperties != null && m_customProperties.TryGetValue(propertyName, out value))
				return true;
			value = null;
			return false;
		}

		public T TryGetValue<T>(string propertyName)
		{
			object value;
			if (TryGetValue(propertyName, out value) && value is T)
				return (T)value;
			return default(T);
		}

		public bool TrySetValue(string propertyName, object value)
		{
			int index;
			if (TryGetPropertyIndex(propertyName, out index))
			{
				SetPropertyValue(index, value);
				return true;
			}
			if (m_customProperties != null && m_customProperties.ContainsKey(propertyName))
			{
				m_customProperties[propertyName] = value;
				OnPropertyChanged(propertyName);
				return true;
			}
			return false;
		}

		/// <summary>
		/// Sets a string value cut to maxLength characters.
		/// </summary>
		public bool TrySetStringValue(string propertyName, string value, int maxLength)
		{
			if (value != null && value.Length > maxLength)
				value = value.Substring(0, maxLength);
			return TrySetValue(propertyName, value);
		}

		/// <summary>
		/// Returns the value of the property; formatted gives its display text (reference name, option label, ...).
		/// </summary>
		public virtual object GetPropertyValue(int index, bool formatted = false)
		{
			formatted |= index >= BindingIndexInfo.FormattedBindingOffset;
			index = BindingIndexInfo.GetRawBindingIndex(index);
			var value = Values[index];
			if (!formatted || value == null)
				return value;
			var mp = Repository.Properties[index].MetaProperty;
			if (value is IReference)
				return ((IReference)value).PrimaryName;
			if (mp != null && mp.IsPicklist && value is int)
				return Metadata.GetPicklistLabel(mp, (int)value);
			if (value is bool && mp != null)
				return Metadata.GetBooleanLabel(mp, (bool)value);
			return value;
		}

		/// <summary>
		/// Sets the value at index; an equal value leaves the changed flag alone. Returns whether the value changed.
		/// </summary>
		public virtual bool SetPropertyValue(int index, object value)
		{
			var values = Values;
			if (object.Equals(values[index], value))
				return false;
			values[index] = value;
			m_changed[index] = true;
			var name = Repository.Properties[index].FullName;
			OnDynamicPropertyChanged(name);
			OnPropertyChanged(name);
			return true;
		}

		public bool IsPropertyChanged(int index)
		{
			// A party list is changed in place (its items added or removed), not set anew.
			return m_changed != null && (m_changed[index] || (m_values[index] as ActivityPartyList)?.IsDirty == true);
		}

		public bool IsPropertyChanged(string propertyName)
		{
			int index;
			return TryGetPropertyIndex(propertyName, out index) && IsPropertyChanged(index);
		}

		public void SetPropertyDirty(int index, bool dirty)
		{
			var values = Values;
			m_changed[index] = dirty;
		}

		public void SetPropertyDirty(string propertyName, bool dirty)
		{
			int index;
			if (TryGetPropertyIndex(propertyName, out index))
				SetPropertyDirty(index, dirty);
		}

		/// <summary>
		/// Clears the changed flags: the current values are the loaded (saved) ones.
		/// </summary>
		public void MarkLoaded()
		{
			IsDirty = false;
			IsLoaded = true;
			object v;
			if (TryGetValue("modifiedon", out v))
				LoadedModifiedOn = v as DateTime?;
		}

		#endregion

		#region Binding indexes

		/// <summary>
		/// Decodes a binding index: indexes past FormattedBindingOffset ask for the formatted value of the
		/// property at (index - FormattedBindingOffset).
		/// </summary>
		public struct BindingIndexInfo
		{
			public const int FormattedBindingOffset = 1000;

			public int RawBindingIndex;
			public bool IsFormatted;
			public bool IsInvalid;
			public bool IsListViewCellBinding;
			public string ErrorMessage;

			public static int GetRawBindingIndex(int index)
			{
				return index >= FormattedBindingOffset ? index - FormattedBindingOffset : index;
			}
		}

		protected BindingIndexInfo GetBindingInfo(int index)
		{
			var info = new BindingIndexInfo { RawBindingIndex = BindingIndexInfo.GetRawBindingIndex(index) };
			info.IsFormatted = info.RawBindingIndex != index;
			info.IsListViewCellBinding = info.IsFormatted;
			if (info.RawBindingIndex < 0 || info.RawBindingIndex >= Repository.Properties.Count)
			{
				info.IsInvalid = true;
				info.ErrorMessage = "Invalid property index " + index + " of " + EntityName;
			}
			return info;
		}

		#endregion

		#region Custom properties

		public IEnumerable<KeyValuePair<string, object>> CustomProperties
		{
			get { return m_customProperties; }
		}

		public void AddCustomProperty(string name, object value, CrmType type)
		{
			if (m_customProperties == null)
			{
				m_customProperties = new Dictionary<string, object>();
				m_customTypes = new Dictionary<string, CrmType>();
			}
			m_customProperties[name] = value;
			m_customTypes[name] = type;
		}

		/// <summary>
		/// Adds a custom property whose type follows the value's type.
		/// </summary>
		public void AddCustomProperty(string name, object value)
		{
			CrmType type = CrmType.String;
			if (value is bool)
				type = CrmType.Boolean;
			else if (value is int)
				type = CrmType.Integer;
			else if (value is double)
				type = CrmType.Double;
			else if (value is decimal)
				type = CrmType.Decimal;
			else if (value is DateTime)
				type = CrmType.DateTime;
			else if (value is Guid)
				type = CrmType.UniqueIdentifier;
			else if (value is IReference)
				type = CrmType.Lookup;
			AddCustomProperty(name, value, type);
		}

		public bool IsCustomProperty(string name)
		{
			return m_customProperties != null && m_customProperties.ContainsKey(name);
		}

		public bool TryGetCustomPropType(string name, out CrmType type)
		{
			type = default(CrmType);
			return m_customTypes != null && m_customTypes.TryGetValue(name, out type);
		}

		#endregion

		#region Events

		public virtual void OnPropertyChanged(string propertyName)
		{
			PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
		}

		/// <summary>
		/// Tells the bound controls that the whole entity changed (an empty property name means all properties).
		/// </summary>
		public void OnEntityChanged()
		{
			OnPropertyChanged(string.Empty);
		}

		protected virtual void OnDynamicPropertyChanged(string propertyName)
		{
			DynamicPropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
		}

		/// <summary>
		/// Tells the listeners that the property changed (e.g. its value kept its id but changed its type).
		/// </summary>
		protected void RaiseDynamicPropertyChanged(string propertyName)
		{
			OnDynamicPropertyChanged(propertyName);
			OnPropertyChanged(propertyName);
		}

		public static void OnModified(IReference entity, EntityOperation operation)
		{
			OnModified(entity.EntityName, entity, operation);
		}

		public static void OnModified(string entityName, IReference entity, EntityOperation operation = EntityOperation.Updated)
		{
			Modified?.Invoke(null, new EntityModifiedEventArgs { Entity = entity, EntityName = entityName, Operation = operation });
		}

		#endregion

		#region Children

		public Dictionary<string, DynamicEntityCollection> ChildrenCollections
		{
			get { return m_children; }
		}

		public DynamicEntityCollection GetChildrenCollection(string key)
		{
			DynamicEntityCollection c = null;
			if (m_children != null)
				m_children.TryGetValue(key, out c);
			return c;
		}

		/// <summary>
		/// Stores the collection under key (a child entity name, '.', the lookup to the parent).
		/// </summary>
		public void SetChildrenCollection(DynamicEntityCollection collection, string key, string entityName)
		{
			if (m_children == null)
				m_children = new Dictionary<string, DynamicEntityCollection>();
			DynamicEntityCollection old;
			if (m_children.TryGetValue(key, out old) && old != null)
				old.ListChanged -= ChildrenCollectionChanged;
			if (collection != null)
			{
				collection.EntityName = entityName;
				collection.ListChanged += ChildrenCollectionChanged;
				m_children[key] = collection;
			}
			else
				m_children.Remove(key);
		}

		/// <summary>
		/// Returns the children whose lookupName points to this record; they are loaded from the local database on first use.
		/// </summary>
		public DynamicEntityCollection<T> GetChildren<T>(string entityName, string lookupName) where T : DynamicEntity
		{
			string key = entityName + "." + lookupName;
			var coll = GetChildrenCollection(key) as DynamicEntityCollection<T>;
			if (coll == null)
			{
				coll = new DynamicEntityCollection<T>();
				var repo = DynamicRepository.GetInstance(entityName, typeof(T));
				if (repo != null && !IsNew)
				{
					var fetch = repo.Fetch.Clone();
					fetch.Entity.Filter = new Filter(lookupName, Id, "eq");
					foreach (var child in repo.Execute<T>(fetch))
						coll.Add(child);
				}
				coll.IsDirty = false;
				SetChildrenCollection(coll, key, entityName);
			}
			return coll;
		}

		protected virtual void ChildrenCollectionChanged(object sender, ListChangedEventArgs e)
		{
			OnPropertyChanged(((DynamicEntityCollection)sender).EntityName);
		}

		#endregion

		#region Create, load, copy

		public virtual void InitializeNewEntity(Guid? id = null)
		{
			IsNew = true;
			IsLoaded = true;
			var values = Values;
			var props = Repository.Properties;
			for (int i = 0; i < props.Count; i++)
			{
				var mp = props[i].MetaProperty;
				if (mp != null && mp.DefaultValue != null && mp.Entity == Meta)
					SetPropertyValue(i, mp.DefaultValue);
			}
			Id = id ?? Guid.NewGuid();
			InitializePartyLists(false);
		}

		/// <summary>
		/// Party lists have no column of their own: each empty one becomes a list of its participation type, of a
		/// loaded record filled with its parties from the local activityparty table. A change of a list's items is
		/// told as a change of its property.
		/// </summary>
		void InitializePartyLists(bool load)
		{
			List<ActivityParty> parties = null;
			var props = Repository.Properties;
			var values = Values;
			for (int i = 0; i < props.Count; i++)
			{
				var mp = props[i].MetaProperty;
				if (mp == null || mp.Type != CrmType.PartyList || values[i] != null || mp.Entity != Meta)
					continue;
				if (load && parties == null)
					parties = ActivityParty.Load(Database.Instance, Id);
				var list = new ActivityPartyList(parties, mp);
				var name = props[i].FullName;
				list.ListChanged += (s, e) => { OnDynamicPropertyChanged(name); OnPropertyChanged(name); };
				values[i] = list;
			}
		}

		public static T CreateNew<T>() where T : DynamicEntity
		{
			var entity = (T)Activator.CreateInstance(typeof(T));
			entity.InitializeNewEntity();
			return entity;
		}

		public static T Load<T>(Guid id) where T : DynamicEntity, new()
		{
			return (T)new T().Repository.LoadInstanceById(id);
		}

		public static T LoadByPK<T>(MetaEntity meta, Guid id) where T : DynamicEntity
		{
			return LoadByPK<T>(meta.Name, id);
		}

		public static T LoadByPK<T>(string entityName, Guid id) where T : DynamicEntity
		{
			var repo = DynamicRepository.GetInstance(entityName, typeof(T), true);
			return repo.LoadInstanceById(id) as T;
		}

		/// <summary>
		/// Reads the row of a query made by FetchXmlToSql from this entity's fetch: the columns follow the
		/// properties, a reference column is followed by its label column (when written) and its target column.
		/// </summary>
		internal void LoadFrom(IDataRecord record)
		{
			var props = Repository.Properties;
			var values = Values;
			int col = 0, fields = record.FieldCount;
			for (int i = 0; i < props.Count && col < fields; i++)
			{
				var attr = props[i];
				var mp = attr.MetaProperty;
				object raw = record.IsDBNull(col) ? null : record.GetValue(col);
				col++;
				if (mp != null && MetaProperty.IsReferenceType(mp.Type) && attr.Aggregate == null && attr.DateGrouping == null)
				{
					string label = null, target = null;
					if (col < fields && !record.GetName(col).EndsWith("Target", StringComparison.Ordinal))
					{
						label = record.IsDBNull(col) ? null : Convert.ToString(record.GetValue(col));
						col++;
					}
					if (col < fields && record.GetName(col).EndsWith("Target", StringComparison.Ordinal))
					{
						target = record.IsDBNull(col) ? null : Convert.ToString(record.GetValue(col));
						col++;
					}
					if (raw != null)
					{
						if (target == null && mp.Targets != null && mp.Targets.Length > 0)
							target = mp.Targets[0];
						raw = new Reference(ToGuid(raw), target, label, label == null);
					}
				}
				else
					raw = ConvertFromDb(mp, raw);
				values[i] = raw;
			}
			if (Repository.ValueConverter != null)
			{
				for (int i = 0; i < props.Count; i++)
					values[i] = Repository.ValueConverter(this, i, values[i]);
			}
			InitializePartyLists(true);
			IsNew = false;
			MarkLoaded();
		}

		/// <summary>
		/// Takes the values of a loaded row (keyed by property full name).
		/// </summary>
		internal void LoadFrom(WebService.ServerEntity row)
		{
			var props = Repository.Properties;
			var values = Values;
			for (int i = 0; i < props.Count; i++)
			{
				object raw;
				if (row.TryGetValue(props[i].FullName, out raw))
				{
					var mp = props[i].MetaProperty;
					// A reference read from the local database (DatabaseService) is its id, with its target entity and
					// label in the columns beside it.
					if (raw is Guid && mp != null && mp.IsReference)
					{
						object target, label;
						row.TryGetValue(Reference.GetLogicalNameColumn(props[i].FullName), out target);
						row.TryGetValue(Reference.GetRefLabelColumn(props[i].FullName), out label);
						raw = new Reference((Guid)raw, target as string ?? mp.Targets?[0], label as string);
					}
					values[i] = raw is IReference ? raw : ConvertFromDb(mp, raw);
				}
			}
			if (Repository.ValueConverter != null)
			{
				for (int i = 0; i < props.Count; i++)
					values[i] = Repository.ValueConverter(this, i, values[i]);
			}
			InitializePartyLists(true);
			IsNew = false;
			MarkLoaded();
		}

		static Guid ToGuid(object v)
		{
			if (v is Guid)
				return (Guid)v;
			var b = v as byte[];
			if (b != null)
				return new Guid(b);
			return new Guid(v.ToString());
		}

		static object ConvertFromDb(MetaProperty mp, object raw)
		{
			if (raw == null || mp == null)
				return raw;
			var type = mp.NativeType;
			if (type == typeof(object) || type.IsInstanceOfType(raw) && type != typeof(DateTime))
				return raw;
			if (type == typeof(Guid))
				return ToGuid(raw);
			if (type == typeof(DateTime))
			{
				var d = raw is DateTime ? (DateTime)raw : raw is long ? new DateTime((long)raw) : DateTime.Parse(raw.ToString(), System.Globalization.CultureInfo.InvariantCulture);
				if (mp.IsTimeZoneIndependent)
					return DateTime.SpecifyKind(d, DateTimeKind.Unspecified);
				if (d.Kind == DateTimeKind.Local)
					return d;
				return DateTime.SpecifyKind(d, DateTimeKind.Utc).ToLocalTime();
			}
			if (type == typeof(bool) || type == typeof(int) || type == typeof(long) || type == typeof(double) || type == typeof(decimal) || type == typeof(string))
				return Convert.ChangeType(raw, type, System.Globalization.CultureInfo.InvariantCulture);
			return raw;
		}

		/// <summary>
		/// Copies the values, flags, custom properties and child collections of source (of the same repository layout).
		/// </summary>
		public virtual void Copy(DynamicEntity source)
		{
			var src = source.Values;
			var values = Values;
			Array.Copy(src, values, Math.Min(src.Length, values.Length));
			Array.Copy(source.m_changed, m_changed, Math.Min(src.Length, values.Length));
			IsNew = source.IsNew;
			IsLoaded = source.IsLoaded;
			IsOnline = source.IsOnline;
			IsTracked = source.IsTracked;
			IsExternal = source.IsExternal;
			ExternalId = source.ExternalId;
			IsNewForServer = source.IsNewForServer;
			LoadedModifiedOn = source.LoadedModifiedOn;
			ExtendedStatusInfo = source.ExtendedStatusInfo;
			m_isDirty = source.m_isDirty;
			if (source.m_customProperties != null)
			{
				m_customProperties = new Dictionary<string, object>(source.m_customProperties);
				m_customTypes = new Dictionary<string, CrmType>(source.m_customTypes);
			}
			if (source.m_children != null)
			{
				foreach (var pair in source.m_children)
					SetChildrenCollection(pair.Value, pair.Key, pair.Value.EntityName);
			}
		}

		/// <summary>
		/// Copies the values of the properties that entity has under the same names; returns true when done.
		/// </summary>
		public virtual Task<bool> ConvertFrom(DynamicEntity entity)
		{
			var props = Repository.Properties;
			for (int i = 0; i < props.Count; i++)
			{
				var name = props[i].FullName;
				object v;
				if (name != Meta.PrimaryKeyName && entity.TryGetValue(name, out v) && v != null)
					SetPropertyValue(i, v);
			}
			return Task.FromResult(true);
		}

		/// <summary>
		/// Points the relationship's source property of entity to the relationship target.
		/// </summary>
		public static void SetReference(DynamicEntity entity, Relationship relationship)
		{
			if (relationship == null || relationship.Target == null || string.IsNullOrEmpty(relationship.SourceProperty))
				return;
			if (relationship.SourceProperty != Relationship.VirtualRelationshipProperty)
				entity.TrySetValue(relationship.SourceProperty, relationship.Target);
		}

		#endregion

		#region Save, delete

		/// <summary>
		/// Saves the record synchronously to the local database.
		/// </summary>
		public void Save()
		{
			Save(true);
		}

		public void Save(bool recursive)
		{
			bool isNew = IsNew;
			var request = new SaveRequest { Entity = this };
			using (var service = new DatabaseService())
				request.Execute(service);
			OnModified(this, isNew ? EntityOperation.Created : EntityOperation.Updated);
		}

		/// <summary>
		/// Saves the record into a table the caller opened (inserted when new, else updated by id).
		/// </summary>
		public void Save(IDataWriter writer, bool recursive)
		{
			SaveTo(IsNew ? writer.CreateInsertRecord() : writer.CreateUpdateRecord(Id));
		}

		/// <summary>
		/// Saves the record on the request queue (online or offline) or directly; completed gets the error or null.
		/// </summary>
		public IDisposable SaveInstance(Action<Exception> completed, Func<IDisposable> pleaseWait)
		{
			return DynamicRepository.SaveInstance(this, completed, pleaseWait);
		}

		/// <summary>
		/// Loads the entity the JSON names (entity name and id) and gives it back as JSON; exactly one callback is called.
		/// </summary>
		public static void ExportToJSON(string jsonData, Action<string> success, Action<string> failure, Action<DynamicEntity> postProcessEntity = null)
		{
			try
			{
				var entityType = new string[1];
				DynamicEntityJsonSerializer.DeserializeFromJSON(jsonData, false, out entityType[0], (entity, error) =>
				{
					if (error != null)
					{
						failure(error);
						return;
					}
					postProcessEntity?.Invoke(entity);
					success(entity.SerializeToJSON(entityType[0]));
				});
			}
			catch (Exception ex)
			{
				failure(ex.Message);
			}
		}

		/// <summary>
		/// Creates or loads the entity the JSON names, sets the JSON's properties, saves it and gives it back as JSON
		/// (or to postProcessEntity); exactly one callback is called.
		/// </summary>
		public static void CreateFromJSON(string jsonData, Action<string> success, Action<string> failure, Action<DynamicEntity> processEntity = null,
			Action<(DynamicEntity entity, string entityType, Action<string> success, Action<string> failure)> postProcessEntity = null)
		{
			try
			{
				var entityType = new string[1];
				DynamicEntityJsonSerializer.DeserializeFromJSON(jsonData, true, out entityType[0], (entity, error) =>
				{
					if (error != null)
					{
						failure(error);
						return;
					}
					processEntity?.Invoke(entity);
					DynamicRepository.SaveInstance(entity, ex =>
					{
						if (ex != null)
							failure(ex.Message);
						else if (postProcessEntity != null)
							postProcessEntity((entity, entityType[0], success, failure));
						else
							success(entity.SerializeToJSON(entityType[0]));
					}, null);
				});
			}
			catch (Exception ex)
			{
				failure(ex.Message);
			}
		}

		/// <summary>
		/// Saves the record with its child collections.
		/// </summary>
		public void DeepSave()
		{
			Save(true);
		}

		/// <summary>
		/// Writes the changed values (all values of a new record) into a table row.
		/// </summary>
		public void SaveTo(IWritableDataRecord record)
		{
			var props = Repository.Properties;
			var values = Values;
			var meta = Meta;
			for (int i = 0; i < props.Count; i++)
			{
				var mp = props[i].MetaProperty;
				if (mp == null || mp.Entity != meta || (!IsNew && !m_changed[i]))
					continue;
				object v = values[i];
				var r = v as IReference;
				if (r != null)
				{
					record.TrySetValue(mp.Name, r.Id);
					record.TrySetValue(Reference.GetLogicalNameColumn(mp.Name), r.EntityName);
				}
				else if (v is DateTime && !mp.IsTimeZoneIndependent)
					record.TrySetValue(mp.Name, ((DateTime)v).ToUniversalTime());
				else
					record.TrySetValue(mp.Name, v);
			}
			record.Update();
			IsNew = false;
			MarkLoaded();
		}

		/// <summary>
		/// Deletes the record from the local database (the change is logged for the next upload).
		/// </summary>
		public void Delete()
		{
			using (var service = new DatabaseService())
				service.ExecuteRequest(service.BuildDeleteRequest(EntityName, Id));
			OnModified(this, EntityOperation.Deleted);
		}

		/// <summary>
		/// False for a new record and for a local record created offline and not yet uploaded.
		/// </summary>
		public bool ExistsOnServer()
		{
			if (IsNew)
				return false;
			if (IsOnline)
				return true;
			var type = Database.Instance.ExecuteSingleScalar("SELECT type FROM rs_changelog WHERE id=?", Id);
			return type == null || type is DBNull || Convert.ToInt32(type) != 1;
		}

		/// <summary>
		/// Loads the binary content (base64 text) of this attachment record from the local database.
		/// </summary>
		public string LoadBinaryContent()
		{
			var column = Metadata.BinaryContentProperty(EntityName);
			object v;
			if (TryGetValue(column, out v) && v is string && ((string)v).Length > 0)
				return (string)v;
			var res = Database.Instance.ExecuteSingleScalar("SELECT [" + column + "] FROM [" + EntityName + "] WHERE [" + Meta.PrimaryKeyName + "]=?", Id);
			return res as string;
		}

		public string GetBase64Image()
		{
			return LoadBinaryContent();
		}

		#endregion

		#region GPS and address

		public static bool IsGpsField(MetaProperty property, string[] suffixes)
		{
			if (property == null || (property.Type != CrmType.Double && property.Type != CrmType.Decimal))
				return false;
			var name = property.Name;
			return suffixes.Any(s => name.EndsWith(s, StringComparison.OrdinalIgnoreCase));
		}

		public static MetaProperty[] FindGpsFields(MetaEntity meta, string[] suffixes)
		{
			return meta.Properties.Where(p => IsGpsField(p, suffixes)).ToArray();
		}

		public static MetaProperty FindGpsField(MetaEntity meta, string[] suffixes)
		{
			return FindGpsFields(meta, suffixes).FirstOrDefault();
		}

		public static bool EntityHasGpsFields(MetaEntity meta)
		{
			return FindGpsField(meta, LatitudeSuffixes) != null && FindGpsField(meta, LongitudeSuffixes) != null;
		}

		public bool CanUpdateLocation(string latitudeField, string longitudeField)
		{
			int i;
			return IsEditable && TryGetPropertyIndex(latitudeField, out i) && TryGetPropertyIndex(longitudeField, out i);
		}

		/// <summary>
		/// True when the record is editable and has an address field (of the given prefix, or of the standard fields).
		/// </summary>
		public bool CanUpdateAddress(string prefix)
		{
			if (!IsEditable)
				return false;
			if (prefix != null)
				return Meta.Properties.Any(p => p.Name.StartsWith(prefix, StringComparison.Ordinal));
			return GetAddressFields().Any(f => f != null && FindAddressProperty(f) != null);
		}

		/// <summary>
		/// Address fields by position: 1 city, 2 country, 3 country code, 4 latitude, 5 longitude, 6 postal code,
		/// 7 state, 9 street.
		/// </summary>
		protected virtual string[] GetAddressFields()
		{
			return new string[] { null, "address1_city", "address1_country", null, "address1_latitude", "address1_longitude",
				"address1_postalcode", "address1_stateorprovince", null, "address1_line1" };
		}

		protected virtual string FindAddressProperty(string addressField)
		{
			if (string.IsNullOrEmpty(addressField))
				return null;
			return Meta[addressField] != null ? addressField : null;
		}

		/// <summary>
		/// Sets the address from map fields: 0 street, 1 second street line, 2 city, 3 postal code, 4 state, 5 country.
		/// </summary>
		public virtual void UpdateAddressFields(string[] fields)
		{
			var names = GetAddressFields();
			int[] map = { 9, -1, 1, 6, 7, 2 };
			for (int i = 0; i < map.Length && i < fields.Length; i++)
			{
				string name = map[i] < 0 ? FindAddressProperty("address1_line2") : FindAddressProperty(names[map[i]]);
				if (name != null)
					TrySetValue(name, fields[i]);
			}
		}

		public virtual MobileCrm.Data.WebService.OsmAddress GetAddressForOsm()
		{
			var names = GetAddressFields();
			bool any = false;
			Func<int, string> get = i =>
			{
				var name = FindAddressProperty(names[i]);
				var v = name == null ? null : TryGetValue<string>(name);
				if (!string.IsNullOrEmpty(v))
					any = true;
				return v;
			};
			var addr = new MobileCrm.Data.WebService.OsmAddress
			{
				Street = get(9),
				City = get(1),
				Zip = get(6),
				StateOrProvice = get(7),
				Country = get(2),
			};
			return any ? addr : null;
		}

		#endregion
	}
}
