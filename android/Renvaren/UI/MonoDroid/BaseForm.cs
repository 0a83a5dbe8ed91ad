/*
 * Hosts one app screen as an Android ViewGroup: a navigation bar on top, an optional home image,
 * content views shown one at a time as tabs or side by side, and a tab bar or status bar at the
 * bottom. Callers build a form with CreateView and InsertView, then EndCreate adds the views and
 * tabs, and Show or ShowModal pushes the form onto a static stack shared by all forms. ShowForm,
 * PreviousForm and Dispose use that stack to decide which form is in front. Touches go through a
 * GestureDetector so horizontal flings switch tabs, and a static counter tracks running slide
 * animations. Navigation bar buttons and taps lead to commands, the filter picker or maximizing,
 * and voice-control calls are passed to the selected view.
 */
#pragma warning disable 67

using System;
using System.Collections.Generic;
using System.Linq;

using Android.App;
using Android.Content;
using Android.Graphics;
using Android.Views;
using Android.Views.Animations;
using Android.Views.InputMethods;
using Android.Widget;

using Java.Lang;

using ProgressDialog = Renvaren.UI.MonoDroid.RenvarenProgressDialog;

using Renvaren.UI.MonoDroid.NewDetailView;
using Renvaren.UI.MonoDroid.UltimateList;

using System.ComponentModel;

using Android.Support.V4.View;

namespace Renvaren.UI.MonoDroid
{
	public class BaseForm : ViewGroup, Android.Views.GestureDetector.IOnGestureListener, IForm, IVoiceControlContainer, IVoiceControlFocus

	{
		/// <summary>
		/// Forms currently shown, with the most recently shown at the end; static, so every
		/// BaseForm reads and reorders the same list.
		/// </summary>
		static readonly List<BaseForm> _stack = new List<BaseForm>();
		private NavigationBar _navigationBar;
		private Renvaren.UI.MonoDroid.Forms.Tools.TabBar _tabBar;
		private PleaseWaitView _pleaseWaitView;
		private FilterPicker _filterPicker;
		/// <summary>
		/// Content views in tab order; tab bar item i belongs to _views[i], which SwitchTab and
		/// Handle_viewVisibilityChanged rely on.
		/// </summary>
		private List<View> _views;
		/// <summary>
		/// Index into _views of the visible view, or -1 when none is shown yet or after OnClosed.
		/// </summary>
		private int _selectedViewIndex = -1;
		private string _caption;
		private ImageView _imageView;
		private TextView _statusBarView;
		private View _statusBarSeparator;
		private ICommand _primaryCommand;
		private ICommand _secondaryCommand;
		/// <summary>
		/// Minimum horizontal travel in pixels for OnFling to count a swipe, set in the constructor
		/// to twice the touch slop.
		/// </summary>
		private int _flingThreshold;
		private GestureDetector _gestureDetector;
		private bool _hasVoiceFocus;
		private bool _isThin;
		/// <summary>
		/// Number of animations started and not yet ended, across all forms; incremented by
		/// OnAnimationStart and decremented by the matching end handlers.
		/// </summary>
		static int _animationsCount;
		/// <summary>
		/// Time of the last accepted click per button, compared by OnButtonClick to drop repeated
		/// taps.
		/// </summary>
		private long _lastPrimaryBtnClick;
		private long _lastSecondaryBtnClick;
		private long _lastBackBtnClick;
		/// <summary>
		/// Runnables posted by InvokeOnUIThread that have not run yet; guarded by its own lock, and
		/// each runnable removes itself when disposed.
		/// </summary>
		private readonly List<InvokeRunnable> _pendingRunnables = new List<InvokeRunnable>();
		/// <summary>
		/// Popup that hosts this form when shown modally; a double tap on the title toggles its
		/// maximized state.
		/// </summary>
		internal PopupDialog OwnerWindow;

		public List<View> GetViews
		{
			get { return _views; }
		}

		public Renvaren.UI.MonoDroid.Forms.Tools.TabBar TabBar
		{
			get { return _tabBar; }
			set { _tabBar = value; }
		}

		public static IImageProvider ImageProvider { get; set; }

		/// <summary>
		/// Builds the navigation and tab bars through CreateViews before the commands and
		/// close-button setters run, since those setters forward their values to _navigationBar.
		/// </summary>
		public BaseForm(Context context)
			: base(context)
		{
			_lastPrimaryBtnClick = _lastSecondaryBtnClick = Environment.TickCount;
			ViewConfiguration vc = ViewConfiguration.Get(Context);
			// Twice the platform touch slop, so a fling must move clearly further than a plain
			// drag before it switches tabs.
			_flingThreshold = 2 * vc.ScaledTouchSlop;
			_gestureDetector = new GestureDetector(Context, this);
			Animate = true;
			IsDisposed = false;
			_Maximized = false;
			PlacementPolicy = FormPlacementPolicy.Anywhere;
			_views = new List<View>();
			_caption = "";
			CreateViews();
			_primaryCommand = null;
			_secondaryCommand = null;
			IsCloseVisible = true;
			SetBackgroundColor(Color.Black);
		}

		/// <summary>
		/// Constructor used by the Android runtime to wrap an existing Java peer; it leaves all
		/// fields at their defaults.
		/// </summary>
		protected BaseForm(IntPtr handle, Android.Runtime.JniHandleOwnership ownership)
			: base(handle, ownership)
		{
		}

		public bool IsDisposed { get; set; }
		private bool _isCloseVisible;

		/// <summary>
		/// False once Dispose has run or the Java peer has been released, which the deferred
		/// animation and picker callbacks check before touching the view.
		/// </summary>
		private bool InstanceActive
		{
			get { return !IsDisposed && Handle != IntPtr.Zero; }
		}

		/// <summary>
		/// Marks the form disposed first, so stack walks in ShowForm and IsFormStackEmpty skip it,
		/// then closes it if it is still on the stack so the form beneath comes to the front.
		/// </summary>
		protected override void Dispose(bool disposing)
		{
			IsDisposed = true;

			if (_stack.Contains(this))
			{
				InternalClose();
			}

			if (disposing)
			{
				try
				{
					ClearAnimation();
				}
				catch (System.Exception)
				{
					return;
				}

				// Handlers are detached before the navigation and tab bars are disposed below, so
				// no click reaches a half-torn-down form.
				ActivateEventHandlers(false);
				if ((_gestureDetector != null))
				{
					_gestureDetector.Dispose();
					_gestureDetector = null;
				}

				ViewGroup parent = (Parent as ViewGroup);
				if (parent != null)
				{
					parent.RemoveView(this);
				}

				if (_filterPicker != null)
				{
					_filterPicker.DismissEvent -= OnFilterPickerDismissed;
					_filterPicker.Dispose();
					_filterPicker = null;
				}

				if (_views != null)
				{
					// Each view is unhooked from every event InsertView and ShowView subscribed
					// before it is disposed.
					foreach (View view in _views)
					{
						if (view is IViewEx)
						{
							((IViewEx)view).VisibilityChanged -= Handle_viewVisibilityChanged;
						}
						if (view is IFilterGroupView)
						{
							((IFilterGroupView)view).CaptionFilterGroupChanged -= OnCaptionFilterGroupChanged;
						}
						IVoiceControlFocus vcFocus = view as IVoiceControlFocus;
						if (vcFocus != null)
						{
							vcFocus.VoiceFocusGainedExternally -= OnVoiceFocusGainedExternally;
						}
						view.Dispose();
					}
					_views.Clear();
					_views = null;
				}

				if (_navigationBar != null)
				{
					_navigationBar.Dispose();
					_navigationBar = null;
				}

				if (_tabBar != null)
				{
					_tabBar.Dispose();
					_tabBar = null;
				}

				if (_pleaseWaitView != null)
				{
					// The overlay object was returned to the caller of ShowPleaseWait as an
					// IDisposable, so here it is only removed and unsubscribed.
					RemoveViewInLayout(_pleaseWaitView);
					_pleaseWaitView.Disposing -= OnPleaseWaitViewDisposing;
					_pleaseWaitView = null;
				}

				if (_imageView != null)
				{
					RemoveViewInLayout(_imageView);
					_imageView.Dispose();
					_imageView = null;
				}

				if (_statusBarView != null)
				{
					RemoveView(_statusBarView);
					_statusBarView.Dispose();
					_statusBarView = null;
				}
				if (_statusBarSeparator != null)
				{
					RemoveView(_statusBarSeparator);
					_statusBarSeparator.Dispose();
					_statusBarSeparator = null;
				}

				// Removes the form from the app host and cancels callbacks still queued by
				// InvokeOnUIThread, so none runs after disposal.
				AppForm.Instance.RemoveForm(this);

				ClearPendingRunnables();
			}

			base.Dispose(disposing);
		}

