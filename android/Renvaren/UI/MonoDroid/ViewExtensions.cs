/*
 * Small view interfaces for hit testing with a slop margin, reporting the visible rectangle,
 * relaying drawable callbacks, and exposing a name, a label and a visibility-change event.
 */
using System;
using Android.Content;

using Android.Content.Res;
using Android.Views;
using Android.Widget;
using Android.Util;
using Android.Graphics;
using Android.Gestures;
using Android.Runtime;
using Java.Lang;
using System.Drawing;

namespace Renvaren.UI.MonoDroid
{
	public interface IPointOutsideView
	{
		/// <summary>
		/// NewDetailItemGrid hit-tests picker items through this with a slop of zero.
		/// </summary>
		bool PointInView(float x, float y, float slop);
	}

	public interface IViewVisibleRect
	{
		System.Drawing.Rectangle GetVisibleRect();
	}

	/// <summary>
	/// Has the same three methods as Android's Drawable.Callback.
	/// </summary>
	public interface IRingCallback
	{
		void InvalidateDrawable(Android.Graphics.Drawables.Drawable d);
		void ScheduleDrawable(Android.Graphics.Drawables.Drawable d, Java.Lang.Runnable what, long @when);
		void UnscheduleDrawable(Android.Graphics.Drawables.Drawable d, Java.Lang.Runnable what);
	}

	public interface IViewEx
	{
		string Name { get; set; }

		string Label { get; set; }

		event System.EventHandler VisibilityChanged;
	}

}
