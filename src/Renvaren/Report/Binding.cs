/*
 * Ways a report item is bound: value, raw or constant.
 */
namespace Renvaren.Report
{
	public enum Binding
	{
		Value,
		Raw,
		Constant
	}
}