		/// <summary>
		/// Always unsubscribes first and resubscribes only when active is true, so repeated calls
		/// with true never attach a handler twice.
		/// </summary>
		private void ActivateEventHandlers(bool active)
		{
			if (_navigationBar != null)
			{
				_navigationBar.PrimaryButtonClicked -= OnPrimaryButtonClicked;
				_navigationBar.SecondaryButtonClicked -= OnSecondaryButtonClicked;
				_navigationBar.BackButtonClicked -= OnBackButtonClicked;
				_navigationBar.NavigationBarClicked -= OnNavigationBarClicked;

				if (active)
				{
					_navigationBar.PrimaryButtonClicked += OnPrimaryButtonClicked;
					_navigationBar.SecondaryButtonClicked += OnSecondaryButtonClicked;
					_navigationBar.BackButtonClicked += OnBackButtonClicked;
					_navigationBar.NavigationBarClicked += OnNavigationBarClicked;
				}
			}

			if (_tabBar != null)
			{
				_tabBar.ItemSelected -= Handle_tabBarItemSelected;
				if (active)
					_tabBar.ItemSelected += Handle_tabBarItemSelected;
			}
		}

		/// <summary>
		/// Raised when the caller disposes the object from ShowPleaseWait; removes the overlay and
		/// re-enables the form that ShowPleaseWait disabled.
		/// </summary>
		private void OnPleaseWaitViewDisposing(object sender, EventArgs e)
		{
			PleaseWaitView puw = sender as PleaseWaitView;
			RemoveView(puw);
			puw.Disposing -= OnPleaseWaitViewDisposing;
			_pleaseWaitView = null;
			Enabled = true;
		}

		/// <summary>
		/// The tab bar starts Gone; EndCreate and OnMeasure make it visible once there are two or
		/// more views.
		/// </summary>
		private void CreateViews()
		{
			_navigationBar = new NavigationBar(Context);
			_navigationBar.BackgroundColor = Design.AppColors.TitleBackground;
			_navigationBar.ForegroundColor = Design.AppColors.TitleForeground;
			_navigationBar.TitleAlignment = Paint.Align.Left;
			AddView(_navigationBar);

			_tabBar = new Renvaren.UI.MonoDroid.Forms.Tools.TabBar(Context);

			((View)_tabBar).Visibility = ViewStates.Gone;
			AddView(_tabBar);


		}

		/// <summary>
		/// Gives each bar its height and subtracts it from the space left for content: a fixed 48
		/// scaled pixels for the navigation bar, then the tab bar, or else the status bar and its
		/// 1-pixel separator, then the home image capped at 100 scaled pixels.
		/// </summary>
		protected override void OnMeasure(int widthMeasureSpec, int heightMeasureSpec)
		{
			int width = MeasureSpec.GetSize(widthMeasureSpec);
			int height = MeasureSpec.GetSize(heightMeasureSpec);
			int viewsWidthSpec = MeasureSpec.MakeMeasureSpec(width, MeasureSpecMode.Exactly);
			// The please-wait overlay covers the whole form, so it gets the full size before any
			// bar takes its share.
			if (_pleaseWaitView != null)
				_pleaseWaitView.Measure(viewsWidthSpec, MeasureSpec.MakeMeasureSpec(height, MeasureSpecMode.Exactly));

			if (_navigationBar.Visibility != ViewStates.Gone)
			{
				_navigationBar.Measure(viewsWidthSpec, MeasureSpec.MakeMeasureSpec(Platform.Scale(48), MeasureSpecMode.Exactly));
				height -= _navigationBar.MeasuredHeight;
			}

			ViewStates tabState = (_tabBar != null) ? _tabBar.Visibility : ViewStates.Gone;
			// In side-by-side mode the tab bar is forced off; in tab mode it is turned back on
			// when more than one tab is enabled.
			if (ShowTwoViews && tabState != ViewStates.Gone)
			{
				_tabBar.Visibility = ViewStates.Gone;
				tabState = ViewStates.Gone;
			}
			else if (!ShowTwoViews && tabState == ViewStates.Gone && _tabBar != null && _tabBar.EnabledItemsCount > 1)
			{
				_tabBar.Visibility = ViewStates.Visible;
				tabState = ViewStates.Visible;
			}
			// The tab bar and the status bar never share the bottom edge: the status bar only gets
			// space when the tab bar is Gone.
			if (tabState != ViewStates.Gone)
			{
				_tabBar.Measure(viewsWidthSpec, MeasureSpec.MakeMeasureSpec(height, MeasureSpecMode.AtMost));
				height -= _tabBar.MeasuredHeight;
			}
			else
			{
				if (_statusBarView != null && _statusBarView.Visibility != ViewStates.Gone)
				{
					_statusBarView.Measure(viewsWidthSpec, MeasureSpec.MakeMeasureSpec(height, MeasureSpecMode.AtMost));
					height -= _statusBarView.MeasuredHeight;
				}
				if (_statusBarSeparator != null && _statusBarSeparator.Visibility != ViewStates.Gone)
				{
					_statusBarSeparator.Measure(viewsWidthSpec, MeasureSpec.MakeMeasureSpec(1, MeasureSpecMode.Exactly));
					height -= _statusBarSeparator.MeasuredHeight;
				}
			}

			if (_imageView != null && _imageView.Visibility != ViewStates.Gone)
			{
				_imageView.Measure(viewsWidthSpec, MeasureSpec.MakeMeasureSpec(height, MeasureSpecMode.AtMost));
				height -= System.Math.Min(_imageView.MeasuredHeight, Platform.Scale(100));
			}

			int viewHeightSpec = MeasureSpec.MakeMeasureSpec(height, MeasureSpecMode.Exactly);
			// Splits the width with a one-pixel gap: for width 1000 the left view gets 500 and the
			// right 499, matching OnLayout, which places the right view from 501 to 1000.
			if (ShowTwoViews)
			{
				int viewWidth = width / 2;
				int rightViewWidth = width - viewWidth - 1;
				_views[0].Visibility = ViewStates.Visible;
				_views[1].Visibility = ViewStates.Visible;
				_views[0].Measure(MeasureSpec.MakeMeasureSpec(viewWidth, MeasureSpecMode.Exactly), viewHeightSpec);
				_views[1].Measure(MeasureSpec.MakeMeasureSpec(rightViewWidth, MeasureSpecMode.Exactly), viewHeightSpec);
				widthMeasureSpec = MeasureSpec.MakeMeasureSpec(width, MeasureSpecMode.Exactly);
			}
			else
			{
				// Both views being Visible or both Gone (for example just after leaving two-view
				// mode) is resolved by showing exactly one.
				if (_views.Count == 2 && _views[0].Visibility == _views[1].Visibility)
				{
					if (_selectedViewIndex < 0 || _selectedViewIndex > 1)
					{
						ShowView(0);
					}
					else
					{
						// ShowView returns early if asked for the current index, so the index is
						// first switched to the other view. With 1 selected, it becomes 0, and
						// ShowView(1) then hides view 0 and shows view 1 again.
						int oldViewIdx = _selectedViewIndex;
						_selectedViewIndex = (_selectedViewIndex + 1) % 2;
						ShowView(oldViewIdx);
					}
				}
				foreach (View view in _views)
				{
					if (view.Visibility == ViewStates.Visible)
					{
						view.Measure(viewsWidthSpec, viewHeightSpec);
					}
				}
			}
			// The reported size is always the full size from the parent specs, whatever the
			// children took.
			SetMeasuredDimension(MeasureSpec.GetSize(widthMeasureSpec), MeasureSpec.GetSize(heightMeasureSpec));
		}

		/// <summary>
		/// Lays children out from the edges inward: navigation bar at the top, tab bar or status
		/// bar and separator at the bottom, image under the title, and content in the space left
		/// between top and bottom.
		/// </summary>
		protected override void OnLayout(bool changed, int l, int t, int r, int b)
		{
			if (_pleaseWaitView != null)
				_pleaseWaitView.Layout(l, t, r, b);

			int width = r - l;
			int top = 0;
			int bottom = b - t;
			if (_navigationBar.Visibility != ViewStates.Gone)
			{
				top = _navigationBar.MeasuredHeight;
				_navigationBar.Layout(0, 0, width, top);
			}
			if (_tabBar.Visibility == ViewStates.Visible)
			{
				int oldBottom = bottom;
				bottom -= _tabBar.MeasuredHeight;
				_tabBar.Layout(0, bottom, width, oldBottom);
			}
			else
			{
				if (_statusBarView != null && _statusBarView.Visibility != ViewStates.Gone)
				{
					int oldBottom = bottom;
					bottom -= _statusBarView.MeasuredHeight;
					_statusBarView.Layout(0, bottom, width, oldBottom);
				}
				if (_statusBarSeparator != null && _statusBarSeparator.Visibility != ViewStates.Gone)
				{
					int oldBottom = bottom;
					bottom -= _statusBarSeparator.MeasuredHeight;
					_statusBarSeparator.Layout(0, bottom, width, oldBottom);
				}
			}
			if (_imageView != null && _imageView.Visibility != ViewStates.Gone)
			{
				int newTop = top + System.Math.Min(_imageView.MeasuredHeight, Platform.Scale(100));
				_imageView.Layout(0, top, width, newTop);
				top = newTop;
			}

			if (ShowTwoViews)
			{
				int halfWidth = width / 2;
				_views[0].Layout(0, top, halfWidth, bottom);
				_views[1].Layout(halfWidth + 1, top, width, bottom);
			}
			else
			{
				foreach (View view in _views)
				{
					if (view.Visibility == ViewStates.Visible)
					{
						view.Layout(0, top, width, bottom);
					}
					else if (view is MapView || view is FlipView)
					{
						view.Layout(0, bottom, width, bottom + (bottom - top));
					}
				}
			}
		}

