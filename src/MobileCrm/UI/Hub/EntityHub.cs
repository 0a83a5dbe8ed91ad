namespace MobileCrm.UI.Hub
{
	using System.Collections.Generic;
	using System.Linq;

	/// <summary>
	/// The list behind a hub tab. The configuration names "entity.view" pairs: the list shows the
	/// records of the default entity (the "@@" prefix, the one marked '@', else the first), and its
	/// New command offers a new related record of every named entity.
	/// </summary>
	public class EntityHub : DynamicEntityList
	{
		List<string> m_entities = new List<string>();

		public override void SetupAllowedViews(string configuration)
		{
			Dictionary<string, string> entities;
			string defEntity = SetupAllowedEntities(configuration, out entities);
			if (entities != null)
				m_entities = entities.Keys.ToList();
			Initialize(defEntity ?? m_entities.FirstOrDefault());
			base.SetupAllowedViews(configuration);
		}

		protected override void SetupCommand()
		{
			base.SetupCommand();
			if (ListView != null && CheckParentIsEditable())
				Command = new HubCommand(m_entities, ListView.Form, Relationship);
		}
	}
}
