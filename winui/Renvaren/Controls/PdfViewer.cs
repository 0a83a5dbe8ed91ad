/*
 * Shows a PDF as a vertical, zoomable ListView of page images, with two overlaid zoom buttons and
 * keypad +/- handling. Load opens the document, wraps each page in a PageLoader and sets those as
 * the list's items. Each time a container is realized, its previous page is cleared and the new
 * page renders at the list's current width. PageLoader renders asynchronously into a BitmapImage
 * and raises PropertyChanged so the template shows it when ready. Zooming works on the
 * ScrollViewer inside the ListView, found by walking the visual tree, and keeps the viewport
 * centre fixed.
 */
using System;
using System.ComponentModel;
using System.Threading;
using System.Threading.Tasks;
using Windows.Foundation;
using Windows.Storage.Streams;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Markup;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Windows.System;


namespace Renvaren.Controls
{
	public class PdfViewer : Grid
	{
		const float ZoomIncrement = 1.1f;
		ListView m_list;
		PageLoader[] m_dataSource;
		/// <summary>
		/// The Border's Visibility is bound to PageLoader.Visibility, which starts Collapsed, so a
		/// page stays hidden until its first render completes.
		/// </summary>
		const string ItemTemplateXaml = @"	<DataTemplate xmlns=""http://schemas.microsoft.com/winfx/2006/xaml/presentation"">
				<Grid Margin=""4"" HorizontalAlignment=""Stretch"">
					<Border Margin=""0"" Padding=""2"" Background=""DarkGray"" Visibility=""{Binding Visibility}"">
						<Image Margin=""0"" Source=""{Binding Source}"" Stretch=""Uniform""/>
					</Border>
				</Grid>
			</DataTemplate>";

		public PdfViewer()
		{
			this.m_list = new ListView { ItemTemplate = (DataTemplate)XamlReader.Load(ItemTemplateXaml) };
			this.m_list.ContainerContentChanging += this.OnListContainerContentChanging;
			ScrollViewer.SetZoomMode(this.m_list, ZoomMode.Enabled);
			ScrollViewer.SetHorizontalScrollMode(this.m_list, ScrollMode.Enabled);
			ScrollViewer.SetHorizontalScrollBarVisibility(this.m_list, ScrollBarVisibility.Auto);
			this.Children.Add(this.m_list);

			// Both buttons are centred at the bottom, and their opposite left margins set them
			// apart.
			var btnZoomIn = this.CreateZoomButton("+", new Thickness(-80, 8, 8, 8));
			btnZoomIn.Click += this.OnZoomIn;
			this.Children.Add(btnZoomIn);
			var btnZoomOut = this.CreateZoomButton("-", new Thickness(80, 8, 8, 8));
			btnZoomOut.Click += this.OnZoomOut;
			this.Children.Add(btnZoomOut);

			this.KeyDown += this.OnKeyDown;
		}

		/// <summary>
		/// Returns 0 when nothing is loaded or after Clear.
		/// </summary>
		public int PageCount => this.m_dataSource == null ? 0 : this.m_dataSource.Length;

		public async Task Load(IRandomAccessStream stream, CancellationToken ct)
		{
			var sv = FindChild<ScrollViewer>(this.m_list);
			// Resets the zoom to 1 without animation before the items are replaced.
			if (sv is not null && sv.ZoomFactor != 1)
			{
				sv.ChangeView(null, null, 1, true);
			}

			if (stream is not null)
			{
				var doc = await Windows.Data.Pdf.PdfDocument.LoadFromStreamAsync(stream).AsTask(ct);
				uint cnt = doc.PageCount;
				this.m_dataSource = new PageLoader[cnt];
				for (int i = 0; i < cnt; i++)
				{
					var page = doc.GetPage((uint)i);
					this.m_dataSource[i] = new PageLoader(i, page);
				}
			}
			else
			{
				this.m_dataSource = null;
			}

			this.m_list.ItemsSource = this.m_dataSource;
			// Removing the handler before adding it means repeated Load calls attach it only once.
			this.m_list.SizeChanged -= this.OnListSizeChanged;
			this.m_list.SizeChanged += this.OnListSizeChanged;
		}

