using System;
using System.ComponentModel;

namespace MobileCrm.Data
{

	public class MetaProperty
	{
		/// <summary>
		/// Gets the name of this attribute
		/// </summary>
		public string Name { get; private set; }

		/// <summary>
		/// Gets the requirement level for this attribute
		/// </summary>
		public Renvaren.Common.CrmLevel Required { get; private set; }

		/// <summary>
		/// Gets the attribute type
		/// </summary>
		public Renvaren.Common.CrmType Type { get; private set; }

		/// <summary>
		/// Gets the display format for this attribute
		/// </summary>
		public Renvaren.Common.CrmDisplayFormat Format { get; private set; }

		public System.Type NativeType {
			get { return GetNativeType(Type); }
		}

		public static System.Type GetNativeType(Renvaren.Common.CrmType type)
		{
			switch (type)
			{
				case Renvaren.Common.CrmType.Boolean:
					return typeof(bool);
				case Renvaren.Common.CrmType.Owner:
				case Renvaren.Common.CrmType.Customer:
				case Renvaren.Common.CrmType.Lookup:
					return typeof(IReference);
				case Renvaren.Common.CrmType.DateTime:
					return typeof(System.DateTime);
				case Renvaren.Common.CrmType.Money:
					return typeof(decimal);
				case Renvaren.Common.CrmType.Double:
					return typeof(double);
				case Renvaren.Common.CrmType.Integer:
				case Renvaren.Common.CrmType.State:
				case Renvaren.Common.CrmType.Status:
					return typeof(int);
				case Renvaren.Common.CrmType.String:
					return typeof(string);
				case Renvaren.Common.CrmType.Decimal:
					return typeof(decimal);
				case Renvaren.Common.CrmType.PartyList:
					return typeof(System.Collections.Generic.IList<IReference>);
				case Renvaren.Common.CrmType.PrimaryKey:
				case Renvaren.Common.CrmType.UniqueIdentifier:
					return typeof(System.Guid);
				case Renvaren.Common.CrmType.Picklist:
					return typeof (int);
				case Renvaren.Common.CrmType.Memo:
					return typeof(string);
				case Renvaren.Common.CrmType.CalendarRules:
					return typeof (System.Guid);
				case Renvaren.Common.CrmType.BigInt:
					return typeof(long);
				case Renvaren.Common.CrmType.StringList:
					return typeof(string);
				default:
					return typeof(object);
			}
		}

		public bool IsVirtual {
			// State and CustomerParty are marked virtual; statecode is added automatically by
			// MetaEntity.Add whenever a Status property is added.
			get { return Type == Renvaren.Common.CrmType.State || Type == Renvaren.Common.CrmType.PartyList; }
		}

		public bool IsLocalOnly {
			get { return (Permission & PropertyPermission.LocalOnly) != 0; }
		}

		public bool IsReference {
			get { return IsReferenceType(Type); }
		}

		public bool IsPicklist {
			get { return IsPicklistType(Type); }
		}

		public static bool IsReferenceType(Renvaren.Common.CrmType type)
		{
			return type == Renvaren.Common.CrmType.Lookup || type == Renvaren.Common.CrmType.Owner || type == Renvaren.Common.CrmType.Customer;
		}

		public static bool IsPicklistType(Renvaren.Common.CrmType type)
		{
			return type == Renvaren.Common.CrmType.Picklist || type == Renvaren.Common.CrmType.Status || type == Renvaren.Common.CrmType.State || type == Renvaren.Common.CrmType.Boolean;
		}

		public bool IsNullable
		{
			// A required field, or one with a parsed default, is never treated as nullable.
			get { return Required != Renvaren.Common.CrmLevel.Required && DefaultValue == null; }
		}

		public bool IsTimeZoneIndependent {
			// A precision of 1000 marks a date as time zone independent rather than giving a
			// decimal precision.
			get { return Precision == 1000; }
		}

		public bool IsQueriable {
			get { return (Permission & PropertyPermission.Read) != 0; }
		}

		/// <summary>
		/// Gets the default value for this attribute
		/// </summary>
		public object DefaultValue { get; private set; }

		private PropertyPermission m_originalPermission;

		/// <summary>
		/// Gets the default value used at runtime, which has more special cases than the raw DefaultValue property
		/// </summary>
		public object RuntimeDefaultValue
		{
			get
			{
				// Owner fields default to the current system user, and activitytypecode defaults
				// to the entity name, whatever was parsed. The "type" field of "list" always has
				// no default.
				object retval = DefaultValue;

				if (Type == Renvaren.Common.CrmType.Owner)
				{
					retval = Metadata.SystemUserId;
				}
				else if (Type == Renvaren.Common.CrmType.EntityName && Name == "activitytypecode")
				{
					retval = Entity.Name;
				}
				else if (Type == Renvaren.Common.CrmType.Boolean && Name == "type" && Entity != null && Entity.Name == "list")
				{
					retval = null;
				}
				return retval;
			}
		}

