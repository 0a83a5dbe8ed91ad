using System;
using System.Collections.Generic;
using System.Diagnostics;

namespace MobileCrm.UI.Workflow
{
	/// <summary>
	/// Execution context of the application's workflows: set up from WorkflowParams and, when a
	/// usage tracker is given, reporting each run's time to it.
	/// </summary>
	public class MobileCrmExecutionContext : ExecutionContext
	{
		readonly UsageTracker m_usageTracker;

		public MobileCrmExecutionContext(WorkflowInfo info, WorkflowParams p)
			: base(info.EntityName)
		{
			Info = info;
			Program = p.Steps;
			SetInputVariables(p.Variables ?? new Dictionary<string, IVariable>());
			ExternalActions = p.ExternalActions;
			CompletedCallback = p.CompletedCallback;
			m_usageTracker = p.UsageTracker;
		}

		public MobileCrmExecutionContext(string entityName, List<Step> steps, Dictionary<string, IVariable> vars, IExternalActions externals, Action<object, bool> completedCallback)
			: this(new WorkflowInfo(WorkflowHost.Unspecified, entityName, null, null), new WorkflowParams(steps, vars, externals, completedCallback, null))
		{
		}

		public WorkflowInfo Info { get; private set; }

		public new bool? Execute()
		{
			if (m_usageTracker == null)
				return base.Execute();
			var watch = Stopwatch.StartNew();
			var result = base.Execute();
			m_usageTracker.Track(this, (int)watch.ElapsedMilliseconds);
			return result;
		}
	}
}
