using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Renvaren.Common;

namespace MobileCrm.Data.WebService.Salesforce
{
	/// <summary>
	/// Maps one property between its local and Salesforce names and converts values both ways
	/// according to the local CrmType.
	/// </summary>
	public class SalesforcePropertyMetadata
	{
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
			OrderedValues = orderedVals;
			ValidForDictionary = validForDictionary;
			SalesforceType = salesforceType;
		}

		public SalesforceEntityMetadata Entity { get; private set; }
		public string RenvarenName { get; private set; }
		public string SalesforceName { get; private set; }
		public PropertyPermission? DefaultPermission { get; private set; }
		public string ParentCompoundPropertyName { get; private set; }
		public bool IsPolymorphicLookup { get; private set; }
		public string SalesforceRelationshipName { get; private set; }
		public string ControllerName { get; private set; }
		public string[] OrderedValues { get; private set; }
		public Dictionary<string, int[]> ValidForDictionary { get; private set; }
		public string SalesforceType { get; private set; }

		public MetaProperty RenvarenMetaProperty { get { return Entity.RenvarenMetaEntity[RenvarenName]; } }
		public CrmType RenvarenType { get { return RenvarenMetaProperty.Type; } }

		public override string ToString()
		{
			return SalesforceName;
		}
	}
}