		/// <summary>
		/// Gets the list of entity targets for the lookup attribute
		/// </summary>
		public string[] Targets { get; private set; }

		public double? Minimum { get; private set; }

		public double? Maximum { get; private set; }

		/// <summary>
		/// Gets the decimal precision for this attribute
		/// </summary>
		public int Precision { get; private set; }

		/// <summary>
		/// Gets the permissions for this property
		/// </summary>
		public PropertyPermission Permission { get; private set; }

		/// <summary>
		/// Return this property to it's original state.
		/// </summary>
		public void ResetPermission()
		{
			Permission = m_originalPermission;
		}

		/// <summary>
		/// Gets whether this property should be ignored when solving non-time conflicts
		/// </summary>
		public bool IgnoreForConflictDeviceWinsFullUpload { get; private set; }

		/// <summary>
		/// Sets permissions for this property
		/// </summary>
		/// <param name="p">New permissions for this property.</param>
		public void SetPropertyPermission(PropertyPermission p)
		{
			Permission = p;
		}

		private ParticipationTypeCode m_activityPartyType;

		/// <summary>
		/// Gets the participation type for this activity party property
		/// </summary>
		public object ActivityPartyType {
			get {
				// Returns a string for Xrm properties and an int otherwise, which is why callers
				// such as IsMultiParty compare ToString() forms.
				if (m_activityPartyType == ParticipationTypeCode.XrmUseFieldName)
					return Name;
				// The mapping from field name is computed on first read and cached in
				// m_activityPartyType. Names not listed stay 0 and are recomputed on each read.
				if (m_activityPartyType == 0)
				{
					switch (Name)
					{
						case "requiredattendees":
							m_activityPartyType = ParticipationTypeCode.Requiredattendee;
							break;
						case "optionalattendees":
							m_activityPartyType = ParticipationTypeCode.Optionalattendee;
							break;
						case "organizer":
							m_activityPartyType = ParticipationTypeCode.Organizer;
							break;
						case "bcc":
						case "bccaddress":
							m_activityPartyType = ParticipationTypeCode.BccRecipient;
							break;
						case "cc":
						case "ccaddress":
							m_activityPartyType = ParticipationTypeCode.CcRecipient;
							break;
						case "to":
						case "toaddress":
							m_activityPartyType = ParticipationTypeCode.ToRecipient;
							break;
						case "from":
						case "fromaddress":
							m_activityPartyType = ParticipationTypeCode.Sender;
							break;
						case "resources":
							m_activityPartyType = ParticipationTypeCode.Resource;
							break;
						case "customer":
						case "customers":
							m_activityPartyType = ParticipationTypeCode.Customer;
							break;
						case "partner":
						case "partners":
							m_activityPartyType = ParticipationTypeCode.Partner;
							break;
						case "ownerid":
							m_activityPartyType = ParticipationTypeCode.Owner;
							break;
						case "regardingobjectid":
							m_activityPartyType = ParticipationTypeCode.Regarding;
							break;
					}
				}

				return (int) m_activityPartyType;
			}
		}

		public bool IsMultiParty {
			get {
				// There are Customer types in activities, fix to avoid the doubling
				switch (ActivityPartyType.ToString())
				{
					case "7": //APT_Regarding: //Regarding is a much easier to be represented as a singular party type...
					case "organizer":
					case "from":
					case "1": //APT_Sender:
						return false;

					case "11": //APT_Customer:
					case "customer":
						// Customer party fields are single except the one named "customers", which
						// avoids showing the customer twice.
						return Name == "customers";

					default:
						return true;
				}
			}
		}

		/// <summary>
		/// Is true if the underlying database schema describes this attribute as a lookup - single party on Activity.
		/// Is false if the attribute is a list of parties - such as on Activity.
		/// </summary>
		public bool IsSingularParty
		{
			get
			{
				return IsReference && ((System.Collections.IList)ActivityParty.SingluarPartyProperties).IndexOf(Name) >= 0;
			}
		}

		/// <summary>
		/// Gets the entity containing this property
		/// </summary>
		public MetaEntity Entity { get; internal set; }

		public bool CanRead()
		{
			return Permission.HasFlag(PropertyPermission.Read)
				|| Permission.HasFlag(PropertyPermission.Impermissionable) && Entity.CanRead();
		}

		public bool CanCreate()
		{
			return Permission.HasFlag(PropertyPermission.Create);
		}

