/*
 * A custom Android view group that works as a title bar: a title view in the middle, optional back
 * and expand buttons on the left, and a secondary plus a primary command button (or a background
 * progress indicator in the primary's place) on the right. Each command becomes an image button
 * when the image provider returns a bitmap for its name, and a text button otherwise. Button
 * clicks raise the matching event or run the command. OnMeasure shares the width out to the side
 * controls first and gives the title what remains, and OnLayout places the title by its alignment
 * between the left and right groups. Taps on the bar itself go through a GestureDetector and raise
 * NavigationBarClicked with a single or double flag.
 */
using System;
using Android.Content;
using Android.Graphics;
using Android.Runtime;
using Android.Views;
using Android.Widget;
using Android.Util;
using System.Drawing;
using Color = Android.Graphics.Color;
using Size = System.Drawing.Size;

namespace Renvaren.UI.MonoDroid
{
	/// <summary>
	/// Implements both gesture listener interfaces so the detector built in the constructor can
	/// call back into this same instance.
	/// </summary>
	public class NavigationBar : ViewGroup, GestureDetector.IOnDoubleTapListener, GestureDetector.IOnGestureListener
	{	
		private TitleView _titleView;
		private View _primaryButton;
		private View _secondaryButton;
		private View _backButton;
		/// <summary>
		/// While set, this indicator takes the primary button's slot and the primary button stays
		/// Gone.
		/// </summary>
		private BackgroundProgress _bkgProgress;
		private Paint.Align _titleAlignment;
		private ImageView _expandButton;
		private GestureDetector _gestureDetector;
		private ICommand _primaryCommand;
		private ICommand _secondaryCommand;
		private Color _backgroundColor;
		/// <summary>
		/// Left inset that OnMeasure and OnLayout use in place of the left group's width when there
		/// is neither a back nor an expand button.
		/// </summary>
		private int _titlePadding;
		/// <summary>
		/// Chooses between Expand.png and Collapse.png for the expand button.
		/// </summary>
		private bool _isExpanded;

		public NavigationBar(Context context): base(context)
		{
			_titleAlignment = Paint.Align.Center;
			_titlePadding = Platform.Scale(4);

			Color fgColor = Design.AppColors.TitleForeground;
			_titleView = new TitleView(context) { TitleColor = fgColor, SubtitleColor = fgColor };
			AddView(_titleView);
			// Starts expanded, which matches the Expand.png image that IsExpandVisible gives a
			// newly created expand button.
			_isExpanded = true;

			// OnTouchEvent forwards every touch to this detector, which reports taps back through
			// the explicit interface methods below.
			_gestureDetector = new GestureDetector(Context, this);
		}

		protected NavigationBar(IntPtr javaReference, JniHandleOwnership transfer) : base(javaReference, transfer)
		{
		}

		/// <summary>
		/// Click handlers are removed before each child is disposed, so no disposed view is left
		/// pointing at this bar. The progress indicator is only unsubscribed, not disposed, because
		/// ShowBackgroundProgress handed it to its caller.
		/// </summary>
		protected override void Dispose(bool disposing)
		{
			if (disposing)
			{
				_primaryCommand = null;
				_secondaryCommand = null;
				if (_gestureDetector != null)
				{
					_gestureDetector.Dispose();
					_gestureDetector = null;
				}

				RemoveAllViewsInLayout();
				if (_titleView != null)
				{
					_titleView.Dispose();
					_titleView = null;
				}
				if (_expandButton != null)
				{
					_expandButton.Click -= OnExpandButtonClick;
					_expandButton.Dispose();
					_expandButton = null;
				}
				if (_primaryButton != null)
				{
					_primaryButton.Click -= OnCommandButtonClick;
					_primaryButton.Dispose();
					_primaryButton = null;
				}
				if (_secondaryButton != null)
				{
					_secondaryButton.Click -= OnCommandButtonClick;
					_secondaryButton.Dispose();
					_secondaryButton = null;
				}
				if (_backButton != null)
				{
					_backButton.Click -= OnCommandButtonClick;
					_backButton.Dispose();
					_backButton = null;
				}
				if (_bkgProgress != null)
				{
					_bkgProgress.Disposing -= OnBackgroundProgressDisposing;
					_bkgProgress = null;
				}
			}
			base.Dispose(disposing);
		}