		/// <summary>
		/// Reapplies the current Design.AppColors to the bars, list views and status bar, and
		/// reloads the home image.
		/// </summary>
		public void SetAppColor()
		{
			_navigationBar.BackgroundColor = Design.AppColors.TitleBackground;
			_navigationBar.ForegroundColor = Design.AppColors.TitleForeground;
			if (_tabBar != null)
				_tabBar.SetColors();
			foreach (View view in _views)
			{
				if (view is UltimateList.UltimateList)
				{
					view.SetBackgroundColor(Design.AppColors.ListBackground);
					((UltimateList.UltimateList) view).SetSeparatorColors((int) Design.AppColors.ListSeparator, (int) Design.AppColors.ListSeparator);
				}
			}
			SetStatusBarColors();

			// Each command is cleared and set again through its property, so SetPrimaryCommand and
			// SetSecondaryCommand run on the navigation bar again after the colour change.
			ICommand cmd = _primaryCommand;
			_primaryCommand = null;
			PrimaryCommand = cmd;
			cmd = _secondaryCommand;
			_secondaryCommand = null;
			SecondaryCommand = cmd;

			ShowImage();
		}

		/// <summary>
		/// Asks ImageProvider for the home bitmap; the ImageView is created on first success and
		/// removed and disposed when no provider or bitmap is available.
		/// </summary>
		private void ShowImage()
		{
			bool showImage = false;
			if (ImageProvider != null)
			{
				Bitmap bmp = ImageProvider.GetImage("Home", "Image.png", Design.AppColors.TitleForeground);
				if (bmp != null)
				{
					showImage = true;
					if (_imageView == null)
					{
						_imageView = new ImageView(Context);
						_imageView.SetScaleType(ImageView.ScaleType.CenterInside);
						AddView(_imageView);
					}
					_imageView.SetImageBitmap(bmp);
					_imageView.SetBackgroundColor(Design.AppColors.TitleBackground);
				}
			}
			if (!showImage && _imageView != null)
			{
				RemoveView(_imageView);
				_imageView.Dispose();
				_imageView = null;
			}
		}


		/// <summary>
		/// Hides the titlebar
		/// </summary>
		public bool IsThin
		{
			get { return _isThin; }
			// Only the title inside the navigation bar is hidden, while the bar keeps its fixed
			// height; ShowTitle hides the whole bar instead.
			set
			{
				if (value != _isThin)
				{
					_isThin = value;
					_navigationBar.TitleVisibility = value ? ViewStates.Gone : ViewStates.Visible;
				}
			}
		}

		/// <summary>
		/// OnInterceptTouchEvent has already fed this gesture's Down event to the detector, so it
		/// is skipped here to avoid feeding it twice. Returning true keeps the rest of the gesture
		/// coming to this form.
		/// </summary>
		public override bool OnTouchEvent(MotionEvent e)
		{
			if (e.Action != MotionEventActions.Down  && _gestureDetector != null)
			{
				_gestureDetector.OnTouchEvent(e);
			}
			return true;
		}

		/// <summary>
		/// When the detector reports a handled gesture (a fling accepted by OnFling), the rest of
		/// the touch is taken from the child views.
		/// </summary>
		public override bool OnInterceptTouchEvent(MotionEvent e)
		{
			if (_gestureDetector != null && _gestureDetector.OnTouchEvent(e))
			{
				return true;
			}
			return base.OnInterceptTouchEvent(e);
		}

		protected override void OnDetachedFromWindow()
		{
			base.OnDetachedFromWindow();
			if (_filterPicker != null)
			{
				_filterPicker.DismissEvent -= OnFilterPickerDismissed;
				_filterPicker.Dispose();
				_filterPicker = null;
			}
		}

		public bool OnDown(MotionEvent e)
		{
			return false;
		}

		/// <summary>
		/// Accepts only mostly horizontal swipes longer than _flingThreshold: with a threshold of
		/// 32, a move of dx 40 and dy 50 is rejected because it is more vertical than horizontal. A
		/// negative velocityX, a leftward swipe, goes forward.
		/// </summary>
		public bool OnFling(MotionEvent e1, MotionEvent e2, float velocityX, float velocityY)
		{
			int fdx = System.Math.Abs((int)e2.GetX() - (int)e1.GetX());
			int fdy = System.Math.Abs((int)e2.GetY() - (int)e1.GetY());
			if (fdx < _flingThreshold || (fdx < fdy))
			{
				return false;
			}

			// On the main form in multi-panel mode, a swipe collapses or restores the first panel
			// instead of switching tabs.
			if (this == FormFactory.MainForm && Renvaren.UI.Platform.Instance.IsMultiPanel){
				AppForm.Instance.MinimizeFirstPanel(velocityX < 0);
				return true;
			}

			// No tab switch with no views, in side-by-side mode, or when the selected view is a
			// map or a flip view showing a map, so horizontal drags stay with the map.
			if (_views.Count == 0 || ShowTwoViews ||
				 (_selectedViewIndex >= 0 && (_views[_selectedViewIndex] is IMapView ||
					  (_views[_selectedViewIndex] is FlipView && ((FlipView)_views[_selectedViewIndex]) .SelectedView is IMapView))))
			{
				return false;
			}
			SwitchTab(velocityX < 0);

			return true;
		}

		public void OnLongPress(MotionEvent e)
		{
		}

		public bool OnScroll(MotionEvent e1, MotionEvent e2, float distanceX, float distanceY)
		{
			return false;
		}

		public void OnShowPress(MotionEvent e)
		{
		}

		public bool OnSingleTapUp(MotionEvent e)
		{
			return false;
		}

		/// <summary>
		/// Walks from the current index in the given direction and skips tabs whose items are
		/// disabled, doing nothing at either end. With three views, 0 selected and tab 1 disabled,
		/// a forward swipe lands on 2. The views then slide with a 200 ms animation pair.
		/// </summary>
		private void SwitchTab(bool toNextTab)
		{
			if (_tabBar != null && _views.Count > 1)
			{
				int oldIndex = _selectedViewIndex;
				int newIndex = _selectedViewIndex;

				while (true)
				{
					if (toNextTab)
					{
						++newIndex;
						if (newIndex >= _views.Count)
							return;
					}
					else
					{
						--newIndex;
						if (newIndex < 0)
							return;
					}
					if (_tabBar.Items[newIndex].Enabled)
						break;
				}
				SelectedViewIndex = newIndex;
				OnSelectedViewChanged();

				Animation inAnim, outAnim;
				if (toNextTab)
				{
					inAnim = CreateAnimation(AnimationType.RightInAnimation);
					outAnim = CreateAnimation(AnimationType.LeftOutAnimation);
				}
				else
				{
					inAnim = CreateAnimation(AnimationType.LeftInAnimation);
					outAnim = CreateAnimation(AnimationType.RightOutAnimation);
				}

				View previousView = _views[oldIndex];
				View currentView = _views[newIndex];

				// SelectedViewIndex has just hidden the old view through ShowView, so it is made
				// visible again to run its out animation; the end handler below hides it once
				// more.
				previousView.Visibility = ViewStates.Visible;

				inAnim.AnimationStart += OnAnimationStart;
				inAnim.AnimationEnd += OnAnimationEnd;

				outAnim.AnimationStart += OnAnimationStart;
				EventHandler<Animation.AnimationEndEventArgs> handler = null;
				// This handler unsubscribes itself and balances the counter increment from
				// OnAnimationStart, hides the old view, and parks a map or flip view below the
				// content area as OnLayout does.
				handler = (object s, Animation.AnimationEndEventArgs e) =>
				{
					e.Animation.AnimationEnd -= handler;
					 _animationsCount--;
					 previousView.Visibility = ViewStates.Gone;
				if (previousView is MapView || previousView is FlipView)
					previousView.Layout(previousView.Left, previousView.Bottom, previousView.Right, previousView.Bottom + previousView.Height);

				};
				outAnim.AnimationEnd += handler;

				previousView.StartAnimation(outAnim);
				currentView.StartAnimation(inAnim);

			}
		}

		/// <summary>
		/// True while any animation on any form is in progress, since the counter is static.
		/// </summary>
		internal static bool IsInAnimation
		{
			get { return _animationsCount > 0; }
		}

		internal static void ResetAnimationCount()
		{
			_animationsCount = 0;
		}

