using System.Text;

namespace MobileCrm.Data.FetchXml
{
	/// <summary>
	/// The parts of the SQL Server statement that FetchXmlToSqlServer writes while it walks the fetch and its links.
	/// </summary>
	internal class FetchToSqlParams
	{
		public StringBuilder Select { get; set; }
		public StringBuilder Join { get; set; }
		public StringBuilder Order { get; set; }
		public StringBuilder GroupBy { get; set; }
		public bool NoLock { get; set; }
		public bool NoLookups { get; set; }

		/// <summary>
		/// The inside of the bracketed column name [prefix].[attribute] a link joins to (brackets escaped).
		/// </summary>
		public string GetLinkAttribute(string prefix, string attribute)
		{
			string attr = attribute.Replace("]", "]]");
			return prefix == null ? attr : prefix.Replace("]", "]]") + "].[" + attr;
		}
	}
}