		public event EventHandler<NavigationBarClickedEventArgs> NavigationBarClicked;
		public event EventHandler<EventArgs> ExpandClicked;
		public event EventHandler PrimaryButtonClicked;
		public event EventHandler SecondaryButtonClicked;
		public event EventHandler BackButtonClicked;

		/// <summary>
		/// Double is true when the bar is double-tapped and false for a confirmed single tap.
		/// </summary>
		public class NavigationBarClickedEventArgs : EventArgs
		{
			public bool Double { get; set; }
		}

		public bool IsExpanded
		{
			get
			{
				return _isExpanded;
			}
			set
			{
				// The image is reloaded only on a real change; the new state picks the icon.
				if (_isExpanded != value)
				{
					_isExpanded = value;
					if (_expandButton != null)
						_expandButton.SetImageBitmap(BaseForm.ImageProvider.GetImage("Cmd", _isExpanded ? "Expand.png" : "Collapse.png", (int)ForegroundColor));
				}
			}
		}

		public bool IsExpandVisible
		{
			get
			{
				return _expandButton != null && _expandButton.Visibility == ViewStates.Visible;
			}
			set
			{
				// Setting false before any button exists does nothing, so a view is never created
				// just to be hidden.
				if (value || _expandButton != null)
				{
					if (_expandButton == null)
					{
						_expandButton = new ImageView(Context);
						_expandButton.Click += OnExpandButtonClick;
						_expandButton.SetScaleType(ImageView.ScaleType.Center);
						_expandButton.SetImageBitmap(BaseForm.ImageProvider.GetImage("Cmd", "Expand.png", (int)ForegroundColor));
						AddView(_expandButton);
					}
					_expandButton.Visibility = value ? ViewStates.Visible : ViewStates.Gone;
				}
			}
		}

		public bool IconVisible
		{
			get
			{
				return _titleView != null && _titleView.IconVisible;
			}
			set
			{
				if (_titleView != null)
					_titleView.IconVisible = value;
			}
		}

		/// <summary>
		/// Hides the base property so the color can be read back. CreateButton derives the pressed
		/// highlight from it, so set it before adding commands.
		/// </summary>
		new public Color BackgroundColor
		{
			get
			{
				return _backgroundColor;
			}
			set
			{
				_backgroundColor = value;
				SetBackgroundColor(value);
			}
		}

		public Paint.Align TitleAlignment
		{
			get
			{
				return _titleAlignment;
			}
			set
			{
				if (_titleAlignment != value)
				{
					_titleAlignment = value;
					// Title and subtitle get the same gravity; see PaintAlignmentToGravityFlags
					// for the mapping.
					_titleView.TitleAlignment = PaintAlignmentToGravityFlags(_titleAlignment);
					_titleView.SubtitleAlignment = PaintAlignmentToGravityFlags(_titleAlignment);
				}
			}
		}

		public string Title
		{
			get
			{
				return _titleView.Title;
			}
			set
			{
				_titleView.Title = value;
			}
		}

		public string Subtitle
		{
			get
			{
				return _titleView.Subtitle;
			}
			set
			{
				_titleView.Subtitle = value;
			}
		}

		public bool IsPickerIndicatorVisible
		{
			get
			{
				return _titleView.IsPickerIndicatorVisible;
			}
			set
			{
				_titleView.IsPickerIndicatorVisible = value;
			}
		}

		public void ShowIcon()
		{
			_titleView.ShowIcon();
		}

		public void ShowIcon(string name)
		{
			_titleView.ShowImage(name, ForegroundColor);
		}

		/// <summary>
		/// The getter reads the title color. The setter recolors only the title, subtitle and
		/// expand image. Command and back buttons take the color when they are created, and image
		/// commands again when their command is set.
		/// </summary>
		public Color ForegroundColor
		{
			get
			{
				return _titleView.TitleColor;
			}
			set
			{
				_titleView.TitleColor = value;
				_titleView.SubtitleColor = value;
				if (_expandButton != null)
					_expandButton.SetImageBitmap(BaseForm.ImageProvider.GetImage("Cmd", _isExpanded ? "Expand.png" : "Collapse.png", (int)value));
			}
		}