		/// <summary>
		/// Lets other code keep the shared counter in step with animations it runs itself; every
		/// increment needs a matching decrement or IsInAnimation stays true.
		/// </summary>
		internal static void UpdateAnimationsCount(bool inc)
		{
			_animationsCount += inc ? 1 : -1;
		}

		private enum AnimationType
		{
			RightInAnimation,
			RightOutAnimation,
			LeftInAnimation,
			LeftOutAnimation
		}

		/// <summary>
		/// Offsets are fractions of the view's own width: a value of 1 is one full width to the
		/// right and -1 one full width to the left, so "in" animations end at 0 and "out"
		/// animations start at 0.
		/// </summary>
		private Animation CreateAnimation(AnimationType type)
		{
			Animation animation = null;

			switch (type)
			{
				case AnimationType.RightInAnimation:
					animation = new TranslateAnimation(Dimension.RelativeToSelf, 1, Dimension.RelativeToSelf, 0, Dimension.RelativeToSelf, 0, Dimension.RelativeToSelf, 0);
					break;
				case AnimationType.RightOutAnimation:
					animation = new TranslateAnimation(Dimension.RelativeToSelf, 0, Dimension.RelativeToSelf, 1, Dimension.RelativeToSelf, 0, Dimension.RelativeToSelf, 0);
					break;
				case AnimationType.LeftInAnimation:
					animation = new TranslateAnimation(Dimension.RelativeToSelf, -1, Dimension.RelativeToSelf, 0, Dimension.RelativeToSelf, 0, Dimension.RelativeToSelf, 0);
					break;
				case AnimationType.LeftOutAnimation:
					animation = new TranslateAnimation(Dimension.RelativeToSelf, 0, Dimension.RelativeToSelf, -1, Dimension.RelativeToSelf, 0, Dimension.RelativeToSelf, 0);
					break;
				default:
					return null;
			}

			animation.Duration = 200;
			return animation;
		}

		/// <summary>
		/// The start is counted through OnAnimationStart; the given end handler must decrement the
		/// counter, as the OnShow and OnHide end handlers below do.
		/// </summary>
		public void StartFormAnimation(Animation anim, EventHandler<Animation.AnimationEndEventArgs> endHandler)
		{
			anim.AnimationStart += OnAnimationStart;
			anim.AnimationEnd += endHandler;
			StartAnimation(anim);
		}

		/// <summary>
		/// Each handler unsubscribes itself so a reused Animation object does not count the same
		/// animation twice.
		/// </summary>
		private void OnAnimationStart(object sender, Animation.AnimationStartEventArgs args)
		{
			args.Animation.AnimationStart -= OnAnimationStart;
			_animationsCount++;
		}

		private void OnAnimationEnd(object sender, Animation.AnimationEndEventArgs args)
		{
			args.Animation.AnimationEnd -= OnAnimationEnd;
			_animationsCount--;
		}

		/// <summary>
		/// The view work is posted to run after the animation callback returns; if the form is
		/// already disposed, only the animation is released. Either way the counter is decremented.
		/// </summary>
		internal void OnShowOutAnimationEnd(object sender, Animation.AnimationEndEventArgs args)
		{
			Animation animation = args.Animation;
			animation.AnimationEnd -= OnShowOutAnimationEnd;
			if (!InstanceActive)
			{
				animation.Dispose();
			}
			else
			{
				Post(
					() =>
					{
						Visibility = ViewStates.Gone;
						ClearAnimation();
						animation.Dispose();
						// Moves the hidden form one full width to the left of where it was.
						Layout(Left - Width, Top, Left, Bottom);
					});
			}
			_animationsCount--;
		}

		internal void OnShowInAnimationEnd(object sender, Animation.AnimationEndEventArgs args)
		{
			Animation animation = args.Animation;
			animation.AnimationEnd -= OnShowInAnimationEnd;
			if (!InstanceActive)
			{
				animation.Dispose();
			}
			else
			{
				Post(
					() =>
					{
						ClearAnimation();
						// The form now covers the screen, so the form beneath it can be hidden.
						MakePreviousViewInvisible();
						animation.Dispose();
					});
			}
			_animationsCount--;
		}

		internal void OnHideInAnimationEnd(object sender, Animation.AnimationEndEventArgs args)
		{
			Animation animation = args.Animation;
			animation.AnimationEnd -= OnHideInAnimationEnd;
			if (!InstanceActive)
			{
				animation.Dispose();
			}
			else
			{
				Post(
					() =>
					{
						if (!IsDisposed) ClearAnimation();
						animation.Dispose();
					});
			}
			_animationsCount--;
		}

		/// <summary>
		/// Ends a closing animation by hiding the form and telling the app host that the close has
		/// finished, unless the form was disposed before the posted work ran.
		/// </summary>
		internal void OnHideOutAnimationEnd(object sender, Animation.AnimationEndEventArgs args)
		{
			Animation animation = args.Animation;
			animation.AnimationEnd -= OnHideOutAnimationEnd;
			if (!InstanceActive)
			{
				animation.Dispose();
			}
			else
			{
				Post(
					() =>
					{
						if (!IsDisposed)
						{
							Visibility = ViewStates.Gone;
							ClearAnimation();
							AppForm appForm = AppForm.SafeInstance;
							if (appForm != null)
							{
								appForm.CloseFormDidStop(this);
							}
						}
						animation.Dispose();
					});
			}
			_animationsCount--;
		}

		private void HideKeyboard()
		{
			InputMethodManager imm = (InputMethodManager) Context.GetSystemService(Context.InputMethodService);
			imm.HideSoftInputFromWindow(WindowToken, HideSoftInputFlags.None);
		}

		/// <summary>
		/// Clears focus in this form only, or in the whole window when onlySelf is false. The focus
		/// is cleared when the form is attached, or when the focused view lies outside this form.
		/// </summary>
		private void FinishEditors(bool onlySelf)
		{
			View rootView = onlySelf ? this : RootView;
			if (rootView != null)
			{
				View focus = rootView.FindFocus();
				if (focus != null)
				{
					if (ViewCompat.IsAttachedToWindow(this) || focus != FindFocus())
					{
						focus.ClearFocus();
					}
				}
			}
		}

		/// <summary>
		/// Two-view mode shows both views; with more than one tab the tab bar's selection decides;
		/// otherwise the first view is shown.
		/// </summary>
		private void SetTabPagesVisibility()
		{
			if (ShowTwoViews)
			{
				_views[0].Visibility = ViewStates.Visible;
				_views[1].Visibility = ViewStates.Visible;
			}
			else if (_tabBar != null && _tabBar.Items != null && _tabBar.Items.Count > 1)
			{
				int index = _tabBar.SelectedIndex;
				if (index >= 0 && index < _views.Count)
					ShowView(index);
			}
			else
			{
				ShowView(0);
			}
		}

		private void OnPrimaryButtonClicked(object sender, EventArgs args)
		{
			if (_primaryCommand != null)
			{
				OnButtonClick(() => _primaryCommand.Execute(), ref _lastPrimaryBtnClick);
			}
		}

		private void OnSecondaryButtonClicked(object sender, EventArgs args)
		{
			if (_secondaryCommand != null)
			{
				OnButtonClick(() => _secondaryCommand.Execute(), ref _lastSecondaryBtnClick);
			}
		}

		private void OnBackButtonClicked(object sender, EventArgs e)
		{
			OnButtonClick(Close, ref _lastBackBtnClick);
		}

		/// <summary>
		/// Ignores clicks while the filter picker is open or after disposal, and within 5,000,000
		/// DateTime ticks (100 ns each) of the last accepted click. The time is stored again after
		/// the action, so if a command runs for 2 s, a tap queued during it is still dropped.
		/// </summary>
		private void OnButtonClick(Action action, ref long lastClickTime)
		{
			if (_filterPicker == null && !IsDisposed)
			{
				long ticks = DateTime.Now.Ticks;
				if (ticks - lastClickTime > 5000000) // 0.5s
				{
					lastClickTime = ticks;
					HideKeyboard();
					FinishEditors(false);
					action();
					lastClickTime = DateTime.Now.Ticks;
				}
			}
		}

