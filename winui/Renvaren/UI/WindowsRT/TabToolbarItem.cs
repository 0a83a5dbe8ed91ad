/*
 * Builds the visuals of one tab: an image above or beside a trimmed label, with a transparent
 * border over both that takes taps. The controls are created on the first SetPosition call and
 * placed into a column of the parent grid. Invalidate recolours the label through the supplied
 * colour callback according to selection and reloads the image. UpdateTextBlockWidth keeps the
 * label within the border's width so that long text ends in an ellipsis. Tapped is raised for a
 * tap on the border and for Space or Enter on the focusable image.
 */
using System;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media.Imaging;
using Microsoft.UI.Xaml.Input;
using Windows.System;

namespace Renvaren.UI.WindowsRT
{
	public class TabToolbarItem
	{
		/// <summary>
		/// Called with the selection state on each redraw; its result gives both the text brush and
		/// the integer colour passed to the image provider.
		/// </summary>
		Func<bool, AppColor<Microsoft.UI.Xaml.Media.SolidColorBrush>> GetForeColor;
		TextBlock m_textBlock;
		ImageContainer m_image;
		Border m_back;
		Grid m_container;

		string m_imageName;
		bool m_isInline;

		string m_label;
		bool m_isSelected;

		public TabToolbarItem(string name, string label, Func<bool, AppColor<Microsoft.UI.Xaml.Media.SolidColorBrush>> getForeColor)
		{
			m_imageName = name;
			m_label = label;
			GetForeColor = getForeColor;
		}

		public string ImageName
		{
			set
			{
				m_imageName = value;
				Invalidate();
			}
		}

		/// <summary>
		/// The container's column or row structure is built only on the first SetPosition call, so
		/// this needs to be set before that call to shape it.
		/// </summary>
		public bool isInline
		{
			set
			{
				m_isInline = value;
			}
		}

		public string Label
		{
			get
			{
				return m_label;
			}
			set
			{
				m_label = value;
				// Before SetPosition the label is only stored, and it is applied when the text
				// block is created.
				if (m_textBlock != null)
				{
					m_textBlock.Text = value;
					UpdateTextBlockWidth();
				}
			}
		}

		public bool IsSelected
		{
			get
			{
				return m_isSelected;
			}
			set
			{
				m_isSelected = value;
				Invalidate();
			}
		}

		bool m_isVisible = true;

		public bool IsVisible
		{
			get
			{
				return m_isVisible;
			}
			set
			{
				if (m_isVisible != value)
				{
					m_isVisible = value;
					IsVisibleChanged?.Invoke(this, System.EventArgs.Empty);
				}
			}
		}

		public event EventHandler IsVisibleChanged;

		void Invalidate()
		{
			// Nothing is drawn until SetPosition has created the controls; until then ImageName
			// and IsSelected only store their values.
			if (m_textBlock != null)
			{
				var foreColor = GetForeColor(IsSelected);
				m_textBlock.Foreground = (Microsoft.UI.Xaml.Media.SolidColorBrush)foreColor;
				int appForeColor = (int)foreColor;

				Microsoft.UI.Xaml.Media.ImageSource img = null;
				if (!string.IsNullOrEmpty(m_imageName))
				{
					// A selected tab first tries the selected variant of its image and falls back
					// to the normal image when the provider returns null.
					if (IsSelected)
					{
						img = BaseForm.ImageProvider.GetImage(m_imageName.GetSelectedTabImageName(), appForeColor);
					}
					if (img == null)
					{
						img = BaseForm.ImageProvider.GetImage(m_imageName, appForeColor);
					}
				}
				m_image.Source = img;

				UpdateTextBlockWidth();
			}
		}

		void UpdateTextBlockWidth()
		{
			if (m_textBlock == null || m_back == null) return;

			double backWidth = m_back.ActualWidth;
			// A width of zero or less means the border has not been measured yet; the SizeChanged
			// handlers call this again once it has.
			if (backWidth <= 0) return;

			// subtract margins
			backWidth -= m_textBlock.Margin.Left + m_textBlock.Margin.Right + 2;

			// The image width counts only in inline layout, where image and label share a row;
			// taking the larger of actual and desired width covers an image not yet arranged.
			if (m_isInline && m_image != null && m_image.Visibility == Visibility.Visible)
			{
				backWidth -= Math.Max(m_image.ActualWidth, m_image.DesiredSize.Width) + 4;
			}

			// Example: a border 100 wide, inline with an image, and a label margin of left 4 give
			// 100 - 6 = 94; an image 16 wide then leaves 94 - 20 = 74 for the label.
			m_textBlock.MaxWidth = Math.Max(0, backWidth);
		}

