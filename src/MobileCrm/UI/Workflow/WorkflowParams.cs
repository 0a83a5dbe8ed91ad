using System;
using System.Collections.Generic;

namespace MobileCrm.UI.Workflow
{
	/// <summary>
	/// What a context needs to run: the decoded steps, the input variables, the UI actions, the
	/// completion callback and the usage tracker (each but the steps may be null).
	/// </summary>
	public class WorkflowParams
	{
		public WorkflowParams(List<Step> steps, Dictionary<string, IVariable> variables, IExternalActions externalActions, Action<object, bool> completedCallback, UsageTracker usageTracker)
		{
			Steps = steps;
			Variables = variables;
			ExternalActions = externalActions;
			CompletedCallback = completedCallback;
			UsageTracker = usageTracker;
		}

		public List<Step> Steps { get; private set; }
		public Dictionary<string, IVariable> Variables { get; private set; }
		public IExternalActions ExternalActions { get; private set; }
		public Action<object, bool> CompletedCallback { get; private set; }
		public UsageTracker UsageTracker { get; private set; }
	}
}