		/// <summary>
		/// A double tap toggles maximizing, of the owning popup for a modal form or of this panel
		/// when other panels exist and OnMaximizing allows it. A single tap opens the filter picker
		/// for the selected view, or for the other view in two-view mode, anchored on the
		/// navigation bar.
		/// </summary>
		private void OnNavigationBarClicked(object sender, NavigationBar.NavigationBarClickedEventArgs e){
			if(e.Double){
				if (IsModal) {
					if (OwnerWindow != null)
						OwnerWindow.IsMaximized = !OwnerWindow.IsMaximized;
				} else if(AppForm.Instance.HasMorePanels
					&& OnMaximizing()){
					Maximize(!this._Maximized, true);
				}
			}else{
				HideKeyboard();
				FinishEditors(false);

				bool filterRaised = false;
				IFilterGroupView gargoyle = null;
				if (_selectedViewIndex >= 0 && _selectedViewIndex < _views.Count)
				{
					gargoyle = _views[_selectedViewIndex] as IFilterGroupView;
					if (gargoyle == null && ShowTwoViews)
						gargoyle = _views[1 - _selectedViewIndex] as IFilterGroupView;
				}
				if (gargoyle != null)
				{
					FilterGroup filterGroup = gargoyle.FilterGroup;
					if (filterGroup == null && ShowTwoViews)
					{
						gargoyle = _views[1 - _selectedViewIndex] as IFilterGroupView;
						if (gargoyle != null)
							filterGroup = gargoyle.FilterGroup;
					}

					if (filterGroup != null)
					{
						filterRaised = true;
						if (_filterPicker == null)
						{
							_filterPicker = new FilterPicker(Context);
							_filterPicker.DoneText = "OK";
							_filterPicker.DismissEvent += OnFilterPickerDismissed;
						}
						_filterPicker.FilterView = gargoyle;
						_filterPicker.Show((View)sender);
					}
				}

				// When no filter was shown on a single-panel device, the tap toggles the tab bar
				// of a flexible grid: the view itself, the page shown by a flip view, or the one
				// open panel of a splitter in which exactly one panel is collapsed.
				if (!filterRaised && !Renvaren.UI.Platform.Instance.IsMultiPanel)
				{
					GridView grid = gargoyle as GridView;
					if (grid == null)
					{
						FlipView flip = gargoyle as FlipView;
						if (flip != null)
							grid = flip.SelectedView as GridView;
						else
						{
							SplitterView split = gargoyle as SplitterView;
							if (split != null && (split).IsFirstCollapsed != (split).IsSecondCollapsed)
								grid = (split.IsFirstCollapsed ? split.SecondPanel : split.FirstPanel) as GridView;
						}
					}
					if (grid != null && grid.IsFlexible)
						grid.ToggleTabBarVisibility();
				}
			}
		}

		private void Handle_tabBarItemSelected(object sender, EventArgs e)
		{
			ShowView(_tabBar.SelectedIndex);
			OnSelectedViewChanged();

		}

		private void OnSelectedViewChanged()
		{
			EventHandler se = SelectedViewChanged;
			if (se != null)
				se(this, EventArgs.Empty);
		}

		/// <summary>
		/// Keeps a tab's enabled state in line with its view's IsVisible; SwitchTab skips disabled
		/// tabs.
		/// </summary>
		void Handle_viewVisibilityChanged(object sender, EventArgs e)
		{
			int ix = _views.IndexOf((View)sender);
			if (ix != -1 && _tabBar != null && _tabBar.Items != null && ix < _tabBar.Items.Count)
			{
				_tabBar.Items[ix].Enabled = ((IView)sender).IsVisible;
			}
		}

		/// <summary>
		/// Invalidates the selected list view so it redraws, used when this form comes back to the
		/// front in ShowForm.
		/// </summary>
		private void RefreshCurrentAdvancedList()
		{
			int selectedTab = SelectedViewIndex;
			if (selectedTab >= 0 && selectedTab < _views.Count)
			{
				UltimateList.UltimateList selectedListView = this._views[SelectedViewIndex] as UltimateList.UltimateList;
				if (selectedListView != null)
				{
					selectedListView.Invalidate();
				}
			}
		}

		#region IFullForm Members

		/// <summary>
		/// Returns null for an index outside the list instead of throwing.
		/// </summary>
		public object GetView(int index)
		{
			return _views.ElementAtOrDefault(index);
		}

		public int ViewCount
		{
			get { return _views.Count; }
		}

		/// <summary>
		/// A null or empty text hides the status bar and separator; other text creates them on
		/// first use and shows them. They only get space in OnMeasure while the tab bar is Gone.
		/// </summary>
		public void SetupStatusBar(string text)
		{
			if (string.IsNullOrEmpty(text))
			{
				if (_statusBarView != null)
					_statusBarView.Visibility = ViewStates.Gone;
				if (_statusBarSeparator != null)
					_statusBarSeparator.Visibility = ViewStates.Gone;
			}
			else
			{
				if (_statusBarView == null)
				{
					_statusBarView = new TextView(Context);
					_statusBarView.SetTextSize(Android.Util.ComplexUnitType.Px, Platform.Scale(10f));
					_statusBarView.SetTypeface(FontFactory.Default, TypefaceStyle.Normal);
					_statusBarView.Gravity = GravityFlags.Center;
					int pad = Platform.Scale(5);
					_statusBarView.SetPadding(pad, pad, pad, pad);
					_statusBarView.SetMinLines(2);
					// Colours are applied here only if a separator already exists; otherwise the
					// SetStatusBarColors call below, made when the separator is created, colours
					// both.
					if (_statusBarSeparator != null)
						SetStatusBarColors();
					AddView(_statusBarView);
				}
				if (_statusBarSeparator == null)
				{
					_statusBarSeparator = new View(Context);
					SetStatusBarColors();
					AddView(_statusBarSeparator);
				}
				_statusBarView.Text = text;
				_statusBarView.Visibility = ViewStates.Visible;
				_statusBarSeparator.Visibility = ViewStates.Visible;
			}
		}

		private void SetStatusBarColors()
		{
			if (_statusBarView != null)
			{
				_statusBarView.SetTextColor(Design.AppColors.TabForeground);
				_statusBarView.SetBackgroundColor(Design.AppColors.TabBackground);
			}
			if (_statusBarSeparator != null)
			{
				_statusBarSeparator.SetBackgroundColor(Design.AppColors.ListSeparator);
			}
		}

		#endregion

		#region IForm Members

		public ICommand PrimaryCommand
		{
			get { return _primaryCommand; }
			set
			{
				_primaryCommand = value;
				if (_navigationBar != null)
					_navigationBar.SetPrimaryCommand(_primaryCommand);
			}
		}

		public ICommand SecondaryCommand
		{
			get { return _secondaryCommand; }
			set
			{
				_secondaryCommand = value;
				if (_navigationBar != null)
					_navigationBar.SetSecondaryCommand(_secondaryCommand);
			}
		}

		public string Caption
		{
			get { return _caption; }
			// Null is stored as an empty string, so Caption never returns null.
			set
			{
				if (value == null)
					value = "";
				_caption = value;
				_navigationBar.Title = _caption;
			}
		}

		public bool IsCloseVisible
		{
			get { return _isCloseVisible; }
			set
			{
				_isCloseVisible = value;
				if (_navigationBar != null)
					_navigationBar.ShowBackButton(_isCloseVisible);
			}
		}

		public string CloseLabel { get; set; }

		/// <summary>
		/// Must run after all InsertView calls: each view is added hidden, views implementing
		/// IViewEx get a tab whose enabled state follows their visibility, the first view is shown,
		/// and the tab bar only appears for two or more views.
		/// </summary>
		public void EndCreate()
		{
			foreach (View view in _views)
			{
				view.Visibility = ViewStates.Gone;
				AddView(view);
				var owner = view as IViewEx;
				if (owner != null)
				{
					Renvaren.UI.MonoDroid.Forms.Tools.TabBarItem item = _tabBar.AddTab(owner.Label, owner.Name);
					if(null != item)
						item.Enabled = ((IView)owner).IsVisible;
				}
			}

			if (_views.Count > 0)
			{
				ShowView(0);
			}
			_tabBar.Visibility = _views.Count < 2 ? ViewStates.Gone : ViewStates.Visible;

			RequestLayout();
		}

		public bool Visible
		{
			// A form counts as visible while it is on the shared stack, whether or not it is
			// drawn.
			get { return _stack != null && _stack.Contains(this); }
		}
		public bool CanMaximize {get;set;}
		public bool IsMaximized{
			get{
				return _Maximized;
			}
			set{
				Maximize(value, true);
			}
		}
		internal bool _Maximized{get;set;}

		/// <summary>
		/// The app host reports the state it actually applied; if that differs from the request
		/// while the form is not yet attached to a parent, the requested state is kept. The
		/// Maximized event fires on every call, changed or not.
		/// </summary>
		public void Maximize(bool maximize, bool animate){
			bool max = AppForm.Instance.MaximizeForm(maximize ? this : null);
			if(max != maximize && Parent == null)
				_Maximized = maximize;
			else
				_Maximized = max;

			EventHandler h = Maximized;
			if(null!=h)
				h(this, EventArgs.Empty);
		}

		public event EventHandler Maximized;
		public event EventHandler<CancelEventArgs> Maximizing;

		/// <summary>
		/// Handlers receive Cancel preset to the opposite of CanMaximize and may change it; with no
		/// handlers, CanMaximize alone decides.
		/// </summary>
		bool OnMaximizing(){
			var h = Maximizing;
			if(null != h){
				CancelEventArgs ev = new CancelEventArgs(!CanMaximize);
				h(this, ev);
				return !ev.Cancel;
			}else
				return CanMaximize;
		}

		public FormPlacementPolicy PlacementPolicy { get; set; }

