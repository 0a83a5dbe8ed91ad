/*
 * Phases of a long-press gesture, which ends either normally or by cancellation.
 */
namespace Renvaren.UI.MonoDroid
{
	internal enum LongPressState
	{
		Began = 0,
		Changed = 1,
		Ended = 2,
		Cancelled = 3,
	}
}
