#if UNO
#else
#endif

using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Shapes;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Data;
using Microsoft.UI.Xaml.Media.Imaging;
using Windows.UI;
using Windows.Foundation;
using Windows.Networking.Connectivity;
using Windows.Storage;
using Windows.Storage.Streams;
using Windows.Networking;
using Microsoft.Win32;

namespace Renvaren.Controls
{
	/// <summary>
	/// Represents a drop-down list that allows custom styling.
	/// </summary>
	internal class PhoneComboBox : Microsoft.UI.Xaml.Controls.ComboBox, IEditorControl
	{
		/// <summary>
		/// Creates a new instance of the <see cref="PhoneComboBox"/> class.
		/// </summary>
		public PhoneComboBox() : base()
		{
			DefaultStyleKey = typeof(PhoneComboBox);

			this.GotFocus += (o, e) => OnStateChanged();
			this.LostFocus += (o, e) => OnStateChanged();
			this.IsEnabledChanged += (o, e) => OnStateChanged();
			this.Loaded += PhoneComboBox_Loaded;
		}

		protected override void OnDropDownOpened(object e)
		{
			base.OnDropDownOpened(e);
			if (ItemTemplate != null)
			{
				var presenter = this.GetTemplateChild("ContentPresenter") as ContentPresenter;
				if (presenter != null)
				{
					presenter.Height = presenter.ActualHeight;
					presenter.RequestedTheme = Renvaren.UI.WindowsRT.Platform.AppStyle.ListBackground.IsDark ? Microsoft.UI.Xaml.ElementTheme.Dark : Microsoft.UI.Xaml.ElementTheme.Light;
				}
			}
		}

		protected override void OnDropDownClosed(object e)
		{
			if (ItemTemplate != null)
			{
				var presenter = (ContentPresenter)this.GetTemplateChild("ContentPresenter");
				if (presenter != null)
				{
					presenter.Height = double.NaN;
				}
			}
			base.OnDropDownClosed(e);
		}

		void PhoneComboBox_Loaded(object sender, RoutedEventArgs e)
		{
			var border = this.GetTemplateChild("PopupBorder") as Border;
			if (border != null)
			{
				border.Background = this.Background;
			}
			OnStateChanged();
			if (Renvaren.UI.Platform.IsRightToLeft)
			{
				Grid layoutRoot = (Grid)this.GetTemplateChild("LayoutRoot");
				ContentPresenter contentPresenter = (ContentPresenter)this.GetTemplateChild("ContentPresenter");
				Microsoft.UI.Xaml.Controls.TextBlock glyph = (Microsoft.UI.Xaml.Controls.TextBlock)this.GetTemplateChild("DropDownGlyph");
				if (layoutRoot != null && contentPresenter != null && glyph != null && Grid.GetColumn(contentPresenter) != 1)
				{
					GridLength temp = layoutRoot.ColumnDefinitions[0].Width;
					layoutRoot.ColumnDefinitions[0].Width = layoutRoot.ColumnDefinitions[1].Width;
					layoutRoot.ColumnDefinitions[1].Width = temp;
					layoutRoot.CornerRadius = BorderCornerRadius;

					Grid.SetColumn(contentPresenter, 1);
					Grid.SetColumn(glyph, 0);
					contentPresenter.Padding = new Thickness(5, 0, 0, 0);
				}
			}
		}

		/// <summary>
		/// Gets a <see cref="PhoneComboState"/> value that indicates the state of the combo box.
		/// </summary>
		public PhoneComboState State
		{
			get
			{
				if (!this.IsEnabled)
				{
					return PhoneComboState.Disabled;
				}
				else if (this.FocusState != Microsoft.UI.Xaml.FocusState.Unfocused)
				{
					return PhoneComboState.Focused;
				}
				return PhoneComboState.Normal;
			}
		}

