/*
 * Describes a joinable entity: its metadata, display label, and the column pair joining it.
 */
namespace MobileCrm.UI.FilterEditor
{
	public class EntityLink
	{
		public MobileCrm.Data.MetaEntity Entity { get; set; }

		public string DisplayName { get; set; }

		public string LogicalName { get { return Entity.Name; } }

		public string SourceColumn { get; set; }

		public string TargetColumn { get; set; }
	}
}
