using System.Runtime.CompilerServices;

namespace MobileCrm.Data.FetchXml
{
	/// <summary>
	/// Marks the links a SQL translation has already joined, so a later pass does not join them twice.
	/// </summary>
	internal static class LinkEntityEx
	{
		static readonly ConditionalWeakTable<LinkEntity, object> s_applied = new ConditionalWeakTable<LinkEntity, object>();

		public static bool IsLinkApplied(LinkEntity link)
		{
			object dummy;
			return s_applied.TryGetValue(link, out dummy);
		}

		public static void IsLinkApplied(LinkEntity link, bool applied)
		{
			s_applied.Remove(link);
			if (applied)
				s_applied.Add(link, null);
		}
	}
}