		/// <summary>
		/// Changes the colors of the control according to stored custom colors.
		/// </summary>
		protected virtual void OnStateChanged()
		{
			var border = (Border)this.GetTemplateChild("PhoneComboBorder");
			var contentPresenter = (ContentPresenter)this.GetTemplateChild("ContentPresenter");
			var glyph = (Microsoft.UI.Xaml.Controls.TextBlock)this.GetTemplateChild("DropDownGlyph");

			Brush background = this.Background;
			Brush borderBrush = this.BorderBrush;
			Brush foreground = this.Foreground;
			Thickness borderThickness = this.BorderThickness;

			switch (this.State)
			{
				case PhoneComboState.Focused:
					background = this.FocusedBackground;
					borderBrush = this.FocusedBorderBrush;
					foreground = this.FocusedForeground;
					borderThickness = this.FocusedBorderThickness;
					break;
				case PhoneComboState.Disabled:
					background = this.DisabledBackground;
					borderBrush = this.DisabledBorderBrush;
					foreground = this.DisabledForeground;
					break;
			}

			if (border != null)
			{
				border.Background = background;
				border.BorderBrush = borderBrush;
				border.BorderThickness = borderThickness;
			}

			if (contentPresenter != null)
			{
				contentPresenter.Foreground = foreground;
			}

			if (glyph != null)
			{
				glyph.Foreground = foreground;
				glyph.Visibility = this.State == PhoneComboState.Disabled ? Microsoft.UI.Xaml.Visibility.Collapsed : Microsoft.UI.Xaml.Visibility.Visible;
			}
		}


		/// <summary>
		/// Gets or sets a <see cref="Brush"/> object that represents the background color of the focused state of combo box.
		/// </summary>
		public Brush FocusedBackground
		{
			get { return (Brush)GetValue(FocusedBackgroundProperty); }
			set { SetValue(FocusedBackgroundProperty, value); }
		}

		/// <summary>
		/// Gets or sets a <see cref="Brush"/> object that represents the foreground color of the focused state of combo box.
		/// </summary>
		public Brush FocusedForeground
		{
			get { return (Brush)GetValue(FocusedForegroundProperty); }
			set { SetValue(FocusedForegroundProperty, value); }
		}

		/// <summary>
		/// Gets or sets a <see cref="Brush"/> object that represents the border brush of the focused state of combo box.
		/// </summary>
		public Brush FocusedBorderBrush
		{
			get { return (Brush)GetValue(FocusedBorderBrushProperty); }
			set { SetValue(FocusedBorderBrushProperty, value); }
		}


		/// <summary>
		/// Gets or sets a <see cref="Thickness"/> object that represents the border thickness of the focused state of combo box.
		/// </summary>
		public Thickness FocusedBorderThickness
		{
			get { return (Thickness)GetValue(FocusedBorderThicknessProperty); }
			set { SetValue(FocusedBorderThicknessProperty, value); }
		}

		/// <summary>
		/// Gets or sets a <see cref="Brush"/> object that represents the background color of the disabled state of combo box.
		/// </summary>
		public Brush DisabledBackground
		{
			get { return (Brush)GetValue(DisabledBackgroundProperty); }
			set { SetValue(DisabledBackgroundProperty, value); }
		}


		/// <summary>
		/// Gets or sets a <see cref="Brush"/> object that represents the foreground color of the disabled state of combo box.
		/// </summary>
		public Brush DisabledForeground
		{
			get { return (Brush)GetValue(DisabledForegroundProperty); }
			set { SetValue(DisabledForegroundProperty, value); }
		}

		/// <summary>
		/// Gets or sets a <see cref="Brush"/> object that represents the border brush of the disabled state of combo box.
		/// </summary>
		public Brush DisabledBorderBrush
		{
			get { return (Brush)GetValue(DisabledBorderBrushProperty); }
			set { SetValue(DisabledBorderBrushProperty, value); }
		}


		/// <summary>
		/// Gets or sets a <see cref="CornerRadius"/> of the border.
		/// </summary>
		public CornerRadius BorderCornerRadius
		{
			get { return (CornerRadius)GetValue(BorderCornerRadiusProperty); }
			set { SetValue(BorderCornerRadiusProperty, value); }
		}

		/// <summary>
		/// Gets or sets the alignment of the item images.
		/// </summary>
		public Renvaren.UI.ComboBoxImageAlignment ImageAlignment { get; set; }