		public bool IsModal { get; private set; }

		public bool ShowTitle
		{
			get { return (_navigationBar.Visibility == ViewStates.Visible); }
			set { _navigationBar.Visibility = value ? ViewStates.Visible : ViewStates.Gone; }
		}

		public static void ResetFormStack()
		{
			_stack.Clear();
		}

		/// <summary>
		/// True when the stack is empty or holds only disposed forms.
		/// </summary>
		public static bool IsFormStackEmpty
		{
			get
			{
				if (_stack.Count > 0)
				{
					foreach (BaseForm form in _stack)
					{
						if (!form.IsDisposed) return false;
					}
				}
				return true;
			}
		}

		/// <summary>
		/// Does nothing if index is already selected. Otherwise the old view is hidden, loses voice
		/// focus and its caption subscription, and the new view gets the form's voice focus and the
		/// subscription. An index of -1 only hides the current view; any other index must be within
		/// _views.
		/// </summary>
		private void ShowView(int index)
		{
			if (_selectedViewIndex == index)
			{
				return;
			}

			HideKeyboard();
			FinishEditors(false);

			if (_selectedViewIndex >= 0 && _selectedViewIndex < _views.Count && _views[_selectedViewIndex] != null)
			{
				View view = _views[_selectedViewIndex];
				if (view is IFilterGroupView)
				{
					((IFilterGroupView)view).CaptionFilterGroupChanged -= OnCaptionFilterGroupChanged;
				}
				view.Visibility = ViewStates.Gone;
				if (view is MapView || view is FlipView)
					view.Layout(view.Left, view.Bottom, view.Right, view.Bottom + view.Height);
				if (view is IVoiceControlFocus)
				{
					((IVoiceControlFocus)view).HasVoiceFocus = false;
				}
			}

			_selectedViewIndex = index;

			if (_selectedViewIndex >= 0)
			{
				View view = _views[_selectedViewIndex];
				if (view is IFilterGroupView)
				{
					((IFilterGroupView)view).CaptionFilterGroupChanged += OnCaptionFilterGroupChanged;
				}
				if (view is IVoiceControlFocus)
				{
					((IVoiceControlFocus)view).HasVoiceFocus = ((IVoiceControlFocus)this).HasVoiceFocus;
				}
				view.Visibility = ViewStates.Visible;

			}

			SetSubtitle();
		}

		/// <summary>
		/// Shows the selected view's caption and picker indicator, and in two-view mode falls back
		/// to the other view when the selected one has neither.
		/// </summary>
		private void SetSubtitle()
		{
			if (_navigationBar != null)
			{
				IFilterGroupView gargoyle = (_selectedViewIndex >= 0) ? _views[_selectedViewIndex] as IFilterGroupView : null;
				if (gargoyle != null)
				{
					_navigationBar.Subtitle = gargoyle.Caption;
					_navigationBar.IsPickerIndicatorVisible = gargoyle.FilterGroup != null;
				}
				else
				{
					_navigationBar.Subtitle = null;
					_navigationBar.IsPickerIndicatorVisible = false;
				}

				if (_selectedViewIndex >= 0 && ShowTwoViews && string.IsNullOrEmpty(_navigationBar.Subtitle) &&
					 !_navigationBar.IsPickerIndicatorVisible)
				{
					int otherIndex = 1 - _selectedViewIndex;
					gargoyle = _views[otherIndex] as IFilterGroupView;
					if (gargoyle != null)
					{
						_navigationBar.Subtitle = gargoyle.Caption;
						_navigationBar.IsPickerIndicatorVisible = gargoyle.FilterGroup != null;
					}
				}
			}
		}

		/// <summary>
		/// In two-view mode a view reporting an empty caption and no filter does not replace a
		/// caption or picker that the other view still provides.
		/// </summary>
		private void OnCaptionFilterGroupChanged(object sender, EventArgs e)
		{
			string caption = ((IFilterGroupView)sender).Caption;
			bool hasPicker = ((IFilterGroupView)sender).FilterGroup != null;

			if (ShowTwoViews && string.IsNullOrEmpty(caption) && !hasPicker)
			{
				int otherIndex = sender == _views[0] ? 1 : 0;
				IFilterGroupView view = _views[otherIndex] as IFilterGroupView;
				if (view != null && (!string.IsNullOrEmpty(view.Caption) || view.FilterGroup != null))
					return;
			}
			if (_navigationBar != null)
			{
				_navigationBar.Subtitle = caption;
				_navigationBar.IsPickerIndicatorVisible = hasPicker;
			}
		}

		/// <summary>
		/// The picker is disposed through Post because this handler runs inside the picker's own
		/// dismiss event; the selected view, or the other one in two-view mode, is then told its
		/// filter may have changed.
		/// </summary>
		private void OnFilterPickerDismissed(object sender, EventArgs e)
		{
			FilterPicker filterPicker = sender as FilterPicker;
			if (filterPicker == _filterPicker)
			{
				_filterPicker = null;
				filterPicker.DismissEvent -= OnFilterPickerDismissed;
				if (InstanceActive)
				{
					Post(filterPicker.Dispose);
				}
			}
			IFilterGroupView gargoyle = _views[_selectedViewIndex] as IFilterGroupView;
			if (gargoyle == null || gargoyle.FilterGroup == null)
			{
				if (ShowTwoViews)
					gargoyle = _views[1 - _selectedViewIndex] as IFilterGroupView;
			}
			if (gargoyle != null)
				gargoyle.RaiseFilterChanged();
		}

		/// <summary>
		/// Showing subscribes the bar handlers, moves this form to the top of the stack (synced
		/// marks that it was already on it) and makes it the app's current form. Hiding takes it
		/// off, drops disposed forms from the top of the stack until a live one is found to bring
		/// forward, and falls back to the main form when the stack empties.
		/// </summary>
		private void ShowForm(bool show, bool modal)
		{
			ActivateEventHandlers(show);
			if (show)
			{
				IsModal = modal;
				if (ShowTwoViews && _tabBar != null)
				{
					_tabBar.Visibility = ViewStates.Gone;
					_views[0].Visibility = ViewStates.Visible;
					_views[1].Visibility = ViewStates.Visible;
				}
			}

			int index = _stack.IndexOf(this);
			if (show)
			{
				Visibility = ViewStates.Visible;
				AppForm.Instance.ShowForm(this, true, modal);
				bool synced = false;
				if (index >= 0)
				{
					_stack.RemoveAt(index);
					synced = true;
				}
				_stack.Add(this);

				// With no animation pending, the form beneath is hidden at once; otherwise
				// OnShowInAnimationEnd hides it when the slide ends.
				if (Animation == null)
				{
					MakePreviousViewInvisible();
				}

				if (_views.Count > 0)
				{
					SetTabPagesVisibility();
					if (_tabBar != null)
					{
						if (_selectedViewIndex < _tabBar.Items.Count)
							_tabBar.SelectedIndex = _selectedViewIndex;
					}
				}

				AppForm.Instance.Form = this;
				// Refresh me - I might have caused divider change
				if (AppForm.Instance.HasMorePanels & synced)
				{
					ViewGroup pnl = this.Parent as ViewGroup;
					if (null != pnl)
						pnl.Invalidate();
				}
			}
			else
			{
				if (index >= 0)
				{
					_stack.RemoveAt(index);
				}

				if (_stack.Count > 0)
				{
					for (var i = _stack.Count - 1; i >= 0; i--)
					{
						BaseForm form = _stack[i];
						if (!form.IsDisposed)
						{
							if (form.Parent != null)
							{
								form.BringToFront();
								AppForm.Instance.Form = form;
							}
							form.RefreshCurrentAdvancedList();
							break;
						}
						_stack.RemoveAt(i);
					}
				}

				if (Parent != null)
				{
					AppForm.Instance.ShowForm(this, false, IsModal);
				}

				if (_stack.Count == 0 && this != FormFactory.MainForm)
				{
					AppForm.Instance.Form = null;
					FormFactory.MainForm.Visibility = ViewStates.Visible;
				}
			}
		}

		/// <summary>
		/// True only on a multi-panel device for a modal form with exactly two views that are not
		/// both detail views; then both views are shown side by side and the tab bar is hidden.
		/// </summary>
		internal bool ShowTwoViews
		{
			get
			{
				return Renvaren.UI.Platform.Instance.IsMultiPanel && IsModal && _views.Count == 2
						 && (!(_views[0] is IDetailView) || !(_views[1] is IDetailView));
			}
		}

		/// <summary>
		/// The previous form is hidden only in single-panel mode or when it shares this form's
		/// parent panel, so a form in another panel stays on screen.
		/// </summary>
		internal void MakePreviousViewInvisible()
		{
			BaseForm previousForm = PreviousForm;
			if (!AppForm.Instance.HasMorePanels || previousForm.Parent == Parent)
			{
				previousForm.Visibility = ViewStates.Gone;
			}
		}

