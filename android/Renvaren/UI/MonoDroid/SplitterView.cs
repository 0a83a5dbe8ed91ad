/*
 * Arranges two child panels either side by side or one above the other, separated by a one-pixel
 * splitter view. OnMeasure sizes the first panel from a relative split fraction, or from an even
 * share of the application's panel count when no fraction is set, and gives the second panel the
 * rest; OnLayout then places the children from those measured sizes. Collapsing a panel hides it
 * and the splitter. Caption and filter-group queries go to the first panel only. Voice-control
 * focus and commands are routed to the panel chosen by _voiceFocusIndex, which panel events and
 * collapsing can move.
 */
using System;
using Android.Content;
using Android.Util;
using Android.Views;
using Android.OS;
using Android.Widget;
using Renvaren.Controls.CommonControls;

namespace Renvaren.UI.MonoDroid
{
	public class SplitterView : ViewGroupEx, ISplitterView, IView, IFilterGroupView, IVoiceControlContainer, IVoiceControlFocus
	{
		private View _panel1;
		private View _panel2;
		private View _splitter;
		private bool _panel1Hidden;
		private bool _panel2Hidden;
		/// <summary>
		/// Fraction of the width (side by side) or height (stacked) given to the first panel; NaN
		/// means no explicit position.
		/// </summary>
		private double _splitPos = double.NaN;

		public IForm Form { get; set; }

		public SplitterView(Context context) : base(context)
		{
			// The splitter is created here and added first, so the panels added later by
			// InsertView follow it among the children.
			_splitter = new View(context);
			_splitter.SetBackgroundColor(Design.AppColors.ListSeparator);
			AddView(_splitter);
		}
		/// <summary>
		/// Used by the Xamarin runtime to wrap an existing Java peer; it creates no splitter.
		/// </summary>
		protected SplitterView(IntPtr javaReference, Android.Runtime.JniHandleOwnership transfer) : base(javaReference, transfer)
		{
		}

		/// <summary>
		/// Event handlers are detached before each panel is disposed so a disposed panel cannot
		/// call back into this view; only the first panel carries the caption subscription.
		/// </summary>
		protected override void Dispose(bool disposing)
		{
			if (disposing)
			{
				if (_panel1 != null)
				{
					IFilterGroupView filterGroupView = _panel1 as IFilterGroupView;
					if (filterGroupView != null)
						filterGroupView.CaptionFilterGroupChanged -= OnCaptionFilterGroupChanged;

					RegisterVoiceFocusGainedExternallyHandler(_panel1, false);
					RemoveViewInLayout(_panel1);
					_panel1.Dispose();
					_panel1 = null;
				}
				if (_panel2 != null)
				{
					RegisterVoiceFocusGainedExternallyHandler(_panel2, false);
					RemoveViewInLayout(_panel2);
					_panel2.Dispose();
					_panel2 = null;
				}
				if (_splitter != null)
				{
					RemoveViewInLayout(_splitter);
					_splitter.Dispose();
					_splitter = null;
				}
			}
			base.Dispose(disposing);
		}

		public View FirstPanel
		{
			get { return _panel1; }
		}

		public View SecondPanel
		{
			get { return _panel2; }
		}

