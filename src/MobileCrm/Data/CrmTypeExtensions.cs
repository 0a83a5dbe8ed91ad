using System;
using System.Linq;

namespace MobileCrm.Data
{
	/// <summary>
	/// Specifies an extension of attribute type.
	/// </summary>
	public static class CrmTypeExtensions
	{
		/// <summary>
		/// Determines whether attribute is a numeric type.
		/// </summary>
		/// <param name="type">Type to be checked</param>
		public static bool IsNumeric(this CrmType type)
		{
			// Only these four types count as numeric; BigInt and Double return false here.
			if (type == CrmType.Decimal || type == CrmType.Float || type == CrmType.Integer || type == CrmType.Money)
				return true;
			return false;
		}


		/// <summary>
		/// Determines whether attribute is type of asociated picklist.
		/// </summary>
		/// <param name="type">Type to be checked</param>
		public static bool IsPicklist(this CrmType type)
		{
			switch (type)
			{
				// State and Status are treated as choice lists too; PicklistArray and
				// MultiSelectPicklist are not matched.
				case CrmType.Picklist:
				case CrmType.State:
				case CrmType.Status:
					return true;
			}
			return false;
		}

		/// <summary>
		/// Determines whether attribute is a reference of some kind
		/// </summary>
		/// <param name="type">Type to be checked</param>
		public static bool IsReference(this CrmType type)
		{
			// Only single-record references match; PartyList and EntityName return false.
			if (type == CrmType.Lookup || type == CrmType.Customer || type == CrmType.Owner)
				return true;
			return false;
		}

		/// <summary>
		/// Determines whether attribute is type of string or memo
		/// </summary>
		/// <param name="type">Type to be checked</param>
		public static bool IsText(this CrmType type)
		{
			// Only String and Memo count as text; StringList returns false.
			if (type == CrmType.String || type == CrmType.Memo)
				return true;
			return false;
		}
	}
}
