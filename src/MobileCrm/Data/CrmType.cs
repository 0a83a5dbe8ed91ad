namespace MobileCrm.Data
{
	/// <summary>
	/// Specifies the type of the CRM attribute
	/// </summary>
	public enum CrmType
	{
		/// <summary>
		/// A Boolean field
		/// </summary>
		Boolean,

		/// <summary>
		/// A customer field
		/// </summary>
		Customer,

		/// <summary>
		/// A DateTime field
		/// </summary>
		DateTime,

		/// <summary>
		/// A Decimal field
		/// </summary>
		Decimal,

		/// <summary>
		/// A Float field
		/// </summary>
		Float,

		/// <summary>
		/// A Int field
		/// </summary>
		Integer,

		/// <summary>
		/// An internal field
		/// </summary>
		Internal,

		/// <summary>
		/// A Lookup field
		/// </summary>
		Lookup,

		/// <summary>
		/// A Memo field
		/// </summary>
		Memo,

		/// <summary>
		/// A money value
		/// </summary>
		Money,

		/// <summary>
		/// An owner field
		/// </summary>
		Owner,

		/// <summary>
		/// A party list
		/// </summary>
		PartyList,

		/// <summary>
		/// A Picklist field
		/// </summary>
		Picklist,

		/// <summary>
		/// A PrimaryKey field
		/// </summary>
		PrimaryKey,

		/// <summary>
		/// A State field
		/// </summary>
		State,

		/// <summary>
		/// A Status field
		/// </summary>
		Status,

		/// <summary>
		/// A Text field
		/// </summary>
		String,

		/// <summary>
		/// A GUID
		/// </summary>
		UniqueIdentifier,

		/// <summary>
		/// A virtual field
		/// </summary>
		Virtual,

		/// <summary>
		/// Calendar rules
		/// </summary>
		CalendarRules,

		/// <summary>
		/// An entity name field.
		/// </summary>
		EntityName,

		/// <summary>
		/// A BigInt field
		/// </summary>
		BigInt,

		/// <summary>
		/// A Double field
		/// </summary>
		Double,

		/// <summary>
		/// A Picklist Array field
		/// </summary>
		PicklistArray = 0x1000,

		/// <summary>
		/// A Rowversion field
		/// </summary>
		RowVersion = 0x80000,

		/// <summary>
		/// A Binary field
		/// </summary>
		Binary = 0x80001,

		/// <summary>
		/// A String array field
		/// </summary>
		StringList = 0x80002,

		/// <summary>
		/// An entity field
		/// </summary>
		Entity = 0x80003,

		/// <summary>
		/// A FetchXML field
		/// </summary>
		Fetch = 0x80004,

		/// <summary>
		/// Multi Select Picklist field type, supported on Salesforce only
		/// </summary>
		MultiSelectPicklist = 0x80007,
	}
}