		protected override void OnMeasure(int widthMeasureSpec, int heightMeasureSpec)
		{
			MeasureSpecMode wMode = MeasureSpec.GetMode(widthMeasureSpec);
			int wSize = MeasureSpec.GetSize (widthMeasureSpec);
			MeasureSpecMode hMode = MeasureSpec.GetMode(heightMeasureSpec);
			int hSize = MeasureSpec.GetSize (heightMeasureSpec);

			int x1 = 0;
			int y1 = 0;
			// When IsVertical is true the split runs along x, with the first panel on the left;
			// otherwise it runs along y, with the first panel on top.
			if (IsVertical)
			{
				if (!_panel1Hidden)
				{
					if (!_panel2Hidden)
					{
						// Example: wSize 1000 and a panel count of 3 gives 333; a count of 1 is
						// raised to 2, giving 500; a split position of 0.4 gives 400.
						if (double.IsNaN(_splitPos))
							x1 = wSize / Math.Max(AppForm.Instance.GetPanelsCount(), 2);
                        else
							x1 = (int)(wSize * _splitPos);
					}
					else
						x1 = wSize;
					// If the first panel is missing, x1 is still used to size the splitter and the
					// second panel.
					if (_panel1 != null)
						_panel1.Measure(MeasureSpec.MakeMeasureSpec(x1, wMode), heightMeasureSpec);
					if (!_panel2Hidden)
					{
						// The splitter always takes exactly one pixel, and x1 grows by one, so
						// with x1 = 400 the second panel gets 1000 - 401 = 599; with the first
						// panel collapsed x1 stays 0 and the second panel gets the full width.
						_splitter.Measure (MeasureSpec.MakeMeasureSpec (1, MeasureSpecMode.Exactly), heightMeasureSpec);
						x1 = x1 + 1;
					}
				}
				if (_panel2 != null && !_panel2Hidden)
					_panel2.Measure(MeasureSpec.MakeMeasureSpec(wSize - x1, wMode), heightMeasureSpec);
			}
			else
			{
                // Same logic as the side-by-side branch, applied to heights.
                if (!_panel1Hidden)
				{
					if (!_panel2Hidden)
					{
                        if (double.IsNaN(_splitPos))
							y1 = hSize / Math.Max(AppForm.Instance.GetPanelsCount(), 2);
						else
							y1 = (int)(hSize * _splitPos);
					}
					else
						y1 = hSize;
					if (_panel1 != null)
						_panel1.Measure(widthMeasureSpec, MeasureSpec.MakeMeasureSpec(y1, hMode));
					if (!_panel2Hidden)
					{
						_splitter.Measure (widthMeasureSpec, MeasureSpec.MakeMeasureSpec (1, MeasureSpecMode.Exactly));
						y1 = y1 + 1;
					}
				}
				if (_panel2 != null && !_panel2Hidden)
					_panel2.Measure(widthMeasureSpec, MeasureSpec.MakeMeasureSpec(hSize - y1, hMode));
			}

			base.OnMeasure(widthMeasureSpec, heightMeasureSpec);
		}

		protected override void OnLayout(bool changed, int l, int t, int r, int b)
		{
			int width = r - l;
			int height = b - t;

			// Positions come from the measured sizes found in OnMeasure, so OnMeasure must run
			// first.
			if (IsVertical)
			{
				int x = 0;
				if (!_panel1Hidden)
				{
					if (_panel1 != null)
						_panel1.Layout (0, 0, x = _panel1.MeasuredWidth, _panel1.MeasuredHeight);
					if (!_panel2Hidden)
						_splitter.Layout (x, 0, x = x + 1, height);
				}
				if (_panel2 != null && !_panel2Hidden)
					_panel2.Layout(x, 0, width, height);
			}
			else
			{
				int y = 0;
				if (!_panel1Hidden)
				{
					if (_panel1 != null)
						_panel1.Layout(0, 0, _panel1.MeasuredWidth, y = _panel1.MeasuredHeight);
					if (!_panel2Hidden) 
						_splitter.Layout (0, y, width, y = y + 1);
				}
				if (_panel2 != null && !_panel2Hidden)
					_panel2.Layout(0, y, width, height);
			}
		}

        private bool _isVertical;
        /// <summary>
        /// Defaults to false, which stacks the panels; a change requests a new layout.
        /// </summary>
        public bool IsVertical
        {
            get { return _isVertical; }
            set
            {
                if (value != _isVertical)
                {
                    _isVertical = value;
                    RequestLayout();
                }
            }
        }
		/// <summary>
		/// Collapsing hides the first panel and the splitter. If the first panel held voice focus
		/// and the second is visible, focus moves to the second panel and inherits this container's
		/// focus state.
		/// </summary>
		public bool IsFirstCollapsed
        { 
            get { return _panel1Hidden; }
			set { 
				if (_panel1Hidden != value) {
					_panel1Hidden = value;
					if (_panel1 != null)
						_panel1.Visibility = value ? ViewStates.Gone : ViewStates.Visible;
					_splitter.Visibility = value ? ViewStates.Gone : ViewStates.Visible;
					if (_panel1Hidden && _voiceFocusIndex == 0 && !_panel2Hidden)
					{
						_voiceFocusIndex = 1;
						SetViewHasVoiceFocus(_panel1, false);
						SetViewHasVoiceFocus(_panel2, ((IVoiceControlFocus)this).HasVoiceFocus);
					}
				}
			}
        }
		/// <summary>
		/// Mirror of IsFirstCollapsed: voice focus moves back to the first panel when the second is
		/// collapsed while holding it.
		/// </summary>
		public bool IsSecondCollapsed
        {
            get { return _panel2Hidden; }
			set { 
				if (_panel2Hidden != value) {
					_panel2Hidden = value;
					if (_panel2 != null)
						_panel2.Visibility = value ? ViewStates.Gone : ViewStates.Visible;
					_splitter.Visibility = value ? ViewStates.Gone : ViewStates.Visible;
					if (_panel2Hidden && _voiceFocusIndex == 1 && !_panel1Hidden)
					{
						_voiceFocusIndex = 0;
						SetViewHasVoiceFocus(_panel1, ((IVoiceControlFocus)this).HasVoiceFocus);
						SetViewHasVoiceFocus(_panel2, false);
					}
				}
			}
        }

