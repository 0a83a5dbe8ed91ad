/*
 * How workflow conditions are combined, either And or Or.
 */
namespace MobileCrm.UI.Workflow
{
    public enum LogicalOperator
    {
		And,
        Or
    }
}
