#pragma warning disable

namespace Renvaren.Common
{
	public enum CrmType
	{
		/// <summary>
		/// Values 0-22 are contiguous. The rest sit at 4096 and from 524288 upward, and Image
		/// 524293 is listed out of numeric order, so do not assume ranges or order when adding
		/// entries.
		/// </summary>
		Boolean = 0,
		Customer = 1,
		DateTime = 2,
		Decimal = 3,
		Float = 4,
		Integer = 5,
		Internal = 6,
		Lookup = 7,
		Memo = 8,
		Money = 9,
		Owner = 10,
		PartyList = 11,
		Picklist = 12,
		PrimaryKey = 13,
		State = 14,
		Status = 15,
		String = 16,
		UniqueIdentifier = 17,
		Virtual = 18,
		CalendarRules = 19,
		EntityName = 20,
		BigInt = 21,
		Double = 22,
		PicklistArray = 4096,
		RowVersion = 524288,
		Binary = 524289,
		StringList = 524290,
		Entity = 524291,
		Fetch = 524292,
		MultiSelectPicklist = 524295,
		File = 524296,
		Image = 524293,
		// Kinds the callers name that no value above stands for.
		Unknown = 524297,
		AliasedValue = 524298,
		Array = 524299,
		ComplexType = 524300,
		Managed = 524301,
		MetaProperty = 524302,
		Raw = 524303,
		Object = 524304,
		EntityCollection = 524305,
		TimeSpan = 524306,
		GuidArray = 524307,
		// An id with its entity's logical name, read from no column of the local tables.
		GuidAndLogicalName = 524308,
	}
}