		public ViewStates TitleVisibility
		{
			get
			{
				return _titleView.Visibility;
			}
			set
			{
				_titleView.Visibility = value;
			}
		}

		public void SetCommands(ICommand primary, ICommand secondary)
		{
			SetPrimaryCommand(primary);
			SetSecondaryCommand(secondary);
		}

		/// <summary>
		/// A null command removes the button. An existing view is reused when its kind (image or
		/// text) still fits.
		/// </summary>
		public void SetPrimaryCommand(ICommand command)
		{
			_primaryCommand = command;
			_primaryButton = GetOrReuseCommandButton(_primaryCommand, _primaryButton);
			// progress overrides primary command
			if (_primaryButton != null && _bkgProgress != null)
				_primaryButton.Visibility = ViewStates.Gone;
		}

		public void SetSecondaryCommand(ICommand command)
		{
			_secondaryCommand = command;
			_secondaryButton = GetOrReuseCommandButton(_secondaryCommand, _secondaryButton);
		}

		/// <summary>
		/// Showing uses a "Back" image if the provider has one and the localized text otherwise.
		/// Hiding destroys the button instead of just hiding it.
		/// </summary>
		public void ShowBackButton(bool show)
		{
			if (show)
			{
				if (_backButton == null)
				{
					Bitmap img = null;
					if (BaseForm.ImageProvider != null)
						img = BaseForm.ImageProvider.GetImage("Cmd", "Back", (int)ForegroundColor);
					string text = Renvaren.UI.Platform.GetLocalizedString("Cmd.Back");
					if (img != null)
					{
						_backButton = CreateButton(true);
						((ImageView)_backButton).SetImageBitmap(img);
					}
					else
					{
						_backButton = CreateButton(false);
						((TextView)_backButton).Text = text;
					}
					// The localized text is always the accessibility description, even when an
					// image is shown.
					_backButton.ContentDescription = text;
					// Measured at once against the bar's last measured size, so the new button has
					// a size before the next measure pass.
					_backButton.Measure(MeasureSpec.MakeMeasureSpec(MeasuredWidth, MeasureSpecMode.AtMost), MeasureSpec.MakeMeasureSpec(MeasuredHeight, MeasureSpecMode.AtMost));
					AddView(_backButton);
				}
			}
			else
			{
				if (_backButton != null)
					DestroyButton(_backButton);
				_backButton = null;
			}
		}

		/// <summary>
		/// Any earlier indicator is unsubscribed and removed without being disposed. Its later
		/// Disposing event then no longer affects the bar. The primary button stays hidden until
		/// the new indicator is disposed.
		/// </summary>
		public IProgress ShowBackgroundProgress()
		{
			if (_bkgProgress != null)
			{
				_bkgProgress.Disposing -= OnBackgroundProgressDisposing;
				RemoveViewInLayout(_bkgProgress);
				_bkgProgress = null;
			}
			_bkgProgress = new BackgroundProgress(Context);
			_bkgProgress.Disposing += OnBackgroundProgressDisposing;
			AddView(_bkgProgress);
			if (_primaryButton != null)
				_primaryButton.Visibility = ViewStates.Gone;
			return _bkgProgress;
		}