		/// <summary>
		/// The form just below this one on the stack; the main form when the stack has one entry or
		/// fewer, or when this form is at the bottom or not on it.
		/// </summary>
		internal BaseForm PreviousForm
		{
			get
			{
				if (_stack.Count > 1)
				{
					int index = _stack.IndexOf(this);
					if (index > 0)
						return _stack[index - 1];
				}
				return FormFactory.MainForm;
			}
		}

		/// <summary>
		/// Poslední modální form
		/// </summary>
		internal BaseForm ActualForm
		{
			// Falls back to the main form when the stack is empty.
			get
			{
				if (_stack.Count > 0)
				{
					return _stack[_stack.Count - 1];
				}
				return FormFactory.MainForm;
			}
		}

		/// <summary>
		/// Hides the selected view through ShowView(-1), which also drops its voice focus and
		/// caption subscription, before FormClosed is raised.
		/// </summary>
		internal virtual void OnClosed()
		{
			ShowView(-1);
			EventHandler fc = FormClosed;
			if (fc != null)
				fc(this, EventArgs.Empty);
		}

		/// <summary>
		/// Show the form
		/// </summary>
		public void Show()
		{
			// The main form is not pushed on the stack; its handlers are activated and it is
			// handed to the app host to run.
			if (this == FormFactory.MainForm)
			{
				ActivateEventHandlers(true);
				ShowImage();
				AppForm.Instance.RunApplication(this);
			}
			else
			{
				ShowForm(true, false);
			}
		}

		/// <summary>
		/// Show the form modally
		/// </summary>
		/// <param name="owner">Owner form</param>
		public void ShowModal(IForm owner)
		{
			// In multi-panel mode with two views, the second view's caption events are also
			// subscribed and the subtitle recomputed, since ShowView only subscribes the selected
			// view.
			ShowForm(true, true);
			if (Renvaren.UI.Platform.Instance.IsMultiPanel && _views.Count == 2)
			{
				int otherViewIndex = 1 - _selectedViewIndex;
				IFilterGroupView gargoyle = _views[otherViewIndex] as IFilterGroupView;
				if (gargoyle != null)
				{
					gargoyle.CaptionFilterGroupChanged += OnCaptionFilterGroupChanged;
					SetSubtitle();
				}
			}
		}

		public event EventHandler<CancelEventArgs> FormClosing;
		public event EventHandler FormClosed;

		/// <summary>
		/// Close the form
		/// </summary>
		public void Close()
		{
			TryClose();
		}

		/// <summary>
		/// Try close the form
		/// </summary>
		/// <returns>True if form was closed</returns>
		public bool TryClose()
		{
			// A form whose Java peer is already released reports that it did not close.
			if (Handle == System.IntPtr.Zero) return false;

			if (CanClose())
			{
				InternalClose();
				return true;
			}
			return false;
		}

		internal bool CanClose()
		{
			// Focus in this form is cleared before FormClosing handlers run; any handler setting
			// Cancel keeps the form open.
			FinishEditors(true);
			CancelEventArgs ev = new CancelEventArgs(false);
			if (FormClosing != null)
			{
				FormClosing(this, ev);
			}
			return !ev.Cancel;
		}

		internal void InternalClose()
		{
			ShowForm(false, false);
		}

		/// <summary>
		/// Set and start the main form
		/// </summary>
		public void RunEventLoop()
		{
			// Registers this form as the main form and starts it through the main-form path of
			// Show.
			_navigationBar.ShowIcon();
			FormFactory.MainForm = this;
			FormFactory.MainForm.Show();
		}

		/// <summary>
		/// Queues action(parameter) on the app host's handler after delay milliseconds. Nothing is
		/// queued when the host is unavailable or this form is no longer active, and the runnable
		/// is tracked so Dispose can cancel it.
		/// </summary>
		public void InvokeOnUIThread(Action<object> action, object parameter, int delay)
		{
			AppForm appForm = AppForm.SafeInstance;
			if (appForm == null) return;

			lock (_pendingRunnables)
			{
				if (InstanceActive)
				{
					InvokeRunnable runnable = new InvokeRunnable(_pendingRunnables, action, parameter);
					_pendingRunnables.Add(runnable);
					appForm.PostDelayed(runnable, delay);
				}
			}
		}

		private void ClearPendingRunnables()
		{
			AppForm appForm = AppForm.SafeInstance;
			InvokeRunnable[] runnables;
			lock (_pendingRunnables)
			{
				// The list is copied and emptied under the lock, because each runnable's Dispose
				// locks the same list and removes itself while the copy is walked.
				runnables = _pendingRunnables.ToArray();
				_pendingRunnables.Clear();
			}
			try
			{
				foreach (InvokeRunnable runnable in runnables)
				{
					if (appForm != null)
						appForm.RemoveCallbacks(runnable);
					runnable.Dispose();
				}
			}
			catch
			{
			}
		}

		/// <summary>
		/// Wraps a delegate as a Java runnable and removes itself from the owner's pending list
		/// when disposed.
		/// </summary>
		private class InvokeRunnable : Java.Lang.Object, IRunnable
		{
			private Action<object> _action;
			private object _parameter;
			private readonly List<InvokeRunnable> _pendingRunnables;

			public InvokeRunnable(List<InvokeRunnable> pendingRunnables, Action<object> action, object parameter)
			{
				_pendingRunnables = pendingRunnables;
				_action = action;
				_parameter = parameter;
			}

			protected InvokeRunnable(IntPtr handle, Android.Runtime.JniHandleOwnership ownership)
				: base(handle, ownership)
			{
			}

			protected override void Dispose(bool disposing)
			{
				if (disposing && _pendingRunnables != null)
				{
					lock (_pendingRunnables)
					{
						_pendingRunnables.Remove(this);
					}
				}
				// The delegate and argument are released, so a Run that arrives after disposal
				// does nothing.
				_action = null;
				_parameter = null;
				base.Dispose(disposing);
			}

			public void Run()
			{
				if (_action != null)
					_action(_parameter);
				// Runs at most once: disposal after the action removes it from the pending list.
				Dispose();
			}
		}


		public void MessageBox(Action<int> callback, string title, bool multiline, string defaultText,
			params string[] buttons)
		{
			ActionSelector.Show(Context, callback, title, defaultText, buttons);
		}

		/// <summary>
		/// A background request returns progress shown on the navigation bar; otherwise a progress
		/// dialog is opened.
		/// </summary>
		public IProgress ShowProgress(string caption, bool background)
		{
			if (background)
				return new StatusBarBackgroundProgress(_navigationBar != null ? _navigationBar.ShowBackgroundProgress() : null,
					caption);
			return ProgressDialog.DialogOpen(Context, caption);
		}

		public void ShowBackgroundProgress(string caption, int percent)
		{
		}

		/// <summary>
		/// Replaces any earlier overlay, then adds a new one over the whole form and disables the
		/// form until the returned object is disposed, which triggers OnPleaseWaitViewDisposing.
		/// </summary>
		public IDisposable ShowPleaseWait(string caption)
		{
			if (_pleaseWaitView != null)
			{
				RemoveView(_pleaseWaitView);
				_pleaseWaitView.Disposing -= OnPleaseWaitViewDisposing;
				_pleaseWaitView = null;
				Enabled = true;
			}
			_pleaseWaitView = new PleaseWaitView(Context) { Label = caption };
			_pleaseWaitView.Disposing += OnPleaseWaitViewDisposing;
			AddView(_pleaseWaitView);
			Enabled = false;
			return _pleaseWaitView;
		}

		#endregion

		#region IFullCardForm Members

		public int SelectedViewIndex
		{
			get
			{
				if (this.Caption == "Payment Summary")
				{
					_tabBar.Visibility = ViewStates.Visible;
				}

				// An index of -1, no view selected, is reported as 0.
				int result = System.Math.Max(0, _selectedViewIndex);

				if (this.Caption == "Payment Summary")
				{
					_tabBar.Visibility = ViewStates.Gone;
				}

				return result;
			}
			set
			{
				if (this.Caption == "Payment Summary")
				{
					_tabBar.Visibility = ViewStates.Visible;
				}

				// When the tab bar is visible the selection goes through it and
				// SetTabPagesVisibility reads it back; when hidden, ShowView is called directly
				// with the value.
				if (_tabBar != null && _views.Count > 0)
				{
					_tabBar.SelectedIndex = value;
					if (_tabBar.Visibility == ViewStates.Visible)
					{
						SetTabPagesVisibility();
					}
					else
					{
						ShowView(value);
					}
					OnSelectedViewChanged();
				}

				if (this.Caption == "Payment Summary")
				{
					_tabBar.Visibility = ViewStates.Gone;
				}
			}
		}

		public object SelectedView
		{
			get
			{
				// Null when the form has no views.
				int index = SelectedViewIndex;
				int count = ViewCount;
				if (index >= 0 && index < count)
					return GetView(index);
				return null;
			}
		}

