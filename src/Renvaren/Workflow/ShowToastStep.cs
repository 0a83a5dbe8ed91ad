/*
 * Shows the composed step message as a toast through the execution context.
 */
using System.Xml.Serialization;

using MobileCrm.UI.Workflow;

namespace Renvaren.Workflow
{
	public class ShowToastStep : SayBaseStep
	{
		protected override void Speak(ExecutionContext context, string text)
		{
			context.TryShowToast(text);
		}
	}
}
