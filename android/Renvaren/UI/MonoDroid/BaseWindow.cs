/*
 * Shows a caller-supplied content view as a popup. The view is wrapped in a full-screen
 * RelativeLayout (WindowLayout), which is added either to the shared PopupViewManager or to the
 * system window service. A static list records open popups in show order, so the last one shown
 * takes back-key handling. Subclasses implement Show() by calling the protected Show(view, params,
 * flags), which saves focus and starts InAnimation. Dismiss restores focus and plays OutAnimation
 * if one is set. OnDismiss then detaches the layout, drops it from the list and raises
 * DismissEvent; back presses and outside touches can cancel through DismissingEvent and
 * BackPressed.
 */
using Android.App;
using Android.Content;
using Android.Content.Res;
using Android.Graphics;
using Android.Graphics.Drawables;
using Android.Runtime;
using Android.Support.V7.App;
using Android.Util;
using Android.Views;
using Android.Views.Animations;
using Android.Widget;
using Java.Lang;
using Java.Util;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;

namespace Renvaren.UI.MonoDroid
{
	/// <summary>
	/// Base popup window. Parent View clickable.
	/// </summary>
	public abstract class BaseWindow : IDisposable
	{
		/// <summary>
		/// Current window
		/// </summary>
		public Android.Content.Context Context { get; protected set; }

		public event EventHandler DismissEvent;
		public event CancelEventHandler DismissingEvent;
		public event EventHandler BackPressed;

		/// <summary>
		/// Set animation for window appearance
		/// </summary>
		public Android.Views.Animations.Animation InAnimation { get; set; }

		/// <summary>
		/// Set animation for window disappearance
		/// </summary>
		public Android.Views.Animations.Animation OutAnimation { get; set; }

		/// <summary>
		/// Set while OutAnimation is running and cleared only after the posted OnDismiss has run;
		/// while set, Dismiss, back handling and outside-touch cancelling do nothing.
		/// </summary>
		private volatile bool _isInOutAnimation;
		/// <summary>
		/// True from Show until OnDismiss, which prevents the layout from being added twice or
		/// removed twice.
		/// </summary>
		private volatile bool _isShown;
		private IViewManager _windowManager;
		private WindowLayout _windowLayout;
		private View _lastFocus;
		private Android.Views.View _contentView;
		/// <summary>
		/// The layout parameters passed to Show, kept so IsMaximized can restore them.
		/// </summary>
		private RelativeLayout.LayoutParams _contentLayoutParams;
		private bool _maximized;

		/// <summary>
		/// Shared by all windows; a window reads it only in its constructor, so changing it affects
		/// only windows created afterwards.
		/// </summary>
		private static IViewManager _popupViewManager;

		/// <summary>
		/// Create new window
		/// </summary>
		/// <param name="context"></param>
		public BaseWindow(Context context)
		{
			Context = context;
			_windowManager = PopupViewManager != null ? PopupViewManager : context.GetSystemService("window").JavaCast<IWindowManager>();
			_windowLayout = new WindowLayout(context);
			// These handlers are removed again in Dispose(true).
			_windowLayout.Touch += OnTouch;
			_windowLayout.BackPressed += OnBackPressed;
		}

		/// <summary>
		/// With disposing true, the window is dismissed first so the layout leaves the manager and
		/// the popup list before it is detached and disposed. From the finalizer, only references
		/// are dropped. Both paths end with a forced GC.Collect.
		/// </summary>
		protected virtual void Dispose(bool disposing)
		{
			if (disposing)
			{
				OnDismiss();
				if (_windowLayout != null)
				{
					_windowLayout.Touch -= OnTouch;
					_windowLayout.BackPressed -= OnBackPressed;
					_windowLayout.RemoveFromParent();
					_windowLayout.Dispose();
					_windowLayout = null;
				}
			}
			_windowManager = null;
			_contentView = null;
			Context = null;
			GC.Collect();
		}

