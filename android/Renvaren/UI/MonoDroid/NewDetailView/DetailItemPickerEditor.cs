using Android.Content;
using Android.Graphics;
using Android.Text.Format;
using Android.Views;
using Renvaren.Controls.CommonControls;
using System;

namespace Renvaren.UI.MonoDroid.NewDetailView
{
	/// <summary>Defines the group position of items within a table view. For plain styled tables, this can determine if there is a separator and/or padding between a list of items and their groups.</summary>
	[Flags]
	public enum ItemGroupPosition
	{
		/// <summary>Unknown.</summary>
		None = 0,
		/// <summary>The first item in a group of items.</summary>
		Top = 1,
		/// <summary>An item in the middle of a group of items.</summary>
		Middle = 2,
		/// <summary>The last item in a group of items.</summary>
		Bottom = 4,
	}

	/// <summary>
	/// Direction of a pending size animation.
	/// </summary>
	public enum WillAnimateType
	{
		None = 0,
		Grow,
		Shrink,
	}

	/// <summary>
	/// Supplies the item count, text, image and accessibility text for a picker, indexed from 0 up
	/// to GetCount minus one.
	/// </summary>
	public interface IPickerDataSource
	{
		int GetCount(View picker);

		string GetText(View picker, int index);

		Bitmap GetImage(View picker, int index, int color);

		string GetAccessibilityText(View picker, int index, bool labeled);
	}
}