		public void Clear()
		{
			this.m_dataSource = null;
			this.m_list.ItemsSource = null;
		}

		void OnListSizeChanged(object sender, SizeChangedEventArgs e)
		{
			if (this.Visibility == Visibility.Visible)
			{
				var sv = FindChild<ScrollViewer>(this.m_list);
				if (sv is not null)
				{
					this.Refresh();
					// Passing the reciprocal of the current factor drives the zoom back to 1. For
					// example, a factor of 2 gives times 0.5 and a new zoom of 1. ZoomBy does
					// nothing if 1 is outside the min/max range.
					this.ZoomBy(1 / sv.ZoomFactor);
				}
			}
		}

		Button CreateZoomButton(string content, Thickness margin)
		{
			var btn = new Button();
			btn.Content = content;
			btn.FontSize = 32;
			btn.Width = 64;
			btn.Background = new SolidColorBrush(Windows.UI.Color.FromArgb(96, 0, 0, 0));
			btn.BorderThickness = new Thickness(0);
			btn.Margin = margin;
			btn.HorizontalAlignment = HorizontalAlignment.Center;
			btn.VerticalAlignment = VerticalAlignment.Bottom;
			return btn;
		}

		void OnListContainerContentChanging(ListViewBase sender, ContainerContentChangingEventArgs args)
		{
			// A recycled container still holds the page it showed before, so that page's pending
			// render is cancelled and its bitmap is dropped.
			if (args.ItemContainer.Content is PageLoader ldr)
				ldr.Clear();

			// Before layout the width is 0 and no render starts; the Refresh in OnListSizeChanged
			// covers those pages later.
			double w = this.m_list.ActualWidth;
			if (args.Item is PageLoader ld && w > 0)
				ld.Prepare((int)w);
		}

		/// <summary>
		/// Add and Subtract are the numeric keypad keys.
		/// </summary>
		void OnKeyDown(object sender, KeyRoutedEventArgs e)
		{
			switch (e.Key)
			{
				case VirtualKey.Add:
					this.ZoomBy(ZoomIncrement);
					e.Handled = true;
					break;
				case VirtualKey.Subtract:
					this.ZoomBy(1 / ZoomIncrement);
					e.Handled = true;
					break;
			}
		}

		void OnZoomIn(object sender, RoutedEventArgs e)
		{
			this.ZoomBy(ZoomIncrement);
		}

		void OnZoomOut(object sender, RoutedEventArgs e)
		{
			this.ZoomBy(1 / ZoomIncrement);
		}

		void ZoomBy(float times)
		{
			var sv = FindChild<ScrollViewer>(this.m_list);
			if (sv is null)
				return;
			float newZoom = sv.ZoomFactor * times;
			// An out-of-range zoom is ignored, not clamped.
			if (newZoom < sv.MinZoomFactor || newZoom > sv.MaxZoomFactor)
				return;

			// This keeps the content point at the viewport centre in place. With a viewport 400
			// wide at offset 100, the centre is 300; times 1.1 moves it to 330, so the new offset
			// is 130.
			double oldHalfHorizontal = sv.ViewportWidth / 2;
			double oldHalfVertical = sv.ViewportHeight / 2;
			double posHorizontal = sv.HorizontalOffset + oldHalfHorizontal;
			double posVertical = sv.VerticalOffset + oldHalfVertical;

			double newPosHorizontal = posHorizontal * times;
			double newPosVertical = posVertical * times;

			sv.ChangeView(newPosHorizontal - oldHalfHorizontal, newPosVertical - oldHalfVertical, newZoom, false);
		}

		public void Refresh()
		{
			if (this.m_dataSource != null)
			{
				double w = this.m_list.ActualWidth;
				for (int i = 0; i < this.m_dataSource.Length; ++i)
				{
					// ContainerFromIndex returns null for items not currently realized. Those
					// pages are cleared so only visible pages keep bitmaps.
					var container = (ListViewItem)this.m_list.ContainerFromIndex(i);
					var ld = this.m_dataSource[i];
					if (container != null)
					{
						ld.Prepare((int)w);
					}
					else
					{
						this.m_dataSource[i].Clear();
					}
				}
			}
		}

