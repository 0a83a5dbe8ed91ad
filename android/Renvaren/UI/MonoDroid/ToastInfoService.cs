/*
 * Shows Android toasts on the held Context, using the long length for durations over 4000 ms and
 * the short length otherwise. When color is nonzero, it searches the toast's view tree for the
 * TextView showing the message and recolors it. Dispose clears the context reference.
 */
using System;
using Android.App;
using Android.Content;
using Android.Graphics;
using Android.Views;
using Android.Widget;
using Renvaren.UI;

namespace Renvaren.UI.MonoDroid
{
	public class ToastInfoService : IToastInfoService, IDisposable
	{
		Context _context;

		public ToastInfoService(Context context)
		{
			_context = context;
		}

		protected virtual void Dispose(bool disposing)
		{
			_context = null;
		}

		public void Dispose()
		{
			Dispose(true);
			GC.SuppressFinalize(this);
		}

		~ToastInfoService()
		{
			Dispose(false);
		}

        public void Show(string text, int duration, int color)
        {
			using (Toast toast = Toast.MakeText(_context, text, duration > 4000 ? ToastLength.Long : ToastLength.Short))
			{
				if (color != 0) {
					TextView tv = GetToastTextView(toast.View, text);
					if (tv != null)
						tv.SetTextColor(new Color((int)color));
				}
				toast.Show();
			}
        }

		/// <summary>
		/// Searches depth-first and returns the first TextView whose text equals withText, or null
		/// if none matches, in which case the toast keeps its default color.
		/// </summary>
		TextView GetToastTextView(View rootView, string withText)
		{
			TextView tv = (rootView as TextView);
			if (tv != null && tv.Text.Equals(withText))
				return tv;

			ViewGroup vg = (rootView as ViewGroup);
			if (vg != null) {
				for (int i = 0; i < vg.ChildCount; i++) {
					tv = GetToastTextView(vg.GetChildAt(i), withText);
					if (tv != null)
						return tv;
				}
			}

			return null;
		}
	}
}