		public bool CanUpdate()
		{
			return Permission.HasFlag(PropertyPermission.Update);
		}

		/// <summary>
		/// Allocates and initializes a new
		/// </summary>
		/// <param name="config"></param>
		/// <param name="version"></param>
		/// <param name="xrm"></param>
		public MetaProperty(string[] config, int version, bool xrm)
		{
			Name = config[0];
			Required = (Renvaren.Common.CrmLevel) int.Parse(config[1], System.Globalization.NumberFormatInfo.InvariantInfo);
			Type = (Renvaren.Common.CrmType) int.Parse(config[2], System.Globalization.NumberFormatInfo.InvariantInfo);

			if (!string.IsNullOrEmpty(config[3]))
			{
				if (Type == Renvaren.Common.CrmType.Boolean)
					DefaultValue = config[3] != "0";
				else
					try
					{
						// A default that cannot be converted to the native type is dropped, and
						// the property then counts as having no default.
						DefaultValue = System.Convert.ChangeType(config[3], NativeType, System.Globalization.CultureInfo.InvariantCulture);
					}
					catch
					{
					}
			}

			if (!string.IsNullOrEmpty(config[4]))
				Minimum = double.Parse(config[4], System.Globalization.CultureInfo.InvariantCulture);
			if (!string.IsNullOrEmpty(config[5]))
				Maximum = double.Parse(config[5], System.Globalization.CultureInfo.InvariantCulture);
			if (!string.IsNullOrEmpty(config[6]))
				Format = (Renvaren.Common.CrmDisplayFormat) int.Parse(config[6], System.Globalization.NumberFormatInfo.InvariantInfo);

			// The column holding the first target moves from 7 to 9 when version 30 and later add
			// Precision and permission columns. Targets take every column from there to the end,
			// so that column must stay last in the layout.
			int ctargets = 7;
			if (version >= 30)
			{
				if (!string.IsNullOrEmpty(config[7]))
					Precision = int.Parse(config[7], System.Globalization.NumberFormatInfo.InvariantInfo);
				int perm = int.Parse(config[8], System.Globalization.NumberFormatInfo.InvariantInfo);
				// Only the low 7 bits of the stored permission are kept, so 200 (binary 11001000)
				// becomes 72 (binary 1001000).
				Permission = (PropertyPermission)(perm & 127);
				ctargets = 9;
			}
			else
			{
				//Default values which used to be hard coded into Repository
				Precision = 2;
				Permission = PropertyPermission.All;
			}

			if (!string.IsNullOrEmpty(config[ctargets]))
				Targets = System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Skip(config, ctargets));

			if (xrm)
			{
				// Xrm properties skip the name-to-code mapping in ActivityPartyType and report the
				// field name itself as the party type.
				m_activityPartyType = ParticipationTypeCode.XrmUseFieldName;
				// An Xrm "ownerid" is forced to Owner type, which also makes RuntimeDefaultValue
				// return the current system user.
				if (string.Compare(Name, "ownerid", System.StringComparison.Ordinal) == 0)
				{
					Type = Renvaren.Common.CrmType.Owner;
				}
			}

			if (Type == Renvaren.Common.CrmType.StringList)
				Format = Renvaren.Common.CrmDisplayFormat.MultipleValueTextBox;

			// The permission is captured after all adjustments so that ResetPermission restores
			// the value as parsed, not one set later through SetPropertyPermission.
			m_originalPermission = Permission;
		}

		/// <summary>
		/// Initializes a new CRM attribute
		/// </summary>
		public MetaProperty(string name, Renvaren.Common.CrmType type)
			: this(name, type, null)
		{
		}

		public MetaProperty(string name, Renvaren.Common.CrmType type, int precision)
			: this(name, type, null)
		{
			Precision = precision;
		}

		/// <summary>
		/// Properties created here get Read permission only, no default value, and precision 0
		/// unless the precision overload sets it.
		/// </summary>
		public MetaProperty(string name, Renvaren.Common.CrmType type, string[] targets) //brand new metaproperty
		{
			Name = name;
			Type = type;
			Targets = targets;
			Permission = PropertyPermission.Read;
		}

		public MetaProperty Clone(string[] newTargets = null)
		{
			// This is a shallow copy; the Entity reference is shared with the original. The same
			// holds for Targets unless new targets are given.
			MetaProperty m = (MetaProperty)MemberwiseClone();
			if (newTargets != null)
				m.Targets = newTargets;
			return m;
		}

		public MetaProperty Clone(Renvaren.Common.CrmDisplayFormat format, int precision)
		{
			MetaProperty m = Clone();
			m.Format = format;
			m.Precision = precision;
			return m;
		}