		public void Dispose()
		{
			Dispose(true);
			GC.SuppressFinalize(this);
		}

		~BaseWindow()
		{
			Dispose(false);
		}

		/// <summary>
		/// Setting this clears the popup list, so CurrentPopup is null until the next Show; popups
		/// that are already open stay attached to their old manager.
		/// </summary>
		public static IViewManager PopupViewManager
		{
			get { return _popupViewManager; }
			set
			{
				_popupViewManager = value;
				_popupWindowStack.Clear();
			}
		}

		/// <summary>
		/// Layouts are stored in Show order, but OnDismiss can remove one from any position, not
		/// only the last.
		/// </summary>
		private static List<View> _popupWindowStack = new List<View>();

		public static View CurrentPopup
		{
			get
			{
				int count = _popupWindowStack.Count;
				if (count <= 0)
					return null;
				return _popupWindowStack[count - 1];
			}
		}

		/// <summary>
		/// Show popup
		/// </summary>
		public abstract void Show();

		/// <summary>
		/// Ignored if already shown; a second Show before dismissal does nothing. The layout is
		/// centered, fills its parent, is translucent and receives the caller's window flags.
		/// </summary>
		protected void Show(View view, RelativeLayout.LayoutParams layoutParams, WindowManagerFlags flags = 0)
		{
			if (_contentView == null && !_isShown)
			{
				_isShown = true;
				_contentLayoutParams = layoutParams;
				_windowLayout.Visibility = Android.Views.ViewStates.Visible;
				_windowLayout.AddView(view, layoutParams);

				var windowLayout = new WindowManagerLayoutParams();
				windowLayout.Gravity = GravityFlags.Center;
				windowLayout.Width = ViewGroup.LayoutParams.MatchParent;
				windowLayout.Height = ViewGroup.LayoutParams.MatchParent;
				windowLayout.Flags = flags;
				windowLayout.Format = Format.Translucent;

				_popupWindowStack.Add(_windowLayout);

				// When the manager is itself a View, the layout is measured and laid out to that
				// view's current size before being added, so it has dimensions at once.
				var wndView = _windowManager as View;
				if (wndView != null)
				{
					int width = wndView.Width;
					int height = wndView.Height;
					_windowLayout.Measure(View.MeasureSpec.MakeMeasureSpec(width, MeasureSpecMode.Exactly), View.MeasureSpec.MakeMeasureSpec(height, MeasureSpecMode.Exactly));
					_windowLayout.Layout(0, 0, width, height);
				}
				_windowManager.AddView(_windowLayout, windowLayout);

				_contentView = view;

				// Saved so Dismiss can hand focus back to it.
				_lastFocus = _windowLayout.RootView.FindFocus();	//store focus
				// AfterDescendants lets a child take focus before the layout itself, so
				// RequestFocus lands inside the popup and key events reach DispatchKeyEvent.
				_windowLayout.DescendantFocusability = DescendantFocusability.AfterDescendants;
				_windowLayout.RequestFocus();

				var inAnim = InAnimation;
				if (inAnim != null)
				{
					_contentView.StartAnimation(inAnim);
				}
			}
		}

		/// <summary>
		/// Obtain view coordinates
		/// </summary>
		/// <param name="view"></param>
		/// <param name="location"></param>
		protected void GetViewLocation(View view, int[] location)
		{
			// The location is converted to coordinates relative to the container when the manager
			// is a View. For example, a view at screen (300,500) in a container at (0,100) gives
			// (300,400); with the system window manager the screen coordinates are left unchanged.
			view.GetLocationOnScreen(location);

			//substract parent coordinates
			var wndView = _windowManager as View;
			if (wndView != null)
			{
				int[] parent = new int[2];
				wndView.GetLocationOnScreen(parent);
				location[0] -= parent[0];
				location[1] -= parent[1];
			}
		}

