/*
 * Maps one local entity to a Salesforce object and keeps its field mappings in two dictionaries,
 * one keyed by local name and one by Salesforce name. AddProperty fills both dictionaries, and the
 * lookup methods read them. Several flags are worked out on first read and cached in nullable
 * fields. Clone resets some of those caches and rebuilds both dictionaries. The rest of the code
 * chooses which fields an online query must include, decides from field permissions whether the
 * entity can be enabled, and finds the layout id for a record type.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Renvaren.Data;
using Renvaren.Common;
using MobileCrm.Data.Integration;

namespace MobileCrm.Data.WebService.Salesforce
{
	public class SalesforceEntityMetadata
	{
		/// <summary>
		/// When isReplicateable is null it defaults to true, except for sf_opportunitystage and
		/// sf_leadstatus. IsLayoutable is only stored when a value is passed; otherwise it is
		/// worked out lazily on first read.
		/// </summary>
		public SalesforceEntityMetadata(MetaEntity renvarenMetaEntity, string renvarenName, string salesforceName, string renvarenPrimaryKeyName, bool? isReplicateable = null, bool? isLayoutable = null)
		{
			this.RenvarenPrimaryKeyName = renvarenPrimaryKeyName;
			this.RenvarenName = renvarenName;
			this.SalesforceName = salesforceName;

			if (isReplicateable == null)
				this.IsReplicateable = renvarenName != "sf_opportunitystage" && renvarenName != "sf_leadstatus";
			else
				this.IsReplicateable = (bool)isReplicateable;
			
			if (isLayoutable != null)
				this.IsLayoutable = (bool)isLayoutable;

			this.RenvarenMetaEntity = renvarenMetaEntity;
		}

		/// <summary>
		/// Both maps hold the same SalesforcePropertyMetadata objects and must be kept in step, so
		/// AddProperty and Clone always write to both.
		/// </summary>
		private Dictionary<string, SalesforcePropertyMetadata> _propertiesByRenvarenName = new Dictionary<string, SalesforcePropertyMetadata>();
		private Dictionary<string, SalesforcePropertyMetadata> _propertiesBySfName = new Dictionary<string, SalesforcePropertyMetadata>();


		public string RenvarenPrimaryKeyName { get; private set; }
		public string RenvarenName { get; private set; }
		public string SalesforceName { get; private set; }

		public MetaEntity RenvarenMetaEntity { get; private set; }
		public bool IsReplicateable { get; private set; }



		/// <summary>
		/// The cache is filled on the first read. If that read happens before recordtypeid is
		/// added, false stays cached until Clone resets it.
		/// </summary>
		private bool? _canUserSetRecordType = null;
		public bool CanUserSetRecordType
		{
			get
			{
				if (_canUserSetRecordType == null)
				{
					var rtPropMd = this.GetPropertyByRenvarenName("recordtypeid");
					_canUserSetRecordType = rtPropMd != null && rtPropMd.RenvarenMetaProperty.CanCreate();
				}
				return (bool)_canUserSetRecordType;
			}
		}

		private bool? _canReadRecordType = null;
		/// <summary>
		/// Like CanUserSetRecordType, this checks read permission on the mapped recordtypeid field
		/// and caches the first answer, so it should only be read after properties are added.
		/// </summary>
		public bool HasRecordTypeEnabled
		{
			get
			{
				if (_canReadRecordType == null)
				{
					var rtPropMd = this.GetPropertyByRenvarenName("recordtypeid");
					_canReadRecordType = rtPropMd != null && rtPropMd.RenvarenMetaProperty.CanRead();
				}
				return (bool)_canReadRecordType;
			}
		}


		/// <summary>
		/// True only when this entity is sf_attachment and the parent is not an event, task or
		/// content document link. For example, an sf_attachment with parent sf_account gives true.
		/// </summary>
		public bool IsSoqlInnerSelectSupported(string parentEntityName)
		{
			return this.RenvarenName == "sf_attachment" && parentEntityName != "sf_event" && parentEntityName != "sf_task" && parentEntityName != "sf_contentdocumentlink";
		}


		/// <summary>
		/// Both arrays are built together on the first call, whatever isForSync is, and are then
		/// reused. The flag only picks which cached array is returned.
		/// </summary>
		public MetaProperty[] GetOnlineQueryRequiredProperties(bool isForSync)
		{
			if (_onlineQueryRequiredProperties == null)
			{
				// Both start empty, so a case below that sets only the sync array leaves the
				// non-sync array empty.
				_onlineQueryRequiredProperties = EmptyMetaPropertyArray;
				_onlineQueryRequiredPropertiesForSync = EmptyMetaPropertyArray;

				if (SalesforceMetadata.IsKnowledgeArticleVersionEntity(this.RenvarenName))
				{
					this._onlineQueryRequiredProperties = this._onlineQueryRequiredPropertiesForSync = this.RenvarenMetaEntity.Properties.Where(p => p.Name == "publishstatus").ToArray();
				}
				else if (this.RenvarenName == "sf_contentdocument" || this.RenvarenName == "sf_contentversion" || this.RenvarenName == "sf_contentdocumentlink" || this.RenvarenName == "sf_ideacomment" || this.RenvarenName == "sf_attachment")
				{
					switch (this.RenvarenName)
					{
						case "sf_contentdocument":
							// For content documents, only sync queries require id; non-sync
							// queries require nothing.
							this._onlineQueryRequiredPropertiesForSync = this.RenvarenMetaEntity.Properties.Where(p => p.Name == "id").ToArray();
							break;

						case "sf_contentversion":
							this._onlineQueryRequiredPropertiesForSync = this.RenvarenMetaEntity.Properties.Where(p => p.Name == "contentdocumentid").ToArray();
							break;

						case "sf_contentdocumentlink":
							this._onlineQueryRequiredProperties = this._onlineQueryRequiredPropertiesForSync = this.RenvarenMetaEntity.Properties.Where(p => p.Name == SalesforceSchema.ContentDocumentLink.Properties.ContentDocumentId || p.Name == "linkedentityid").ToArray();
							break;

						case "sf_ideacomment":
							this._onlineQueryRequiredProperties = this._onlineQueryRequiredPropertiesForSync = this.RenvarenMetaEntity.Properties.Where(p => p.Name.Equals("communityid") || p.Name.Equals("ideaid")).ToArray();
							break;

						case "sf_attachment":
							// The parentid requirement applies only when the attachment's parent
							// lookup is named parentid; otherwise both arrays stay empty.
							if ((Metadata.GetChildEntityParentLookupName("sf_attachment") == "parentid"))
								this._onlineQueryRequiredProperties = this._onlineQueryRequiredPropertiesForSync = this.RenvarenMetaEntity.Properties.Where(p => p.Name.Equals("parentid")).ToArray();
							break;
					}
				}
				else
					this._onlineQueryRequiredProperties = this._onlineQueryRequiredPropertiesForSync = EmptyMetaPropertyArray;
			}

			return (isForSync) ? _onlineQueryRequiredPropertiesForSync : _onlineQueryRequiredProperties;
		}

		/// <summary>
		/// This one empty array instance is shared and may be returned to any caller.
		/// </summary>
		private static readonly MetaProperty[] EmptyMetaPropertyArray = new MetaProperty[] { };

		private MetaProperty[] _onlineQueryRequiredProperties;
		private MetaProperty[] _onlineQueryRequiredPropertiesForSync;

		public bool DownloadAllLinkedContentDocuments
		{
			get { return RenvarenMetaEntity.Attributes.HasFlag(EntityAttributes.LinkedNotesCreateOnDemand); }
		}

		private bool? _isCustomEntity = null;
		public bool IsCustomEntity
		{
			// The suffix test is ordinal, so "Invoice__c" gives true and "Account" gives false.
			// The result is cached on the first read.
			get { return (bool)(_isCustomEntity ?? (_isCustomEntity = SalesforceName.EndsWith("__c", StringComparison.Ordinal))); }
		}

		private bool? _isWithAttachments = null;
		public bool IsWithAttachments
		{
			get
			{
				if (_isWithAttachments == null)
				{
					// Set membership is checked once and cached, so later changes to the set do
					// not affect this entity.
					_isWithAttachments = SalesforceMetadata.EntitiesWithAttachment.Contains(this.RenvarenName);
				}
				return (bool)_isWithAttachments;
			}
		}

		private bool? _isWithContentDocuments = null;
		public bool IsWithContentDocuments
		{
			get
			{
				if (_isWithContentDocuments == null)
				{
					_isWithContentDocuments = SalesforceMetadata.EntitiesWithContentDocuments.Contains(this.RenvarenName);
				}
				return (bool)_isWithContentDocuments;
			}
		}

		/// <summary>
		/// False when the array is null or has no elements.
		/// </summary>
		public bool HasPicklistsForRecordType { get { return this.PicklistsForRecordType != null && this.PicklistsForRecordType.Length > 0; } }
		public PicklistForRecordType[] PicklistsForRecordType { get; set; }

		/// <summary>
		/// Holds the allowed values and the default for one picklist under one record type. Both
		/// constructors create Values, so it is never null; callers add to the existing list.
		/// </summary>
		public sealed class PicklistForRecordType
		{
			public PicklistForRecordType()
			{
				Values = new List<string>();
			}

			public PicklistForRecordType(string recordTypeId, string picklistName)
			{
				this.PicklistName = picklistName;
				this.RecordTypeId = recordTypeId;
				Values = new List<string>();
			}
			public string PicklistName { get; set; }
			public List<string> Values { get; private set; }
			public string RecordTypeId { get; set; }
			public string DefaultValue { get; set; }
		}

		/// <summary>
		/// Empty by default, so GetUserLayoutId falls through to the master record type unless this
		/// is set.
		/// </summary>
		public string DefaultRecordTypeId { get; set; } = string.Empty;
		
		/// <summary>
		/// MemberwiseClone makes a shallow copy, so reference members such as
		/// PicklistsForRecordType and RecordTypeLayoutMap are shared with the source. Only the
		/// three caches reset below are cleared; the other cached values are carried over. Both
		/// maps are rebuilt, so adding properties to the clone does not touch the source.
		/// </summary>
		public SalesforceEntityMetadata Clone(string newSalesforceName = null, MetaEntity renvarenMetaEntity = null, Func<SalesforceEntityMetadata, SalesforcePropertyMetadata, SalesforcePropertyMetadata> onAddingSfMetaProperty = null)
		{
			var clone = (SalesforceEntityMetadata)MemberwiseClone();
			clone._isCustomEntity = null;
			clone._canReadRecordType = null;
			clone._canUserSetRecordType = null;
			clone.SalesforceName = newSalesforceName ?? clone.SalesforceName;
			clone.RenvarenMetaEntity = renvarenMetaEntity ?? RenvarenMetaEntity;
			clone._propertiesByRenvarenName = new Dictionary<string, SalesforcePropertyMetadata>();
			clone._propertiesBySfName = new Dictionary<string, SalesforcePropertyMetadata>();
			foreach (var item in _propertiesByRenvarenName)
			{
				// The callback may swap in a different property object. If it returns null, the
				// source property is reused. The entry is keyed by the returned property's own
				// names.
				var prop = onAddingSfMetaProperty?.Invoke(clone, item.Value) ?? item.Value;
				clone._propertiesByRenvarenName.Add(prop.RenvarenName, prop);
				clone._propertiesBySfName.Add(prop.SalesforceName, prop);
			}
			return clone;
		}

		public void AddProperty(string renvarenName, string salesforceName, PropertyPermission? defaultPermission, 
			string parentCompoundPropertyName, bool isPolymorphicLookup = false, string sfRelationshipName = null,
			string controllerName = null, string[] orderedVals = null, Dictionary<string, int[]> validForDictionary = null, string salesforceType = null)
		{
			// Two alternative field names are normalised before registration, so "CreationDate" is
			// stored and looked up as "CreatedDate".
			if (salesforceName == "CreationDate")
				salesforceName = "CreatedDate";
			if (salesforceName == "LastUpdateDate")
				salesforceName = "LastModifiedDate";

			// The local entity must already define the property, so local metadata has to be
			// loaded before mapping.
			if (RenvarenMetaEntity[renvarenName] == null)
				throw new InvalidOperationException("Unable to configure property of entity " + this.RenvarenName + " because its name " + renvarenName + " cannot be found in renvaren metadata. ");

			var sfPropMd = new SalesforcePropertyMetadata(this, renvarenName, salesforceName, defaultPermission, parentCompoundPropertyName, isPolymorphicLookup, sfRelationshipName, controllerName, orderedVals, validForDictionary, salesforceType);
			// Dictionary.Add throws on a duplicate name. If the Salesforce name is new but the
			// Renvaren name is a duplicate, the first map already holds the entry when the second
			// Add throws.
			_propertiesBySfName.Add(sfPropMd.SalesforceName, sfPropMd);
			_propertiesByRenvarenName.Add(sfPropMd.RenvarenName, sfPropMd);
		}

		public SalesforcePropertyMetadata GetPropertyByRenvarenName(string renvarenName)
		{
			// A null name returns null instead of reaching the dictionary.
			if (renvarenName == null) return null;
			// The entity's own primary key name is redirected to RenvarenPrimaryKeyName, because
			// properties are registered under that name.
			if (renvarenName == RenvarenMetaEntity.PrimaryKeyName) renvarenName = RenvarenPrimaryKeyName;
			SalesforcePropertyMetadata sfPropMd;
			// An unknown name leaves sfPropMd null, so callers get null rather than an exception.
			_propertiesByRenvarenName.TryGetValue(renvarenName, out sfPropMd);
			return sfPropMd;
		}

		public SalesforcePropertyMetadata GetPropertyBySalesforceName(string sfName)
		{
			SalesforcePropertyMetadata sfPropMd;
			// Unlike the local-name lookup, no null check is done, and Dictionary.TryGetValue
			// throws ArgumentNullException for a null key.
			_propertiesBySfName.TryGetValue(sfName, out sfPropMd);
			return sfPropMd;
		}

		public ICollection<SalesforcePropertyMetadata> GetAllProperties()
		{
			// Returns the dictionary's live value collection, so properties added later appear in
			// it.
			return _propertiesByRenvarenName.Values;
		}

		public SalesforcePropertyMetadata GetPrimaryFieldProperty()
		{
			// Returns null when the entity's primary field has no mapped property.
			return this.GetPropertyByRenvarenName(this.RenvarenMetaEntity.PrimaryFieldName);
		}

		public SalesforcePropertyMetadata GetBinaryContentProperty()
		{
			var renvarenName = Metadata.BinaryContentProperty(this.RenvarenMetaEntity);
			return this.GetPropertyByRenvarenName(renvarenName);
		}

		public override string ToString()
		{
			// Joins the local name, the Salesforce name and the primary key name with commas.
			return string.Join(",", new[] { RenvarenName, SalesforceName, RenvarenPrimaryKeyName });
		}

		/// <summary>
		/// Any entity whose Renvaren name has no sf_ prefix is mapped directly to a Salesforce
		/// object.
		/// </summary>
		public bool IsTransparentlyMappedToSalesforceObject { get { return !RenvarenName.StartsWith("sf_"); } }

		/// <summary>
		/// Entities with the sf_ prefix need a readable id2 mapping. sf_emailmessage additionally
		/// needs a fixed set of email fields with full permission. Every other entity can be
		/// enabled.
		/// </summary>
		public bool CanBeEnabled()
		{
			if (!IsTransparentlyMappedToSalesforceObject && !IsPropertyAccessible("id2"))
				return false;
			if (RenvarenName == "sf_emailmessage")
			{
				var schema = EmailModel.Schema;
				return IsPropertyAccessible(schema.renvaren_islocal, PropertyPermission.All)
				       && IsPropertyAccessible(schema.renvaren_emailid, PropertyPermission.All)
				       && IsPropertyAccessible(schema.renvaren_source, PropertyPermission.All)
				       && IsPropertyAccessible(schema.renvaren_contentstatus, PropertyPermission.All)
				       && IsPropertyAccessible(schema.renvaren_createdas, PropertyPermission.All)
				       && IsPropertyAccessible(schema.renvaren_createdfrom, PropertyPermission.All)
				       && IsPropertyAccessible(schema.renvaren_createdfrom, PropertyPermission.All)
				       && IsPropertyAccessible(schema.renvaren_eventid, PropertyPermission.All)
				       && IsPropertyAccessible(schema.description, PropertyPermission.All)
				       && IsPropertyAccessible(schema.mimetype, PropertyPermission.All)
				       && IsPropertyAccessible(schema.renvaren_emailid, PropertyPermission.All)
				       && IsPropertyAccessible(schema.renvaren_eventid, PropertyPermission.All)
				       && IsPropertyAccessible(schema.renvaren_threadid, PropertyPermission.All)
				       && IsPropertyAccessible(schema.renvaren_statuscode, PropertyPermission.All)
				       && IsPropertyAccessible(schema.renvaren_snippet, PropertyPermission.All);
			}
			return true;
		}

		public bool IsPropertyAccessible(string propertyRenvarenName, PropertyPermission? permission = PropertyPermission.Read)
		{
			var md = GetPropertyByRenvarenName(propertyRenvarenName);
			// HasFlag requires every requested bit, so asking for All fails if any single
			// permission is missing. A null permission is treated as Read.
			return md != null && md.RenvarenMetaProperty.Permission.HasFlag(permission ?? PropertyPermission.Read);
		}

		/// <summary>
		/// Maps a record type id to a layout id; GetUserLayoutId reads from it.
		/// </summary>
		public Dictionary<string, string> RecordTypeLayoutMap { get; set; }

		/// <summary>
		/// Entity names that are never layoutable, whatever their Salesforce name is.
		/// </summary>
		private readonly static string[] NonLayoutableEntities = new[] { "sf_attachment", "sf_contentdocumentlink", "sf_leadstatus",
			"sf_opportunitystage", "sf_quotedocument", "sf_recordtype", "sf_accountpartner", "sf_opportunitypartner" };

		private bool? _isLayoutable = null;

		public bool IsLayoutable
		{
			get
			{
				// Salesforce names ending in History, Relation or Share are not layoutable, so
				// "AccountHistory" gives false. A value set through the setter replaces this
				// computed result.
				if (_isLayoutable == null)
					_isLayoutable = (!(NonLayoutableEntities.Contains(RenvarenName) ||
						SalesforceName.EndsWith("History") || SalesforceName.EndsWith("Relation") || SalesforceName.EndsWith("Share")));
				return (bool)_isLayoutable;
			}
			set { _isLayoutable = value; }
		}

		public string GetUserLayoutId(string recordTypeId = null)
		{
			// A missing or empty map returns an empty string, while a record type that is not in
			// the map returns null.
			if (RecordTypeLayoutMap == null || RecordTypeLayoutMap.Count == 0)
				return string.Empty;

			// The id is chosen in order: first the argument, then DefaultRecordTypeId, then the
			// master id below.
			recordTypeId = string.IsNullOrEmpty(recordTypeId) ? this.DefaultRecordTypeId : recordTypeId;

			// the empty record type is refered to as master in the layout data
			recordTypeId = string.IsNullOrEmpty(recordTypeId) ? "012000000000000AAA" : recordTypeId;

			string userLayoutId = null;
			RecordTypeLayoutMap.TryGetValue(recordTypeId, out userLayoutId);
			return userLayoutId;
		}

		public string GetUserLayoutId(Guid recordTypeId)
		{
			// Converts the Guid form to a Salesforce id string and uses the string overload.
			var recordTypeIdString = new SalesforceIdConverter().ToSalesforceId(recordTypeId);
			return GetUserLayoutId(recordTypeIdString);
		}

		private string _managedPackageNamespace;
		internal const string ManagedPackageNamespaceDelimiter = "__";
		public string ManagedPackageNamespace
		{
			get
			{
				// Takes the text before the first "__", so "ns__Obj__c" gives "ns" and "Account"
				// gives an empty string, which is cached. For a null or empty SalesforceName it
				// returns null and caches nothing.
				if (_managedPackageNamespace == null && !string.IsNullOrEmpty(SalesforceName))
				{
					var pos = SalesforceName.IndexOf(ManagedPackageNamespaceDelimiter, StringComparison.Ordinal);
					_managedPackageNamespace = pos != -1 ? SalesforceName.Substring(0, pos) : "";
				}
				return _managedPackageNamespace;
			}
		}

	}
}
