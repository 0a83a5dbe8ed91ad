using System;
using System.Collections.Generic;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Data;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Documents;
using Microsoft.UI.Xaml.Shapes;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Automation.Provider;

namespace Renvaren.Controls
{
	/// <summary>
	/// Represents XamlButton control.
	/// </summary>
	[TemplatePart(Name = "ButtonBackground", Type = typeof(Border))]
	[TemplatePart(Name = "ContentContainer", Type = typeof(Control))]
	public class PhoneButton : Button
	{
		private AdvancedList m_advancedList;
		private AdvancedListItem m_advancedListItem;
		private object m_originalContent;
		/// <summary>
		/// Initializes a new instance of the <see cref="PhoneButton"/> class.
		/// </summary>
		public PhoneButton()
		{
			DefaultStyleKey = typeof(PhoneButton);
			this.Loaded += OnLoaded;
			this.IsEnabledChanged += new DependencyPropertyChangedEventHandler((e, a) => OnStateChanged());
			this.Unloaded += OnUnloaded;
			// IsPointerOver has no change event of its own. Binding it to a private dependency
			// property makes its change callback run OnStateChanged on hover enter and leave.
			this.SetBinding(_PointerOverProperty, new Binding() { Path = new PropertyPath("IsPointerOver"), Source = this });
			// The third argument is true, so the handler still runs after Button marks pointer
			// presses as handled. Without it the pressed colours would not be applied.
			this.AddHandler(Control.PointerPressedEvent, new PointerEventHandler(PhoneButton_PointerPressed), true);
			// Release reuses the pressed handler, because OnStateChanged reads the current
			// IsPressed either way.
			this.AddHandler(Control.PointerReleasedEvent, new PointerEventHandler(PhoneButton_PointerPressed), true);
			// theme values
			this.FontSize = (double)Application.Current.Resources["ControlContentThemeFontSize"];
			this.FontFamily = (FontFamily)Application.Current.Resources["ContentControlThemeFontFamily"];
			this.BorderThickness = new Thickness(1.0);
			this.BorderBrush = (Brush)Application.Current.Resources["ButtonBorderThemeBrush"];
			this.Foreground = (Brush)Application.Current.Resources["ButtonForegroundThemeBrush"];
			this.Background = (Brush)Application.Current.Resources["ButtonBackgroundThemeBrush"];
			// The pressed border uses the same resource as the normal border. DisabledBorderBrush
			// and PointerOverBackground are left null, so by default those states clear that
			// brush.
			PressedBorderBrush = (Brush)Application.Current.Resources["ButtonBorderThemeBrush"];
			PressedForeground = (Brush)Application.Current.Resources["ButtonPressedForegroundThemeBrush"];
			PressedBackground = (Brush)Application.Current.Resources["ButtonPressedBackgroundThemeBrush"];
			DisabledBackground = (Brush)Application.Current.Resources["ButtonDisabledBackgroundThemeBrush"];
			DisabledForeground = (Brush)Application.Current.Resources["ButtonDisabledForegroundThemeBrush"];
		}


		/// <summary>
		/// Gets or sets the image control representing pressed image of this control. This image is displayed only if 
		/// this control pressed and the value is not null  
		/// </summary>
		/// <value> The pressed image.</value>
		public Image PressedImage { get; set; }


		/// <summary>
		/// Gets or sets the accesibility label.
		/// </summary>
		public String AccesibilityLabel { get; set; }

		/// <summary>
		/// Gets or sets a value indicating whether to apply dynamic stated colors.
		/// </summary>
		/// <value>  True or false for dynamic state brushes; otherwise false.</value>
		public bool DynamicStateColors { get; set; } = true;

		/// <summary>
		/// Creates <see cref="AccessibleButtonAutomationPeer"/> .
		/// </summary>
		/// <returns><see cref="AccessibleButtonAutomationPeer"/>.</returns>		
		protected override AutomationPeer OnCreateAutomationPeer()
		{
			return new AccessibleButtonAutomationPeer(this);
		}

		/// <summary>
		/// Accessible button automation peer
		/// </summary>
		public class AccessibleButtonAutomationPeer : FrameworkElementAutomationPeer
		{
			/// <summary>
			/// Initializes a new instance of the <see cref="AccessibleButtonAutomationPeer"/> class.
			/// </summary>
			/// <param name="owner">The owner.</param>
			public AccessibleButtonAutomationPeer(FrameworkElement owner) : base(owner)
			{
			}