		/// <summary>
		/// The handler unhooks itself so a reused OutAnimation does not gather duplicate handlers.
		/// </summary>
		private void OnOutAnimationEnd(object sender, Android.Views.Animations.Animation.AnimationEndEventArgs args)
		{
			((Android.Views.Animations.Animation)sender).AnimationEnd -= this.OnOutAnimationEnd;

			if (_contentView != null)
				_contentView.ClearAnimation();

			if (_windowLayout != null)
			{
				_windowLayout.Visibility = ViewStates.Gone;
				_windowLayout.Post(() =>
				{
						//window must be removed in ui thread, otherwise for some reason, keyboard events are lost 
						OnDismiss();
					_isInOutAnimation = false;
				});
			}
			else
				_isInOutAnimation = false;
		}

		/// <summary>
		/// Returns true when there are no handlers; otherwise returns false if Cancel ends up set
		/// on the one args object that all handlers share.
		/// </summary>
		private bool OnDismissing()
		{
			var handler = DismissingEvent;
			if (handler != null)
			{
				var args = new CancelEventArgs();
				handler(this, args);
				return !args.Cancel;
			}
			return true;
		}

		/// <summary>
		/// Dismisses popup
		/// </summary>
		public void Dismiss()
		{
			if (_contentView != null && _isShown && !_isInOutAnimation)
			{
				_contentView.ClearAnimation();

				//restore focus
				if (_lastFocus != null && _lastFocus.Handle != IntPtr.Zero)
				{
					_lastFocus.RequestFocus();
				}

				var outAnim = OutAnimation;
				if (outAnim != null)
				{
					_isInOutAnimation = true;
					outAnim.AnimationEnd += this.OnOutAnimationEnd;
					// FillAfter holds the last frame until the layout is removed, so the content
					// does not jump back before it disappears.
					outAnim.FillAfter = true;
					_contentView.StartAnimation(OutAnimation);
				}
				else
				{
					//dismiss
					OnDismiss();
				}
			}
		}

		/// <summary>
		/// Sets whether the dialog is cancelable or not
		/// </summary>
		/// <param name="cancelable"></param>
		public void SetCancelable(bool cancelable)
		{
			_cancelable = cancelable;
		}

		/// <summary>
		/// Sets whether dialog is dismissed, upon touching outside of its bounds
		/// </summary>
		/// <param name="cancel"></param>
		public void SetCanceledOnTouchOutside(bool cancel)
		{
			// Turning outside-touch cancelling on also makes the window cancelable; turning it off
			// leaves cancelable as it was.
			_canceledOnTouchOutside = cancel;
			if (cancel)
				SetCancelable(true);
		}

		/// <summary>
		/// Set window background drawable for overlay outside window frame
		/// </summary>
		/// <param name="drawable"></param>
		public void SetOuterBackgroundDrawable(Drawable drawable)
		{
			_windowLayout.SetBackgroundDrawable(drawable);
		}

		/// <summary>
		/// Set window background color for overlay outside window frame
		/// </summary>
		public void SetOuterBackgroundColor(int color)
		{
			// The int is read as an ARGB color value.
			_windowLayout.SetBackgroundColor(new Color(color));
		}

		/// <summary>
		/// Set window background color for overlay outside window frame
		/// </summary>
		public void SetOuterBackgroundColor(Color color)
		{
			_windowLayout.SetBackgroundColor(color);
		}

		/// <summary>
		/// Compares the raw screen position of the touch with the content's on-screen rectangle,
		/// edges included. For content at (100,200) sized 300x400, x=400 counts as inside and x=401
		/// as outside.
		/// </summary>
		protected virtual bool IsOutOfBounds(MotionEvent e)
		{
			int x = (int)e.RawX;
			int y = (int)e.RawY;

			//obtain content view position, so we can check if user touch down event was outside
			var viewLoc = new int[2];
			_contentView.GetLocationOnScreen(viewLoc);
			var left = viewLoc[0];
			var right = left + _contentView.Width;
			var top = viewLoc[1];
			var bottom = top + _contentView.Height;

			return x < left || x > right || y < top || y > bottom;
		}

