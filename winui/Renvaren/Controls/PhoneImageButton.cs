#if UNO
#else
#endif

using System;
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
	///  Represents a button control that reacts to user clicks and has image. Template parts: ButtonImage [type: Microsoft.UI.Xaml.Controls.Image], ButtonLabel [type: Microsoft.UI.Xaml.Controls.TextBlock].
	/// </summary>
	[TemplatePart(Name = "ButtonImage", Type = typeof(Microsoft.UI.Xaml.Controls.Image))]
	public class PhoneImageButton : PhoneButton
	{
		private Brush m_labelForeground;
		private Microsoft.UI.Xaml.Controls.Image m_image;
		private Microsoft.UI.Xaml.Controls.TextBlock m_text;

		/// <summary>
		/// Initializes a new instance of the <see cref="PhoneImageButton"/> class.
		/// </summary>
		public PhoneImageButton()
			: base()
		{
			DefaultStyleKey = typeof(PhoneImageButton);
			this.UseSystemFocusVisuals = true;

		}

		/// <summary>
		/// Gets or sets the text pf the button.
		/// </summary>
		public String Label
		{
			get { return (String)GetValue(LabelProperty); }
			set { SetValue(LabelProperty, value); }
		}

		public Brush LabelForeground
		{
			get { return this.m_labelForeground; }
			set 
			{ 
				if (this.m_labelForeground != value)
				{
					this.m_labelForeground = value;
					if (this.m_text != null && this.m_labelForeground != null)
						this.m_text.Foreground = this.m_labelForeground;
				}
			}
		}

		protected override void OnApplyTemplate()
		{
			base.OnApplyTemplate();
			m_image = (Microsoft.UI.Xaml.Controls.Image)this.GetTemplateChild("ButtonImage");
			if (m_image != null)
			{
				m_image.ImageFailed += ImageFailedHandler;
				m_image.ImageOpened += ImageOpenedHandler;
			}
			m_text = (Microsoft.UI.Xaml.Controls.TextBlock)this.GetTemplateChild("ButtonLabel");
			if (m_text != null && this.m_labelForeground != null)
				this.m_text.Foreground = m_labelForeground;
			UpdateImage();
		}

		/// <summary>
		/// Occurs when the <see cref="PhoneImageButton"/> fails to download the image.
		/// </summary>
		public event ExceptionRoutedEventHandler ImageFailed;
		private void ImageFailedHandler(object sender, ExceptionRoutedEventArgs e)
		{
			var eh = ImageFailed;
			if (eh != null)
			{
				eh(sender, e);
			}
		}

		/// <summary>
		/// Occurs when the <see cref="PhoneImageButton"/> successfully downloads the image.
		/// </summary>
		public event RoutedEventHandler ImageOpened;
		private void ImageOpenedHandler(object sender, RoutedEventArgs e)
		{
			var eh = ImageOpened;
			if (eh != null)
			{
				eh(sender, e);
			}
		}

		/// <summary>
		/// Determines how the image is stretched to fill the destination rectangle.
		/// </summary>
		public Stretch Stretch
		{
			get { return (Stretch)GetValue(StretchProperty); }
			set { SetValue(StretchProperty, value); }
		}

		/// <summary>
		/// Gets or sets a <see cref="Microsoft.UI.Xaml.Media.ImageSource"/> that specifies the image used in normal button state.
		/// </summary>
		public ImageSource Source
		{
			get { return (ImageSource)GetValue(SourceProperty); }
			set { SetValue(SourceProperty, value); }
		}

		/// <summary>
		/// Gets or sets a <see cref="Microsoft.UI.Xaml.Media.ImageSource"/> that specifies the image used in pressed button state.
		/// </summary>
		public ImageSource PressedSource
		{
			get { return (ImageSource)GetValue(PressedSourceProperty); }
			set { SetValue(PressedSourceProperty, value); }
		}

		/// <summary>
		/// Gets or sets a <see cref="Microsoft.UI.Xaml.Media.ImageSource"/> that specifies the image used in disabled button state.
		/// </summary>
		public ImageSource DisabledSource
		{
			get { return (ImageSource)GetValue(DisabledSourceProperty); }
			set { SetValue(DisabledSourceProperty, value); }
		}

		private static void UpdateImageSource(DependencyObject d, DependencyPropertyChangedEventArgs e)
		{
			((PhoneImageButton)d).UpdateImage();
		}

		/// <summary>
		/// Changes the current state of the control to the corresponding theme state.
		/// </summary>
		protected override void OnStateChanged()
		{
			base.OnStateChanged();
			UpdateImage();
		}

		/// <summary>
		/// Updates current image accordign to the current state.
		/// </summary>
		protected virtual void UpdateImage()
		{
			if (m_image != null)
			{
				ImageSource source = this.Source;
				switch (this.State)
				{
					case ButtonState.Pressed:
						source = this.PressedSource;
						break;
					case ButtonState.Disabled:
						source = this.DisabledSource;
						break;
				}
				m_image.Source = source ?? this.Source;
			}
			if (m_text != null)
			{
				m_text.Visibility = Source == null ? Microsoft.UI.Xaml.Visibility.Visible : Microsoft.UI.Xaml.Visibility.Collapsed;
			}
		}

		/// <summary>
		/// Dependency property of the  <see cref="Label"/> property.
		/// </summary>
		public static readonly DependencyProperty LabelProperty = DependencyProperty.Register(nameof(Label), typeof(String), typeof(PhoneImageButton), new PropertyMetadata(String.Empty));
		/// <summary>
		/// Dependency property of the  <see cref="Stretch"/> property.
		/// </summary>
		public static readonly DependencyProperty StretchProperty = DependencyProperty.Register(nameof(Stretch), typeof(Stretch), typeof(PhoneImageButton), new PropertyMetadata(Stretch.Uniform));
		/// <summary>
		/// Dependency property of the  <see cref="Source"/> property.
		/// </summary>
		public static readonly DependencyProperty SourceProperty = DependencyProperty.Register(nameof(Source), typeof(ImageSource), typeof(PhoneImageButton), new PropertyMetadata(null, UpdateImageSource));
		/// <summary>
		/// Dependency property of the  <see cref="PressedSource"/> property.
		/// </summary>
		public static readonly DependencyProperty PressedSourceProperty = DependencyProperty.Register(nameof(PressedSource), typeof(ImageSource), typeof(PhoneImageButton), new PropertyMetadata(null, UpdateImageSource));
		/// <summary>
		/// Dependency property of the <see cref="DisabledSource" /> property.
		/// </summary>
		public static readonly DependencyProperty DisabledSourceProperty = DependencyProperty.Register(nameof(DisabledSource), typeof(ImageSource), typeof(PhoneImageButton), new PropertyMetadata(null, UpdateImageSource));
	}
}