		public override string ToString()
		{
			return Name + ";" + Type;
		}

		public MetaProperty CreateAggregate(string aggregate)
		{
			// Min, max and avg keep the source type and format; other aggregates produce Money
			// when the source is Money, and Double otherwise, keeping the source precision.
			if (aggregate == "min" || aggregate == "max" || aggregate == "avg")
			{
				return this;
			}
			else
			{
				return new MetaProperty("aggregation", (Type == Renvaren.Common.CrmType.Money) ? Renvaren.Common.CrmType.Money : Renvaren.Common.CrmType.Double, Precision)
				{
					Entity = Entity
				};
			}
		}

		/// <summary>
		/// Gets whether the property is StringList
		/// </summary>
		public bool IsStringList
		{
			get { return IsStringListFormat(Format); }
		}

		public static bool IsStringListFormat(Renvaren.Common.CrmDisplayFormat format)
		{
			return format == Renvaren.Common.CrmDisplayFormat.SingleValueTextBox || format == Renvaren.Common.CrmDisplayFormat.SingleValueTextBoxWithAllowedValues || format == Renvaren.Common.CrmDisplayFormat.MultipleValueTextBox || format == Renvaren.Common.CrmDisplayFormat.MultipleValueTextBoxWithAllowedValues;
		}

		/// <summary>
		/// Gets whether the property StringList shows dropdown with option and input field
		/// </summary>
		public bool IsStringListWithInput
		{
			get { return Format == Renvaren.Common.CrmDisplayFormat.MultipleValueTextBoxWithAllowedValues || Format == Renvaren.Common.CrmDisplayFormat.SingleValueTextBoxWithAllowedValues; }
		}

		public bool IsSingleValueStringList
		{
			get { return Format == Renvaren.Common.CrmDisplayFormat.SingleValueTextBox || Format == Renvaren.Common.CrmDisplayFormat.SingleValueTextBoxWithAllowedValues; }
		}

		public bool IsMultiValueStringList
		{
			get { return Format == Renvaren.Common.CrmDisplayFormat.MultipleValueTextBox || Format == Renvaren.Common.CrmDisplayFormat.MultipleValueTextBoxWithAllowedValues; }
		}

		private static readonly System.Collections.Generic.KeyValuePair<string, string>[] EmptyStringListOptions = new System.Collections.Generic.KeyValuePair<string, string>[0];

		/// <summary>
		/// Finds options (i.e. allowed keys) for StringList
		/// </summary>
		public System.Collections.Generic.KeyValuePair<string, string>[] GetStringListOptions(DynamicEntity entity = null)
		{
			if (!IsStringList && !IsPicklist)
			{
				return EmptyStringListOptions;
			}
			string[] allowedKeys = null;
			// allowedKeys stays null outside this branch, meaning every localized option is
			// offered.
			if (Configuration.Instance.Settings.IsConnectedToSalesforce)
			{
				System.Collections.Generic.List<string> filteredOptions = new System.Collections.Generic.List<string>();
				var entityMeta = WebService.Salesforce.SalesforceMetadata.GetEntityByRenvarenName(Entity.Name);
				if (entityMeta != null)
				{
					WebService.Salesforce.SalesforcePropertyMetadata property = entityMeta.GetPropertyByRenvarenName(Name);
					if (property != null && !string.IsNullOrEmpty(property.ControllerName))
					{
						// property is dependent picklist - try to find controller field
						WebService.Salesforce.SalesforcePropertyMetadata controllerProp = entityMeta.GetPropertyBySalesforceName(property.ControllerName);
						// Dependent picklists are filtered only when a record is given and the
						// controller has a non-empty string value found among its ordered values.
						if (entity != null && controllerProp != null && property.ValidForDictionary != null && property.ValidForDictionary.Count > 0)
						{
							// single value of controller property
							object controllerPropValue = null;
							entity.TryGetValue(controllerProp.RenvarenName, out controllerPropValue);
							if (!string.IsNullOrEmpty(controllerPropValue as string))
							{
								// find validFor indexes
								int controllerPropIndex = System.Array.IndexOf(controllerProp.OrderedPicklistValues, controllerPropValue);
								if (controllerPropIndex >= 0)
								{
									foreach (System.Collections.Generic.KeyValuePair<string, int[]> kvp in property.ValidForDictionary)
									{
										// ValidForDictionary maps each option to the controller
										// value indexes it is valid for. With controller values
										// ["A","B"] and a value of "B", index 1 is looked up.
										if (System.Linq.Enumerable.Contains(kvp.Value, controllerPropIndex))
											filteredOptions.Add(kvp.Key);
									}
									// An empty array here means no option is allowed, which
									// differs from null (all options allowed).
									allowedKeys = filteredOptions.ToArray();
								}
							}
						}
					}

					// filter options based on record type
					if (WebService.Salesforce.SalesforceMetadata.IsRecordTypeEntityEnabled && entityMeta.HasPicklistsForRecordType && property != null)
					{
						// Record type filtering intersects with any controller filtering already
						// applied, or starts from the record type's full list when there is none.
						allowedKeys = FilterOptionsByRecordType(property.SalesforceName, allowedKeys, entity, entityMeta);
					}
					if (property != null && property.OrderedPicklistValues != null)
					{
						// Results follow the platform's picklist order; options missing from
						// OrderedPicklistValues are left out.
						return OrderArray(property.OrderedPicklistValues, LoadStringListOptionsFromLocalization(StringListKeyPrefix, allowedKeys));

					}
				}
			}

			return LoadStringListOptionsFromLocalization(StringListKeyPrefix, allowedKeys);
		}