		/// <summary>
		/// Gets or sets the horizontal alignment of the content.
		/// </summary>
		public Renvaren.UI.ContentAlignment ContentHorizontalAlignment { get; set; }

		/// <summary>
		/// Gets or sets the path of the value member of the items.
		/// </summary>
		public string ValueMemberPath { get; set; }

		/// <summary>
		/// Gets or sets the foreground of the selected item.
		/// </summary>
		public Brush SelectedForeground { get; set; }

		/// <summary>
		/// Gets or sets the background of the selected item.
		/// </summary>
		public Brush SelectedBackground { get; set; }

		/// <summary>
		/// Gets or sets the background of the selected focused item.
		/// </summary>
		public Brush SelectedFocusedBackground { get; set; }

		/// <summary>
		/// Gets or sets the base path of the item images.
		/// </summary>
		public string ImageBasePath { get; set; }

		/// <summary>
		/// Gets or sets the font weight of the items.
		/// </summary>
		public Windows.UI.Text.FontWeight ItemFontWeight { get; set; }

		/// <summary>
		/// Dependancy property of the <see cref="FocusedBackground"/> property.
		/// </summary>
		public static readonly DependencyProperty FocusedBackgroundProperty = DependencyProperty.Register(nameof(FocusedBackground), typeof(Brush), typeof(PhoneComboBox), null);
		/// <summary>
		/// Dependancy property of the <see cref="FocusedForeground"/> property.
		/// </summary>
		public static readonly DependencyProperty FocusedForegroundProperty = DependencyProperty.Register(nameof(FocusedForeground), typeof(Brush), typeof(PhoneComboBox), null);
		/// <summary>
		/// Dependancy property of the <see cref="FocusedBorderBrush"/> property.
		/// </summary>
		public static readonly DependencyProperty FocusedBorderBrushProperty = DependencyProperty.Register(nameof(FocusedBorderBrush), typeof(Brush), typeof(PhoneComboBox), null);
		/// <summary>
		/// Dependancy property of the <see cref="FocusedBorderThickness"/> property.
		/// </summary>
		public static readonly DependencyProperty FocusedBorderThicknessProperty = DependencyProperty.Register(nameof(FocusedBorderThickness), typeof(Thickness), typeof(PhoneComboBox), null);
		/// <summary>
		/// Dependancy property of the <see cref="DisabledBackground"/> property.
		/// </summary>
		public static readonly DependencyProperty DisabledBackgroundProperty = DependencyProperty.Register(nameof(DisabledBackground), typeof(Brush), typeof(PhoneComboBox), null);
		/// <summary>
		/// Dependancy property of the <see cref="DisabledForeground"/> property.
		/// </summary>
		public static readonly DependencyProperty DisabledForegroundProperty = DependencyProperty.Register(nameof(DisabledForeground), typeof(Brush), typeof(PhoneComboBox), null);
		/// <summary>
		/// Dependancy property of the <see cref="BorderCornerRadius"/> property.
		/// </summary>
		public static readonly DependencyProperty BorderCornerRadiusProperty = DependencyProperty.Register(nameof(BorderCornerRadius), typeof(CornerRadius), typeof(PhoneComboBox), new PropertyMetadata(new CornerRadius()));
		/// <summary>
		/// Dependancy property of the <see cref="DisabledBorderBrush"/> property.
		/// </summary>
		public static readonly DependencyProperty DisabledBorderBrushProperty = DependencyProperty.Register(nameof(DisabledBorderBrush), typeof(Brush), typeof(PhoneComboBox), null);

		int IEditorControl.SelectedIndex
		{
			get { return base.SelectedIndex; }
			set { base.SelectedIndex = value; }
		}

		object IEditorControl.SelectedItem
		{
			get { return base.SelectedItem; }
			set { base.SelectedItem = value; }
		}

		object IEditorControl.ItemsSource
		{
			get { return base.ItemsSource; }
			set { base.ItemsSource = value; }
		}

		string IEditorControl.DisplayMemberPath
		{
			get { return base.DisplayMemberPath; }
			set { base.DisplayMemberPath = value; }
		}
	}
}
