/*
 * Task states used by GanttTask: in progress or completed.
 */
namespace Renvaren.UI
{
	public enum eTaskStatus
	{
		InProgress,
		Completed
	}
}
