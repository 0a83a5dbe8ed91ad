/*
 * Shows an image inside a bordered Image editor. Refresh takes the image from Value when the item
 * is dirty or has no ImageQuery, otherwise from running ImageQuery against the DataContext. It
 * accepts a BitmapSource, a PlatformImage or an image name resolved through the image provider,
 * then sizes the control with UpdateImageSize, waiting for ImageOpened when the bitmap is not yet
 * decoded. Value, data context and layout size changes all trigger Refresh. Taps on the image, or
 * on the layout root while no image is shown, raise ImageClick when the editor is enabled or
 * HandleDisabledImage is set.
 */
using System;
using System.Linq;

using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Data;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Input;

using Renvaren.Controls;
using Renvaren.UI;

namespace Renvaren.UI.WindowsRT
{
	using Renvaren;

	[ItemSerializationAttribute(typeof(DetailItemImageJsonSerializer))]
	class DetailItemImage : Renvaren.Controls.DetailItem, IDetailItemImage2
	{
		/// <summary>
		/// Stored only; not read by this class.
		/// </summary>
		public int ImageActions
		{
			get;
			set;
		}

		#region IDetailItemImage Members

		bool IDetailItemImage2.IsDirty
		{
			get
			{
				return IsDirty;
			}
			set
			{
				IsDirty = value;
			}
		}

		#endregion IDetailItemImage Members

		#region Construct Editor

		private Image EditorControl = null;

		protected override FrameworkElement ConstructEditor()
		{
			DataContextChanged += DetailItemImage_DataContextChanged;

			var image = new Image();
			image.Stretch = Stretch.None;
			image.SetBinding(Image.HorizontalAlignmentProperty, new Binding { Source = this, Path = new PropertyPath("EditorHorizontaAlignment") });

			if (m_layoutRoot != null)
				m_layoutRoot.SizeChanged += m_layoutRoot_SizeChanged;

			// image Tap not fired on large images when in autosize dialog
			m_layoutRoot.Tapped += M_layoutRoot_Tapped;

			image.Tapped += OnImageClick;
			var border = new Border();

			border.SetBinding(Border.BackgroundProperty, new Binding { Source = this, Path = new PropertyPath("EditorBackground") });
			border.SetBinding(Border.BorderBrushProperty, new Binding { Source = this, Path = new PropertyPath("EditorBorderBrush") });
			border.SetBinding(Border.BorderThicknessProperty, new Binding { Source = this, Path = new PropertyPath("EditorBorderThickness") });
			border.SetBinding(Border.CornerRadiusProperty, new Binding { Source = this, Path = new PropertyPath("EditorCornerRadius") });
			border.SetBinding(Border.PaddingProperty, new Binding { Source = this, Path = new PropertyPath("EditorPadding") });
			border.SetBinding(Border.MarginProperty, new Binding { Source = this, Path = new PropertyPath("EditorMargin") });

			border.Child = image;

			EditorControl = image;

			return border;
		}

		private void M_layoutRoot_Tapped(object sender, Microsoft.UI.Xaml.Input.TappedRoutedEventArgs e)
		{
			// Fires only when the image has zero width, i.e. nothing is shown; taps on a visible
			// image are already handled by OnImageClick. If EditorControl is null the lifted
			// comparison is false and no click is raised.
			if (EditorControl?.ActualWidth == 0 ) // if we are ont clicking on image, image is null, click on the border should also fire event
				this.OnImageClick(sender, e);
		}

		private void m_layoutRoot_SizeChanged(object sender, SizeChangedEventArgs e)
		{
			this.Refresh();
		}

		private void DetailItemImage_DataContextChanged(FrameworkElement sender, DataContextChangedEventArgs args)
		{
			this.Refresh();
		}

		
		protected override void OnValueChanged(object oldValue, object newValue)
		{
			base.OnValueChanged(oldValue, newValue);

			Refresh();
		}

		protected override void OverrideSetIsEnabled(bool enable)
		{
		}

		#endregion Construct Editor

		#region Refresh

		public string ImageQuery
		{
			get;
			set;
		}