			/// <summary>
			/// Gets the collection of child elements of the <see cref="T:Windows.UI.Xaml.Automation.Peers.AutomationPeer"/>.
			/// </summary>
			/// <returns>A list of child elements.</returns>
			protected override IList<AutomationPeer> GetChildrenCore()
			{
				// Returns no children, so screen readers see the button as one element named by
				// GetNameCore, not its inner content.
				return null;
			}

			/// <summary>
			/// Gets the control type for the element that is associated with the UI Automation peer.
			/// </summary>
			/// <returns>The control type.</returns>
			protected override AutomationControlType GetAutomationControlTypeCore()
			{
				return AutomationControlType.Button;
			}

			/// <summary>
			/// Gets the string that describes the <see cref="T:Windows.UI.Xaml.UIElement"/> that is associated with this <see cref="T:Windows.UI.Xaml.Automation.Peers.UIElementAutomationPeer"/>.
			/// </summary>
			/// <returns>
			/// The name.
			/// </returns>
			protected override string GetNameCore()
			{
				// The cast throws if Owner is not a PhoneButton, so this peer only works with that
				// owner. A null or empty label falls back to the default name.
				var element = (PhoneButton)Owner;
				if (element != null && !String.IsNullOrEmpty(element.AccesibilityLabel)) return element.AccesibilityLabel;
				return base.GetNameCore();
			}
		}

		/// <summary>
		/// The callback ignores the old and new values and only recomputes colours from State. The
		/// metadata default is null although the type is bool.
		/// </summary>
		private static readonly DependencyProperty _PointerOverProperty = DependencyProperty.Register("_PointerOver", typeof(bool), typeof(PhoneButton), new PropertyMetadata(null, (d, e) => ((PhoneButton)d).OnStateChanged()));


		/// <summary>
		/// Identifies the <see cref="PhoneButton.PressedBackground"/> dependency property.
		/// </summary>
		public static readonly DependencyProperty PressedBackgroundProperty =
			DependencyProperty.Register("PressedBackground", typeof(Brush), typeof(PhoneButton), null);

		/// <summary>
		/// Identifies the <see cref="PhoneButton.PressedForeground"/> dependency property.
		/// </summary>
		public static readonly DependencyProperty PressedForegroundProperty =
			DependencyProperty.Register("PressedForeground", typeof(Brush), typeof(PhoneButton), null);

		/// <summary>
		/// Identifies the <see cref="PhoneButton.PressedBorderBrush"/> dependency property.
		/// </summary>
		public static readonly DependencyProperty PressedBorderBrushProperty =
			DependencyProperty.Register("PressedBorderBrush", typeof(Brush), typeof(PhoneButton), null);

		/// <summary>
		/// Identifies the <see cref="PhoneButton.DisabledBackground"/> dependency property.
		/// </summary>
		public static readonly DependencyProperty DisabledBackgroundProperty =
			DependencyProperty.Register("DisabledBackground", typeof(Brush), typeof(PhoneButton), null);

		/// <summary>
		/// Identifies the <see cref="PhoneButton.DisabledForeground"/> dependency property.
		/// </summary>
		public static readonly DependencyProperty DisabledForegroundProperty =
			DependencyProperty.Register("DisabledForeground", typeof(Brush), typeof(PhoneButton), null);

		/// <summary>
		/// Identifies the <see cref="PhoneButton.DisabledBorderBrush"/> dependency property.
		/// </summary>
		public static readonly DependencyProperty DisabledBorderBrushProperty =
			DependencyProperty.Register("DisabledBorderBrush", typeof(Brush), typeof(PhoneButton), null);


		/// <summary>
		/// Identifies the <see cref="PhoneButton.PointerOverBackground"/> dependency property.
		/// </summary>
		public static readonly DependencyProperty PointerOverBackgroundProperty =
			DependencyProperty.Register("PointerOverBackground", typeof(Brush), typeof(PhoneButton), null);

		/// <summary>
		/// Identifies the <see cref="ActiveMargin"/> dependency property.
		/// </summary>
		public static readonly DependencyProperty ActiveMarginProperty =
			DependencyProperty.Register("ActiveMargin", typeof(Thickness), typeof(PhoneButton), new PropertyMetadata(new Thickness(0)));

