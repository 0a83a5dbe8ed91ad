/*
 * Wraps an Android `PopupWindow` around a single button showing the given text. Touching outside
 * dismisses it. Pressing the button raises `PopupClickedHandler` and then dismisses the popup.
 * Every dismissal, by button or outside touch, raises `PopupDismissHandler`. `Dispose` releases
 * the native wrappers it created.
 */
using System;
using Android.Content;
using Android.Widget;
using Android.Content.Res;
using Android.Graphics;
using Android.Graphics.Drawables;
using Android.OS;
using Android.Runtime;
using Android.Util;
using Android.Views;
using Android.Views.Animations;
using Java.Text;
using Java.Util;
using Java.Lang;

namespace Renvaren.UI.MonoDroid
{
	public class PopupBox : IDisposable
	{
		LinearLayout layoutOfPopup;
		PopupWindow popupMessage;
		Button insidePopupButton;
		TextView popupText;
		
		public PopupBox(Context activity, string text)
		{
			insidePopupButton = new Button(activity);
			layoutOfPopup = new LinearLayout(activity);
			insidePopupButton.SetText(text, TextView.BufferType.Normal);
			layoutOfPopup.Orientation = Orientation.Vertical;
			layoutOfPopup.AddView(insidePopupButton);
			insidePopupButton.Click += PopupButtonClicked;
			popupMessage = new PopupWindow(layoutOfPopup, ViewGroup.LayoutParams.WrapContent, ViewGroup.LayoutParams.WrapContent);
			popupMessage.ContentView = layoutOfPopup;
			// A background drawable is set together with `OutsideTouchable`, so that outside
			// touches close the popup.
			popupMessage.SetBackgroundDrawable(new BitmapDrawable());
			popupMessage.OutsideTouchable = true;
			popupMessage.DismissEvent += HandleDismissEvent;
		}
		
		void HandleDismissEvent (object sender, EventArgs e)
		{
			if (PopupDismissHandler != null)
			{
				PopupDismissHandler(this, EventArgs.Empty);
			}
		}

		public event EventHandler PopupClickedHandler;
		public event EventHandler PopupDismissHandler;

		/* You can provide anchor as view by this method, and PopupBox will show under it. */
		public void ShowPopup(View anchor)
		{
			// The x offset is half the anchor's width. A negative y offset of the anchor's height
			// lifts the drop-down from below the anchor up to its top edge.
			popupMessage.ShowAsDropDown(anchor, anchor.Width / 2, -anchor.Height);
		}

		void PopupButtonClicked(object sender, EventArgs e)
		{
			if (PopupClickedHandler != null)
			{
				PopupClickedHandler(this, EventArgs.Empty);
			}
			// The click handler runs before dismissal, so the dismiss event follows it.
			popupMessage.Dismiss();
		}
		
		public void Dispose()
		{
			if (popupText != null)
			{
				popupText.Dispose();
				popupText = null;
			}
			if (insidePopupButton != null)
			{
				insidePopupButton.Dispose();
				insidePopupButton = null;
			}
			if (layoutOfPopup != null)
			{
				layoutOfPopup.Dispose();
				layoutOfPopup = null;
			}
			if (popupMessage != null)
			{
				popupMessage.Dispose();
				popupMessage = null;
			}
		}

	};
}