		public void Refresh()
		{
			Object image;
			// With no style the foreground colour passed to the query and provider is 0.
			int foreColor = ItemStyle != null ? (int)ItemStyle.EditorForegroundColor : 0;

			// A dirty item keeps the user-set Value instead of re-running the query.
			if (IsDirty || string.IsNullOrEmpty(ImageQuery))
			{
				image = Value;
			}
			else
			{
				image = Platform.ExecuteImageQuery(DataContext, ImageQuery, 0, 0, foreColor);
			}

			string imageName = null;
			BitmapSource bmgSrc = image as BitmapSource;
			if (bmgSrc == null)
			{
				var platformImage = image as PlatformImage;
				if (platformImage != null)
					bmgSrc = platformImage.Image;
			}
			// Resolution order is BitmapSource, then PlatformImage.Image, then a string name
			// looked up in the image provider; any other value leaves bmgSrc null.
			if (bmgSrc == null)
			{
				imageName = image as string;
				if (imageName != null)
					bmgSrc = (BitmapSource)BaseForm.ImageProvider.GetImage(imageName, foreColor);
			}

			Image ctrl = EditorControl;
			if (ctrl != null)
			{
				ctrl.Source = bmgSrc;
				// With no image the control height drops to 0, collapsing the editor.
				if (bmgSrc != null)
					UpdateImageSize(bmgSrc, true);
				else
					EditorControl.Height = 0;
			}
		}

		private void UpdateImageSize(BitmapSource bmp, bool waitForOpen)
		{
			var ctrl = this.EditorControl;

			//adapt Height to new Source if AutoScaleItemBitmap
			int iWidth = AvailableWidth;
			int iHeight = bmp.PixelHeight;
			int iImageWidth = bmp.PixelWidth;

			// An undecoded BitmapImage reports 0×0 pixels, so sizing is repeated from ImageOpened;
			// that call passes false so it does not subscribe again.
			if (waitForOpen && iImageWidth == 0 && iHeight == 0)
			{
				//image was not loaded, wait for open
				BitmapImage bmpImg = bmp as BitmapImage;
				if (bmpImg != null)
					bmpImg.ImageOpened += BmpImg_ImageOpened;
			}

			Stretch stretch = Stretch.None;
			// Scaling is applied when there is no style or the style enables ImageStretch;
			// otherwise the image keeps its pixel height unstretched.
			if (ItemStyle == null || ItemStyle.ImageStretch)
			{
				//if DecodePixelWidth is set to smaller value, resize image to desired values
				int pw, ph;
				BitmapImage bmpImg = bmp as BitmapImage;
				if (bmpImg != null)
				if ((pw = bmpImg.DecodePixelWidth) > 0 && (ph = bmpImg.DecodePixelHeight) > 0)
				if (pw < iImageWidth && ph < iHeight)
				{
					iImageWidth = pw;
					iHeight = ph;
				}

				// Example: an 800×600 image with 400 available gives Uniform stretch and a height
				// of 600*400/800 = 300; integer division truncates. A width of 0 skips scaling.
				if ((iImageWidth > iWidth) && (iWidth > 0))
				{
					stretch = Stretch.Uniform;
					iHeight = (iHeight * iWidth) / iImageWidth;
				}
			}
			ctrl.Stretch = stretch;
			ctrl.Height = iHeight;
		}

		private void BmpImg_ImageOpened(object sender, RoutedEventArgs e)
		{
			BitmapImage bmp = (BitmapImage)sender;
			// Unsubscribes first so each bitmap's handler runs once.
			bmp.ImageOpened -= BmpImg_ImageOpened;

			UpdateImageSize(bmp, false);
		}

		/// <summary>
		/// Width of the layout-root column that holds the editor's Border, falling back to the
		/// item's ActualWidth; 0 before the template is applied.
		/// </summary>
		private int AvailableWidth
		{
			get
			{
				var width = 0;
				if (this.m_layoutRoot != null)
				{
					width = (int)ActualWidth;
					// EditorControl.Parent is the Border built in ConstructEditor.
					var col = Grid.GetColumn((FrameworkElement)EditorControl.Parent);
					if (m_layoutRoot.ColumnDefinitions != null && col < m_layoutRoot.ColumnDefinitions.Count)
					{
						width = (int)m_layoutRoot.ColumnDefinitions[col].ActualWidth;
					}
				}
				return width;
			}
		}

		#endregion Refresh

		#region OnImageClick

		public bool HandleDisabledImage
		{
			get;
			set;
		}

		protected override void ApplyStyle(DetailViewItemStyle<SolidColorBrush> style)
		{
			base.ApplyStyle(style);
			// The base style is applied first; an empty ImageQuery in the style leaves the current
			// query in place.
			if (!string.IsNullOrEmpty(style.ImageQuery))
			{
				ImageQuery = style.ImageQuery;
			}
		}

		public event EventHandler ImageClick;
		private void OnImageClick(object sender, Microsoft.UI.Xaml.Input.TappedRoutedEventArgs e)
		{
			// Copying the delegate keeps the check and the call on the same handler list.
			var tmp = ImageClick;
			if (tmp != null && (IsEditorEnabled || HandleDisabledImage))
				tmp(this, EventArgs.Empty);
			// Marked handled even when ImageClick is not raised, so the tap does not also reach
			// the layout root handler.
			e.Handled = true;
		}

		#endregion OnImageClick

	}

}
