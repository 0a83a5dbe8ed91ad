/*
 * Sort setting for an entity group: one property, ascending unless IsDescending.
 */
using MobileCrm.Data;
namespace MobileCrm.UI.FilterEditor
{
	public class SortDescriptor
	{
		public MetaProperty Property { get; set; }
		public bool IsDescending { get; set; }
	}
}
