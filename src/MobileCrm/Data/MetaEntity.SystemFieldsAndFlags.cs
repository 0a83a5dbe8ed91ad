namespace MobileCrm.Data
{
	/// <summary>
	/// Members of MetaEntity about its system fields.
	/// </summary>
	public partial class MetaEntity
	{
		/// <summary>
		/// An entity with only a primary key and primary field (no type code or attributes).
		/// </summary>
		public MetaEntity(string entityName, string primaryKey, string primaryField = null)
			: this(entityName, primaryKey, primaryField, 0, 0, 0)
		{
		}

		/// <summary>
		/// The property holding the last modification time ("modifiedon"), or null.
		/// </summary>
		public string ModifiedOnName
		{
			get { return this["modifiedon"] != null ? "modifiedon" : null; }
		}

		public bool HasModifiedOnProperty
		{
			get { return ModifiedOnName != null; }
		}

		/// <summary>
		/// The entity has a row version ("versionnumber") that the synchronization can use.
		/// </summary>
		public bool HasVersionNumber
		{
			get { return this["versionnumber"] != null && (Attributes & Renvaren.Common.EntityAttributes.NoVersionNumber) == 0; }
		}

		public bool IsVirtual
		{
			get { return (Attributes & Renvaren.Common.EntityAttributes.IsVirtual) != 0; }
		}
	}
}

namespace MobileCrm.Data
{
	using Attr = Renvaren.Common.EntityAttributes;

	public partial class MetaEntity
	{
		/// <summary>
		/// Other names of the entity attribute flags.
		/// </summary>
		public static class Flags
		{
			public const Attr Custom = Attr.IsCustom;
		}

		public static class Attrib
		{
			public const Attr NN = Attr.IsIntersect;
			public const Attr NoTracking = Attr.NoTracking;
		}

		public static class ATTRIBUTES
		{
			public const Attr VIRTUALENTITY = Attr.IsActivity;
		}

		public static class EntityAttributes
		{
			public const Attr ResolveLabels = Attr.HasLookupLabels;
			public const Attr NewEntity = Attr.NewEntity;
			public const Attr ChildEntitiesSync = Attr.ChildEntitiesSync;
		}
	}

	/// <summary>
	/// Other names of the entity attribute flags (Renvaren.Common.EntityAttributes).
	/// </summary>
	public static class MetaAttributes
	{
		public const Attr ManyToMany = Attr.IsIntersect;
		public const Attr Virtual = Attr.IsVirtual;
		public const Attr SyncAll = Attr.FullSync;
		public const Attr UseLinkedSyncFilter = Attr.SyncLinked;
		public const Attr ConflictDeviceWins = Attr.ConflictDeviceWins;
		public const Attr ConflictForceFullUpload = Attr.ConflictDeviceWinsFullUpload;
		public const Attr ConflictCustomHandling = Attr.ConflictUserAction;
		public const Attr TwoWaySync = Attr.TwoWaySync;
		public const Attr CreatableOnParent = Attr.CreatableOnParent;
		public const Attr CanBeConnectedInFetch = Attr.CanBeConnectedInFetch;
	}

	public static class MetaFlags
	{
		public const Attr ForceFullSync = Attr.FullSync;
		public const Attr ResolveLabels = Attr.HasLookupLabels;
	}

	public static class EntityAttr
	{
		public const Attr Readonly = Attr.NoWrite;
		public const Attr Relation = Attr.IsIntersect;
	}

	public static class EntityMetadataFlags
	{
		public const Attr Intersect = Attr.IsIntersect;
		public const Attr Activity = Attr.IsActivity;
		public const Attr VirtualType = Attr.IsVirtual;
		public const Attr Audit = Attr.DatabaseAudit;
	}

	public static class MetaEntityAttributes
	{
		public const Attr Intersect = Attr.IsIntersect;
		public const Attr IntersectEntity = Attr.IsIntersect;
		public const Attr Denormal = Attr.Denormal;
		public const Attr HasRowId = Attr.HasRowId;
		public const Attr IsManaged = Attr.IsManaged;
		public const Attr NoChildren = Attr.NoChildren;
	}

	public static class EntityMetaAttributes
	{
		public const Attr Virtual = Attr.IsVirtual;
		public const Attr StandardActivity = Attr.IsRegularActivity;
		public const Attr Private = Attr.Private;
	}
}
