/*
 * Tells segment controls which indexes are selected, toggles them, and supplies text colors.
 */
using System.Drawing;

namespace Renvaren.UI.WindowsMobile
{
	internal interface ISegmentControlContainer
	{
		bool IsSelected(int index);
		void ToggleSelection(int index);
		Color GetTextForeColor();
		Color GetTextBackColor();
		string DisplayMember { get; }
	}
}