		/// <summary>
		/// Maps each requested view interface to its concrete Android view and sets this form as
		/// its owner. The view is not added yet: callers pass it to InsertView, and EndCreate uses
		/// the name and label set here for its tab. Unknown types throw ArgumentException.
		/// </summary>
		public IView CreateView(Type viewType, string name, string label)
		{
			IView view;
			if (viewType == typeof(IListView) || viewType == typeof(IFilterListView))
			{
				UltimateList.UltimateList ual = new UltimateList.UltimateList(Context);
				ual.IsFilterVisible = viewType == typeof(IFilterListView);
				ual.Form = this;
				view = ual;
			}
			else if (viewType == typeof(IDetailView))
			{
				NewDetailView.NewDetailView nd = new NewDetailView.NewDetailView(Context);
				nd.Form = this;
				view = nd;
			}
			else if (viewType == typeof(IAppointmentView))
			{
				AppointmentView av = new AppointmentView(Context);
				av.Form = this;
				view = av;
			}
			else if (viewType == typeof(IDocumentView))
			{
				DocumentView dv = new DocumentView(Context);
				dv.Form = this;
				view = dv;
			}
			else if (viewType == typeof(IMapView))
			{
				MapView mv = new MapView(Renvaren.UI.Platform.MapProvider, Context);
				mv.Form = this;
				view = mv;
			}
			else if (viewType == typeof(IGridView) || viewType == typeof(IFlexiGridView))
			{
				GridView cv = new GridView(Context);
				cv.Form = this;
				view = cv;
			}
			else if (viewType == typeof(IChartView))
			{
				ChartView dcv = new ChartView(Context);
				dcv.Form = this;
				view = dcv;
			}
			else if (viewType == typeof(IFlipView))
			{
				FlipView fv = new FlipView(Context);
				fv.Form = this;
				view = fv;
			}
			else if (viewType == typeof(ISplitterView))
			{
				SplitterView sv = new SplitterView(Context);
				sv.Form = this;
				view = sv;
			}
			else if (viewType == typeof(IWebView))
			{
				WebViewImpl wv = new WebViewImpl(Context);
				wv.Form = this;
				view = wv;
			}
			else if (viewType == typeof(IRoutePlanView))
			{
				RoutePlanView rm = new RoutePlanView(Context, this);
				view = rm;
			}
			else if (viewType == typeof(IMarkupView))
			{
				MarkupView sv = new MarkupView(Context);
				sv.Form = this;
				view = sv;
			}
			else
			{
				throw new ArgumentException("Invalid View Type: " + viewType);
			}

			IViewEx ownerView = view as IViewEx;
			if (!(view is IViewEx))
				throw new System.Exception("Created view must implement INamedView interface");

			ownerView.Name = name;
			ownerView.Label = label;

			return view;
		}

		/// <summary>
		/// Subscribes the view's visibility and voice events, then inserts it; an index below 0 or
		/// past the end appends, so with two views both -1 and 5 become 2.
		/// </summary>
		public void InsertView(int index, object view)
		{
			if (view is IViewEx)
			{
				((IViewEx)view).VisibilityChanged += Handle_viewVisibilityChanged;
			}
			IVoiceControlFocus vcFocus = view as IVoiceControlFocus;
			if (vcFocus != null)
			{
				vcFocus.VoiceFocusGainedExternally += OnVoiceFocusGainedExternally;
			}
			if (index < 0 || index >= this._views.Count)
			{
				index = _views.Count;
			}
			_views.Insert(index, (View)view);
		}

		public IView this[int index]
		{
			// Null for a view that does not implement IView; an index out of range throws.
			get { return _views[index] as IView; }
		}

		public event EventHandler SelectedViewChanged;
		#endregion

		#region Others
		public bool IsWideModal { get; set; }

		public bool Animate { get; set; }

		#endregion

		#region IVoiceControlFocus

		bool IVoiceControlFocus.HasVoiceFocus
		{
			get
			{
				return _hasVoiceFocus;
			}
			// The new state is passed on to the selected view, so it follows the form's voice
			// focus.
			set
			{
				if (_hasVoiceFocus != value)
				{
					_hasVoiceFocus = value;
					IVoiceControlFocus focusedView = SelectedView as IVoiceControlFocus;
					if (focusedView != null)
					{
						focusedView.HasVoiceFocus = _hasVoiceFocus;
					}
				}
			}
		}

		bool IVoiceControlFocus.IsVoiceFocusable
		{
			get { return true; }
		}

		public event EventHandler VoiceFocusGainedExternally;

		/// <summary>
		/// The selected view reports its rectangle in its own coordinates; adding the view's Left
		/// and Top turns it into form coordinates, changing the returned object in place.
		/// </summary>
		VoiceControlRectangle IVoiceControlFocus.GetVoiceFocusedRect()
		{
			IVoiceControlFocus focusedView = SelectedView as IVoiceControlFocus;
			if (focusedView != null)
			{
				VoiceControlRectangle rect = focusedView.GetVoiceFocusedRect();
				if (rect != null)
				{
					rect.Top += ((View)focusedView).Top;
					rect.Left += ((View)focusedView).Left;
					return rect;
				}
			}
			return null;
		}

		/// <summary>
		/// Forwards a view's external focus gain only while the form itself lacks voice focus.
		/// </summary>
		private void OnVoiceFocusGainedExternally(object sender, EventArgs e)
		{
			if (!((IVoiceControlFocus)this).HasVoiceFocus)
			{
				var handler = VoiceFocusGainedExternally;
				if (handler != null)
				{
					handler(this, EventArgs.Empty);
				}
			}
		}

		#endregion

		#region IVoiceControlContainer

		/// <summary>
		/// Each container member below passes the call to the selected view and returns null or
		/// false when that view is not a voice container.
		/// </summary>
		IVoiceControlItem IVoiceControlContainer.VoiceFocusedItem
		{
			get
			{
				IVoiceControlContainer container = SelectedView as IVoiceControlContainer;
				if (container != null)
					return container.VoiceFocusedItem;
				return null;
			}
		}

		bool IVoiceControlContainer.MoveVoiceFocus(bool forward, bool restart)
		{
			IVoiceControlContainer container = SelectedView as IVoiceControlContainer;
			if (container != null)
				return container.MoveVoiceFocus(forward, restart);
			return false;
		}

		bool IVoiceControlContainer.OpenVoiceFocusItem(IVoiceControlItem item)
		{
			IVoiceControlContainer container = SelectedView as IVoiceControlContainer;
			if (container != null)
				return container.OpenVoiceFocusItem(item);
			return false;
		}

		bool IVoiceControlContainer.CloseCurrentVoiceForm()
		{
			return false;
		}

		/// <summary>
		/// Labels of the primary command, then the secondary one, with every label of a
		/// multi-command; null rather than an empty array when there are none.
		/// </summary>
		string[] IVoiceControlContainer.CurrentVoiceFormCommands
		{
			get
			{
				List<string> allCommands = new List<string>();
				ICommand cmd = PrimaryCommand;
				if (cmd != null)
				{
					if (cmd is IMultiCommand)
						allCommands.AddRange(((IMultiCommand)cmd).Labels);
					else
						allCommands.Add(cmd.Label);
				}
				cmd = SecondaryCommand;
				if (cmd != null)
				{
					if (cmd is IMultiCommand)
						allCommands.AddRange(((IMultiCommand)cmd).Labels);
					else
						allCommands.Add(cmd.Label);
				}
				return allCommands.Count > 0 ? allCommands.ToArray() : null;
			}
		}

		/// <summary>
		/// The primary command is tried before the secondary, so a label matching both runs the
		/// primary.
		/// </summary>
		bool IVoiceControlContainer.ExecuteVoiceFormCommand(string commandLabel)
		{
			ICommand cmd = PrimaryCommand;
			if (cmd != null && ExecuteVoiceFormCommand(cmd, commandLabel))
				return true;
			cmd = SecondaryCommand;
			if (cmd != null && ExecuteVoiceFormCommand(cmd, commandLabel))
				return true;
			return false;
		}

		/// <summary>
		/// Matches by case-insensitive prefix, so "sa" matches "Save"; for a multi-command the
		/// first matching label's index becomes the selection before it executes.
		/// </summary>
		private bool ExecuteVoiceFormCommand(ICommand command, string label)
		{
			IMultiCommand multiCmd = command as IMultiCommand;
			if (multiCmd != null)
			{
				for (int i = 0; i < multiCmd.Labels.Length; i++)
				{
					if (multiCmd.Labels[i].StartsWith(label, StringComparison.OrdinalIgnoreCase))
					{
						multiCmd.Selection = i;
						multiCmd.Execute();
						return true;
					}
				}
			}
			else if (command.Label.StartsWith(label, StringComparison.OrdinalIgnoreCase))
			{
				command.Execute();
				return true;
			}
			return false;
		}


		bool IVoiceControlContainer.StartVoiceSearch(string searchText)
		{
			IVoiceControlContainer container = SelectedView as IVoiceControlContainer;
			if (container != null)
				return container.StartVoiceSearch(searchText);
			return false;
		}

		#endregion
	}
}