		public void SetPosition(Grid parent, int column)
		{
			// The controls are created once; later calls reuse them and only redo placement.
			if (m_container == null)
			{
				m_textBlock = new TextBlock()
				{
					Margin = new Thickness { Left = 1, Top = 1, Right = 1, Bottom = 1 },
					HorizontalAlignment = Microsoft.UI.Xaml.HorizontalAlignment.Center,
					TextAlignment = Microsoft.UI.Xaml.TextAlignment.Center,
					TextWrapping = Microsoft.UI.Xaml.TextWrapping.NoWrap,
					TextTrimming = TextTrimming.CharacterEllipsis,
					FontSize = 12,
				};
				if (m_label != null)
				{
					m_textBlock.Text = m_label;
				}
				m_image = new ImageContainer()
				{
					Stretch = Microsoft.UI.Xaml.Media.Stretch.None,
					HorizontalAlignment = Microsoft.UI.Xaml.HorizontalAlignment.Center,
					IsTabStop = true,
					UseSystemFocusVisuals = true,
					AccesibilityLabel = m_label
				};
				m_image.SizeChanged += (sender, e) =>
				{
					UpdateTextBlockWidth();
				};
				m_image.KeyDown += M_image_KeyDown;

				m_back = new Border
				{
					BorderThickness = new Thickness() { Bottom = 0, Left = 0, Right = 0, Top = 0 },
					Background = (Microsoft.UI.Xaml.Media.SolidColorBrush)Platform.AppStyle.TransparentColor
				};
				m_back.SizeChanged += (sender, e) =>
				{
					UpdateTextBlockWidth();
				};
				m_back.Tapped += m_back_Tapped;
				m_container = new Grid
				{
					HorizontalAlignment = Microsoft.UI.Xaml.HorizontalAlignment.Center,
					VerticalAlignment = Microsoft.UI.Xaml.VerticalAlignment.Center
				};
				// Inline layout puts the image and the label in two auto-sized columns; otherwise
				// they are stacked in two auto-sized rows.
				if (m_isInline)
				{
					m_container.ColumnDefinitions.Add(new ColumnDefinition
					{
						Width = new GridLength(0, GridUnitType.Auto)
					});
					m_container.ColumnDefinitions.Add(new ColumnDefinition
					{
						Width = new GridLength(0, GridUnitType.Auto)
					});
				}
				else
				{
					m_container.RowDefinitions.Add(new RowDefinition
					{
						Height = new GridLength(0, GridUnitType.Auto)
					});
					m_container.RowDefinitions.Add(new RowDefinition
					{
						Height = new GridLength(0, GridUnitType.Auto)
					});
					Grid.SetRow(m_image, 0);
				}
				m_container.Children.Add(m_image);
				m_container.Children.Add(m_textBlock);
			}

			// Invalidate runs here because the controls now exist, so the colour and image for the
			// current state take effect.
			Invalidate();

			bool hasImage = !string.IsNullOrEmpty(m_imageName);
			if (m_isInline)
			{
				m_image.Visibility = hasImage ? Visibility.Visible : Visibility.Collapsed;
				m_image.HorizontalAlignment = Microsoft.UI.Xaml.HorizontalAlignment.Right;
				Grid.SetColumn(m_image, 0);
				Grid.SetColumn(m_textBlock, hasImage ? 1 : 0);
				// With an image the label sits beside it in column 1 with a small left gap;
				// without one it takes column 0, centred.
				m_textBlock.Margin = hasImage ? new Thickness { Left = 4 } : new Thickness { Left = 1, Top = 1, Right = 1, Bottom = 1 };
				m_textBlock.VerticalAlignment = Microsoft.UI.Xaml.VerticalAlignment.Center;
				m_textBlock.HorizontalAlignment = hasImage ? Microsoft.UI.Xaml.HorizontalAlignment.Left : Microsoft.UI.Xaml.HorizontalAlignment.Center;
				m_textBlock.TextAlignment = hasImage ? Microsoft.UI.Xaml.TextAlignment.Left : Microsoft.UI.Xaml.TextAlignment.Center;
			}
			else
			{
				m_image.Visibility = hasImage ? Visibility.Visible : Visibility.Collapsed;
				m_image.HorizontalAlignment = Microsoft.UI.Xaml.HorizontalAlignment.Center;
				Grid.SetRow(m_textBlock, hasImage ? 1 : 0);
				// Without an image the label spans both rows, so it is centred vertically in the
				// tab.
				Grid.SetRowSpan(m_textBlock, hasImage ? 1 : 2);
				m_textBlock.VerticalAlignment = hasImage ? Microsoft.UI.Xaml.VerticalAlignment.Top : Microsoft.UI.Xaml.VerticalAlignment.Center;
				m_textBlock.HorizontalAlignment = Microsoft.UI.Xaml.HorizontalAlignment.Center;
				m_textBlock.TextAlignment = Microsoft.UI.Xaml.TextAlignment.Center;
			}
			UpdateTextBlockWidth();

			Grid.SetColumn(m_container, column);
			Grid.SetRowSpan(m_container, 2);
			Grid.SetColumn(m_back, column);
			Grid.SetRowSpan(m_back, 2);
			parent.Children.Add(m_container);
			// The border is added after the container, so it draws over the container and catches
			// taps across the whole cell.
			parent.Children.Add(m_back);
		}

		private void M_image_KeyDown(object sender, KeyRoutedEventArgs e)
		{
			if (e.Key == VirtualKey.Space || e.Key == VirtualKey.Enter)
			{
				// Space or Enter on the image raises Tapped with null event arguments, so Tapped
				// handlers must accept a null argument.
				m_back_Tapped(null, null);
			}
		}

		public event TappedEventHandler Tapped;

		private void m_back_Tapped(object sender, TappedRoutedEventArgs e)
		{
			Tapped?.Invoke(this, e);
		}
	}
}
