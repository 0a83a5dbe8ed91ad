using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Renvaren.Common;

namespace MobileCrm.Data.WebService.Salesforce
{
	/// <summary>
	/// Maps one property between its local and Salesforce names and converts local values to the
	/// form Salesforce takes (SOQL literals and REST JSON values).
	/// </summary>
	public class SalesforcePropertyMetadata
	{
		/// <summary>
		/// Fields of the Salesforce Name object, the only ones a polymorphic lookup can reach.
		/// </summary>
		public static readonly string[] SalesforceNameObjectFields = new[] { "Id", "Name", "Type", "Alias", "FirstName", "LastName", "Email", "Phone", "Title", "Username", "IsActive", "UserRoleId", "ProfileId", "RecordTypeId", "CommunityNickname", "SmallPhotoUrl", "MediumPhotoUrl", "FullPhotoUrl", "LastReferencedDate", "LastViewedDate", "NameOrAlias" };

		private const string CustomSuffix = "__c";

		public SalesforcePropertyMetadata(SalesforceEntityMetadata entity, string renvarenName, string salesforceName, PropertyPermission? defaultPermission,
			string parentCompoundPropertyName, bool isPolymorphicLookup, string sfRelationshipName,
			string controllerName = null, string[] orderedVals = null, Dictionary<string, int[]> validForDictionary = null, string salesforceType = null)
		{
			Entity = entity;
			RenvarenName = renvarenName;
			SalesforceName = salesforceName;
			DefaultPermission = defaultPermission;
			ParentCompoundPropertyName = parentCompoundPropertyName;
			IsPolymorphicLookup = isPolymorphicLookup;
			SalesforceRelationshipName = sfRelationshipName;
			ControllerName = controllerName;
			OrderedPicklistValues = orderedVals;
			ValidForDictionary = validForDictionary;
			SalesforceType = salesforceType;
			RenvarenMetaProperty = entity.RenvarenMetaEntity[renvarenName];
		}

		public SalesforceEntityMetadata Entity { get; private set; }
		public string RenvarenName { get; private set; }
		public string SalesforceName { get; private set; }
		public PropertyPermission? DefaultPermission { get; private set; }
		public string ParentCompoundPropertyName { get; private set; }
		public bool IsPolymorphicLookup { get; private set; }
		public string SalesforceRelationshipName { get; private set; }
		public string ControllerName { get; private set; }
		/// <summary>Picklist values in the order Salesforce lists them (null: not a picklist).</summary>
		public string[] OrderedPicklistValues { get; private set; }
		/// <summary>Picklist value to the indexes of the controller values it is valid for.</summary>
		public Dictionary<string, int[]> ValidForDictionary { get; private set; }
		/// <summary>The Salesforce field type from describe (e.g. "date", "datetime", "reference").</summary>
		public string SalesforceType { get; private set; }
		public MetaProperty RenvarenMetaProperty { get; private set; }
		public CrmType RenvarenType { get { return RenvarenMetaProperty.Type; } }

		public bool IsQueryableViaNameObject { get { return SalesforceNameObjectFields.Contains(SalesforceName); } }
		public bool HasTargets { get { return RenvarenMetaProperty.Targets != null && RenvarenMetaProperty.Targets.Length > 0; } }
		public bool IsLookupWithRelationship { get { return !string.IsNullOrEmpty(SalesforceNameForQueryReference); } }

		/// <summary>
		/// The relationship name used to reach the referenced record in SOQL: the described one, else
		/// Xxx__c becomes Xxx__r and XxxId becomes Xxx.
		/// </summary>
		public string SalesforceNameForQueryReference
		{
			get
			{
				if (!string.IsNullOrEmpty(SalesforceRelationshipName))
					return SalesforceRelationshipName;
				if (SalesforceName.EndsWith(CustomSuffix, StringComparison.Ordinal))
					return SalesforceName.Substring(0, SalesforceName.Length - 1) + "r";
				if (SalesforceName.Length > 2 && SalesforceName.EndsWith("Id", StringComparison.Ordinal))
					return SalesforceName.Substring(0, SalesforceName.Length - 2);
				return null;
			}
		}

		/// <summary>
		/// The label field of the referenced record: Name for polymorphic lookups (Name object), else
		/// the primary field of the first target entity.
		/// </summary>
		public string GetLookupLabelPropertyName()
		{
			if (IsPolymorphicLookup)
				return "Name";
			var target = HasTargets ? SalesforceMetadata.GetEntityByRenvarenName(RenvarenMetaProperty.Targets[0]) : null;
			return target?.GetPrimaryFieldProperty()?.SalesforceName;
		}