		private static string[] FilterOptionsByRecordType(string sfFieldName, string[] options, DynamicEntity entity, WebService.Salesforce.SalesforceEntityMetadata sfMeta)
		{
			string recordTypeSfId;
			object refValue;
			if (entity != null && entity.TryGetValue("recordtypeid", out refValue) && refValue is IReference)
			{
				var refVal = (IReference)refValue;
				var converter = new WebService.Salesforce.SalesforceIdConverter();
				recordTypeSfId = converter.ToSalesforceId(refVal.Id);
				if (string.IsNullOrEmpty(recordTypeSfId))
				{
					// If the record type id cannot be converted, the options pass through
					// unfiltered.
					return options;
				}

				var pickListForRt = System.Linq.Enumerable.FirstOrDefault(sfMeta.PicklistsForRecordType, p => 
					p.RecordTypeId.Equals(recordTypeSfId, StringComparison.Ordinal) &&
					p.PicklistName.Equals(sfFieldName, StringComparison.Ordinal));
				if (pickListForRt != null)
				{
					// filter options
					var filteredOptions = new System.Collections.Generic.List<string>();
					if (options != null)
					{
						// options are partly filtered by validFor
						foreach (string option in options)
						{
							// Options are matched by exact value; an option missing from the
							// record type's list is removed.
							if (pickListForRt.Values.Contains(option))
								filteredOptions.Add(option);
						}
					}
					else
					{
						// full list of options is shown
						foreach (string option in pickListForRt.Values)
							filteredOptions.Add(option);
					}
					return filteredOptions.ToArray();
				}
			}
			return options;
		}

		/// <summary>
		/// Returns stringlist option localization label
		/// </summary>
		/// <param name="optionName"></param>
		/// <returns></returns>
		public string GetLabelForStringListOption(string optionName)
		{
			if (!IsStringList && !IsPicklist)
				return string.Empty;

			return Localization.GetTextOrDefault(StringListKeyPrefix + optionName, optionName);
		}

		private static System.Collections.Generic.KeyValuePair<string, string>[] LoadStringListOptionsFromLocalization(string keyPrefix, string[] allowedKeys = null)
		{
			var options = new System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<string, string>>();
			foreach (System.Collections.Generic.KeyValuePair<string, string> kvp in Localization.StringTable)
			{
				string key = kvp.Key;
				string val = kvp.Value;
				if (key.StartsWith(keyPrefix, System.StringComparison.Ordinal))
				{
					string optionName = key.Substring(keyPrefix.Length);
					// Localization keys have the form "entity.field.option", and the option name
					// is whatever follows the prefix.
					if (allowedKeys != null)
					{
						// Options in allowedKeys (from salesforce metadata) are the truth. No transformations are needed for them,
						// it is important too that we don't recode other options to avoid confusion.
						if (System.Linq.Enumerable.Contains(allowedKeys, optionName))
						{
							options.Add(new System.Collections.Generic.KeyValuePair<string, string>(optionName, val));
						}
						else if (System.Linq.Enumerable.Any(optionName, c => c == '%'))
						{
							// Handle restricted characters in xml names
							var decoded = optionName.Replace("%25", "%").Replace("%3D", "=");
							if (System.Linq.Enumerable.Contains(allowedKeys, decoded))
							{
								options.Add(new System.Collections.Generic.KeyValuePair<string, string>(decoded, val));
							}
						}
					}
					else
					{
						options.Add(new System.Collections.Generic.KeyValuePair<string, string>(optionName, val));
					}
				}
			}
			return options.ToArray();
		}