		/// <summary>
		/// Width goes out in this order: primary (if not Gone), progress, secondary, back, expand,
		/// and the title gets the rest. For example, width 400 with primary 60, secondary 50 and
		/// back 70 leaves the title AtMost 220. The height is the tallest child, with the expand
		/// button not counted.
		/// </summary>
		protected override void OnMeasure(int widthMeasureSpec, int heightMeasureSpec)
		{
			int measuredHeight = 0;
			// Turned into AtMost specs so children may be smaller than the bar and never ask for
			// more than it has.
			int availableWidth = MeasureSpec.MakeMeasureSpec(MeasureSpec.GetSize(widthMeasureSpec), MeasureSpecMode.AtMost);
			int availableHeight = MeasureSpec.MakeMeasureSpec(MeasureSpec.GetSize(heightMeasureSpec), MeasureSpecMode.AtMost);

			if (_primaryButton != null && _primaryButton.Visibility != ViewStates.Gone)
			{
				_primaryButton.Measure(availableWidth, availableHeight);
				availableWidth = MeasureSpec.MakeMeasureSpec(MeasureSpec.GetSize(availableWidth) - _primaryButton.MeasuredWidth, MeasureSpecMode.AtMost);
			}

			if (_bkgProgress != null)
			{
				_bkgProgress.Measure(availableWidth, availableHeight);
				availableWidth = MeasureSpec.MakeMeasureSpec(MeasureSpec.GetSize(availableWidth) - _bkgProgress.MeasuredWidth, MeasureSpecMode.AtMost);
			}

			if (_secondaryButton != null)
			{
				_secondaryButton.Measure(availableWidth, availableHeight);
				availableWidth = MeasureSpec.MakeMeasureSpec(MeasureSpec.GetSize(availableWidth) - _secondaryButton.MeasuredWidth, MeasureSpecMode.AtMost);
			}


			if (_backButton != null || _expandButton != null)
			{
				if (_backButton != null)
				{
					_backButton.Measure(availableWidth, availableHeight);
					availableWidth = MeasureSpec.MakeMeasureSpec(MeasureSpec.GetSize(availableWidth) - _backButton.MeasuredWidth, MeasureSpecMode.AtMost);
				}
				if (_expandButton != null)
				{
					_expandButton.Measure(availableWidth, availableHeight);
					availableWidth = MeasureSpec.MakeMeasureSpec(MeasureSpec.GetSize(availableWidth) - _expandButton.MeasuredWidth, MeasureSpecMode.AtMost);
				}
			}
			else
				availableWidth = MeasureSpec.MakeMeasureSpec(MeasureSpec.GetSize(availableWidth) - _titlePadding, MeasureSpecMode.AtMost);

			_titleView.Measure(availableWidth, availableHeight);
			measuredHeight = _titleView.MeasuredHeight;

			if (_primaryButton != null && _primaryButton.Visibility != ViewStates.Gone && _primaryButton.MeasuredHeight > measuredHeight)
				measuredHeight = _primaryButton.MeasuredHeight;

			if (_bkgProgress != null && _bkgProgress.MeasuredHeight > measuredHeight)
				measuredHeight = _bkgProgress.MeasuredHeight;

			if (_secondaryButton != null && _secondaryButton.MeasuredHeight > measuredHeight)
				measuredHeight = _secondaryButton.MeasuredHeight;

			if (_backButton != null && _backButton.MeasuredHeight > measuredHeight)
				measuredHeight = _backButton.MeasuredHeight;

			// The minimum of Scale(48) is capped by the parent's size. An Exactly height is taken
			// as given, whatever the children measured.
			if (MeasureSpec.GetMode(heightMeasureSpec) != MeasureSpecMode.Exactly)
			{
				// keep minimum navigation bar height
				int measureHeight = Math.Min(MeasureSpec.GetSize(heightMeasureSpec), Renvaren.UI.MonoDroid.Platform.Scale(48));
				if (measuredHeight < measureHeight)
					measuredHeight = measureHeight;
			}
			else
				measuredHeight = MeasureSpec.GetSize(heightMeasureSpec);

			SetMeasuredDimension(MeasureSpec.GetSize(widthMeasureSpec), measuredHeight);
		}

