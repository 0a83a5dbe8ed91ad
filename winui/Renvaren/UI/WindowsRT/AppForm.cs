/*
 * Lays out up to three panels of forms side by side in one grid, plus a live-preview button and a
 * hidden web view. Even grid columns hold panels and odd columns hold one-pixel separators. Each
 * form's placement policy picks its panel, and the page width caps how many panels show. Dragging
 * a separator resizes the two panels next to it, and those widths are kept in static fields for
 * the next layout. A full-screen panel hides every other column, and RearrangePanels rebuilds the
 * whole layout after each size, form or mode change.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Windows.Foundation;
using Windows.System.Profile;
using Windows.UI;
using Microsoft.UI.Input;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Data;
using Microsoft.UI.Xaml.Input;
using Windows.UI.Core;
using Microsoft.UI.Xaml.Media;
using System.Threading;

namespace Renvaren.UI.WindowsRT
{
	public class AppForm : Page
	{
		/// <summary>
		/// Cached device check: 0 means not yet checked, 1 means phone and -1 means any other
		/// device family.
		/// </summary>
		static int m_isPhone = 0;
		/// <summary>
		/// Remembered logical widths of the first and middle panels, shared by all instances; a
		/// value of zero or less makes GetPanelWidths use the defaults.
		/// </summary>
		static public double m_oldWidthPanel1 = -1;
		static public double m_oldWidthPanel2 = -1;
		/// <summary>
		/// Panel count the column definitions were last built for; RearrangePanels rebuilds the
		/// columns only when this changes.
		/// </summary>
		int m_panelsCount;
		Button _livePreviewIndicator;

		public const int MinTwoPanelViewWidth = 640;

		public static bool IsPhone
		{
			get
			{
				if (m_isPhone == 0)
				{
					m_isPhone = AnalyticsInfo.VersionInfo.DeviceFamily == "Windows.Mobile" ? 1 : -1;
				}
				return m_isPhone > 0;
			}
		}

		public int MaxPanelCount
		{
			get { return m_maxPanelsCount; }
		}

		private int m_maxPanelsCount = 1;

		private Border m_separator1;
		private Border m_separator2;
		private Point m_lastPosition = new Point(0, 0);
		/// <summary>
		/// 0 when no drag is active, 1 while the first separator is dragged, 2 while the second is
		/// dragged.
		/// </summary>
		private int m_pressedSeparatorIndex = 0;

		const int minSizeOfPanel = 200;
		const int borderWidth = 1;
		const int SizeOfMinimalizedFirstPanel = 80;
		const int SizeOfMaximalizedFirstPanel = 250;

		private Grid m_container;
		/// <summary>
		/// Logical panel index of the full-screen panel, already mirrored for right-to-left, or -1
		/// when no panel is full screen.
		/// </summary>
		private int m_fullscreenPanel = -1;

		public AppForm()
		{
			m_container = new Grid() { HorizontalAlignment = HorizontalAlignment.Stretch, VerticalAlignment = VerticalAlignment.Stretch };
			Content = m_container;
			SizeChanged += new SizeChangedEventHandler(AppForm_SizeChanged);

			// The separators sit in columns 1 and 3 and span two columns. Being left-aligned and
			// wider than their one-pixel column, they overlap the next panel and give a wider grab
			// area.
			m_separator1 = CreateSeparator(1, 6);
			m_separator2 = CreateSeparator(3, 5);
		}

		/// <summary>
		/// The button is inserted only on the first call; later calls make the same button visible
		/// again. Disposing the result collapses the button without removing it.
		/// </summary>
		internal IDisposable CreateLivePreviewIndicator(Action clickHandler)
		{
			bool buttonCreated = _livePreviewIndicator != null;
			var livePreviewIndicator = LivePreviewIndicator.Create(clickHandler, ref _livePreviewIndicator);
			if (!buttonCreated)
				m_container.Children.Insert(0, _livePreviewIndicator);
			return livePreviewIndicator;
		}

		private Border CreateSeparator(int index, int invisibleWidth)
		{
			Border m_separator = new Border() {
				BorderThickness = new Thickness(0),
				Background = new SolidColorBrush(Microsoft.UI.Colors.Transparent),
				Width = borderWidth + invisibleWidth,
				HorizontalAlignment = HorizontalAlignment.Left
			};
			// The first separator is drawn above the second where the two overlap.
			Canvas.SetZIndex(m_separator, (index == 1 ? 1000 : 900));
			m_separator.PointerEntered += new PointerEventHandler(M_separator_GotFocus);
			m_separator.PointerExited += new PointerEventHandler(M_separator_LostFocus);
			m_separator.PointerPressed += new PointerEventHandler(M_separator_PointerPressed);
			m_separator.PointerReleased += new PointerEventHandler(M_separator_PointerReleased);
			m_separator.PointerCaptureLost += new PointerEventHandler(M_separator_PointerCaptureLost);
			m_separator.PointerMoved += new PointerEventHandler(M_separator_PointerMoved);
			Grid.SetColumn(m_separator, index);
			Grid.SetColumnSpan(m_separator, 2);
			m_container.Children.Add(m_separator);
			return m_separator;
		}

		private void M_separator_PointerCaptureLost(object sender, PointerRoutedEventArgs e)
		{
			m_pressedSeparatorIndex = 0;
		}

		private void M_separator_PointerReleased(object sender, PointerRoutedEventArgs e)
		{
			m_pressedSeparatorIndex = 0;
			UIElement m_separator = sender as UIElement;
			if (m_separator != null)
				m_separator.ReleasePointerCapture(e.Pointer);
		}

		/// <summary>
		/// The width moved off one panel is given to its neighbour, so the pair's total stays the
		/// same. Example: columns 250 and 400 with the pointer moving from x=300 to x=310 give
		/// deltaX=-10, so the widths become 260 and 390.
		/// </summary>
		private void M_separator_PointerMoved(object sender, PointerRoutedEventArgs e)
		{
			if (m_pressedSeparatorIndex != 0) //pointer is captured
			{
				var currentPosition = e.GetCurrentPoint(this).Position;
				if (m_lastPosition.X != 0 && m_lastPosition.Y != 0)
				{
					int deltaX = (int)(m_lastPosition.X - currentPosition.X);

					// The first separator resizes grid columns 0 and 2, and the second resizes
					// columns 2 and 4.
					int PanelIndex = m_pressedSeparatorIndex == 1 ? 0 : 2;
					double size1 = m_container.ColumnDefinitions[PanelIndex].Width.Value;
					double size2 = m_container.ColumnDefinitions[PanelIndex + 2].Width.Value;
					double sum = size1 + size2;

					size1 = size1 - deltaX;
					size2 = size2 + deltaX;

					// Clamping one side to 200 gives the rest of the fixed sum to the other.
					// Example: a sum of 605 with size1 at 195 becomes 200 and 405.
					if (size1 < minSizeOfPanel)
					{
						size1 = minSizeOfPanel;
						size2 = sum - size1;
					}

					else if (size2 < minSizeOfPanel)
					{
						size2 = minSizeOfPanel;
						size1 = sum - size2;
					}
					m_container.ColumnDefinitions[PanelIndex].Width = new GridLength(size1, GridUnitType.Pixel);
					m_container.ColumnDefinitions[PanelIndex + 2].Width = new GridLength(size2, GridUnitType.Pixel);
					m_lastPosition = currentPosition;
					// Widths are read back through MapColumnIndex so that right-to-left layouts
					// remember the same logical panels.
					m_oldWidthPanel1 = m_container.ColumnDefinitions[MapColumnIndex(0)].Width.Value;
					m_oldWidthPanel2 = m_container.ColumnDefinitions[MapColumnIndex(2)].Width.Value;

				}
			}
		}

		private static int DefaultFirstPanelWidth()
		{
			return FormFactory.ThinHomeForm ? SizeOfMinimalizedFirstPanel : SizeOfMaximalizedFirstPanel;
		}

		/// <summary>
		/// The first separator starts a drag only when the home form is not thin. The column check
		/// then cancels the drag when the pair to resize does not exist. Example: the second
		/// separator with two panels needs more than 4 columns but has 3.
		/// </summary>
		private void M_separator_PointerPressed(object sender, PointerRoutedEventArgs e)
		{
			m_lastPosition = e.GetCurrentPoint(this).Position;
			((Border)sender).CapturePointer(e.Pointer);
			if (sender == m_separator1)
			{
				if (!FormFactory.ThinHomeForm)
					m_pressedSeparatorIndex = 1;
			}
			else
			{
				m_pressedSeparatorIndex = 2;
			}
			//resizing only allowed when there is two panels and its not a full screen mode
			int PanelIndex = m_pressedSeparatorIndex == 1 ? 0 : 2;
			if (m_container.ColumnDefinitions.Count <= PanelIndex + 2)
				m_pressedSeparatorIndex = 0;
		}

		private void M_separator_LostFocus(object sender, RoutedEventArgs e)
		{
			ProtectedCursor = InputSystemCursor.Create(InputSystemCursorShape.Arrow);
		}

		/// <summary>
		/// Matches the press rule, so the resize cursor appears only where a drag can start.
		/// </summary>
		private void M_separator_GotFocus(object sender, RoutedEventArgs e)
		{
			if ((sender == m_separator2 || !FormFactory.ThinHomeForm))
				ProtectedCursor = InputSystemCursor.Create(InputSystemCursorShape.SizeWestEast);
		}

		void AppForm_SizeChanged(object sender, SizeChangedEventArgs e)
		{
			RearrangePanels();
		}

		/// <summary>
		/// Uses the smaller of the container width and the page width.
		/// </summary>
		private double CurrentWidth
		{
			get
			{
				double width = m_container.ActualWidth;
				double appWidth = ActualWidth;
				if (width > appWidth)
					width = appWidth;
				return width;
			}
		}

		/// <summary>
		/// Returns early while the width is not yet laid out. A full-screen panel is dropped when
		/// its panel no longer exists, when only one panel fits, or when the panel limit changed.
		/// </summary>
		private void RearrangePanels()
		{
			double width = CurrentWidth;

			if (width <= 0)
				return;

			int oldMaxPanelsCount = m_maxPanelsCount;
			m_maxPanelsCount = GetMaxPanelsCount(width);


			int currentPanels = GetPanelsCount();

			if (m_fullscreenPanel >= 0)
				if (m_fullscreenPanel >= currentPanels || m_maxPanelsCount == 1 || oldMaxPanelsCount != m_maxPanelsCount)
					RestoreForms();


			if (m_panelsCount != currentPanels)
			{
				m_container.ColumnDefinitions.Clear();
				// n panels need 2n-1 columns; for example, 3 panels give columns 0, 2 and 4 for
				// panels and 1 and 3 for separators.
				int columns = currentPanels * 2 - 1;
				for (int columnIndex = 0; columnIndex < columns; ++columnIndex)
					m_container.ColumnDefinitions.Add(new ColumnDefinition());
				m_panelsCount = currentPanels;
				m_separator1.Visibility = currentPanels > 1 ? Visibility.Visible : Visibility.Collapsed;
				m_separator2.Visibility = currentPanels > 2 ? Visibility.Visible : Visibility.Collapsed;
			}

			HandleFormPanelIndexes();

			if (m_fullscreenPanel >= 0 && !IsPanelVisible(m_fullscreenPanel))
				RestoreForms();

			// MapIndex turns the logical full-screen index back into the physical panel, and
			// doubling gives its grid column. With no full-screen panel, -1 doubles to -2 and
			// stays negative.
			int columnToKeep = -1;
			if (m_fullscreenPanel >= 0)
			{
				columnToKeep = MapIndex(m_fullscreenPanel);
			}
			columnToKeep *= 2;

			foreach (FrameworkElement child in m_container.Children)
			{
				if (child == _livePreviewIndicator)
					continue;
				// In full-screen mode the separators fall outside the kept column, so they are
				// collapsed along with the other panels.
				if (columnToKeep < 0 || columnToKeep == Grid.GetColumn(child))
					child.Visibility = (child == m_separator1 && currentPanels < 2) || (child == m_separator2 && currentPanels < 3) ? Visibility.Collapsed : Visibility.Visible;
				else if(child != _livePreviewIndicator)
					child.Visibility = Visibility.Collapsed;
			}

			double[] widths = GetPanelWidths(currentPanels);
			int firstColumnIndex = MapColumnIndex(0);
			// Columns outside the full-screen column get zero width, and every odd column gets the
			// one-pixel border width.
			for (int i = 0; i < widths.Length; i++)
			{
				double width1 = 0;
				if (columnToKeep < 0 || columnToKeep == i)
				{
					width1 = widths[i];
					if (i % 2 == 1)
						width1 = borderWidth;

					if (columnToKeep != firstColumnIndex && columnToKeep == i)
						width1 = CurrentWidth;	// stretch width for max panel with RtL
				}
				m_container.ColumnDefinitions[i].Width = new GridLength(width1, GridUnitType.Pixel);
			}
		}

		/// <summary>
		/// Two panels: the second panel gets width minus the remembered first width minus 1, but at
		/// least 200, and the first panel takes the rest. Example: width 1000 and a remembered 250
		/// give 749 and 250.
		/// </summary>
		private double[] GetPanelWidths(int panelCount)
		{
			double width = CurrentWidth;
			if (panelCount == 1)
				return new[] { width }; //one panel has the full width
			var widths = new double[m_container.ColumnDefinitions.Count];
			if (m_oldWidthPanel1 <= 0) // if panel width was not set previously, use default widths
			{
				GetDefaultPanelWidths(widths);
			}
			else
			{
				int firstColumnIndex = MapColumnIndex(0);
				int middleColumnIndex = MapColumnIndex(2);
				int lastColumnIndex = MapColumnIndex(4);

				if (panelCount == 2)
				{
					double oldPanel1Width = width - m_oldWidthPanel1 - borderWidth;
					widths[middleColumnIndex] = oldPanel1Width >= minSizeOfPanel ? oldPanel1Width : minSizeOfPanel; // old panel 2 width is wide enough
					widths[firstColumnIndex] = width - widths[middleColumnIndex] - borderWidth;
				}
				else
				{ // three-panels
					// Three panels: the first panel is capped so the other two can still get 200
					// each. Example: width 1200, a remembered first width of 250 and no remembered
					// second width give a default of floor(948/2)=474. The last panel is then 474
					// and the middle panel is 474.
					double minWidthOfMaximizedFirstPanel = width - 2 * minSizeOfPanel - 2; //2 bordes
					widths[firstColumnIndex] = m_oldWidthPanel1 < minWidthOfMaximizedFirstPanel ? m_oldWidthPanel1 : minWidthOfMaximizedFirstPanel;
					double defaultPanelWidth = Math.Floor((width - widths[firstColumnIndex] - 2 * borderWidth) / 2);
					if (defaultPanelWidth < minSizeOfPanel)
						defaultPanelWidth = minSizeOfPanel;
					if (m_oldWidthPanel2 <= 0)
						m_oldWidthPanel2 = defaultPanelWidth;
					var minWidthOfMaximizedLastPanel = width - widths[firstColumnIndex] - m_oldWidthPanel2 - 2 * borderWidth;
					// A last-panel remainder of 200 or more is kept. A remainder of 5 or less
					// falls back to the even split, and anything in between becomes 200.
					widths[lastColumnIndex] = minWidthOfMaximizedLastPanel >= minSizeOfPanel
						? minWidthOfMaximizedLastPanel
						: minWidthOfMaximizedLastPanel <= 5
							? defaultPanelWidth
							: minSizeOfPanel;
					widths[middleColumnIndex] = width - widths[lastColumnIndex] - widths[firstColumnIndex] - 2 * borderWidth;

					m_oldWidthPanel2 = widths[middleColumnIndex];
				}

				// If the middle or last panel came out zero or negative, the remembered widths are
				// reset and the defaults are used.
				if (widths.Length > 2 && widths[middleColumnIndex] <= 0 || widths.Length > 4 && widths[lastColumnIndex] <= 0)
				{
					m_oldWidthPanel1 = -1;
					m_oldWidthPanel2 = -1;
					GetDefaultPanelWidths(widths);

					return widths;
				}
				m_oldWidthPanel1 = widths[firstColumnIndex];
			}
			return widths;
		}

		/// <summary>
		/// The first panel gets 80 or 250, and the rest is split so the total equals the width.
		/// Example: width 1024 and a first panel of 250 give a middle of floor(772/2)=386 and a
		/// last of 386.
		/// </summary>
		private void GetDefaultPanelWidths(double[] widths)
		{
			double width = CurrentWidth;
			var firstColumnIndex = MapColumnIndex(0);
			var middleColumnIndex = MapColumnIndex(2);
			widths[firstColumnIndex] = DefaultFirstPanelWidth();

			if (widths.Length > 4) // if three panels
			{
				var lastColumnIndex = MapColumnIndex(4);
				widths[middleColumnIndex] = Math.Floor((width - 2 * borderWidth - widths[firstColumnIndex]) / 2);
				widths[lastColumnIndex] = width - widths[firstColumnIndex] - widths[middleColumnIndex] - 2 * borderWidth;
				return;
			}

			if (widths.Length > 2) // if two panels
				widths[middleColumnIndex] = width - widths[firstColumnIndex] - borderWidth;
		}

		/// <summary>
		/// The field is cleared before raising, so OnMaximized handlers already see no full-screen
		/// panel.
		/// </summary>
		private void RestoreForms()
		{
			int tmp = m_fullscreenPanel;
			m_fullscreenPanel = -1;
			RaiseMaximizedEvent(tmp);
		}
		/// <summary>
		/// Panel count taken from the column count, for example (5+1)/2 = 3.
		/// </summary>
		private int ColumnCount { get { return (m_container.ColumnDefinitions.Count + 1) / 2; } }
		/// <summary>
		/// Mirrors a panel index in right-to-left layouts; with 3 panels, 0 and 2 swap places.
		/// </summary>
		private int MapIndex(int index)
		{
			if (Platform.IsRightToLeft)
				index = ColumnCount - index - 1;
			return index;
		}
		/// <summary>
		/// Mirrors a grid column in right-to-left layouts; with 5 columns, column 0 becomes 4.
		/// </summary>
		private int MapColumnIndex(int index)
		{
			if (Platform.IsRightToLeft)
				index = m_container.ColumnDefinitions.Count - index - 1;
			return index;
		}

		private int GetElementColumn(object o)
		{
			return MapIndex(Grid_GetColumn((FrameworkElement)o));
		}

		private static int Grid_GetColumn(FrameworkElement o)
		{
			return Grid.GetColumn(o) / 2;
		}

		private static void Grid_SetColumn(FrameworkElement o, int col)
		{
			Grid.SetColumn(o, col * 2);
		}

		/// <summary>
		/// Checks any child, separators included; a separator in column 1 counts as panel 0.
		/// </summary>
		private bool IsPanelVisible(int index)
		{
			return m_container.Children.Any(c => GetElementColumn(c) == index);
		}

		private bool ShouldBePanelVisible(FormPlacementPolicy policy)
		{
			return GetBaseFormsFromGrid().Any(f => f.PlacementPolicy == policy);
		}

		/// <summary>
		/// OnMaximized is raised for the panel being entered or left. Nothing is raised when
		/// clearing while no panel was full screen.
		/// </summary>
		public void SetFullscreenPanel(BaseForm form)
		{
			int wasMaximized = -1;

			if (form == null)
			{
				wasMaximized = m_fullscreenPanel;
				m_fullscreenPanel = -1;
				RearrangePanels();
			}
			else
			{
				m_fullscreenPanel = GetElementColumn(form);
				wasMaximized = m_fullscreenPanel;
				RearrangePanels();
			}

			if (wasMaximized >= 0)
				RaiseMaximizedEvent(wasMaximized);
		}

		private void RaiseMaximizedEvent(int panelIndex)
		{
			foreach (BaseForm baseForm in GetBaseFormsFromGrid())
				if (GetElementColumn(baseForm) == panelIndex)
					baseForm.OnMaximized();
		}

		/// <summary>
		/// A form that is not yet in the grid is judged by the panel its policy would give it.
		/// </summary>
		public bool IsFullscreenPanel(BaseForm form)
		{
			if (m_fullscreenPanel < 0)
				return false;

			if (m_container.Children.Contains(form))
				return m_fullscreenPanel == GetElementColumn(form);

			var n = GetPanelIndexForForm(form.PlacementPolicy, m_panelsCount);
			int index = MapIndex(n);
			return m_fullscreenPanel == index;
		}

		/// <summary>
		/// A secondary form shows its close button when there is one panel, when it is not the
		/// first secondary form (the post-increment gives the first one 0), or when it fills the
		/// full-screen panel. It never shows the button when only one panel fits.
		/// </summary>
		private void HandleFormPanelIndexes()
		{
			int secondariesCount = 0;
			foreach (BaseForm form in GetBaseFormsFromGrid())
			{
				var policy = form.PlacementPolicy;
				int n = GetPanelIndexForForm(policy, m_panelsCount);
				int i = MapIndex(n);
				Grid_SetColumn(form, i);

				if (policy == FormPlacementPolicy.Secondary)
				{
					form.IsCloseVisible = m_panelsCount == 1 || secondariesCount++ > 0 || i == m_fullscreenPanel;
					if (m_maxPanelsCount == 1)
						form.IsCloseVisible = false;
				}
			}
		}

		/// <summary>
		/// Example with three panels: Main goes to 0, Secondary to 1 and Detail to 2. With two
		/// panels and a Detail form present, Secondary shares panel 0.
		/// </summary>
		private int GetPanelIndexForForm(FormPlacementPolicy formType, int panelCount)
		{
			switch (formType)
			{
				case FormPlacementPolicy.Main:
					return 0;
				case FormPlacementPolicy.Secondary:
					{
						if (panelCount == 1 || panelCount == 2 && ShouldBePanelVisible(FormPlacementPolicy.Detail))
							return 0;
						return 1;
					}
				case FormPlacementPolicy.Detail:
					return panelCount - 1;
			}
			return 0;
		}

		internal void UpdateColors()
		{
			m_container.Background = Platform.AppStyle.ListSeparator;
		}


		/// <summary>
		/// Widths of 1024 or more allow 3 panels. Widths from 640 to 1023 allow 3 when the home
		/// form is thin and 2 otherwise, and narrower widths allow 1.
		/// </summary>
		private static int GetMaxPanelsCount(double pixelSize)
		{
			int maxCount = 1;
			if (pixelSize >= 1024)
				maxCount = 3;
			else if (pixelSize >= MinTwoPanelViewWidth)
				maxCount = FormFactory.ThinHomeForm ? 3 : 2;
			return maxCount;
		}

		/// <summary>
		/// Combines the policies as flags. All three give 3 panels, a combined value of zero gives
		/// 1, and anything else gives 2, capped by the current maximum.
		/// </summary>
		private int GetPanelsCount()
		{
			FormPlacementPolicy sum = 0;
			foreach (BaseForm form in GetBaseFormsFromGrid())
				sum |= form.PlacementPolicy;

			int getPanelsCount = sum == (FormPlacementPolicy.Main | FormPlacementPolicy.Secondary | FormPlacementPolicy.Detail) ? 3 : sum == 0 ? 1 : 2;

			int count = getPanelsCount;
			if (count > m_maxPanelsCount)
				count = m_maxPanelsCount;
			return count;
		}

		private IEnumerable<BaseForm> GetBaseFormsFromGrid()
		{
			foreach (UIElement element in m_container.Children)
			{
				var form = element as BaseForm;
				if (form != null)
					yield return form;
			}
		}

		/// <summary>
		/// Grows with every ShowForm call, so the form shown last is drawn on top, even when it is
		/// already present.
		/// </summary>
		static int sBaseFormZIndex = 0;

		public void ShowForm(BaseForm form, int showMaximized)
		{
			Canvas.SetZIndex(form, sBaseFormZIndex++);
			if (m_container.Children.Contains(form))
				return;
			FormPlacementPolicy policy = form.PlacementPolicy;
			if (policy != FormPlacementPolicy.Main)
			{
				form.IsCloseVisible = policy == FormPlacementPolicy.Detail || m_maxPanelsCount == 1;
				if (m_maxPanelsCount == 1)
					form.IsCloseVisible = false;
			}
			else
			{
				// A horizontal swipe on the main form's list toggles the thin home form and resets
				// the first panel to its default width.
				var list = form.GetView(0) as RenvarenListView;
				if (list != null)
				{
					list.AdvancedList.HorizontalSwipeGesture = leftToRight =>
					{
						FormFactory.ThinHomeForm = ! leftToRight;
						m_oldWidthPanel1 = DefaultFirstPanelWidth();
						RearrangePanels();
					};
				}
			}
			m_container.Children.Add(form);
			RearrangePanels();
			// A positive value makes the form full screen. Zero keeps full-screen mode only if the
			// form landed in the full-screen panel, and a negative value always leaves it.
			if (showMaximized > 0)
				SetFullscreenPanel(form);
			else if (m_fullscreenPanel >= 0)
			{
				if (m_fullscreenPanel != GetElementColumn(form) || showMaximized < 0) SetFullscreenPanel(null);
			}
		}

		public void HideForm(BaseForm form)
		{
			m_container.Children.Remove(form);
			RearrangePanels();
		}

		/// <summary>
		/// Finished container, plus the pending creation task that concurrent callers share.
		/// </summary>
		INativeWebView _hiddenIframesContainer;
		Task<INativeWebView> _hiddenIframesContainerCreation;

		/// <summary>
		/// Once creation has started, later calls get that same task and its result, null included.
		/// An empty document returns null without starting anything.
		/// </summary>
		internal Task<INativeWebView> GetHiddenIFrameContainer(string containerDocument)
		{
			if (_hiddenIframesContainer != null)
				return Task.FromResult(_hiddenIframesContainer);
			if (_hiddenIframesContainerCreation != null)
				return _hiddenIframesContainerCreation;
			if (string.IsNullOrEmpty(containerDocument))
				return Task.FromResult<INativeWebView>(null);
			return _hiddenIframesContainerCreation = LoadIFrameContainer(containerDocument);
		}

		/// <summary>
		/// The document is written to a temporary file that replaces any earlier one. The load is
		/// then polled every 10 ms up to 300 times, about 3 seconds, before the timeout is logged
		/// and null returned.
		/// </summary>
		private async Task<INativeWebView> LoadIFrameContainer(string containerDocument)
		{
			var iframesContainer = WebViewFactory.Create(true);

			var file = await Windows.Storage.ApplicationData.Current.TemporaryFolder.CreateFileAsync("hiddenIframesContainer.html", Windows.Storage.CreationCollisionOption.ReplaceExisting);
			await Windows.Storage.FileIO.WriteTextAsync(file, containerDocument);

			string uri = iframesContainer.MakeStorageUri(file.Path);
			iframesContainer.Navigate(uri);

			for(int i = 300; !iframesContainer.IsDocumentLoaded; ) //loading started two lines above, should never take so long
			{
				if (--i <= 0)
				{
					Platform.ExceptionLogger?.Invoke(new TimeoutException("Timeout waiting for hidden iFrames container WebView to load document."));
					return null;
				}
				await Task.Delay(10);
			}

			_hiddenIframesContainer = iframesContainer;
			return iframesContainer;
		}

	}
}

namespace Renvaren.UI.WindowsRT
{
	/// <summary>
	/// Handle for the single live-preview button kept by AppForm; disposing it hides the button.
	/// </summary>
	class LivePreviewIndicator : IDisposable
	{
		Button button;

		public LivePreviewIndicator(Button button)
		{
			this.button = button;
		}

		/// <summary>
		/// The ref parameter lets the caller keep the one button. When an existing button is
		/// reused, the click handler wired at first creation stays, and the new handler is not
		/// attached.
		/// </summary>
		public static LivePreviewIndicator Create(Action clickHandler, ref Button button)
		{
			if (button != null)
				button.Visibility = Visibility.Visible;
			else
			{
				var label = new TextBlock()
				{
					Text = "● LIVE",
					FontSize = 12,
					FontWeight = Microsoft.UI.Text.FontWeights.SemiBold,
					Foreground = new SolidColorBrush(Microsoft.UI.Xaml.ColorExt.LightenOrDarken(Platform.AppStyle.TitleBackground, 0.5f, 255)),
					HorizontalAlignment = HorizontalAlignment.Center,
					VerticalAlignment = VerticalAlignment.Center,
				};
				button = new Button()
				{
					Content = label,
					Height = 24,
					Padding = new Thickness(8, 0, 8, 0),
					Margin = new Thickness(0, 0, 8, 0),
					Background = Platform.AppStyle.IsTitleDark ? new SolidColorBrush(Windows.UI.Color.FromArgb(0x40, 0, 0, 0)) : new SolidColorBrush(Windows.UI.Color.FromArgb(0x40, 255, 255, 255)),
					BorderThickness = new Thickness(0),
					CornerRadius = new CornerRadius(4),
					VerticalAlignment = VerticalAlignment.Top,
					HorizontalAlignment = HorizontalAlignment.Center,
				};
				button.SetValue(Canvas.ZIndexProperty, 1000);
				// The large span covers every column, whatever the panel count.
				Grid.SetColumnSpan(button, 100);
				button.Click += (s, e) => clickHandler?.Invoke();
			}
			return new LivePreviewIndicator(button);
		}

		public void Dispose()
		{
			button.Visibility = Visibility.Collapsed;
			button = null;
		}
	}
}