		/// <summary>
		/// Because NaN never equals itself, assigning NaN always requests a layout.
		/// </summary>
		public double RelativeSplitPosition
		{
			get { return _splitPos; }
			set
			{
				if (value != _splitPos)
				{
					_splitPos = value;
					RequestLayout();
				}
			}
		}
		/// <summary>
		/// Replaces one panel. The old panel's event subscriptions and voice focus are cleared, and
		/// the new panel gets focus only if its slot is the focused one and this container is
		/// focused. The cast throws if the view is not an Android View.
		/// </summary>
		public void InsertView(bool first, IView view)
		{
			View v = (View)view;
			if (first)
			{
				IFilterGroupView filterGroupView = _panel1 as IFilterGroupView;
				if (filterGroupView != null)
					filterGroupView.CaptionFilterGroupChanged -= OnCaptionFilterGroupChanged;

				RegisterVoiceFocusGainedExternallyHandler(_panel1, false);
				SetViewHasVoiceFocus(_panel1, false);
				_panel1 = v;
				filterGroupView = _panel1 as IFilterGroupView;
				if (filterGroupView != null)
					filterGroupView.CaptionFilterGroupChanged += OnCaptionFilterGroupChanged;

				SetViewHasVoiceFocus(_panel1, _voiceFocusIndex == 0 && ((IVoiceControlFocus)this).HasVoiceFocus);
				RegisterVoiceFocusGainedExternallyHandler(_panel1, true);
			}
			else
			{
				RegisterVoiceFocusGainedExternallyHandler(_panel2, false);
				SetViewHasVoiceFocus(_panel2, false);
				_panel2 = v;
				SetViewHasVoiceFocus(_panel2, _voiceFocusIndex == 1 && ((IVoiceControlFocus)this).HasVoiceFocus);
				RegisterVoiceFocusGainedExternallyHandler(_panel2, true);
			}
			AddView(v);
		}

		/// <summary>
		/// Index 0 means the first panel and any other index means the second; the getter returns
		/// null if the panel does not implement IView.
		/// </summary>
		public IView this[int index] 
		{
			get 
			{ 
				View v = index == 0 ? _panel1 : _panel2;
				return v as IView;
			}
			set { InsertView(index == 0, value); }
		}

		/// <summary>
		/// Taken from the first panel only; null when that panel is not a filter-group view.
		/// </summary>
		public string Caption
		{
			get
			{
				IFilterGroupView filterGroupView = _panel1 as IFilterGroupView;
				if (filterGroupView != null)
					return filterGroupView.Caption;
				return null;
			}
		}

		/// <summary>
		/// Raised with this view as sender whenever the first panel raises its own caption event.
		/// </summary>
		public event EventHandler CaptionFilterGroupChanged;

		public FilterGroup FilterGroup
		{
			get
			{
				IFilterGroupView filterGroupView = _panel1 as IFilterGroupView;
				if (filterGroupView != null)
					return filterGroupView.FilterGroup;
				return null;
			}
		}

		public void RaiseFilterChanged()
		{
			IFilterGroupView filterGroupView = _panel1 as IFilterGroupView;
			if (filterGroupView != null)
				filterGroupView.RaiseFilterChanged();
		}

		private void OnCaptionFilterGroupChanged(object sender, EventArgs e)
		{
			if (CaptionFilterGroupChanged != null)
				CaptionFilterGroupChanged(this, EventArgs.Empty);
		}

		private bool _hasVoiceFocus;
		/// <summary>
		/// Only the panel at _voiceFocusIndex is told of the change; the other panel's flag is
		/// cleared by InsertView, collapsing, or the external-focus handler.
		/// </summary>
		bool IVoiceControlFocus.HasVoiceFocus
		{
			get { return _hasVoiceFocus; }
			set 
			{
				if (_hasVoiceFocus != value)
				{
					_hasVoiceFocus = value;
					IVoiceControlFocus focusedPanel = VoiceFocusedPanel as IVoiceControlFocus;
					if (focusedPanel != null)
						focusedPanel.HasVoiceFocus = _hasVoiceFocus;
				}
			}
		}

		bool IVoiceControlFocus.IsVoiceFocusable
		{
			get { return true; }
		}

		public event EventHandler VoiceFocusGainedExternally;

