/*
 * Separator row that shows only its label on the form background color, cannot take focus, and
 * ends any edit in the detail view when tapped; ApplyStyle sets the background again after base
 * styling.
 */
using System;
using System.Drawing;

using Android.Content;
using Android.Graphics;
using Android.Runtime;

using Renvaren.UI.Design;

using Point = System.Drawing.Point;

namespace Renvaren.UI.MonoDroid.NewDetailView
{
	[Android.Runtime.Register("reco.monodroid/ui/NewDetailItemSeparator")]
	public class NewDetailItemSeparator : NewDetailItem, IDetailItemSeparator
	{
		public NewDetailItemSeparator(Android.Content.Context context) : base(context)
		{
			this.SetBackgroundColor(AppColors.FormBackground);
			this.Focusable = false;
		}

		protected NewDetailItemSeparator(IntPtr javaReference, Android.Runtime.JniHandleOwnership transfer) : base(javaReference, transfer)
		{
		}

		/// <summary>
		/// Width stays the full available width; height is the label height plus vertical padding.
		/// For example, a 30-high label with padding 8 and 8 gives 46, with the label measured
		/// inside the padding.
		/// </summary>
		protected override Size MeasureItem(Size size)
		{
			Size initSize = size;
			size.Width -= PaddingLeft + PaddingRight;
			size.Height -= PaddingTop + PaddingBottom;
			Size lblSize = MeasureLabel(size);
			size.Width = initSize.Width;
			size.Height = lblSize.Height + PaddingTop + PaddingBottom;
			return size;
		}

		protected override void ActiveAreaClicked(Point location, bool longPress)
		{
			if (DetailView != null)
				DetailView.FinishEdit();
		}


		protected override void ApplyStyle()
		{
			base.ApplyStyle();
			this.SetBackgroundColor(AppColors.FormBackground);
		}
	}
}