		/// <summary>
		/// Searches depth-first and returns the first match, or null if there is none.
		/// </summary>
		static T FindChild<T>(DependencyObject parent) where T : DependencyObject
		{
			int childCnt = Microsoft.UI.Xaml.Media.VisualTreeHelper.GetChildrenCount(parent);
			for (int i = 0; i < childCnt; ++i)
			{
				var dep = Microsoft.UI.Xaml.Media.VisualTreeHelper.GetChild(parent, i);
				if (dep is T match)
					return match;

				var result = FindChild<T>(dep);
				if (result is not null)
					return result;
			}
			return default(T);
		}

		/// <summary>
		/// Holds one page's bitmap and its in-flight render, and is the binding source for the item
		/// template.
		/// </summary>
		class PageLoader : INotifyPropertyChanged
		{
			Windows.Data.Pdf.PdfPage m_page;
			int m_index;
			IAsyncAction m_renderAction;
			BitmapImage m_source;
			int m_currentLoadWidth;
			Visibility _visibility = Visibility.Collapsed;

			public PageLoader(int index, Windows.Data.Pdf.PdfPage page)
			{
				this.m_index = index;
				this.m_page = page;
			}

			public BitmapImage Source
			{
				get { return this.m_source; }
				set { this.m_source = value; this.OnPropertyChanged("Source"); }
			}

			public Visibility Visibility
			{
				get { return this._visibility; }
				set
				{
					if (value != this._visibility)
					{
						this._visibility = value;
						this.OnPropertyChanged("Visibility");
					}
				}
			}

			public async void Prepare(int width)
			{
				// An existing bitmap at least as wide is reused, so shrinking the list never
				// re-renders.
				if (this.m_source != null && this.m_source.PixelWidth >= width)
					return;
				// A render already running at the same width is left alone. One at another width
				// is cancelled and replaced.
				if (this.m_renderAction != null)
				{
					if (width == this.m_currentLoadWidth)
						return;
					this.m_renderAction.Cancel();
					this.m_renderAction = null;
				}

				this.m_currentLoadWidth = width;
				using (var ms = new InMemoryRandomAccessStream())
				{
					IAsyncAction action = null;
					try
					{
						var opt = new Windows.Data.Pdf.PdfPageRenderOptions()
						{
							DestinationWidth = (uint)width,
						};
						// The action is kept in a local variable so the check below can tell
						// whether this render is still the latest. Clear or a newer Prepare
						// replaces or nulls the field, so a superseded render never publishes its
						// bitmap. Cancellation throws, and the catch swallows it.
						action = this.m_renderAction = this.m_page.RenderToStreamAsync(ms, opt);
						await action;
						if (action == this.m_renderAction)
						{
							var src = new BitmapImage();
							src.SetSource(ms);
							this.Source = src;
							this.Visibility = Visibility.Visible;
						}
					}
					catch { }
					finally
					{
						// Only the latest render resets this state, so a cancelled older render
						// cannot wipe the field of a newer one still running.
						if (action == this.m_renderAction)
						{
							this.m_renderAction = null;
							this.m_currentLoadWidth = 0;
						}
					}
				}
			}

			public void Clear()
			{
				if (this.m_source != null)
				{
					// This bypasses the Source setter, so no change is raised. With m_source null,
					// the next Prepare renders again.
					this.m_source = null;
				}
				if (this.m_renderAction is not null)
				{
					this.m_renderAction.Cancel();
					this.m_renderAction = null;
				}
			}

			public event PropertyChangedEventHandler PropertyChanged;
			private void OnPropertyChanged(string prop)
			{
				if (this.PropertyChanged != null)
					this.PropertyChanged(this, new PropertyChangedEventArgs(prop));
			}
		}
	}
}