		/// <summary>
		/// The panel's rectangle is shifted by the panel's offset within this view and changed in
		/// place. Example: second panel at Left 401 and rect.Left 10 gives 411.
		/// </summary>
		VoiceControlRectangle IVoiceControlFocus.GetVoiceFocusedRect()
		{
			View focusedPanel = VoiceFocusedPanel;
			IVoiceControlFocus focusedView = focusedPanel as IVoiceControlFocus;
			if (focusedView != null)
			{
				VoiceControlRectangle rect = focusedView.GetVoiceFocusedRect();
				if (rect != null)
				{
					rect.Top += focusedPanel.Top;
					rect.Left += focusedPanel.Left;
					return rect;
				}
			}
			return null;
		}

		IVoiceControlItem IVoiceControlContainer.VoiceFocusedItem
		{
			get
			{
				View focusedPanel = VoiceFocusedPanel;
				IVoiceControlContainer focusedContainer = focusedPanel as IVoiceControlContainer;
				if (focusedContainer != null)
					return focusedContainer.VoiceFocusedItem;
				return null;
			}
		}

		/// <summary>
		/// Returns false when the focused panel is missing or is not a voice-control container.
		/// </summary>
		bool IVoiceControlContainer.MoveVoiceFocus(bool forward, bool restart)
		{
			View focusedPanel = VoiceFocusedPanel;
			IVoiceControlContainer focusedContainer = focusedPanel as IVoiceControlContainer;
			return (focusedContainer != null && focusedContainer.MoveVoiceFocus(forward, restart));
		}

		bool IVoiceControlContainer.OpenVoiceFocusItem(IVoiceControlItem item)
		{
			View focusedPanel = VoiceFocusedPanel;
			IVoiceControlContainer focusedContainer = focusedPanel as IVoiceControlContainer;
			return (focusedContainer != null && focusedContainer.OpenVoiceFocusItem(item));
		}

		/// <summary>
		/// Form-level voice commands are not handled at this level: the methods and property below
		/// return false or null.
		/// </summary>
		bool IVoiceControlContainer.CloseCurrentVoiceForm()
		{
			return false;
		}

		string[] IVoiceControlContainer.CurrentVoiceFormCommands
		{
			get { return null; }
		}

		bool IVoiceControlContainer.ExecuteVoiceFormCommand(string commandLabel)
		{
			return false;
		}

		bool IVoiceControlContainer.StartVoiceSearch(string searchText)
		{
			return false;
		}

		/// <summary>
		/// Views that do not implement IVoiceControlFocus are skipped, so null is accepted.
		/// </summary>
		private void RegisterVoiceFocusGainedExternallyHandler(View view, bool register)
		{
			IVoiceControlFocus focusedView = view as IVoiceControlFocus;
			if (focusedView != null)
			{
				if (register)
					focusedView.VoiceFocusGainedExternally += OnVoiceFocusGainedExternally;
				else
					focusedView.VoiceFocusGainedExternally -= OnVoiceFocusGainedExternally;
			}
		}

		/// <summary>
		/// A panel took voice focus on its own. If this container is already focused, the panels'
		/// flags are swapped at once. Otherwise only the index is stored and this view raises its
		/// own event; the panel flags are set later when HasVoiceFocus becomes true. A sender other
		/// than either panel is ignored.
		/// </summary>
		private void OnVoiceFocusGainedExternally(object sender, EventArgs e)
		{
			int newFocusIndex = -1;
			if (sender == _panel1)
				newFocusIndex = 0;
			else if (sender == _panel2)
				newFocusIndex = 1;
			if (newFocusIndex >= 0 && (newFocusIndex != _voiceFocusIndex || !((IVoiceControlFocus)this).HasVoiceFocus))
			{
				_voiceFocusIndex = newFocusIndex;
				if (((IVoiceControlFocus)this).HasVoiceFocus)
				{
					SetViewHasVoiceFocus(_panel1, _voiceFocusIndex == 0);
					SetViewHasVoiceFocus(_panel2, _voiceFocusIndex == 1);
				}
				else
				{
					if (VoiceFocusGainedExternally != null)
						VoiceFocusGainedExternally(this, EventArgs.Empty);
				}
			}
		}

		private void SetViewHasVoiceFocus(View view, bool hasFocus)
		{
			IVoiceControlFocus viewFocus = view as IVoiceControlFocus;
			if (viewFocus != null)
				viewFocus.HasVoiceFocus = hasFocus;
		}

		/// <summary>
		/// 0 selects the first panel and 1 the second; the default is 0.
		/// </summary>
		private int _voiceFocusIndex;

		/// <summary>
		/// Returns null for any index other than 0 or 1, which makes every voice call above report
		/// nothing.
		/// </summary>
		private View VoiceFocusedPanel
		{
			get
			{
                if (_voiceFocusIndex == 0)
					return _panel1;
				if (_voiceFocusIndex == 1)
					return _panel2;
				return null;
			}
		}
	}
}