		/// <summary>
		/// commandWidthLeft is the total width of the right-hand group, and commandWidthRight is
		/// the x where that group starts. The title is clamped between commandsWidth and
		/// commandWidthRight. For example, width 400, title 200, left 70, right 110 gives
		/// commandWidthRight 290. Centered x=100 would end at 300 &gt; 290, so x becomes 90, which
		/// is still ≥ 70, and the width stays 200.
		/// </summary>
		protected override void OnLayout(bool changed, int l, int t, int r, int b)
		{
			Rectangle bounds = new Rectangle(0, 0, r - l, b - t);
			Size titleSize = new Size(_titleView.MeasuredWidth, _titleView.MeasuredHeight);
			// The primary button and the progress indicator share one slot, and a visible primary
			// wins.
			Size commandSize = (_primaryButton != null && _primaryButton.Visibility != ViewStates.Gone) ? new Size(_primaryButton.MeasuredWidth, _primaryButton.MeasuredHeight) :
				(_bkgProgress != null) ? new Size(_bkgProgress.MeasuredWidth, _bkgProgress.MeasuredHeight) : Size.Empty;
			Size secondaryCommandSize = (_secondaryButton != null) ? new Size(_secondaryButton.MeasuredWidth, _secondaryButton.MeasuredHeight) : Size.Empty;
			Size backCommandSize = (_backButton != null) ? new Size(_backButton.MeasuredWidth, _backButton.MeasuredHeight) : Size.Empty;
			Size expandCommandSize = (_expandButton != null) ? new Size(_expandButton.MeasuredWidth, _expandButton.MeasuredHeight) : Size.Empty;
			int commandsWidth = (_backButton != null || _expandButton != null) ? backCommandSize.Width + expandCommandSize.Width : _titlePadding;

			int x = bounds.Left;
			int commandWidthLeft = commandSize.Width + secondaryCommandSize.Width;
			int commandWidthRight = bounds.Right - commandWidthLeft;

			// shift title as necessary
			if (TitleAlignment == Paint.Align.Left)
			{
				x += commandsWidth;
				// Left alignment keeps the title's x and narrows it if it would run into the right
				// group.
				if (x + titleSize.Width > commandWidthRight)
					titleSize.Width = commandWidthRight - x;
			}
			else if (TitleAlignment == Paint.Align.Center)
			{
				x += (bounds.Width - titleSize.Width) / 2;
				if (x < bounds.Left + commandsWidth)
					x = bounds.Left + commandsWidth;
				if (x + titleSize.Width > commandWidthRight)
				{
					x = commandWidthRight - titleSize.Width;
					// When the title fits on neither side, it starts after the left group and is
					// narrowed to the space up to the right group.
					if (x < bounds.Left + commandsWidth)
					{
						x = bounds.Left + commandsWidth;
						titleSize.Width = commandWidthRight - x;
					}
				}
			}
			else if (TitleAlignment == Paint.Align.Right)
			{
				x = commandWidthRight - titleSize.Width;
				if (x < bounds.Left + commandsWidth)
				{
					x = bounds.Left + commandsWidth;
					titleSize.Width = commandWidthRight - x;
				}
			}

			// align vertically
			int y = (bounds.Height - titleSize.Height) / 2;
			// Centered vertically in the bar with the possibly narrowed width.
			_titleView.Layout(x, y, x + titleSize.Width, y + titleSize.Height);

			// layout right commands
			if (_secondaryButton != null)
			{
				// Text buttons are measured again at exactly the bar's height, so their centered
				// text sits mid-bar and the touch area fills it. Image buttons keep their measured
				// size.
				if ((_secondaryButton is TextView) && secondaryCommandSize.Height != bounds.Height)
					_secondaryButton.Measure(MeasureSpec.MakeMeasureSpec(secondaryCommandSize.Width, MeasureSpecMode.Exactly), MeasureSpec.MakeMeasureSpec(bounds.Height, MeasureSpecMode.Exactly));
				// The secondary button goes first, so the primary button ends up at the right
				// edge.
				_secondaryButton.Layout(commandWidthRight, 0, commandWidthRight + secondaryCommandSize.Width, bounds.Height);
				commandWidthRight += secondaryCommandSize.Width;
			}

			if (_primaryButton != null && _primaryButton.Visibility != ViewStates.Gone)
			{
				if ((_primaryButton is TextView) && commandSize.Height != bounds.Height)
					_primaryButton.Measure(MeasureSpec.MakeMeasureSpec(commandSize.Width, MeasureSpecMode.Exactly), MeasureSpec.MakeMeasureSpec(bounds.Height, MeasureSpecMode.Exactly));
				_primaryButton.Layout(commandWidthRight, 0, commandWidthRight + commandSize.Width, bounds.Height);
			}
			if (_bkgProgress != null)
			{
				// The progress indicator keeps its own height and is centered vertically instead
				// of being stretched.
				int progressTop = (bounds.Height - commandSize.Height) / 2;
				_bkgProgress.Layout(commandWidthRight, progressTop, commandWidthRight + commandSize.Width, progressTop + commandSize.Height);
			}

			// layout left commands
			x = bounds.Left;
			if (_backButton != null)
			{
				_backButton.Layout(x, bounds.Top, x + backCommandSize.Width, bounds.Bottom);
				x += backCommandSize.Width;
			}
			// The expand button goes right after the back button, if there is one.
			if (_expandButton != null && _expandButton.Visibility != ViewStates.Gone)
				_expandButton.Layout(x, bounds.Top, x + expandCommandSize.Width, bounds.Bottom);
		}

