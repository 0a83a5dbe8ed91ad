/*
 * Shows an image inside a Border whose corner radius and stretch come from dependency properties.
 * Every registered property shares one change callback that resolves the whole image again, so
 * setting any of them, in any order, refreshes the display. Resolution first lets a non-null
 * ImageQuery result replace Source. It then picks by type: an ImageSource passes through, bytes go
 * to the platform loader, and anything else becomes a name, optionally formatted, that the form's
 * image provider looks up with or without Folder.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;

namespace Renvaren.UI.WindowsRT
{
	/// <summary>
	/// Shows an image given as Source: an image source as it is, a byte array decoded by the
	/// platform, or an image name looked up in Folder (colorized with Colorize), or run through
	/// ImageQuery with the data context.
	/// </summary>
	public class ImageContainer : UserControl
	{
		/// <summary>
		/// T is inferred from the default value, so Colorize registers as int with 0 and Stretch as
		/// Stretch with Uniform.
		/// </summary>
		static DependencyProperty Reg<T>(string name, T defaultValue = default)
			=> DependencyProperty.Register(name, typeof(T), typeof(ImageContainer), new PropertyMetadata(defaultValue, (d, e) => ((ImageContainer)d).UpdateImage()));

		public static readonly DependencyProperty SourceProperty = Reg<object>("Source");
		public static readonly DependencyProperty FolderProperty = Reg<string>("Folder");
		public static readonly DependencyProperty ImageQueryProperty = Reg<string>("ImageQuery");
		public static readonly DependencyProperty ColorizeProperty = Reg("Colorize", 0);
		public static readonly DependencyProperty FormatStringProperty = Reg<string>("FormatString");
		public static readonly DependencyProperty StretchProperty = Reg("Stretch", Stretch.Uniform);
		public static readonly DependencyProperty BorderCornerRadiusProperty = Reg<CornerRadius>("BorderCornerRadius");

		readonly Image m_image = new Image();
		readonly Border m_border = new Border();

		public ImageContainer()
		{
			m_border.Child = m_image;
			Content = m_border;
		}

		void UpdateImage()
		{
			m_image.Stretch = Stretch;
			m_border.CornerRadius = BorderCornerRadius;
			m_image.Source = ResolveImage();
		}

		ImageSource ResolveImage()
		{
			object source = Source;
			// The query gets the data context with zero width and height; when it returns null,
			// the original Source is kept.
			if (!string.IsNullOrEmpty(ImageQuery) && Renvaren.UI.Platform.ExecuteImageQuery != null)
				source = Renvaren.UI.Platform.ExecuteImageQuery(DataContext, ImageQuery, 0, 0) ?? source;
			switch (source)
			{
				case ImageSource image:
					return image;
				case byte[] bytes:
					return Renvaren.UI.Platform.LoadImage?.Invoke(bytes, 0, 0) as ImageSource;
				case null:
					return null;
				default:
					string name = source.ToString();
					// With a FormatString of "icon_{0}", the name "save" becomes "icon_save".
					if (!string.IsNullOrEmpty(FormatString))
						name = string.Format(FormatString, name);
					// An empty name, or no image provider, leaves the image empty.
					if (string.IsNullOrEmpty(name) || BaseForm.ImageProvider == null)
						return null;
					return string.IsNullOrEmpty(Folder)
						? BaseForm.ImageProvider.GetImage(name, Colorize)
						: BaseForm.ImageProvider.GetImage(Folder, name, Colorize);
			}
		}

		/// <summary>
		/// Reads and writes the automation name of this control through AutomationProperties.
		/// </summary>
		public string AccesibilityLabel
		{
			get { return AutomationProperties.GetName(this); }
			set { AutomationProperties.SetName(this, value); }
		}

		public object Source { get => GetValue(SourceProperty); set => SetValue(SourceProperty, value); }
		public string Folder { get => (string)GetValue(FolderProperty); set => SetValue(FolderProperty, value); }
		public string ImageQuery { get => (string)GetValue(ImageQueryProperty); set => SetValue(ImageQueryProperty, value); }
		public int Colorize { get => (int)GetValue(ColorizeProperty); set => SetValue(ColorizeProperty, value); }
		public string FormatString { get => (string)GetValue(FormatStringProperty); set => SetValue(FormatStringProperty, value); }
		public Stretch Stretch { get => (Stretch)GetValue(StretchProperty); set => SetValue(StretchProperty, value); }
		public CornerRadius BorderCornerRadius { get => (CornerRadius)GetValue(BorderCornerRadiusProperty); set => SetValue(BorderCornerRadiusProperty, value); }
	}
}