		private System.Collections.Generic.KeyValuePair<string, string>[] OrderArray(string[] orderedVals, System.Collections.Generic.KeyValuePair<string, string>[] picklistVals)
		{

			var orderedOptions = new System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<string, string>>();
			foreach (string orderedVal in orderedVals)
			{
				var option = System.Linq.Enumerable.FirstOrDefault(picklistVals, c => c.Key.Equals(orderedVal));
				//i cannot compare was any actual value given, because there is empty entry in both arrays
				if (!option.Equals(new System.Collections.Generic.KeyValuePair<string, string>()))
				{
					orderedOptions.Add(option);
				}
			}
			return orderedOptions.ToArray();
		}

		private string _cachedStringListKeyPrefix;

		/// <summary>
		/// Returns stringlist options localization prefix
		/// </summary>
		/// <returns></returns>
		private string StringListKeyPrefix
		{
			// Cached on first use, so the Entity must be set before the first options lookup and
			// must not change afterwards.
			get { return _cachedStringListKeyPrefix ?? (_cachedStringListKeyPrefix = Entity.Name + "." + Name + "."); }
		}

		private static readonly string[] SPartyTargets = new string[] { "systemuser", "contact", "account", "lead", "queue" };

		/// <summary>
		/// Gets targets for Customer and Owner fields
		/// </summary>
		/// <returns></returns>
		public string[] GetPartyTargets()
		{
			// The same shared array is returned to every caller, so callers must not modify it.
			return SPartyTargets;
		}
	}

	/// <summary>
	/// Represents the metadata describing entity
	/// </summary>
	public partial class MetaEntity
	{
		/// <summary>
		/// Gets the collection of properties defined on this class
		/// </summary>
		public System.Collections.Generic.IList<MetaProperty> Properties { get { return m_properties; } }

		/// <summary>Gets a property by name</summary>
		public MetaProperty this[string key]
		{
			get { MetaProperty p; m_properties.TryGetValue(key, out p); return p; }
		}

		/// <summary>Gets a property by name</summary>
		public MetaProperty FindProperty(string propertyName)
		{
			return this[propertyName];
		}

		public string FindPropertyBySuffix(string name, string defaultName = "")
		{
			//Find property that ends in given string (f.ex. "recordtypeid", "state", ...)

			foreach (var prop in Properties)
			{
				// Returns the first property in collection order whose name ends with the suffix,
				// compared case-sensitively.
				if (prop.Name.EndsWith(name, System.StringComparison.Ordinal))
					return prop.Name;
			}

			return defaultName;
		}

		/// <summary>
		/// Tries to find attribute from virtual field name (name -> property)
		/// </summary>
		/// <param name="attrName">virtual attribute name (known as $virtual)</param>
		/// <param name="picklist">picklist => true; non-picklist => false; don't care => null</param>
		/// <returns>attribute according to name, null otherwise</returns>
		public MetaProperty FindLookupFromVirtualName(string attrName, bool? picklist = false)
		{	//logicalname-target-virtual
			// x is the length of the lookup name without the trailing "name"; for "fromname/" the
			// "/" is ignored as well, giving x = 4, which matches "from".
			int x = attrName.Length - 4;

			if (x > 0 && attrName.EndsWith("name", System.StringComparison.Ordinal))
			{
				if (x > 1 && attrName[x - 1] == '/')
					x--; //Name field in activity party used to be named xyzname/, for example fromname/

				bool findPicklist = picklist == null || picklist.Value == true;
				bool findNonPicklist = picklist == null || picklist.Value == false;

				foreach (var meta in m_properties)
				{
					string mname = meta.Name;
					if (findPicklist && meta.IsPicklist || findNonPicklist && meta.IsReference)
					{
						// The match is on the exact prefix length, so "parentcustomeridname"
						// matches only "parentcustomerid".
						if (mname.Length == x &&
							string.Compare(attrName, 0, mname, 0, x, System.StringComparison.Ordinal) == 0)
							return meta;
					}
				}
			}
			return null;
		}

		public MetaProperty this[int index]
		{
			get { return m_properties[index]; }
		}

		public int IndexOf(string propertyName)
		{
			return m_properties.IndexOf(propertyName);
		}

		/// <summary>
		/// Gets the name of the primary key attribute for this entity
		/// </summary>
		public string PrimaryKeyName { get; private set; }

		/// <summary>
		/// Gets the name of the primary attribute for this entity
		/// </summary>
		public string PrimaryFieldName { get; private set; }

		/// <summary>
		/// Gets the name of the special status attribute (state or status) for this entity
		/// </summary>
		public string StatusFieldName
		{
			get
			{
				var field = StatusField; return field == null ? null : field.Name;
			}
		}

		/// <summary>
		/// Gets metadata for the primary key attribute for this entity
		/// </summary>
		public MetaProperty PrimaryKey
		{
			get { return this[PrimaryKeyName]; }
		}

		/// <summary>
		/// Gets metadata for the primary attribute for this entity
		/// </summary>
		public MetaProperty PrimaryField
		{
			get { return this[PrimaryFieldName]; }
		}

		/// <summary>
		/// Gets metadata for the special statis attribute (state or status) for this entity
		/// </summary>
		public MetaProperty StatusField
		{
			get
			{
				// The first Status-typed property wins, or one named "statuscode" even when it has
				// another type.
				return System.Linq.Enumerable.FirstOrDefault(m_properties, f => f.Type == Renvaren.Common.CrmType.Status || f.Name == "statuscode");
			}
		}

		/// <summary>
		/// Gets the name of this entity
		/// </summary>
		public string Name { get; private set; }

		public int ObjectTypeCode { get; internal set; }

		private PropertyCollection m_properties = new PropertyCollection();

		private class PropertyCollection : Renvaren.Data.HashedCollection<string, MetaProperty>
		{
			public PropertyCollection() : base (Configuration.StringComparer) { }
			protected override string GetKeyForItem(MetaProperty item) { return item.Name; }
		}

		[EditorBrowsable(EditorBrowsableState.Never)]
		public void Add(MetaProperty prop)
		{
			// Add sets Entity on the property, overwriting any previous owner. Adding a Status
			// property also adds a State "statecode" through a recursive call. Entries are keyed
			// by name through Configuration.StringComparer.
			prop.Entity = this;
			m_properties.Add(prop);
			if (prop.Type == Renvaren.Common.CrmType.Status)
				Add(new MetaProperty("statecode", Renvaren.Common.CrmType.State));
		}

		public string RelationshipName { get; private set; }

		internal DynamicRepository Repository { get; set; }

		internal System.Collections.Generic.IList<StateStatusMap> StateStatusMap { get; set; }

		public bool IsEnabled { get; set; }

		static readonly string[] UploadOnlyEntities = new string[] { "renvaren_mobileaudit", "renvaren_chatpost", "renvaren_chatcomment", "renvaren_audit", "renvaren_devicecontrol" };
		static readonly string[] ExternalEntities = new string[] { "renvaren_contact", "renvaren_task" };

		public bool UploadOnly { get; private set; }
		public bool IsExternal { get; private set; }

		private System.Nullable<bool> _isOnlineAggregateQuerySupportedCache;
		public bool IsOnlineAggregateQuerySupported(bool isForSync)
		{
			if (_isOnlineAggregateQuerySupportedCache == null)
			{
				// The result is cached per entity, so the isForSync value of the first call
				// decides the result for all later calls.
				_isOnlineAggregateQuerySupportedCache = true;

				// We should hide Aggregate function if there's some required parameter
				// that cannot be provided automatically by AggregateQueryOnline function.
				// This is e.g. case for Salesforce apex classes, where 'query parameter must be specified' .
				// We should not hide when there's required picklist, silent open filter not required picklist is chosen by default
				var sfEntity = WebService.Salesforce.SalesforceMetadata.GetEntityByRenvarenName(Name);
				_isOnlineAggregateQuerySupportedCache = sfEntity == null || sfEntity.GetOnlineQueryRequiredProperties(isForSync).Length == 0 || sfEntity.RenvarenName == "sf_attachment";

				// Hide in case it is detail.
				if (sfEntity?.RenvarenName == "sf_feeditem")
					_isOnlineAggregateQuerySupportedCache = false;
			}
			return _isOnlineAggregateQuerySupportedCache.Value;
		}

		private System.Nullable<bool> m_isSalesforce = null;
		public bool IsSalesforce
		{
			get
			{
				if (!m_isSalesforce.HasValue)
				{
					// False is stored before the lookup, so a failing lookup leaves a cached false
					// rather than retrying.
					m_isSalesforce = false;
					m_isSalesforce = WebService.Salesforce.SalesforceMetadata.IsSalesforceEntity(Name);
				}

				return m_isSalesforce.Value;
			}
		}

		public bool CanRead()
		{
			return GetDepth(EntityPermission.Read) != 0;
		}

		public bool CanWrite()
		{
			return GetDepth(EntityPermission.Write) != 0;
		}

		public bool CanCreate()
		{
			return GetDepth(EntityPermission.Create) != 0;
		}

		public bool CanAppendTo(string child)
		{
			return GetDepth(EntityPermission.AppendTo) != 0 &&
				Metadata.Entities[child].GetDepth(EntityPermission.Append) != 0;
		}

		public bool CanDelete()
		{
			return GetDepth(EntityPermission.Delete) != 0;
		}

		internal EntityPermissionDepth GetDepth(EntityPermission permission)
		{
			uint mask = PermissionMask;
			// Each permission owns a 4-bit depth in PermissionMask, so Read (0) reads bits 0-3,
			// and a permission with value 2 reads bits 8-11. A set entity attribute bit at
			// (permission + 6) forces the depth to 0, which denies the permission whatever the
			// mask says.
			int shift = (int)permission * 4;
			uint depth = (mask >> shift) & 0x0FU;
			// For permission value 2 this tests bit 8 of Attributes.
			if ((long)(Attributes & ((Renvaren.Common.EntityAttributes)(1 << ((int)permission + 6)))) != 0)
				depth = 0;
			return (EntityPermissionDepth)depth;
		}

		public uint PermissionMask { get; set; }

		/// <summary>
		/// Gets the flags describing special attributes of this entity
		/// </summary>
		public Renvaren.Common.EntityAttributes Attributes { get; private set; }

		public Renvaren.Common.EntityAttributes2 Attributes2 { get; private set; }

		/// <summary>
		/// Meta entity constructor
		/// </summary>
		/// <param name="entityName">Name of the entity</param>
		/// <param name="primaryKey">Primary key name</param>
		/// <param name="primaryField">Primary field name</param>
		/// <param name="objectTypeCode">Object type code</param>
		/// <param name="attributes">Attributes</param>
		/// <param name="attributes2">Extended attributes</param>
		public MetaEntity(string entityName, string primaryKey, string primaryField, int objectTypeCode, int attributes, int attributes2 = 0)
		{
			Name = entityName;
			PrimaryKeyName = primaryKey;
			PrimaryFieldName = primaryField;
			ObjectTypeCode = objectTypeCode;
			Attributes = (Renvaren.Common.EntityAttributes)attributes;
			Attributes2 = (Renvaren.Common.EntityAttributes2)attributes2;
			IsEnabled = true;
			UploadOnly = System.Linq.Enumerable.Contains(UploadOnlyEntities, entityName);
			IsExternal = System.Linq.Enumerable.Contains(ExternalEntities, entityName);

			if ((long)(Attributes & Renvaren.Common.EntityAttributes.Join) != 0)
			{
				// Join entities have no primary field. The relationship name falls back to the
				// entity name when no primary field is given.
				PrimaryFieldName = null;
				if (string.IsNullOrEmpty(primaryField))
					primaryField = entityName;
				RelationshipName = primaryField;
			}

			// Queued entities gain HasQueuedAttribute unless their object type code is one of the
			// six excluded here.
			if ((long)(Attributes & Renvaren.Common.EntityAttributes.Queued) != 0 && objectTypeCode != 4211 && objectTypeCode != 4406 && objectTypeCode != 4209 && objectTypeCode != 4251 && objectTypeCode != 4206 && objectTypeCode != 4208)
				Attributes |= Renvaren.Common.EntityAttributes.HasQueuedAttribute;
		}

		/// <summary>
		/// Returns type and name of the entity
		/// </summary>
		/// <returns>Type and name of the entity</returns>
		public override string ToString()
		{
			return base.ToString() + "." + Name;
		}

		public MetaEntity Clone(System.Func<MetaProperty, MetaProperty> onAddingMetaProperty = null)
		{
			MetaEntity metaEntity = (MetaEntity)MemberwiseClone();
			// Caches are reset so that a clone recomputes them. A fresh collection lets the
			// callback substitute properties, where a null return keeps the original. The added
			// properties are not re-parented to the clone, so their Entity still points to the
			// source.
			metaEntity._isOnlineAggregateQuerySupportedCache = null;
			metaEntity.m_isSalesforce = null;
			metaEntity.m_properties = new PropertyCollection();
			foreach (var prop in Properties)
			{
				metaEntity.m_properties.Add((onAddingMetaProperty == null ? null : onAddingMetaProperty(prop)) ?? prop);
			}
			
			return metaEntity;
		}

		private string _docuSignEnvelopeID;
		private const string DocuSignEnvelopeFieldName = "docusignenvelopeid";
		public string DocuSignEnvelopeID
		{
			get
			{
				if (_docuSignEnvelopeID == null)
				{
					// An empty string caches "not found", so the property list is scanned only
					// once. The first property whose name contains the marker, ignoring case, is
					// used.
					_docuSignEnvelopeID = string.Empty;

					foreach (var prop in Properties)
					{
						if (prop.Name.IndexOf(DocuSignEnvelopeFieldName, System.StringComparison.OrdinalIgnoreCase) >= 0)
						{
							_docuSignEnvelopeID = prop.Name;
							break;
						}
					}
				}
				return _docuSignEnvelopeID;
			}
		}
	}
}