		/// <summary>
		/// OnDown returns true, so the detector keeps getting the gesture's later events and can
		/// recognize single and double taps.
		/// </summary>
		public override bool OnTouchEvent(MotionEvent e)
		{
			return _gestureDetector.OnTouchEvent(e);
		}

		private void OnExpandButtonClick(object sender, EventArgs e)
		{
			EventHandler<EventArgs> handler = ExpandClicked;
			if (handler != null)
				handler(this, EventArgs.Empty);
		}

		/// <summary>
		/// The soft keyboard is hidden and the focused view cleared first, so a pending edit loses
		/// focus before the command acts. Subscribed events take priority: a command's Execute runs
		/// only when the matching button event has no handlers. The back button only ever raises
		/// its event.
		/// </summary>
		private void OnCommandButtonClick(object sender, EventArgs e)
		{
			View focus = AppForm.Instance.FindFocus();
			if (focus != null)
			{
				((Android.Views.InputMethods.InputMethodManager)Context.GetSystemService(Context.InputMethodService)).HideSoftInputFromWindow(focus.WindowToken, 0);
				focus.ClearFocus();
			}

			if (sender == _primaryButton && PrimaryButtonClicked != null)
				PrimaryButtonClicked(this, EventArgs.Empty);
			else if (sender == _secondaryButton && SecondaryButtonClicked != null)
				SecondaryButtonClicked(this, EventArgs.Empty);
			else if (sender == _backButton && BackButtonClicked != null)
				BackButtonClicked(this, EventArgs.Empty);
			else if (sender == _primaryButton && _primaryCommand != null)
				_primaryCommand.Execute();
			else if (sender == _secondaryButton && _secondaryCommand != null)
				_secondaryCommand.Execute();
		}

		/// <summary>
		/// Acts only for the current indicator; earlier ones were already unsubscribed. Removing it
		/// gives the primary button its slot back.
		/// </summary>
		private void OnBackgroundProgressDisposing(object sender, EventArgs e)
		{
			if (sender == _bkgProgress)
			{
				RemoveView(_bkgProgress);
				_bkgProgress.Disposing -= OnBackgroundProgressDisposing;
				_bkgProgress = null;
				if (_primaryButton != null)
					_primaryButton.Visibility = ViewStates.Visible;
			}
		}

		bool GestureDetector.IOnGestureListener.OnDown(MotionEvent e)
		{
			return true;
		}

		bool GestureDetector.IOnGestureListener.OnFling(MotionEvent e1, MotionEvent e2, float velocityX, float velocityY)
		{
			return true;
		}

		void GestureDetector.IOnGestureListener.OnLongPress(MotionEvent e)
		{
		}

		bool GestureDetector.IOnGestureListener.OnScroll(MotionEvent e1, MotionEvent e2, float distanceX, float distanceY)
		{
			return true;
		}

		void GestureDetector.IOnGestureListener.OnShowPress(MotionEvent e)
		{
		}

		bool GestureDetector.IOnGestureListener.OnSingleTapUp(MotionEvent e)
		{
			return true;
		}

