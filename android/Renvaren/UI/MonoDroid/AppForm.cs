/*
 * Hosts the app's forms in one Android ViewGroup that splits the screen into up to three
 * side-by-side panels, with the count chosen from the physical screen size and the orientation. A
 * static singleton is made by CreateInstance, then Initialize builds the panels, and
 * RunApplication puts the home form in the first panel. Later forms go through ShowForm, which
 * places them by placement policy, or in a popup dialog when modal. OnMeasure and OnLayout size
 * the panels from the first-panel width, the widths dragged by the user, the maximized panel and
 * an animation progress of 0 to 100 driven by a ValueAnimator. The class also provides border
 * dragging, a top message strip, and voice-control calls forwarded to the current form.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Linq;

using Android.Content;
using Android.OS;
using Android.Util;
using Android.Views;
using Android.Views.Animations;
using Android.Animation;
using Android.Widget;
using Android.Graphics;
using static Android.Views.View;

using Renvaren.UI.Design;
using Renvaren.UI.Voice;
using Enumerable = System.Linq.Enumerable;
using Color = Android.Graphics.Color;
using Point = System.Drawing.Point;

namespace Renvaren.UI.MonoDroid
{
	/// <summary>
	/// Main application.
	/// </summary>
	public class AppForm : ViewGroup, IVoiceControlContainer, IVoiceControlFocus
	{
		/// <summary>
		/// Selects what CreateAnimation builds. The "2nd" variants move the form underneath by a
		/// quarter of the parent width, and AppCloseAnimation fades out.
		/// </summary>
		private enum AnimationType
		{
			InAnimation,
			OutAnimation,
			InAnimation2nd,
			OutAnimation2nd,
			AppCloseAnimation
		}

		/// <summary>
		/// Which panel, if any, takes the whole width. OnMeasure and OnLayout read it, and border
		/// dragging is allowed only while it is None.
		/// </summary>
		private enum MaximizedPanel
		{
			None,
			Middle,
			Right
		}

		/// <summary>
		/// The singleton. CreateInstance sets it and CleanupInstance clears it.
		/// </summary>
		private static AppForm InstanceField;

		/// <summary>
		/// Size of _panels when HasMorePanels is true. Otherwise only one panel exists.
		/// </summary>
		const int PanelsCount = 3;
		/// <summary>
		/// Gap in pixels left between adjacent panels, through which the AppForm's own
		/// ListSeparator background shows.
		/// </summary>
		const int PanelsPadding = 1;
		/// <summary>
		/// Milliseconds used both for view animations and for the layout animator.
		/// </summary>
		const int AnimationDuration = 250;

		private ViewGroup[] _panels;
		private View _barBackground;
		private TextView _messageView;
		/// <summary>
		/// Height reserved at the top for the message strip. It is taken from the top window inset
		/// and reset to 0 by HideMessage.
		/// </summary>
		private int _messageViewHeight = 0;
		/// <summary>
		/// Panel count seen at the last OnSizeChanged. It starts at 1 and gates MinimizeFirstPanel
		/// and the unmaximize on resize.
		/// </summary>
		private int _lastPanelsCount = 1;
		private int HomeFormWidth;
		private int HomeFormThinWidth;
		private int MinPanelWidth;
		/// <summary>
		/// Width of the first panel set by dragging its border. A value of 0 or less makes
		/// FirstPanelWidth fall back to HomeFormWidth.
		/// </summary>
		internal int _width0;
		/// <summary>
		/// Width of the middle panel set by dragging. A value of 0 makes the measure code split the
		/// remaining space in half.
		/// </summary>
		internal int _width1;

		/// <summary>
		/// Distance a finger must move before the gesture counts as a drag, read from the platform
		/// view configuration.
		/// </summary>
		private int _touchSlop;
		/// <summary>
		/// Panel whose left border is being dragged. It is set on touch down when the touch is near
		/// a border and cleared on up, cancel or a mostly vertical move.
		/// </summary>
		private View _splitPanel;
		private Point _lastMotionPos;
		/// <summary>
		/// Layout animator value from 0 to 100. At 0 the panels sit at rest, and at 100 the newest
		/// panel is pushed fully off to the right. Showing a form runs 100 to 0, and closing runs 0
		/// to 100.
		/// </summary>
		private int _animationProgress;
		private ValueAnimator _layoutAnimator;
		/// <summary>
		/// Form waiting for the layout out-animation to end before CloseFormDidStop removes it.
		/// </summary>
		private BaseForm _closingForm;
		private MaximizedPanel _maximizedPanel;
		/// <summary>
		/// Open forms, kept free of duplicates by AddForm. It is created in Initialize, so the
		/// methods that read it need Initialize to have run.
		/// </summary>
		private List<BaseForm> _forms;
		private bool _hasVoiceFocus;
		private int _landscapePanelsCount;
		private int _portraitPanelsCount;
		private BaseForm _currentForm;

		/// <summary>
		/// Creates the singleton only once, so later calls do nothing. It also registers the
		/// instance as BaseWindow's popup view manager.
		/// </summary>
		public static void CreateInstance(Context context)
		{
			if (InstanceField == null)
			{
				InstanceField = new AppForm(context);
				BaseWindow.PopupViewManager = InstanceField;
			}
		}

		/// <summary>
		/// Unregisters the popup manager and drops the singleton, so Instance throws afterward
		/// until CreateInstance runs again.
		/// </summary>
		public static void CleanupInstance()
		{
			BaseWindow.PopupViewManager = null;
			InstanceField = null;
		}

		/// <summary>
		/// Throws when no instance exists. SafeInstance returns null in that case instead.
		/// </summary>
		public static AppForm Instance
		{
			get
			{
				if (InstanceField == null)
					throw new NullReferenceException("AppForm.CreateInstance was not called.");
				return InstanceField;
			}
		}

		public static AppForm SafeInstance
		{
			get { return InstanceField; }
		}

		public static bool InstanceExists
		{
			get { return InstanceField != null; }
		}

		/// <summary>
		/// Private so that instances come only from CreateInstance.
		/// </summary>
		private AppForm(Context context)
			: base(context)
		{
			// Resets BaseForm's static animation count, which the layout animator raises and
			// lowers around each run.
			BaseForm.ResetAnimationCount();

			ViewConfiguration configuration = ViewConfiguration.Get(context);
			// Kept for the touch-slop tests in OnInterceptTouchEvent and GetSplitPanel.
			_touchSlop = configuration.ScaledTouchSlop;
		}

		/// <summary>
		/// Reapplies the theme colours to the first added form (the one passed to RunApplication),
		/// the background, the title bar strip and, from API 21, the status bar. It needs
		/// Initialize to have created _forms.
		/// </summary>
		public void SetAppStyle()
		{
			if (_forms.Count > 0)
				_forms[0].SetAppColor();

			SetBackgroundColor(AppColors.ListSeparator);

			if (_barBackground != null)
				_barBackground.SetBackgroundColor(AppColors.TitleBackground);

			// From API 21 the window draws its own status bar background, so the translucent flag
			// is cleared before the colour is set.
			if ((int)Build.VERSION.SdkInt >= 21)
			{
				Window window = ((Android.App.Activity)Context).Window;
				window.ClearFlags(WindowManagerFlags.TranslucentStatus);
				window.AddFlags(WindowManagerFlags.DrawsSystemBarBackgrounds);

				Color color = AppColors.TitleBackground;
				float brightness = color.GetBrightness();

				// Caps the status bar lightness. For example, a title colour with brightness 0.8
				// is rebuilt with the same alpha, hue and saturation at 0.5, giving a darker bar.
				if (brightness > 0.5f)
				{
					brightness = 0.5f;

					var hue = color.GetHue();
					var saturation = color.GetSaturation();
					color = ColorConversion.HSLToColor(color.A, hue, saturation, brightness);
				}
				window.SetStatusBarColor(color);
			}
		}

		/// <summary>
		/// Shows application toast.
		/// </summary>
		public bool ShowToastInfo(string message, int timeout, string imageName, Action<object> clickHandler, object context)
		{
			// Passes the message to the toast service with a fixed 7000 timeout and Information
			// type. The service is disposed by the using block, and the method always returns
			// true.
			using (var toastInfoService = Platform.GetService<IToastInfoService>())
			{
				toastInfoService.Show(message, 7000, ToastInfoType.Information);
			}
			return true;
		}

		/// <summary>
		/// Counts the panels from screen size in inches. The longer side drives landscape and the
		/// shorter side drives portrait. For example, a 1920x1200 screen at 240 gives 8 by 5
		/// inches, so landscape gets 3 panels and portrait gets 2.
		/// </summary>
		public void Initialize()
		{
			var platform = Renvaren.UI.Platform.Instance;
			var physicalWidth = Math.Max(platform.ScreenWidth, platform.ScreenHeight);
			var physicalHeight = Math.Min(platform.ScreenWidth, platform.ScreenHeight);
			var widthInInches = physicalWidth / (float)platform.ScreenDensity;
			var heightInInches = physicalHeight / (float)platform.ScreenDensity;

			HomeFormWidth = Platform.Scale(AnimationDuration);
			HomeFormThinWidth = Platform.Scale(80);
			MinPanelWidth = Platform.Scale(200);
			_landscapePanelsCount = GetPanelsCount(widthInInches, physicalWidth);
			_portraitPanelsCount = GetPanelsCount(heightInInches, physicalHeight);

			// When either orientation allows more than one panel, all three panels and the title
			// bar strip are created, even though the current orientation may show only one.
			HasMorePanels = _landscapePanelsCount > 1 || _portraitPanelsCount > 1;
			if (HasMorePanels)
			{
				// Added before the panels so it draws beneath them. OnLayout sizes it to the top
				// 48 scaled units.
				_barBackground = new View(Context);
				_barBackground.SetBackgroundColor(AppColors.TitleBackground);
				AddView(_barBackground);
			}

			int panelsCount = HasMorePanels ? AppForm.PanelsCount : 1;
			_panels = new ViewGroup[panelsCount];
			for (int i = 0; i < panelsCount; i++)
			{
				// Each panel is a FrameLayout that stacks forms, so the last child added or
				// brought to front is the one on top.
				_panels[i] = new FrameLayout(Context);
				AddView(_panels[i]);
			}

			_forms = new List<BaseForm>();
			SetBackgroundColor(AppColors.ListSeparator);
		}

		#region Events

		/// <summary>
		/// Swallows all touch input while BaseForm reports an animation running.
		/// </summary>
		public override bool DispatchTouchEvent(MotionEvent e)
		{
			if (BaseForm.IsInAnimation)
				return true;

			return base.DispatchTouchEvent(e);
		}

		/// <summary>
		/// While a popup is open, every key goes to it, with focus moved into it first. Keys are
		/// ignored while an animation runs.
		/// </summary>
		public override bool DispatchKeyEvent(KeyEvent e)
		{
			if (BaseForm.IsInAnimation)
				return true;

			if (BaseWindow.CurrentPopup != null)
			{
				if (!BaseWindow.CurrentPopup.HasFocus)
					BaseWindow.CurrentPopup.RequestFocus(FocusSearchDirection.Down);
				BaseWindow.CurrentPopup.DispatchKeyEvent(e);
				return true;
			}

			return base.DispatchKeyEvent(e);
		}

		/// <summary>
		/// When a popup is attached to this view, accessibility services see only the popup's
		/// children.
		/// </summary>
		public override void AddChildrenForAccessibility(IList<View> outChildren)
		{
			View popup = BaseWindow.CurrentPopup;
			if (popup != null && popup.Parent == this)
			{
				popup.AddChildrenForAccessibility(outChildren);
				return;
			}

			base.AddChildrenForAccessibility(outChildren);
		}

		#endregion

		#region Helper methods

		/// <summary>
		/// Returns true if application has more workspaces.
		/// </summary>
		public bool HasMorePanels { get; private set; }

		/// <summary>
		/// Gets number of panels.
		/// </summary>
		public int GetPanelsCount()
		{
			// Picks the landscape or portrait count computed in Initialize from the current
			// display metrics. A square display counts as portrait.
			DisplayMetrics displayMetrics = Context.Resources.DisplayMetrics;
			int width = displayMetrics.WidthPixels;
			int height = displayMetrics.HeightPixels;
			if (width > height)
				return _landscapePanelsCount;

			return _portraitPanelsCount;
		}

		/// <summary>
		/// Returns 3 for at least 6 inches and 1024 px, and 2 for more than 4 inches and 640 px.
		/// For example, a 1024x600 screen at 160 gives 3 in landscape (6.4 inches), but 1 in
		/// portrait, since 3.75 inches is not over 4.
		/// </summary>
		private int GetPanelsCount(float inchSize, int pixelSize)
		{
			if (inchSize >= 6.0f && pixelSize >= 1024)
				return 3;
			if (inchSize > 4.0f && pixelSize > 640)
				return 2;
			return 1;
		}

		/// <summary>
		/// Runs application with home form.
		/// </summary>
		public void RunApplication(BaseForm form)
		{
			// The home form fills panel 0 and is recorded in _forms, and the layout is redone.
			_panels[0].AddView(form, new ViewGroup.LayoutParams(ViewGroup.LayoutParams.MatchParent, ViewGroup.LayoutParams.MatchParent));

			AddForm(form);
			RequestLayout();
		}

		/// <summary>
		/// Clears any maximize, then sets Middle or Right when the form is a direct child of panel
		/// 1 or 2. It returns false for null, for a form in panel 0, or for a single-panel app,
		/// where nothing changes.
		/// </summary>
		public bool MaximizeForm(BaseForm form)
		{
			bool result = false;
			if (HasMorePanels)
			{
				_maximizedPanel = MaximizedPanel.None;
				if (form != null)
				{
					if (_panels[1].IndexOfChild(form) >= 0)
					{
						_maximizedPanel = MaximizedPanel.Middle;
						result = true;
					}
					else if (_panels[2].IndexOfChild(form) >= 0)
					{
						_maximizedPanel = MaximizedPanel.Right;
						result = true;
					}
				}

				RequestLayout();
			}

			return result;
		}

		/// <summary>
		/// Shows or hides a form. With several panels, a modal form goes into a popup dialog. A
		/// non-modal form goes into the panel named by its PlacementPolicy. A single-panel app
		/// always uses panel 0.
		/// </summary>
		public void ShowForm(BaseForm form, bool show, bool modal)
		{
			ViewGroup viewGroup;
			bool animate;

			#region PlacementPolicy and CloseVisible

			if (HasMorePanels)
			{
				if (modal)
				{
					if (show)
					{
						// A view can have only one parent, so the form is detached before the
						// dialog takes it as content.
						if (((View)form).Parent != null)
						{
							((ViewGroup)((View)form).Parent).RemoveView(form);
						}

						var popupWindow = new PopupDialogAppForm(Context, form);

						// Dismissing can be vetoed by the form, and the later dismiss handler
						// closes the form.
						popupWindow.DismissEvent += _popupWindow_DismissEvent;

						popupWindow.DismissingEvent += _popupWindow_DismissingEvent;

						popupWindow.Show();

						// Kept so that a later hide call for this form can dismiss the dialog.
						form.OwnerWindow = popupWindow;
					}
					else
					{
						var popupWindow = form.OwnerWindow;
						if (popupWindow != null)
							popupWindow.Dismiss();
					}
					return;
				}
				else
				{
					// The numeric PlacementPolicy indexes _panels directly, so its values must be
					// 0, 1 or 2.
					int panelId = (int)form.PlacementPolicy;
					viewGroup = _panels[panelId];                    
					// A form opened into the maximized panel inherits the maximize if it allows
					// one. Otherwise, unless the form itself is maximized, the first maximized
					// open form is unmaximized and the panel layout returns to normal.
					if (((panelId == 1 && _maximizedPanel == MaximizedPanel.Middle) || (panelId == 2 && _maximizedPanel == MaximizedPanel.Right)) && form.CanMaximize)
					{
						form._Maximized = true;
					}
					else if (!form._Maximized)
					{
						foreach (BaseForm openedForm in _forms)
						{
							if (openedForm._Maximized)
							{
								openedForm._Maximized = false;
								break;
							}
						}
						_maximizedPanel = MaximizedPanel.None;
					}

					if (show)
					{
						// The close button shows for the right panel, on a platform that is not
						// multi-panel, when only one panel fits, or when the form stacks over
						// another form in its panel. A form alone in panel 0 or 1 of a multi-panel
						// layout has no close button.
						form.IsCloseVisible = panelId > 1 || !Renvaren.UI.Platform.Instance.IsMultiPanel || GetPanelsCount() == 1 || (viewGroup.ChildCount > 0 && ((View)form).Parent != viewGroup);
						viewGroup.Visibility = ViewStates.Visible;
					}
				}

			}
			else
			{
				viewGroup = _panels[0];
			}
			#endregion

			// Animates only when the form allows it and either one panel is shown, the target
			// panel is empty, or the target is the right panel. A form stacked into panel 0 or 1
			// appears without animation.
			animate = form.Animate && (GetPanelsCount() == 1 || viewGroup.ChildCount == 0 || viewGroup == _panels[PanelsCount - 1]);

			if (show)
			{
				// Moves the form between panels when it already sits in a different one.
				if (((View)form).Parent != null && ((View)form).Parent != viewGroup)
				{
					((ViewGroup)((View)form).Parent).RemoveView(form);
				}
				if (((View)form).Parent != viewGroup)
				{
					viewGroup.AddView(form, new ViewGroup.LayoutParams(ViewGroup.LayoutParams.MatchParent, ViewGroup.LayoutParams.MatchParent));
				}
				if (animate)
				{
					StartInAnimation(form);
				}
				AddForm(form);
				// Reapplies the maximize so that _maximizedPanel matches the panel the form now
				// occupies.
				if (form._Maximized)
					MaximizeForm(form);
				((View)form).BringToFront();
			}
			else
			{
				// A disposed form skips the out-animation and is removed at once.
				animate &= !form.IsDisposed;

				if (animate)
				{
					StartOutAnimation(form);
				}
				else
				{
					CloseFormDidStop(form);
				}
			}
		}

		/// <summary>
		/// Vetoes dismissal when the form hides its close button or refuses to close. An exception
		/// from CanClose is ignored, which leaves Cancel unchanged.
		/// </summary>
		private void _popupWindow_DismissingEvent(object sender, CancelEventArgs e)
		{	
			var form = (sender as PopupDialogAppForm).Form;			
			
			try
			{
				if (form != null)
				{
					e.Cancel = (!form.IsCloseVisible) || (!form.CanClose());
				}
			}
			catch
			{
				
			}
		}

		/// <summary>
		/// Detaches itself, then removes the modal form from its parent, closes it and raises its
		/// OnClosed.
		/// </summary>
		private void _popupWindow_DismissEvent(object sender, EventArgs e)
		{
			var popupWindow = sender as PopupDialogAppForm;
			popupWindow.DismissEvent -= _popupWindow_DismissEvent;

			var form = popupWindow.Form;													
			
			try
			{
				if (form != null)
				{
					form.RemoveFromParent();
					form.InternalClose();
					form.OnClosed();
					form = null;
				}
			}
			catch
			{

			}	
		}

		/// <summary>
		/// Final step of closing, reached either directly or after an animation ends. It removes
		/// the form from its panel and from _forms, then calls OnClosed.
		/// </summary>
		internal void CloseFormDidStop(BaseForm closingForm)
		{
			if (closingForm != null)
			{
				if (!closingForm.IsDisposed)
					closingForm.ClearAnimation();

				if (HasMorePanels)
				{
					ViewGroup parent = closingForm.Parent as ViewGroup;
					if (parent != null)
					{
						parent.RemoveView(closingForm);
						// An emptied panel is hidden and any maximize is dropped. Otherwise the
						// form now on top is shown, inherits the maximize, and loses its close
						// button when it is alone in the middle panel of a multi-panel layout,
						// matching the rule in ShowForm.
						if (parent.ChildCount == 0)
						{
							parent.Visibility = ViewStates.Gone;
							_maximizedPanel = MaximizedPanel.None;
						}
						else
						{
							BaseForm topForm = (BaseForm)parent.GetChildAt(parent.ChildCount - 1);
							topForm.Visibility = ViewStates.Visible;
							if (_maximizedPanel != MaximizedPanel.None)
							{
								topForm._Maximized = true;
							}
							if (parent == _panels[1] && parent.ChildCount == 1 && GetPanelsCount() > 1)
							{
								topForm.IsCloseVisible = false;
							}
						}
					}
				}
				else
				{
					_panels[0].RemoveView(closingForm);
				}

				RemoveForm(closingForm);
				closingForm.OnClosed();
			}                        
			closingForm = null;
		}

		/// <summary>
		/// Ignores a form that is already listed, so repeated ShowForm calls keep one entry.
		/// </summary>
		private void AddForm(BaseForm form)
		{
			if (_forms.IndexOf(form) == -1)
				_forms.Add(form);
		}

		public void RemoveForm(BaseForm form)
		{
			_forms.Remove(form);
		}

		/// <summary>
		/// Handles a back-style close request. With a current form, it tries to close it (unless
		/// the form stack is empty or the form is modal with its close hidden) and always reports
		/// true. Without one, it returns true only when the main form refuses to close.
		/// </summary>
		public bool CloseForm()
		{
			if (Form != null)
			{
				if (!BaseForm.IsFormStackEmpty)
				{
					if (Form.IsCloseVisible || !Form.IsModal)
					{
						Form.TryClose();
					}
				}
				return true;
			}


			var form = FormFactory.MainForm;
			if (form != null && !form.TryClose())
				return true;

			return false;
		}

		/// <summary>
		/// Setting this moves voice focus. The old current form (or the main form when none is set)
		/// loses it, and the new one takes the AppForm's own voice-focus flag.
		/// </summary>
		public BaseForm Form
		{
			get { return _currentForm; }
			set
			{
				var currentForm = GetVoiceCurrentForm(true);
				if (currentForm != null)
					((IVoiceControlFocus)currentForm).HasVoiceFocus = false;

				_currentForm = value;

				currentForm = GetVoiceCurrentForm(true);
				if (currentForm != null)
					((IVoiceControlFocus)currentForm).HasVoiceFocus = ((IVoiceControlFocus)this).HasVoiceFocus;
			}
		}

		#endregion

		#region Events

		/// <summary>
		/// Measures every child at an exact size. The panels get the height left under the message
		/// strip, and the popup gets the full specs. The reported height adds the strip back.
		/// </summary>
		protected override void OnMeasure(int widthMeasureSpec, int heightMeasureSpec)
		{
			int width = MeasureSpec.GetSize(widthMeasureSpec);
			int height = MeasureSpec.GetSize(heightMeasureSpec) - _messageViewHeight;

			int fullWidthSpec = MeasureSpec.MakeMeasureSpec(width, MeasureSpecMode.Exactly);
			int fullHeightSpec = MeasureSpec.MakeMeasureSpec(height, MeasureSpecMode.Exactly);

			if (_messageView != null && _messageView.Visibility != ViewStates.Gone)
				_messageView.Measure(fullWidthSpec, MeasureSpec.MakeMeasureSpec(_messageViewHeight, MeasureSpecMode.Exactly));

			View popup = BaseWindow.CurrentPopup;
			if (popup != null)
				popup.Measure(widthMeasureSpec, heightMeasureSpec);

			int panelsCount = GetPanelsCount();
			if (HasMorePanels)
			{
				// With one panel on screen, every panel is measured full size, because OnLayout
				// slides them side by side.
				if (panelsCount == 1)
				{
					_panels[0].Measure(fullWidthSpec, fullHeightSpec);
					_panels[1].Measure(fullWidthSpec, fullHeightSpec);
					_panels[2].Measure(fullWidthSpec, fullHeightSpec);
				}
				else if (_panels[2].ChildCount == 0)
				{
					if (_panels[1].ChildCount == 0)
					{
						_panels[0].Measure(fullWidthSpec, fullHeightSpec);
					}
					else if (_maximizedPanel == MaximizedPanel.Middle)
					{
						_panels[1].Measure(fullWidthSpec, fullHeightSpec);
					}
					else
					{
						// Two panels: the first is capped so the second keeps MinPanelWidth. For
						// example, with width 1000, MinPanelWidth 200 and first 250, the second
						// gets 749. A first width of 900 would be capped to 800, leaving 199.
						int firstPanelWidth = FirstPanelWidth;
						if (firstPanelWidth > (width - MinPanelWidth))
							firstPanelWidth = width - MinPanelWidth;
						_panels[0].Measure(MeasureSpec.MakeMeasureSpec(firstPanelWidth, MeasureSpecMode.Exactly), fullHeightSpec);
						_panels[1].Measure(MeasureSpec.MakeMeasureSpec(width - firstPanelWidth - PanelsPadding, MeasureSpecMode.Exactly), fullHeightSpec);
					}
				}
				else if (_maximizedPanel == MaximizedPanel.Right)
				{
					_panels[2].Measure(fullWidthSpec, fullHeightSpec);
				}
				else if (_maximizedPanel == MaximizedPanel.Middle && _panels[1].ChildCount != 0)
				{
					_panels[1].Measure(fullWidthSpec, fullHeightSpec);
				}
				else
				{
					int firstPanelWidth = FirstPanelWidth;
					if (_panels[1].ChildCount == 0)
					{
						if (firstPanelWidth > (width - MinPanelWidth))
							firstPanelWidth = width - MinPanelWidth;
						_panels[0].Measure(MeasureSpec.MakeMeasureSpec(firstPanelWidth, MeasureSpecMode.Exactly), fullHeightSpec);
						_panels[2].Measure(MeasureSpec.MakeMeasureSpec(width - firstPanelWidth - PanelsPadding, MeasureSpecMode.Exactly), fullHeightSpec);
					}
					else if (panelsCount == 3)
					{
						// Three panels: the first is capped so two minimum panels and two gaps
						// still fit. For example, with width 1200 and first 300, remainder is 898,
						// the middle gets 449 (or the dragged _width1 capped at 698), and the
						// right gets the rest.
						if (firstPanelWidth > (width - 2 * (MinPanelWidth + PanelsPadding)))
							firstPanelWidth = width - 2 * (MinPanelWidth + PanelsPadding);
						int remainder = width - firstPanelWidth - 2 * PanelsPadding;
						int secondPanelWidth = _width1 > 0 ? _width1 : remainder / 2;
						if (secondPanelWidth > (remainder - MinPanelWidth))
							secondPanelWidth = remainder - MinPanelWidth;
						_panels[0].Measure(MeasureSpec.MakeMeasureSpec(firstPanelWidth, MeasureSpecMode.Exactly), fullHeightSpec);
						_panels[1].Measure(MeasureSpec.MakeMeasureSpec(secondPanelWidth, MeasureSpecMode.Exactly), fullHeightSpec);
						_panels[2].Measure(MeasureSpec.MakeMeasureSpec(remainder - secondPanelWidth, MeasureSpecMode.Exactly), fullHeightSpec);
					}
					else
					{
						// Two panels with the right panel open: panel 0 sits off screen and is not
						// measured here. The middle panel defaults to half the width minus the
						// gap, and the right panel gets the rest.
						int secondPanelWidth = _width1 > 0 ? _width1 : width / 2;
						if (secondPanelWidth > (width - MinPanelWidth))
							secondPanelWidth = width - MinPanelWidth;
						_panels[1].Measure(MeasureSpec.MakeMeasureSpec(secondPanelWidth - PanelsPadding, MeasureSpecMode.Exactly), fullHeightSpec);
						_panels[2].Measure(MeasureSpec.MakeMeasureSpec(width - secondPanelWidth, MeasureSpecMode.Exactly), fullHeightSpec);
					}
				}
			}
			else
			{
				_panels[0].Measure(fullWidthSpec, fullHeightSpec);
			}

			SetMeasuredDimension(width, height + _messageViewHeight);
		}

		/// <summary>
		/// The thin width applies when panel 0 holds only the main form and ThinHomeForm is set.
		/// Otherwise it uses the dragged _width0, or HomeFormWidth when none is set.
		/// </summary>
		private int FirstPanelWidth
		{
			get
			{
				var panel0 = _panels[0];
				if (panel0.ChildCount == 1 && panel0.GetChildAt(0) == FormFactory.MainForm && Renvaren.UI.FormFactory.ThinHomeForm)
					return HomeFormThinWidth;
				if (_width0 <= 0)
					return HomeFormWidth;
				return _width0;
			}
		}

		/// <summary>
		/// Acts only when several panels were last seen, the middle panel is visible, and the
		/// requested state differs from the current one. In that case it updates the global flag,
		/// the main form and the layout.
		/// </summary>
		internal void MinimizeFirstPanel(bool minimized)
		{
			if (_lastPanelsCount > 1 && _panels[1].Visibility == ViewStates.Visible && minimized != Renvaren.UI.FormFactory.ThinHomeForm)
			{
				Renvaren.UI.FormFactory.ThinHomeForm = minimized;
				FormFactory.MainForm.IsThin = minimized;
				RequestLayout();
			}
		}

		/// <summary>
		/// Places the strip, the popup and the panels. Hidden panels are parked just off screen, to
		/// the left or right, and MeasureHiddenIfNeeded keeps their size current so they are ready
		/// to slide in during animations.
		/// </summary>
		protected override void OnLayout(bool changed, int l, int t, int r, int b)
		{
			int topOffset = 0;
			if (_messageView != null && _messageView.Visibility != ViewStates.Gone)
			{
				_messageView.Layout(0, 0, r - l, _messageViewHeight);
				topOffset = _messageViewHeight;
			}


			View popup = BaseWindow.CurrentPopup;
			if (popup != null)
				popup.Layout(l, t, r, b);

			int panelsCount = GetPanelsCount();
			if (HasMorePanels)
			{
				int width = r - l;
				int height = b - t;
				int fullPanelsHeight = height - topOffset;
				// With one panel on screen, the topmost non-empty panel fills the view and the
				// panel before it waits on the left for the slide animation.
				if (panelsCount == 1)
				{
					if (_panels[2].ChildCount == 0)
					{
						if (_panels[1].ChildCount == 0)
						{
							_panels[0].Visibility = ViewStates.Visible;
							_panels[1].Visibility = ViewStates.Gone;
							_panels[2].Visibility = ViewStates.Gone;

							_panels[0].Layout(0, topOffset, width, height);
							MeasureHiddenIfNeeded(_panels[1], width, fullPanelsHeight);
							_panels[1].Layout(width, topOffset, 2 * width, height);
							MeasureHiddenIfNeeded(_panels[2], width, fullPanelsHeight);
							_panels[2].Layout(2 * width, topOffset, 3 * width, height);
						}
						else
						{
							_panels[0].Visibility = _animationProgress == 0 ? ViewStates.Gone : ViewStates.Visible;
							_panels[1].Visibility = ViewStates.Visible;
							_panels[2].Visibility = ViewStates.Gone;
							// For example, with width 800 and progress 40, panel 1 starts at 320.
							// offset0 is 800*(100-60/4)/100 = 680, so panel 0 spans -120 to 680
							// and moves at a quarter of the speed. At progress 0, panel 0 is off
							// screen and gone.
							int offset = width * _animationProgress / 100;
							int offset0 = _animationProgress > 0 ? width * (100 - (100 - _animationProgress) / 4) / 100 : 0;
							MeasureHiddenIfNeeded(_panels[0], width, fullPanelsHeight);
							_panels[0].Layout(offset0 - width, topOffset, offset0, height);
							_panels[1].Layout(offset, topOffset, offset + width, height);
							MeasureHiddenIfNeeded(_panels[2], width, fullPanelsHeight);
							_panels[2].Layout(width, topOffset, 2 * width, height);
						}
					}
					else
					{
						_panels[0].Visibility = ViewStates.Gone;
						_panels[1].Visibility = _animationProgress == 0 ? ViewStates.Gone : ViewStates.Visible;
						_panels[2].Visibility = ViewStates.Visible;
						int offset = width * _animationProgress / 100;
						int offset1 = _animationProgress > 0 ? width * (100 - (100 - _animationProgress) / 4) / 100 : 0;
						MeasureHiddenIfNeeded(_panels[0], width, fullPanelsHeight);
						_panels[0].Layout(-2 * width, topOffset, -width, height);
						MeasureHiddenIfNeeded(_panels[1], width, fullPanelsHeight);
						_panels[1].Layout(offset1 - width, topOffset, offset1, height);
						_panels[2].Layout(offset, topOffset, offset + width, height);
					}
				}
				else if (_panels[2].ChildCount == 0)
				{
					_panels[2].Visibility = ViewStates.Gone;
					if (_panels[1].ChildCount == 0)
					{
						_panels[0].Visibility = ViewStates.Visible;
						_panels[1].Visibility = ViewStates.Gone;

						_panels[0].Layout(0, topOffset, width, height);
						MeasureHiddenIfNeeded(_panels[1], width, fullPanelsHeight);
						_panels[1].Layout(width, topOffset, 2 * width, height);
						MeasureHiddenIfNeeded(_panels[2], width, fullPanelsHeight);
						_panels[2].Layout(2 * width, topOffset, 3 * width, height);
					}
					else
					{
						_panels[1].Visibility = ViewStates.Visible;
						if (_maximizedPanel == MaximizedPanel.Middle)
						{
							_panels[0].Visibility = ViewStates.Gone;
							MeasureHiddenIfNeeded(_panels[0], width, fullPanelsHeight);
							_panels[0].Layout(-width, topOffset, 0, height);
							_panels[1].Layout(0, topOffset, width, height);
							MeasureHiddenIfNeeded(_panels[2], width, fullPanelsHeight);
							_panels[2].Layout(width, topOffset, 2 * width, height);
						}
						else
						{
							_panels[0].Visibility = ViewStates.Visible;
							int firstPanelWidth = FirstPanelWidth;
							if (firstPanelWidth > (width - MinPanelWidth))
								firstPanelWidth = width - MinPanelWidth;
							// Progress widens panel 0 over the middle panel. For example, with
							// width 1000, first 250 and progress 50, offset is 625, so panel 0 is
							// remeasured to 625 and panel 1 keeps 749 but starts at 626, sliding
							// off to the right.
							int offset = firstPanelWidth + (width - firstPanelWidth) * _animationProgress / 100;
							if (_animationProgress > 0)
								_panels[0].Measure(MeasureSpec.MakeMeasureSpec(offset, MeasureSpecMode.Exactly), MeasureSpec.MakeMeasureSpec(height - topOffset, MeasureSpecMode.Exactly));
							_panels[0].Layout(0, topOffset, offset, height);
							offset += PanelsPadding;
							int secondWidth = width - firstPanelWidth - PanelsPadding;
							_panels[1].Layout(offset, topOffset, offset + secondWidth, height);
							MeasureHiddenIfNeeded(_panels[2], width, fullPanelsHeight);
							_panels[2].Layout(width, topOffset, 2 * width, height);
						}
					}
				}
				else if (_maximizedPanel == MaximizedPanel.Right)
				{
					_panels[0].Visibility = ViewStates.Gone;
					_panels[1].Visibility = ViewStates.Gone;
					_panels[2].Visibility = ViewStates.Visible;
					MeasureHiddenIfNeeded(_panels[0], width, fullPanelsHeight);
					_panels[0].Layout(-2 * width, topOffset, -width, height);
					MeasureHiddenIfNeeded(_panels[1], width, fullPanelsHeight);
					_panels[1].Layout(-width, topOffset, 0, height);
					_panels[2].Layout(0, topOffset, width, height);
				}
				else if (_maximizedPanel == MaximizedPanel.Middle && _panels[1].ChildCount != 0)
				{
					_panels[0].Visibility = ViewStates.Gone;
					_panels[1].Visibility = ViewStates.Visible;
					_panels[2].Visibility = ViewStates.Gone;
					MeasureHiddenIfNeeded(_panels[0], width, fullPanelsHeight);
					_panels[0].Layout(-width, topOffset, 0, height);
					_panels[1].Layout(0, topOffset, width, height);
					MeasureHiddenIfNeeded(_panels[2], width, fullPanelsHeight);
					_panels[2].Layout(width, topOffset, 2 * width, height);
				}
				else
				{
					int firstPanelWidth = FirstPanelWidth;
					_panels[2].Visibility = ViewStates.Visible;
					if (_panels[1].ChildCount == 0)
					{
						_panels[0].Visibility = ViewStates.Visible;
						_panels[1].Visibility = ViewStates.Gone;
						if (firstPanelWidth > (width - MinPanelWidth))
							firstPanelWidth = width - MinPanelWidth;
						int offset = firstPanelWidth + (width - firstPanelWidth) * _animationProgress / 100;
						if (_animationProgress > 0)
							_panels[0].Measure(MeasureSpec.MakeMeasureSpec(offset, MeasureSpecMode.Exactly), MeasureSpec.MakeMeasureSpec(height - topOffset, MeasureSpecMode.Exactly));
						_panels[0].Layout(0, topOffset, offset, height);
						offset += PanelsPadding;
						int secondWidth = width - firstPanelWidth - PanelsPadding;
						_panels[2].Layout(offset, topOffset, offset + secondWidth, height);
					}
					else if (panelsCount == 3)
					{
						_panels[0].Visibility = ViewStates.Visible;
						_panels[1].Visibility = ViewStates.Visible;
						bool changePanel0Width = false;
						// When the first panel is wider than two minimum panels allow, its excess
						// is removed gradually as progress falls to 0. Progress also pushes panel
						// 2 right by panel2Width*progress/100, and panel 1 is remeasured to fill
						// the space.
						int currentMaxPanel0Width = width - 2 * (MinPanelWidth + PanelsPadding);
						if (firstPanelWidth > currentMaxPanel0Width)
						{
							int needToChange = firstPanelWidth - currentMaxPanel0Width;
							firstPanelWidth -= needToChange * (100 - _animationProgress) / 100;
							changePanel0Width = true;
						}
						int offset1 = firstPanelWidth + PanelsPadding;
						int remainder = width - offset1 - PanelsPadding;
						int panel1Width = _width1 > 0 ? _width1 : remainder / 2;
						if (panel1Width > (remainder - MinPanelWidth))
							panel1Width = remainder - MinPanelWidth;
						int panel2Width = remainder - panel1Width;
						int offset2 = offset1 + panel1Width + PanelsPadding + panel2Width * _animationProgress / 100;
						if (changePanel0Width)
							_panels[0].Measure(MeasureSpec.MakeMeasureSpec(firstPanelWidth, MeasureSpecMode.Exactly), MeasureSpec.MakeMeasureSpec(height - topOffset, MeasureSpecMode.Exactly));
						if (_animationProgress > 0)
							_panels[1].Measure(MeasureSpec.MakeMeasureSpec(offset2 - offset1 - PanelsPadding, MeasureSpecMode.Exactly), MeasureSpec.MakeMeasureSpec(height - topOffset, MeasureSpecMode.Exactly));
						_panels[0].Layout(0, topOffset, firstPanelWidth, height);
						_panels[1].Layout(offset1, topOffset, offset2 - PanelsPadding, height);
						_panels[2].Layout(offset2, topOffset, offset2 + panel2Width, height);
					}
					else
					{
						// Two panels with the right one open: panels 1 and 2 show and panel 0
						// waits on the left. For example, with width 1000, first 250, second 500
						// and progress 40, panel 0 spans -151 to 99, panel 1 spans 100 to 699, and
						// panel 2 starts at 700.
						_panels[0].Visibility = _animationProgress == 0 ? ViewStates.Gone : ViewStates.Visible;
						_panels[1].Visibility = ViewStates.Visible;
						if (firstPanelWidth > (width - MinPanelWidth))
							firstPanelWidth = width - MinPanelWidth;
						int secondPanelWidth = _width1 > 0 ? _width1 : width / 2;
						if (secondPanelWidth > (width - MinPanelWidth))
							secondPanelWidth = width - MinPanelWidth;
						int thirdPanelWidth = width - secondPanelWidth;
						int offset0 = firstPanelWidth * _animationProgress / 100;
						int offset1 = secondPanelWidth + thirdPanelWidth * _animationProgress / 100;
						MeasureHiddenIfNeeded(_panels[0], firstPanelWidth, fullPanelsHeight);
						_panels[0].Layout(offset0 - PanelsPadding - firstPanelWidth, topOffset, offset0 - PanelsPadding, height);
						if (_animationProgress > 0)
							_panels[1].Measure(MeasureSpec.MakeMeasureSpec(offset1 - offset0 - PanelsPadding, MeasureSpecMode.Exactly), MeasureSpec.MakeMeasureSpec(height - topOffset, MeasureSpecMode.Exactly));
						_panels[1].Layout(offset0, topOffset, offset1 - PanelsPadding, height);
						_panels[2].Layout(offset1, topOffset, offset1 + thirdPanelWidth, height);
					}
				}
				// The home form is drawn thin only while the middle panel shows next to it.
				var panel0 = _panels[0];
				if (panel0.ChildCount == 1 && panel0.GetChildAt(0) == FormFactory.MainForm)
				{
					if (panelsCount > 1 && _panels[1].Visibility == ViewStates.Visible)
						FormFactory.MainForm.IsThin = Renvaren.UI.FormFactory.ThinHomeForm;
					else
						FormFactory.MainForm.IsThin = false;
				}
			}
			else
			{
				_panels[0].Layout(0, topOffset, r - l, b - t);
			}

			// The bar strip covers the top 48 scaled units under the message strip, and the panels
			// draw over it.
			if (_barBackground != null)
				_barBackground.Layout(0, topOffset, r - l, topOffset + Platform.Scale(48));
		}

		/// <summary>
		/// On a real size change after leaving multi-panel mode, maximized forms are restored. When
		/// the panel count changes, close-button visibility of every non-main form is recomputed.
		/// </summary>
		protected override void OnSizeChanged(int w, int h, int oldw, int oldh)
		{
			base.OnSizeChanged(w, h, oldw, oldh);
			if (w != oldw || h != oldh)
			{
				if (_lastPanelsCount > 1 && !Renvaren.UI.Platform.Instance.IsMultiPanel)
				{
					_forms.ForEach(delegate (BaseForm f)
					{
						if (f.IsMaximized)
							f.Maximize(false, false);
					});
				}
			}

			var panelsCount = GetPanelsCount();
			if (_lastPanelsCount != panelsCount)
			{
				_lastPanelsCount = panelsCount;
				foreach (var form in _forms)
				{
					if (form != FormFactory.MainForm)
					{
						var firstView = form.GetView(0);
						// Forms with several views, or whose first view is a detail or splitter
						// view, always show close. The others follow the same rule as ShowForm.
						if (form.ViewCount > 1 || firstView is IDetailView || firstView is ISplitterView)
							form.IsCloseVisible = true;
						else
							form.IsCloseVisible = panelsCount == 1 || !Renvaren.UI.Platform.Instance.IsMultiPanel || ((ViewGroup)form.Parent).ChildCount > 1;
					}
				}
			}
		}

		/// <summary>
		/// Watches for border drags only at rest with several panels, no maximize and no popup.
		/// Touch down records the position and looks for a border near it. A mostly horizontal move
		/// past the slop takes over the gesture, and a mostly vertical one abandons it.
		/// </summary>
		public override bool OnInterceptTouchEvent(MotionEvent ev)
		{
			if (HasMorePanels && GetPanelsCount() > 1 && _maximizedPanel == MaximizedPanel.None
				&& BaseWindow.CurrentPopup == null)
			{
				switch (ev.ActionMasked)
				{
					case MotionEventActions.Down:
						_lastMotionPos = new Point((int)ev.GetX(), (int)ev.GetY());
						_splitPanel = GetSplitPanel(_lastMotionPos);
						return false;
					case MotionEventActions.Move:
						if (_splitPanel != null)
						{
							int x = (int)ev.GetX();
							int xDiff = Math.Abs(x - _lastMotionPos.X);
							int y = (int)ev.GetY();
							int yDiff = Math.Abs(y - _lastMotionPos.Y);
							if (xDiff > _touchSlop || yDiff > _touchSlop)
							{
								if (xDiff > yDiff)
								{
									_lastMotionPos = new Point(x, y);
									RequestDisallowInterceptTouchEvent(true);
									return true;
								}
								else
								{
									_splitPanel = null;
								}
							}
							else
							{
								// While still under the slop, the children keep receiving the
								// events.
								return false;
							}
						}
						break;
					case MotionEventActions.Up:
					case MotionEventActions.Cancel:
						_splitPanel = null;
						break;
				}
			}

			return base.OnInterceptTouchEvent(ev);
		}

		/// <summary>
		/// Resizes during a drag. expectedLeft is how far the finger sits left of the dragged
		/// panel's border, and the dragged panel may not shrink below its minimum. The panel to its
		/// left gives up the same width, down to its own minimum, and the result is stored in
		/// _width0 or _width1.
		/// </summary>
		public override bool OnTouchEvent(MotionEvent e)
		{
			if (_splitPanel != null)
			{
				switch (e.ActionMasked)
				{
					case MotionEventActions.Down:
						return true;
					case MotionEventActions.Move:
						// For example, with a border at 301, panel width 449 and finger at 251,
						// expectedLeft is 50 and the panel would grow to 499. If panel 0 is 300
						// wide, _width0 becomes 250.
						int expectedLeft = _splitPanel.Left - (int)e.GetX();
						int currentWidth = _splitPanel.Width;
						int expectedWidth = currentWidth + expectedLeft;
						int minWidth = (_splitPanel == _panels[0]) ? HomeFormThinWidth : MinPanelWidth;
						if (expectedWidth < minWidth)
							expectedWidth = minWidth;
						expectedLeft = expectedWidth - currentWidth;
						// Index of the visible panel just left of the dragged one. For example,
						// with all three visible and panel 2 dragged, this gives 1. With panel 0
						// gone, counting starts at panel 1 and the skipped panel is added back,
						// which again gives 1.
						int splitterId = _panels.Skip(_panels[0].Visibility == ViewStates.Gone ? 1 : 0).
								TakeWhile(k => k.Visibility == ViewStates.Visible && k != _splitPanel).Count() - 1
								+ (_panels[0].Visibility == ViewStates.Gone ? 1 : 0);
						ViewGroup p = _panels[splitterId];
						minWidth = (splitterId == 0) ? HomeFormThinWidth : MinPanelWidth;
						int width = p.Width;
						if (expectedLeft > 0 && (width - expectedLeft) < minWidth)
							expectedLeft = width - minWidth;
						if (splitterId == 0)
						{
							_width0 = width - expectedLeft;
							// The home form turns thin once the first panel is dragged to
							// MinPanelWidth or narrower.
							Renvaren.UI.FormFactory.ThinHomeForm = _width0 <= MinPanelWidth;
						}
						else
						{
							_width1 = width - expectedLeft;
						}
						RequestLayout();
						return true;
					case MotionEventActions.Up:
					case MotionEventActions.Cancel:
						_splitPanel = null;
						break;
				}
			}

			return base.OnTouchEvent(e);
		}

		/// <summary>
		/// Returns the first visible panel after panel 0 whose left border lies between one slop
		/// before it and one slop after it (two slops for panel 2). A visible panel must lie to its
		/// left. Otherwise it returns null.
		/// </summary>
		private View GetSplitPanel(Point e)
		{
			int x = e.X;
			bool insideLeftPanel = false;

			View panel = null;
			int panelId = 0;
			foreach (ViewGroup p in _panels)
			{
				if (p.Visibility == ViewStates.Visible)
				{
					int offset = (panelId > 1 ? 2 : 1) * _touchSlop;
					if (panelId > 0 && x > p.Left - _touchSlop && x < p.Left + offset)
					{
						if (insideLeftPanel)
						{
							panel = p;
						}
						break;
					}

					insideLeftPanel = true;
				}
				panelId++;
			}

			return panel;
		}

		/// <summary>
		/// Remeasures a gone view only when it has a pending layout request and its size differs,
		/// so that its off-screen layout uses current dimensions.
		/// </summary>
		private void MeasureHiddenIfNeeded(View view, int width, int height)
		{
			if (view.Visibility == ViewStates.Gone && view.IsLayoutRequested)
			{
				if (view.MeasuredWidth != width || view.MeasuredHeight != height)
				{
					view.Measure(MeasureSpec.MakeMeasureSpec(width, MeasureSpecMode.Exactly),
						MeasureSpec.MakeMeasureSpec(height, MeasureSpecMode.Exactly));
				}
			}
		}

		/// <summary>
		/// Translations are fractions of the parent width. In slides from the right edge and Out
		/// slides to it. The 2nd variants move by a quarter to the left, and AppCloseAnimation
		/// fades and holds its end state.
		/// </summary>
		private Animation CreateAnimation(AnimationType type)
		{
			Animation anim = null;
			switch (type)
			{
				case AnimationType.InAnimation:
					anim = new TranslateAnimation(
						Dimension.RelativeToParent, 1.0f,
						Dimension.RelativeToParent, 0.0f,
						Dimension.RelativeToParent, 0.0f,
						Dimension.RelativeToParent, 0.0f);
					break;
				case AnimationType.OutAnimation:
					anim = new TranslateAnimation(
						Dimension.RelativeToParent, 0.0f,
						Dimension.RelativeToParent, 1.0f,
						Dimension.RelativeToParent, 0.0f,
						Dimension.RelativeToParent, 0.0f);
					break;
				case AnimationType.InAnimation2nd:
					anim = new TranslateAnimation(
						Dimension.RelativeToParent, -0.25f,
						Dimension.RelativeToParent, 0.0f,
						Dimension.RelativeToParent, 0.0f,
						Dimension.RelativeToParent, 0.0f);
					break;
				case AnimationType.OutAnimation2nd:
					anim = new TranslateAnimation(
						Dimension.RelativeToParent, 0.0f,
						Dimension.RelativeToParent, -0.25f,
						Dimension.RelativeToParent, 0.0f,
						Dimension.RelativeToParent, 0.0f);
					break;
				case AnimationType.AppCloseAnimation:
					anim = new AlphaAnimation(1, 0) { FillAfter = true };
					break;
				default:
					return null;
			}
			anim.Duration = AnimationDuration;
			return anim;
		}

		/// <summary>
		/// With several panels, a form that opens alone in a panel other than that of its
		/// ActualForm (or with no ActualForm) slides in through the layout animator. Otherwise view
		/// animations run: on one panel the underlying form shifts a quarter left while the new
		/// form slides in from the right.
		/// </summary>
		private void StartInAnimation(BaseForm form)
		{
			BaseForm actualAppForm = form.ActualForm;
			if (HasMorePanels)
			{
				if (actualAppForm == null || ((View)form).Parent != ((View)actualAppForm).Parent && ((ViewGroup)((View)form).Parent).ChildCount < 2)
				{
					// End runs before the old handlers are detached, so its end handler still
					// finishes any pending close and resets progress.
					if (_layoutAnimator != null)
						RemoveLayoutAnimator();
					_layoutAnimator = CreateLayoutAnimator(100, 0);
					_layoutAnimator.Start();

					return;
				}
			}
			if (form != actualAppForm)
			{

				if (GetPanelsCount() == 1 && actualAppForm != null)
				{
					Animation outAnimation = ((View)actualAppForm).Animation;
					if (outAnimation != null)
					{
						((View)actualAppForm).ClearAnimation();
						outAnimation.Dispose();
					}
					Animation appCloseAnimation = CreateAnimation(AnimationType.OutAnimation2nd);
					((View)actualAppForm).Visibility = ViewStates.Visible;
					actualAppForm.StartFormAnimation(appCloseAnimation, actualAppForm.OnShowOutAnimationEnd);
				}

				((View)form).ClearAnimation();
				Animation inAnimation = CreateAnimation(AnimationType.InAnimation);
				form.StartFormAnimation(inAnimation, form.OnShowInAnimationEnd);
			}

		}

		/// <summary>
		/// Raises BaseForm's animation count while the layout animator runs.
		/// </summary>
		private void OnLayoutAnimatorStart(object sender, EventArgs e)
		{
			BaseForm.UpdateAnimationsCount(true);
		}

		/// <summary>
		/// Lowers the count, finishes a close that waited on this animation, and returns the layout
		/// to rest with progress 0.
		/// </summary>
		private void OnLayoutAnimatorEnd(object sender, EventArgs e)
		{
			BaseForm.UpdateAnimationsCount(false);

			if (_closingForm != null)
			{
				BaseForm form = _closingForm;
				_closingForm = null;
				CloseFormDidStop(form);
			}
			_animationProgress = 0;
		}

		/// <summary>
		/// Stores each frame's value and relays out, which moves the panels.
		/// </summary>
		private void OnLayoutAnimatorUpdate(object sender, ValueAnimator.AnimatorUpdateEventArgs e)
		{
			Java.Lang.Number progress = e.Animation.AnimatedValue as Java.Lang.Number;
			if (progress != null)
			{
				_animationProgress = progress.IntValue();
				RequestLayout();
			}
		}

		/// <summary>
		/// Mirror of StartInAnimation. The main form is removed at once, a form alone in its own
		/// panel slides out through the layout animator, and otherwise view animations slide it out
		/// to the right.
		/// </summary>
		private void StartOutAnimation(BaseForm form)
		{
			BaseForm actualAppForm = form.ActualForm;
			if (form == FormFactory.MainForm)
			{
				CloseFormDidStop(form);
				return;
			}
			else
			{
				if (HasMorePanels)
				{
					if (actualAppForm == null || ((View)form).Parent != ((View)actualAppForm).Parent && ((ViewGroup)((View)form).Parent).ChildCount < 2)
					{
						if (_layoutAnimator != null)
							RemoveLayoutAnimator();
						// CloseFormDidStop runs for this form when the animator ends.
						_closingForm = form;
						_layoutAnimator = CreateLayoutAnimator(0, 100);
						_layoutAnimator.Start();

						return;
					}
				}
			}
			if (GetPanelsCount() == 1 && actualAppForm != null)
			{
				Animation outAnimation = ((View)actualAppForm).Animation;
				if (outAnimation != null)
				{
					((View)actualAppForm).ClearAnimation();
					outAnimation.Dispose();
				}
				// On one panel, the form underneath slides back in from a quarter left.
				Animation appCloseAnimation = CreateAnimation(AnimationType.InAnimation2nd);
				((View)actualAppForm).Visibility = ViewStates.Visible;
				actualAppForm.StartFormAnimation(appCloseAnimation, actualAppForm.OnHideInAnimationEnd);
			}

			((View)form).ClearAnimation();
			((View)form).BringToFront();
			// The closing form is brought to front so that it stays above the form revealed under
			// it while it slides away.
			Animation inAnimation = CreateAnimation(AnimationType.OutAnimation);
			form.StartFormAnimation(inAnimation, form.OnHideOutAnimationEnd);
		}

		/// <summary>
		/// Counts 0 to 100 or 100 to 0 over AnimationDuration. The start, update and end handlers
		/// drive the animation count and the layout.
		/// </summary>
		private ValueAnimator CreateLayoutAnimator(int start, int end)
		{
			ValueAnimator layoutAnimator = ValueAnimator.OfInt(start, end);
			layoutAnimator.SetDuration(AnimationDuration);
			layoutAnimator.AnimationStart += OnLayoutAnimatorStart;
			layoutAnimator.Update += OnLayoutAnimatorUpdate;
			layoutAnimator.AnimationEnd += OnLayoutAnimatorEnd;
			return layoutAnimator;
		}

		/// <summary>
		/// Clears the field first, ends the animator, detaches its handlers and disposes it.
		/// </summary>
		private void RemoveLayoutAnimator()
		{
			ValueAnimator layoutAnimator = _layoutAnimator;
			_layoutAnimator = null;
			layoutAnimator.End();
			layoutAnimator.AnimationStart -= OnLayoutAnimatorStart;
			layoutAnimator.Update -= OnLayoutAnimatorUpdate;
			layoutAnimator.AnimationEnd -= OnLayoutAnimatorEnd;
			layoutAnimator.Dispose();
		}

		#endregion

		#region Toast

		/// <summary>
		/// From API 16 only. It creates the strip once, shows the text (null becomes empty) and
		/// schedules a hide after duration ms when duration is positive. The fullscreen flags free
		/// the status bar area, whose inset height the strip then takes.
		/// </summary>
		public void ShowMessage(string message, int duration)
		{
			if ((int)Build.VERSION.SdkInt >= 16)
			{
				if (_messageView == null)
				{
					_messageView = new TextView(Context);
					_messageView.Gravity = GravityFlags.Center;
					_messageView.SetTextSize(ComplexUnitType.Sp, 12);
					_messageView.SetTypeface(FontFactory.Default, TypefaceStyle.Normal);
					_messageView.SetSingleLine(true);
					AddView(_messageView);
				}

				_messageView.SetBackgroundColor(AppColors.TitleBackground);
				_messageView.SetTextColor(AppColors.TitleForeground);
				_messageView.Visibility = ViewStates.Visible;
				_messageView.Text = message ?? string.Empty;

				if (duration > 0)
				{
					PostDelayed(delegate () { HideMessage(); }, duration);
				}

				StatusBarVisibility visibility = SystemUiVisibility;
				visibility |= (StatusBarVisibility)(SystemUiFlags.Fullscreen | SystemUiFlags.LayoutFullscreen | SystemUiFlags.LayoutStable);
				SystemUiVisibility = visibility;
			}
		}

		/// <summary>
		/// Clears the fullscreen flags, asks for fresh insets, hides the strip and drops its
		/// reserved height.
		/// </summary>
		public void HideMessage()
		{
			if ((int)Build.VERSION.SdkInt >= 16)
			{
				StatusBarVisibility visibility = SystemUiVisibility;
				visibility &= ~(StatusBarVisibility)(SystemUiFlags.Fullscreen | SystemUiFlags.LayoutFullscreen | SystemUiFlags.LayoutStable);
				SystemUiVisibility = visibility;
				Android.Support.V4.View.ViewCompat.RequestApplyInsets(this);

				if (_messageView != null)
					_messageView.Visibility = ViewStates.Gone;
				_messageViewHeight = 0;
			}
		}

		/// <summary>
		/// Changes only the text of a strip that already exists. It neither shows nor creates one.
		/// </summary>
		public void SetMessage(string message)
		{
			if ((int)Build.VERSION.SdkInt >= 16 && _messageView != null)
				_messageView.Text = message ?? string.Empty;
		}

		/// <summary>
		/// On API 16 to 19, the top inset becomes the strip height and the insets are consumed
		/// here.
		/// </summary>
		[Obsolete("deprecated")]
		protected override bool FitSystemWindows(Rect insets)
		{
			if ((int)Build.VERSION.SdkInt >= 16 && (int)Build.VERSION.SdkInt < 20)
			{
				_messageViewHeight = insets.Top;
				return true;
			}

			return base.FitSystemWindows(insets);
		}

		/// <summary>
		/// Stores the top system inset as the strip height and consumes the insets, so the children
		/// do not apply them again.
		/// </summary>
		public override WindowInsets OnApplyWindowInsets(WindowInsets insets)
		{
			if (insets.HasSystemWindowInsets)
			{
				_messageViewHeight = insets.SystemWindowInsetTop;
				return insets.ConsumeSystemWindowInsets();
			}

			return base.OnApplyWindowInsets(insets);
		}

		/// <summary>
		/// When the window returns while the strip is showing, the fullscreen flags are set again
		/// so that the strip keeps the status bar area.
		/// </summary>
		protected override void OnWindowVisibilityChanged(ViewStates visibility)
		{
			if (visibility == ViewStates.Visible && _messageView != null && _messageView.Visibility == ViewStates.Visible)
			{
				StatusBarVisibility vis = SystemUiVisibility;
				vis |= (StatusBarVisibility)(SystemUiFlags.Fullscreen | SystemUiFlags.LayoutFullscreen | SystemUiFlags.LayoutStable);
				SystemUiVisibility = vis;
			}

			base.OnWindowVisibilityChanged(visibility);
		}

		#endregion

		#region IVoiceControlFocus Members

		/// <summary>
		/// Changing the flag passes it to the current form, or to the main form when none is set.
		/// </summary>
		bool IVoiceControlFocus.HasVoiceFocus
		{
			get
			{
				return _hasVoiceFocus;
			}
			set
			{
				if (_hasVoiceFocus != value)
				{
					_hasVoiceFocus = value;
					var currentForm = GetVoiceCurrentForm(true);
					if (currentForm != null)
						((IVoiceControlFocus)currentForm).HasVoiceFocus = value;
				}
			}
		}

		bool IVoiceControlFocus.IsVoiceFocusable
		{
			get { return true; }
		}

		public event EventHandler VoiceFocusGainedExternally;

		/// <summary>
		/// Shifts the child's rectangle by the form's Top and Left within its parent. It returns
		/// null when there is no form or no rectangle.
		/// </summary>
		VoiceControlRectangle IVoiceControlFocus.GetVoiceFocusedRect()
		{
			var currentForm = GetVoiceCurrentForm(true);
			if (currentForm != null)
			{
				var childRect = ((IVoiceControlFocus)currentForm).GetVoiceFocusedRect();
				if (childRect != null)
				{
					childRect.Top += ((View)(object)currentForm).Top;
					childRect.Left += ((View)(object)currentForm).Left;
					return childRect;
				}
			}
			
			return null;
		}

		#endregion

		#region IVoiceControlContainer Members
        
		/// <summary>
		/// Like the voice methods below, this forwards to the current form or to the main form, and
		/// shows a toast and returns a null or false result when neither exists.
		/// </summary>
		IVoiceControlItem IVoiceControlContainer.VoiceFocusedItem
		{
			get
			{
				var currentForm = GetVoiceCurrentForm(true);
				if (currentForm != null)
					return currentForm.VoiceFocusedItem;

				AlertNoForm();
				return null;
			}
		}


		/// <summary>
		/// Forwards the focus move. It returns false and shows the toast when no form exists.
		/// </summary>
		bool IVoiceControlContainer.MoveVoiceFocus(bool forward, bool restart)
		{
			var currentForm = GetVoiceCurrentForm(true);

			if (currentForm != null)
				return currentForm.MoveVoiceFocus(forward, restart);

			AlertNoForm();
			return false;
		}

		/// <summary>
		/// Opens the item through the current or main form.
		/// </summary>
		bool IVoiceControlContainer.OpenVoiceFocusItem(IVoiceControlItem item)
		{
			var currentForm = GetVoiceCurrentForm(true);
            
			if (currentForm != null)
				return currentForm.OpenVoiceFocusItem(item);

			AlertNoForm();
			return false;
		}

		/// <summary>
		/// Closes only a form showing its close button. The main form counts as handled even when
		/// TryClose refuses.
		/// </summary>
		bool IVoiceControlContainer.CloseCurrentVoiceForm()
		{
			var form = Form ?? FormFactory.MainForm;
			if (form != null && form.IsCloseVisible)
				return form.TryClose() || form == FormFactory.MainForm;

			AlertNoForm();
			return false;
		}

		/// <summary>
		/// Returns the commands of the current or main form, or null after the toast.
		/// </summary>
		string[] IVoiceControlContainer.CurrentVoiceFormCommands
		{
			get
			{
				var currentForm = GetVoiceCurrentForm(true);
				if (currentForm != null)
					return currentForm.CurrentVoiceFormCommands;

				AlertNoForm();
				return null;
			}
		}

		/// <summary>
		/// Runs the command on the current or main form.
		/// </summary>
		bool IVoiceControlContainer.ExecuteVoiceFormCommand(string commandLabel)
		{
			var currentForm = GetVoiceCurrentForm(true);
			if (currentForm != null)
				return currentForm.ExecuteVoiceFormCommand(commandLabel);

			AlertNoForm();
			return false;
		}

		/// <summary>
		/// Starts the search on the current or main form.
		/// </summary>
		bool IVoiceControlContainer.StartVoiceSearch(string searchText)
		{
			var currentForm = GetVoiceCurrentForm(true);
			if (currentForm != null)
				return currentForm.StartVoiceSearch(searchText);

			AlertNoForm();
			return false;
		}

		#endregion

		/// <summary>
		/// Returns Form, or the main form when Form is null and includeMainForm is true. Every
		/// caller in this class passes true.
		/// </summary>
		private IVoiceControlContainer GetVoiceCurrentForm(bool includeMainForm)
		{
			var form = Form;
			if (form == null && includeMainForm)
				form = FormFactory.MainForm;

			return form;
		}

		/// <summary>
		/// Long toast shown by the voice methods when they find no form.
		/// </summary>
		private void AlertNoForm()
		{
			Toast.MakeText(Context, "No actual form found", ToastLength.Long).Show();
		}

		/// <summary>
		/// Dialog hosting a modal form. It is wide when the form shows two views, and it can be
		/// cancelled only when the form shows its close button. It keeps the form so the dismiss
		/// handlers can reach it.
		/// </summary>
		private class PopupDialogAppForm : PopupDialog
		{
			public PopupDialogAppForm(Context context, BaseForm form) : base(context, false)
			{
				if (form.ShowTwoViews)
				{
					Style = Design.DialogWide;
				}

				if (form.IsCloseVisible)
				{
					SetCancelable(true);
				}
				else
				{
					SetCancelable(false);
				}

				SetContentView(form);
				Form = form;
			}

			public BaseForm Form { get; private set; }
		}
	}
}