		/// <summary>
		/// Identifies the <see cref="BorderCornerRadius"/> dependency property.
		/// </summary>
		public static readonly DependencyProperty BorderCornerRadiusProperty =
			DependencyProperty.Register("BorderCornerRadius", typeof(CornerRadius), typeof(PhoneButton), new PropertyMetadata(default(CornerRadius)));

		/// <summary>
		/// Gets or sets the brush to use to paint background when pressed.
		/// </summary>
		public Brush PressedBackground
		{
			get { return (Brush)GetValue(PressedBackgroundProperty); }
			set { SetValue(PressedBackgroundProperty, value); }
		}

		/// <summary>
		/// Gets or sets the brush to use to paint foreground when pressed.
		/// </summary>
		public Brush PressedForeground
		{
			get { return (Brush)GetValue(PressedForegroundProperty); }
			set { SetValue(PressedForegroundProperty, value); }
		}

		/// <summary>
		/// Gets or sets the brush to use to paint background border when pressed.
		/// </summary>
		public Brush PressedBorderBrush
		{
			get { return (Brush)GetValue(PressedBorderBrushProperty); }
			set { SetValue(PressedBorderBrushProperty, value); }
		}

		/// <summary>
		/// Gets or sets the brush to use to paint background when disabled.
		/// </summary>
		public Brush DisabledBackground
		{
			get { return (Brush)GetValue(DisabledBackgroundProperty); }
			set { SetValue(DisabledBackgroundProperty, value); }
		}

		/// <summary>
		/// Gets or sets the brush to use to paint foreground when disabled.
		/// </summary>
		public Brush DisabledForeground
		{
			get { return (Brush)GetValue(DisabledForegroundProperty); }
			set { SetValue(DisabledForegroundProperty, value); }
		}

		/// <summary>
		/// Gets or sets the brush to use to paint background border when disabled.
		/// </summary>
		public Brush DisabledBorderBrush
		{
			get { return (Brush)GetValue(DisabledBorderBrushProperty); }
			set { SetValue(DisabledBorderBrushProperty, value); }
		}

		/// <summary>
		/// Gets or sets the brush to use to paint background when pointer is above the control.
		/// </summary>
		public Brush PointerOverBackground
		{
			get { return (Brush)GetValue(PointerOverBackgroundProperty); }
			set { SetValue(PointerOverBackgroundProperty, value); }
		}

		/// <summary>
		/// Gets or sets the margin of the active subparts of the control defined in its template.
		/// </summary>
		public Thickness ActiveMargin
		{
			get { return (Thickness)GetValue(ActiveMarginProperty); }
			set { SetValue(ActiveMarginProperty, value); }
		}

		/// <summary>
		/// Gets or sets the corner radius of the button border.
		/// </summary>
		public CornerRadius BorderCornerRadius
		{
			get { return (CornerRadius)GetValue(BorderCornerRadiusProperty); }
			set { SetValue(BorderCornerRadiusProperty, value); }
		}

		/// <summary>
		///  Called before the Tap event occurs.
		/// </summary>
		/// <param name="e">Event data.</param>
		protected override void OnTapped(TappedRoutedEventArgs e)
		{
			// m_advancedList is only set in OnLoaded, so a tap before Loaded, or outside an
			// AdvancedList, only raises the base Tapped event. The item passed may be null if no
			// AdvancedListItem lies between the button and the list.
			if (m_advancedList != null)
			{
				m_advancedList.OnButtonClick(this, m_advancedListItem);
			}

			base.OnTapped(e);
		}

		private void PhoneButton_PointerPressed(object sender, PointerRoutedEventArgs e)
		{
			OnStateChanged();
		}

		private void OnLoaded(object sender, RoutedEventArgs e)
		{
			// Walks up the visual tree from the button itself. The last AdvancedListItem seen
			// before the first AdvancedList is the one kept, which is the outermost item under
			// that list. The walk stops at the first AdvancedList found.
			DependencyObject control = this;
			while (control != null)
			{
				var advancedList = control as AdvancedList;
				if (advancedList != null)
				{
					m_advancedList = advancedList;
					break;
				}

				var advancedListItem = control as AdvancedListItem;
				if (advancedListItem != null)
				{
					m_advancedListItem = advancedListItem;
				}

                // If no AdvancedList is found, any AdvancedListItem seen is still stored but never
                // used, because OnTapped checks only m_advancedList.
                control = VisualTreeHelper.GetParent(control);
			}
		}