		public SalesforcePropertyMetadata Clone(SalesforceEntityMetadata entity, MetaProperty renvarenMetaProperty)
		{
			var clone = (SalesforcePropertyMetadata)MemberwiseClone();
			clone.Entity = entity;
			clone.RenvarenMetaProperty = renvarenMetaProperty ?? RenvarenMetaProperty;
			return clone;
		}

		/// <summary>
		/// Converts a local value to the Salesforce one: references become Salesforce ids (a missing
		/// mapping throws InvalidOperationException with Source "missingLookup" unless ignored), dates
		/// become ISO text, other values pass through.
		/// </summary>
		public object GetSalesforceValue(object value, IdMapper idMapper, bool ignoreMissingLookupIds)
		{
			if (value == null)
				return null;
			if (value is IReference reference)
				value = reference.Id;
			if (RenvarenMetaProperty.IsReference || RenvarenType == CrmType.PrimaryKey)
			{
				Guid id;
				if (value is Guid g)
					id = g;
				else if (!Guid.TryParse(Convert.ToString(value, CultureInfo.InvariantCulture), out id))
					return value;
				string sfId = idMapper != null ? idMapper.FindExternalId(id) : new SalesforceIdConverter().ToSalesforceId(id);
				if (sfId == null && !ignoreMissingLookupIds)
					throw new InvalidOperationException("Salesforce id of " + Entity.RenvarenName + "." + RenvarenName + " record " + id + " not found.") { Source = "missingLookup" };
				return sfId;
			}
			if (value is DateTime date)
			{
				if (string.Equals(SalesforceType, "date", StringComparison.OrdinalIgnoreCase))
					return date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
				return date.ToUniversalTime().ToString("yyyy-MM-ddTHH:mm:ss'Z'", CultureInfo.InvariantCulture);
			}
			if (value is bool b)
				return b;
			if (value is IFormattable && !(value is Enum))
				return value;
			return Convert.ToString(value, CultureInfo.InvariantCulture);
		}

		/// <summary>A value that already is a SOQL expression (a sub-query "(SELECT ...)"), else null.</summary>
		public static string GetSoqlValue(object value)
		{
			string s = value as string;
			return s != null && s.StartsWith("(SELECT ", StringComparison.OrdinalIgnoreCase) && s.EndsWith(")", StringComparison.Ordinal) ? s : null;
		}

		public static bool IsSoqlValue(object value)
		{
			return GetSoqlValue(value) != null;
		}

		/// <summary>A Salesforce record id: 15 (case-sensitive) or 18 letters and digits.</summary>
		public static bool IsValueSalesforceId(string value)
		{
			return value != null && (value.Length == 15 || value.Length == 18) && value.All(c => (c >= '0' && c <= '9') || (c >= 'a' && c <= 'z') || (c >= 'A' && c <= 'Z'));
		}

		/// <summary>Turns a 15-character id into its 18-character form (adds the case checksum).</summary>
		public static string NormalizeSalesforceId(string id)
		{
			if (id == null || id.Length != 15)
				return id;
			const string chars = "ABCDEFGHIJKLMNOPQRSTUVWXYZ012345";
			var suffix = new char[3];
			for (int block = 0; block < 3; block++)
			{
				int bits = 0;
				for (int i = 0; i < 5; i++)
				{
					char c = id[block * 5 + i];
					if (c >= 'A' && c <= 'Z')
						bits |= 1 << i;
				}
				suffix[block] = chars[bits];
			}
			return id + new string(suffix);
		}

		public static string GetNameWithNamespace(string ns, string name)
		{
			return string.IsNullOrEmpty(ns) ? name : ns + SalesforceEntityMetadata.ManagedPackageNamespaceDelimiter + name;
		}

		/// <summary>Drops a managed package prefix: ns__Field__c gives Field__c; Field__c stays.</summary>
		public static string GetNameWithoutNamespace(string name)
		{
			int first = name.IndexOf(SalesforceEntityMetadata.ManagedPackageNamespaceDelimiter, StringComparison.Ordinal);
			int last = name.LastIndexOf(SalesforceEntityMetadata.ManagedPackageNamespaceDelimiter, StringComparison.Ordinal);
			return first >= 0 && first != last ? name.Substring(first + 2) : name;
		}

		public static string GetNameWithCustomSuffix(string name)
		{
			return name.EndsWith(CustomSuffix, StringComparison.Ordinal) ? name : name + CustomSuffix;
		}

		public static string GetNameWithoutCustomSuffix(string name)
		{
			return name.EndsWith(CustomSuffix, StringComparison.Ordinal) ? name.Substring(0, name.Length - CustomSuffix.Length) : name;
		}

		public override string ToString()
		{
			return SalesforceName;
		}
	}
}