		/// <summary>
		/// A confirmed single tap fires only after the double-tap timeout, so one double tap does
		/// not also raise a single-tap click. Returns false when nobody listens.
		/// </summary>
		bool GestureDetector.IOnDoubleTapListener.OnSingleTapConfirmed(MotionEvent e)
		{
			if (NavigationBarClicked != null)
			{
				NavigationBarClickedEventArgs args = new NavigationBarClickedEventArgs();
				NavigationBarClicked(this, args);
				return true;
			}
			return false;
		}

		bool GestureDetector.IOnDoubleTapListener.OnDoubleTapEvent(MotionEvent e)
		{
			return false;
		}

		bool GestureDetector.IOnDoubleTapListener.OnDoubleTap(MotionEvent e)
		{
			if (NavigationBarClicked != null)
			{
				NavigationBarClickedEventArgs args = new NavigationBarClickedEventArgs();
				args.Double = true;
				NavigationBarClicked(this, args);
				return true;
			}
			return false;
		}

		/// <summary>
		/// Center and any other value map to CenterHorizontal.
		/// </summary>
		private GravityFlags PaintAlignmentToGravityFlags(Paint.Align alignment)
		{
			if (alignment == Paint.Align.Left)
				return GravityFlags.Left;
			else if (alignment == Paint.Align.Right)
				return GravityFlags.Right;
			return GravityFlags.CenterHorizontal;
		}

		/// <summary>
		/// The image name is the command name with a leading "DocAction." (10 characters) removed,
		/// so "DocAction.Save" looks up "Save". A view of the wrong kind is destroyed and replaced.
		/// A null command destroys the button and returns null, and the caller must store the
		/// result.
		/// </summary>
		private View GetOrReuseCommandButton(ICommand command, View button)
		{
			if (command != null)
			{
				string text = command.Name;
				if (text.StartsWith("DocAction."))
					text = text.Substring(10);
				Bitmap img = null;
				if (BaseForm.ImageProvider != null)
					img = BaseForm.ImageProvider.GetImage("Cmd", text, (int)ForegroundColor);
				if (img != null)
				{
					if (button != null && !(button is ImageView))
					{
						DestroyButton(button);
						button = null;
					}
					if (button == null)
					{
						button = CreateButton(true);
						AddView(button);
					}
					((ImageView)button).SetImageBitmap(img);
				}
				else
				{
					if (button != null && !(button is TextView))
					{
						DestroyButton(button);
						button = null;
					}
					if (button == null)
					{
						button = CreateButton(false);
						AddView(button);
					}
					((TextView)button).Text = command.Label;
				}

				// The label is preferred for accessibility, with the stripped name used when the
				// label is null.
				button.ContentDescription = command.Label ?? text;
			}
			else
			{
				if (button != null)
					DestroyButton(button);
				button = null;
			}
			return button;
		}

		/// <summary>
		/// Both kinds get scaled padding of 8 and a minimum size of 28. The pressed background is
		/// BackgroundColor shifted by 0.05. The click handler attached here is removed by
		/// DestroyButton and Dispose.
		/// </summary>
		private View CreateButton(bool image)
		{
			View button = null;
			if (image)
			{
				button = new ImageView(Context);
			}
			else
			{
				TextView tv = new TextView(Context);
				tv.SetTextColor(ForegroundColor);
				tv.SetTextSize(ComplexUnitType.Px, Platform.Scale(16f));
				tv.SetTypeface(FontFactory.Default, TypefaceStyle.Normal);
				tv.Gravity = GravityFlags.Center;
				button = tv;
			}
			button.Focusable = true;
			button.Clickable = true;
			int padding = Platform.Scale(8);
			button.SetPadding(padding, padding, padding, padding);
			int minButtonSize = Platform.Scale(28);
			button.SetMinimumWidth(minButtonSize);
			button.SetMinimumHeight(minButtonSize);
			button.SetFocusableBackground(Android.Graphics.Color.Transparent, ColorConversion.LightenOrDarken(BackgroundColor, 0.05f));
			button.Click += OnCommandButtonClick;
			return button;
		}

		/// <summary>
		/// Unhooks, removes and disposes the view; the caller must clear its own field afterwards.
		/// </summary>
		private void DestroyButton(View button)
		{
			button.Click -= OnCommandButtonClick;
			RemoveView(button);
			button.Dispose();
		}
	}
}
