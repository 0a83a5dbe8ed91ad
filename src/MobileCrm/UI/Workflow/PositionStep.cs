/*
 * Adds nothing to FunctionStep; it is a separate type for the "position" element.
 */
namespace MobileCrm.UI.Workflow
{
	public class PositionStep : FunctionStep
	{
	}}
