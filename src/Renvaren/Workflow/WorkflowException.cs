/*
 * Workflow failure exception recording the failed step; the shorter constructor passes a null
 * inner exception, and FailedStep is set only at construction.
 */
using System;

using MobileCrm.UI.Workflow;

namespace Renvaren.Workflow
{
	public class WorkflowException : System.ApplicationException
	{
		public WorkflowException(string message, Step failedStep) : this(message, null, failedStep)
		{
		}

		public WorkflowException(string message, Exception innerException, Step failedStep) : base(message, innerException)
		{
			this.FailedStep = failedStep;
		}

		public Step FailedStep { get; private set; }
	}
}
