/*
 * Action to take at once; None is the default zero value.
 */
using Renvaren.Report;

namespace MobileCrm.UI.Report
{
	public enum ImmediateAction
	{
		None,
		SaveAndClose
	}
}