		/// <summary>
		/// Handle back event from Android activity and dismiss current popup
		/// </summary>
		/// <returns>true if event is consumed</returns>
		public static bool HandleBackKey()
		{
			// Forwards to the most recently shown open popup. Returns false only when no popup is
			// open; otherwise it returns true, even if the window is not cancelable.
			var wl = CurrentPopup as WindowLayout;
			if (wl == null)
				return false;
			return wl.HandleBackKey();
		}

		public class BackPressedEventArgs : EventArgs
		{
			public bool Handled { get; set; }
		}

		/// <summary>
		/// Steps in order: skip during the out animation; let BackPressed handlers stop processing
		/// by setting Handled; then, if cancelable and DismissingEvent does not cancel, call
		/// OnCancelled and then Dismiss.
		/// </summary>
		private void OnBackPressed(object sender, EventArgs e)
		{
			if (_isInOutAnimation)
				return;

			var bph = BackPressed;
			if (bph != null)
			{
				var ea = new BackPressedEventArgs();
				bph(this, ea);
				if (ea.Handled)
					return;
			}

			if (_cancelable)
			{
				if (OnDismissing())
				{
					OnCancelled();
					Dismiss();
				}
			}
		}

		/// <summary>
		/// Converts a value in the given unit to pixels, truncating the result; for example, 16 dip
		/// at density 2.0 gives 32. System resources are used once Context has been cleared.
		/// </summary>
		protected int Scale(int value, ComplexUnitType unit)
		{
			var res = Context != null ? Context.Resources : Resources.System;
			return (int)TypedValue.ApplyDimension(unit, (float)value, res.DisplayMetrics);
		}

		/// <summary>
		/// Indicates if window is maximized, so padding is ignored
		/// </summary>
		public virtual bool IsMaximized
		{
			get { return _maximized; }
			set
			{
				// Needs a shown window, since the content view is changed directly. Maximizing
				// sets match_parent on both axes, and un-maximizing restores the parameters passed
				// to Show.
				if (value != _maximized)
				{
					_maximized = value;
					var pars = _maximized ? new RelativeLayout.LayoutParams(ViewGroup.LayoutParams.MatchParent, ViewGroup.LayoutParams.MatchParent) : _contentLayoutParams;
					_contentView.LayoutParameters = pars;
					_contentView.RequestLayout();
				}
			}
		}

		/// <summary>
		/// Called just before Dismiss when a back press or outside touch cancels the window; a
		/// direct Dismiss call does not invoke it.
		/// </summary>
		protected virtual void OnCancelled()
		{
		}

		private bool _cancelable;
		private bool _canceledOnTouchOutside;
		/// <summary>
		/// Both the down and the up event must fall outside the content, so a drag that starts
		/// inside and ends outside does not cancel.
		/// </summary>
		private bool _downEventOutOfBounds;	//ignores move events

		private void OnTouch(object sender, View.TouchEventArgs e)
		{
			//handles canceledOnTouchOutside
			if (!_canceledOnTouchOutside || _isInOutAnimation)
				return;

			var mevent = e.Event;
			if (mevent.Action == MotionEventActions.Down)
			{
				if (IsOutOfBounds(mevent))
				{
					_downEventOutOfBounds = true;
				}
				else
				{
					_downEventOutOfBounds = false;
				}
			}
			else if (mevent.Action == MotionEventActions.Up)
			{
				if (_downEventOutOfBounds && IsOutOfBounds(mevent))
				{
					if (OnDismissing())
					{
						OnCancelled();
						Dismiss();
					}
				}
				_downEventOutOfBounds = false;
			}
		}

