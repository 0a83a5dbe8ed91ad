namespace MobileCrm.UI.Workflow
{
	/// <summary>
	/// Describes where a workflow runs: its host, entity, name and source.
	/// </summary>
	public class WorkflowInfo
	{
		public WorkflowInfo(WorkflowHost host, string entityName, string name, object source)
		{
			Host = host;
			EntityName = entityName;
			Name = name;
			Source = source;
		}

		public WorkflowHost Host { get; private set; }
		public string EntityName { get; private set; }
		public string Name { get; private set; }
		public object Source { get; private set; }
	}
}