		private void OnUnloaded(object sender, RoutedEventArgs e)
		{
			// Runs the exit handling when the button leaves the tree while hovered, so the hover
			// state does not stay behind. A null argument is passed because no real pointer event
			// exists here.
			if (IsPointerOver)
			{
				OnPointerExited(null);
			}
		    OnStateChanged();
		}

		/// <summary>
		///  Invoked whenever application code or internal processes (such as a rebuilding layout pass) call ApplyTemplate. 
		///     In simplest terms, this means the method is called just before a UI element 
		///     displays in an application. For more information, see Remarks.
		/// </summary>
		protected override void OnApplyTemplate()
		{
			base.OnApplyTemplate();
			// Template parts only exist after base.OnApplyTemplate, so colours are applied here
			// for the first time. Earlier calls find no parts and do nothing.
			OnStateChanged();
		}


		/// <summary>
		/// Gets the current state of this button.
		/// </summary>		
		public ButtonState State
		{
			// Checked in priority order, so a disabled button reports Disabled even while pressed
			// or hovered, and a press wins over hover.
			get
			{
				if (!IsEnabled)
					return ButtonState.Disabled;
				if (IsPressed)
					return ButtonState.Pressed;
				if (IsPointerOver)
					return ButtonState.PointerOver;
				return ButtonState.Normal;
			}
		}

		/// <summary>
		///  Method for changing the colors of background depending on the button's state.
		/// </summary>
		protected virtual void OnStateChanged()
		{
			// With DynamicStateColors off, no state change touches the template, so the template's
			// own brushes stay as they are.
			if (DynamicStateColors)
			{
				UpdateForeground();
				UpdateBackground();
			}
		}

		/// <summary>
		/// Method for changing the background of the button.
		/// </summary>
		protected virtual void UpdateBackground()
		{
			// A missing or differently typed "ButtonBackground" part makes this a no-op, but a
			// part with that name that is not a Border throws InvalidCastException here.
			Border templateBackground = (Border)GetTemplateChild("ButtonBackground");
			if (templateBackground != null)
			{
				Brush background = this.Background;
				Brush borderBrush = this.BorderBrush;
				// Starts from Background and BorderBrush, so Normal keeps them. PointerOver swaps
				// only the background and leaves the normal border. An unset state brush is null
				// and clears that part of the border rather than falling back.
				switch (State)
				{
					case ButtonState.PointerOver:
						background = PointerOverBackground;
						break;
					case ButtonState.Pressed:
						background = PressedBackground;
						borderBrush = PressedBorderBrush;
						break;
					case ButtonState.Disabled:
						background = DisabledBackground;
						borderBrush = DisabledBorderBrush;
						break;
					default:
						break;
				}

				templateBackground.Background = background;
				templateBackground.BorderBrush = borderBrush;

			}
		}

		/// <summary>
		/// Method for changing the foreground of the button.
		/// </summary>
		protected virtual void UpdateForeground()
		{
			// The "as" cast means a template without a Control named "ContentContainer" skips
			// foreground updates silently.
			Control content = GetTemplateChild("ContentContainer") as Control;
			if (content != null)
			{
				if (State != ButtonState.Pressed && PressedImage != null && this.Content == PressedImage)
				{
					this.Content = m_originalContent;
				}
				// PointerOver falls to default and keeps whatever foreground the previous state
				// left. Leaving Pressed for PointerOver therefore keeps PressedForeground until
				// the state becomes Normal again.
				switch (State)
				{
					case ButtonState.Normal:
						content.Foreground = this.Foreground;
						break;
					case ButtonState.Pressed:
						content.Foreground = PressedForeground;

						// Content is replaced with PressedImage and the previous content is kept,
						// so the other states put it back when the press ends.
						if (PressedImage != null)
						{
							if (this.Content != PressedImage) m_originalContent = this.Content;
							this.Content = PressedImage;
						}
						break;
					case ButtonState.Disabled:
						content.Foreground = DisabledForeground;
						break;
					default:
						break;
				}
			}
		}

		/// <summary>
		/// Lets callers reapply state colours after changing brushes, because setting the brush
		/// properties does not trigger an update.
		/// </summary>
		public void RefreshState()
		{
			this.OnStateChanged();
		}
	}

}