		/// <summary>
		/// Runs at most once per Show because of _isShown. Called from Dismiss without an
		/// animation, after the out animation ends, and from Dispose.
		/// </summary>
		private void OnDismiss()
		{
			if (_isShown)
			{
				_isShown = false;
				_popupWindowStack.Remove(_windowLayout);

				if(_windowLayout.Parent != null)
					_windowManager.RemoveView(_windowLayout);
				_windowLayout.RemoveAllViews();

				// Stops an animation still running at removal, such as an in-animation interrupted
				// by Dispose.
				if (_contentView.Animation != null && _contentView.Animation.HasStarted && !_contentView.Animation.HasEnded)
				{
					_contentView.ClearAnimation();
				}
				_contentView = null;

				var dh = DismissEvent;
				if (dh != null)
					dh(this, new EventArgs());
			}
		}

		/// <summary>
		/// The full-screen container around the content; it is made focusable so key events reach
		/// it.
		/// </summary>
		private class WindowLayout : RelativeLayout
		{
			public event EventHandler BackPressed;

			public WindowLayout(Context context) : base(context)
			{
				Focusable = true;
				FocusableInTouchMode = true;
			}

			public override bool DispatchKeyEvent(KeyEvent e)
			{
				// Back goes through KeyEvent.Dispatch to OnKeyDown/OnKeyUp with tracking, so only
				// a full down-up pair acts. A Tab that no child consumed is passed on to OnKeyDown
				// to move focus.
				if (e.KeyCode == Keycode.Back && e.Dispatch(this, KeyDispatcherState, this))
				{
					return true;
				}
				var result = base.DispatchKeyEvent(e);
				if (!result && e.KeyCode == Keycode.Tab)
					return OnKeyDown(e.KeyCode, e);
				return result;
			}

			public override bool OnKeyDown(Keycode keyCode, KeyEvent e)
			{
				if (keyCode == Keycode.Back)
				{
					// Marks the down event so the matching up event reports IsTracking.
					e.StartTracking();
					return true;
				}
				else if (keyCode == Keycode.Tab && e.Action == KeyEventActions.Down)
				{
					// Tab searches right and then down; Shift+Tab searches left and then up. Any
					// other modifier leaves focus alone.
					if (e.HasNoModifiers || e.HasModifiers(MetaKeyStates.ShiftOn))
					{
						var focused = FindFocus();
						var n = FocusSearch(focused, e.HasNoModifiers ? FocusSearchDirection.Right : FocusSearchDirection.Left);
						if(n == null)
							n = FocusSearch(focused, e.HasNoModifiers ? FocusSearchDirection.Down : FocusSearchDirection.Up);
						if (n != null)
						{
							n.RequestFocus();
							return true;

						}
					}
				}
				return false;
			}

			public override bool OnKeyUp(Keycode keyCode, KeyEvent e)
			{
				// Only the most recently shown popup acts on a back release; the others pass it to
				// the base class and return false.
				if (keyCode == Keycode.Back && e.IsTracking && !e.IsCanceled && CurrentPopup == this)
				{
					return HandleBackKey();
				}
				else
					base.OnKeyUp(keyCode, e);
				return false;
			}

			public bool HandleBackKey()
			{
				// Returns true even when there is no subscriber.
				var bh = BackPressed;
				if (bh != null)
				{
					bh(this, EventArgs.Empty);
				}
				return true;
			}

			/// <summary>
			/// Using this layout as the search root keeps Tab navigation inside the popup.
			/// </summary>
			public override View FocusSearch(View focused, FocusSearchDirection direction)
			{
				return FocusFinder.Instance.FindNextFocus(this, focused, direction);
			}

			protected override bool DispatchHoverEvent(MotionEvent e)
			{
				// Hover events are reported as handled whatever the children return, so views
				// beneath the popup do not receive them.
				base.DispatchHoverEvent(e);
				return true;
			}
		}


	}
}
