/*
 * Builds a search bar as a grid. Its first star-width column holds a text box, with a placeholder
 * icon and hint text drawn over it while it is unfocused and empty. One further column is added
 * per IListSearchButton, each holding a button. Each edit restarts a 300 ms dispatcher timer, and
 * FilterChanged is raised when the timer ticks or Enter is pressed; changes made from code set a
 * flag that skips the timer. Button clicks raise SearchButtonClick with the index kept in the
 * button's Tag, and a model's Changed event rebuilds that button's content.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Windows.System;

namespace Renvaren.UI.WindowsRT
{
	public class RenvarenSearchBox : global::Microsoft.UI.Xaml.Controls.UserControl, IListSearchButtons
	{
		private const double ButtonMargin = 2;
		private const double ButtonTextHorzMargin = 6;

		private Grid filterPanel;	// row 0
		private Renvaren.Controls.PhoneTextBox filterTextBox; // row 0
		private TextBlock emptyFilterText; // row 1
		private StackPanel emptyStackPanel; // row 1	
		private AppColor<SolidColorBrush> emptyTextColor;
		/// <summary>
		/// True while the text is changed from code, so filterTextBox_TextChanged neither restarts
		/// the timer nor records m_lastFilter.
		/// </summary>
		private bool m_ignoreFilterChanges;
		/// <summary>
		/// Text that last started the timer or was set by SetFilterText; a TextChanged carrying the
		/// same text starts nothing.
		/// </summary>
		private string m_lastFilter;
		/// <summary>
		/// Created on the first edit and set to null once it ticks or is reset, so a non-null value
		/// means an edit is still waiting for its FilterChanged.
		/// </summary>
		private global::Microsoft.UI.Xaml.DispatcherTimer m_textChangeTimer;
		/// <summary>
		/// Entry i belongs to the button whose Tag is i and which sits in grid column i + 1.
		/// </summary>
		private List<IListSearchButton> m_searchButtons;

		public RenvarenSearchBox()
		{
			filterPanel = new Grid();
			filterPanel.Background = (SolidColorBrush)Platform.AppStyle.ListBackground;
			filterPanel.Margin = new global::Microsoft.UI.Xaml.Thickness(0);

			filterTextBox = new Renvaren.Controls.PhoneTextBox();
			filterTextBox.ShowClearButton = true;
			filterTextBox.Padding = new global::Microsoft.UI.Xaml.Thickness(10, 8, 0, 2);
			filterTextBox.Margin = new global::Microsoft.UI.Xaml.Thickness(2);
			filterTextBox.HorizontalAlignment = global::Microsoft.UI.Xaml.HorizontalAlignment.Stretch;
			filterTextBox.BorderThickness = new global::Microsoft.UI.Xaml.Thickness(0);
			filterTextBox.FocusedBorderThickness = new global::Microsoft.UI.Xaml.Thickness(0);
			filterTextBox.VerticalAlignment = global::Microsoft.UI.Xaml.VerticalAlignment.Center;
			filterTextBox.TextChanged += filterTextBox_TextChanged;
			filterTextBox.GotFocus += UpdateFilterDefaultText;
			filterTextBox.LostFocus += UpdateFilterDefaultText;
			filterTextBox.KeyUp += filterTextBox_KeyUp;

			filterTextBox.FontSize = 16;
			filterTextBox.VerticalContentAlignment = VerticalAlignment.Center;
			filterTextBox.FontWeight = Microsoft.UI.Text.FontWeights.SemiLight;
			filterTextBox.TextAlignment = Microsoft.UI.Xaml.TextAlignment.Left;
			// ResetColors uses both filterPanel and filterTextBox, so it runs after they exist;
			// refresh stays false because the placeholder is only created below.
			ResetColors();

			filterPanel.Children.Add(filterTextBox);

			// Added after the text box so it is drawn on top of it; the hint text starts empty and
			// is set through EmptyFilterText.
			CreateEmptyStackPanel(Platform.AppStyle.SearchForeground, string.Empty);

			Microsoft.UI.Xaml.Input.InputScope inputScope = new Microsoft.UI.Xaml.Input.InputScope();
			inputScope.Names.Add(new Microsoft.UI.Xaml.Input.InputScopeName() { NameValue = Microsoft.UI.Xaml.Input.InputScopeNameValue.Search });
			filterTextBox.InputScope = inputScope;
		
			Content = filterPanel;

			// Stops a pending timer when the control is unloaded, so no FilterChanged is raised
			// afterwards.
			Unloaded += SearchBox_Unloaded;
		}

		#region Appearance
		/// <summary>
		/// Reapplies the current style brushes. With refresh, the placeholder is rebuilt only if
		/// the search foreground changed, keeping its current text, and the text box is asked to
		/// reapply its state visuals.
		/// </summary>
		internal void ResetColors(bool refresh = false)
		{
			AppColor<SolidColorBrush> background = Platform.AppStyle.SearchBackground;
			AppColor<SolidColorBrush> filterColor = Platform.AppStyle.SearchForeground;
			AppColor<SolidColorBrush> filterSelColor = Platform.AppStyle.SearchSelForeground;

			filterPanel.Background = (SolidColorBrush)Platform.AppStyle.ListBackground;

			filterTextBox.Background = (SolidColorBrush)background;
			filterTextBox.TextBackground = background;
			filterTextBox.TextBorderBrush = background;
			filterTextBox.TextForeground = filterSelColor;
            filterTextBox.FocusedBackground = (SolidColorBrush)background;
            filterTextBox.FocusedBorderBrush = background;
            filterTextBox.FocusedForeground = filterSelColor;

			if (refresh)
			{
                if (filterColor != emptyTextColor)
                    CreateEmptyStackPanel(filterColor, EmptyFilterText);
                
				filterTextBox.OnStateChanged();
			}
		}

		/// <summary>
		/// Replaces the placeholder at its old child index, so it keeps its place in the drawing
		/// order, or appends it the first time. The text block inside is cached for EmptyFilterText
		/// and the colour for ResetColors' comparison.
		/// </summary>
		private void CreateEmptyStackPanel(AppColor<SolidColorBrush> color, string text = null)
		{
            int index = -1;
            var children = filterPanel.Children;
            
            if (emptyStackPanel != null)
            {
                index = children.IndexOf(emptyStackPanel);
                if (index >= 0)
                    children.RemoveAt(index);
            }
            
            emptyStackPanel = CreateImageAndLabel("Controls.SearchBarIcon.png", text, false, color);

			emptyFilterText = emptyStackPanel.Children.OfType<TextBlock>().FirstOrDefault();
			emptyTextColor = color;

            if (index >= 0)
                children.Insert(index, emptyStackPanel);
            else
                children.Add(emptyStackPanel);
		}

		/// <summary>
		/// Buttons get no left margin and a ButtonMargin right margin, so the gaps fall between
		/// neighbours and at the right edge.
		/// </summary>
		private Button CreateButton(IListSearchButton searchButton, int column)
		{
			AccessibleButton button = new AccessibleButton();
			button.Background = (SolidColorBrush)Platform.AppStyle.SearchBackground;
			button.VerticalAlignment = Microsoft.UI.Xaml.VerticalAlignment.Stretch;
			button.HorizontalAlignment = Microsoft.UI.Xaml.HorizontalAlignment.Stretch;
			button.Margin = new global::Microsoft.UI.Xaml.Thickness(0, ButtonMargin, ButtonMargin, ButtonMargin);
			button.BorderThickness = new global::Microsoft.UI.Xaml.Thickness(0);
			button.Padding = new global::Microsoft.UI.Xaml.Thickness(0);
			Grid.SetColumn(button, column);
			filterPanel.Children.Add(button);
			UpdateButton(searchButton, button);
			return button;	
		}

		private void UpdateButton(IListSearchButton searchButton, Button button)
		{
			// The cast holds only for buttons made by CreateButton.
			button.Content = CreateImageAndLabel(searchButton.Image, searchButton.Label, searchButton.HasValue, searchButton.GetColor<SolidColorBrush>());
			((AccessibleButton)button).AccesibilityLabel = searchButton.Label;
		}
		
		/// <summary>
		/// Returns a centred horizontal panel holding an optional image, fetched with the colour
		/// converted to int, and a single-line trimmed label that ignores hit testing, so taps go
		/// to the enclosing button.
		/// </summary>
		private StackPanel CreateImageAndLabel(string imagePath, string label, bool hasValue, AppColor<SolidColorBrush> color)
		{
			TextBlock text = new TextBlock();
			text.Foreground = (SolidColorBrush)color;
			text.FontSize = filterTextBox.FontSize;
			text.Text = label;
			text.VerticalAlignment = Microsoft.UI.Xaml.VerticalAlignment.Center;
			text.TextTrimming = Microsoft.UI.Xaml.TextTrimming.CharacterEllipsis;
			text.TextWrapping = Microsoft.UI.Xaml.TextWrapping.NoWrap;
			text.IsHitTestVisible = false;

			StackPanel panel = new StackPanel();
			panel.Orientation = Microsoft.UI.Xaml.Controls.Orientation.Horizontal;
			panel.VerticalAlignment = Microsoft.UI.Xaml.VerticalAlignment.Center;
			panel.HorizontalAlignment = global::Microsoft.UI.Xaml.HorizontalAlignment.Center;

			if (!string.IsNullOrEmpty(imagePath))
			{
				global::Microsoft.UI.Xaml.Controls.Image image = new global::Microsoft.UI.Xaml.Controls.Image();
				image.Stretch = Microsoft.UI.Xaml.Media.Stretch.None;
				image.VerticalAlignment = global::Microsoft.UI.Xaml.VerticalAlignment.Center;
				image.Source = BaseForm.ImageProvider.GetImage(imagePath, (int)color);
				image.Margin = new global::Microsoft.UI.Xaml.Thickness(ButtonTextHorzMargin, 0, ButtonTextHorzMargin, 0);
				
				// With both image and label the spacing reads 6, image, 6, label, 6; with no image
				// the label alone gets 6 on each side.
				if(!string.IsNullOrEmpty(label))
					text.Margin = new global::Microsoft.UI.Xaml.Thickness(0, 0, ButtonTextHorzMargin, 0);
	
				panel.Children.Add(image);	
			}
			else
			{
				text.Margin = new global::Microsoft.UI.Xaml.Thickness(ButtonTextHorzMargin, 0, ButtonTextHorzMargin, 0);
			}

			// In right-to-left layout the label is placed before the image, otherwise after it.
			int idx = Platform.IsRightToLeft ? 0 : panel.Children.Count;
			panel.Children.Insert(idx, text);
			return panel;
		}
		#endregion

		#region Events

		public void Focus()
		{
			filterTextBox.Focus(FocusState.Keyboard);
		}

		private void SearchBox_Unloaded(object sender, global::Microsoft.UI.Xaml.RoutedEventArgs e)
		{
			ResetTextChangeTimer();
		}

		void UpdateFilterDefaultText(object sender, global::Microsoft.UI.Xaml.RoutedEventArgs e)
		{
			// While the box has focus, the placeholder is hidden and every button column shrinks
			// to auto width, leaving the text more room. Unfocused, each column returns to its
			// button's own width, and the placeholder shows only if the text is empty.
			bool focus = FocusManager.GetFocusedElement() == filterTextBox;
			emptyStackPanel.Visibility = focus || !string.IsNullOrEmpty(filterTextBox.Text) ? Microsoft.UI.Xaml.Visibility.Collapsed : Microsoft.UI.Xaml.Visibility.Visible;

			var autoWidth = new GridLength(0, GridUnitType.Auto);
			// Column 0 is the text box; column i belongs to m_searchButtons[i - 1].
			for (int i = 1; i < filterPanel.ColumnDefinitions.Count; i++)
			{
				GridLength width = focus ? autoWidth : GetButtonWidth(m_searchButtons[i - 1]);
				filterPanel.ColumnDefinitions[i].Width = width;
			}
		}

		public bool HasFocus
		{
			get
			{                
				return FocusManager.GetFocusedElement() == filterTextBox;
			}
		}

		void filterTextBox_TextChanged(object sender, global::Microsoft.UI.Xaml.Controls.TextChangedEventArgs e)
		{
			// Runs before the checks, so the placeholder tracks the text even for changes made
			// from code.
			UpdateFilterDefaultText(null, null);

			string text = filterTextBox.Text;
			if (m_ignoreFilterChanges || m_lastFilter == text)
				return;

			// Timer: when the user stops editing the text (no changes occur in interval) a FilterChanged event is fired
			if (m_textChangeTimer == null)
			{
				m_textChangeTimer = new global::Microsoft.UI.Xaml.DispatcherTimer();
				m_textChangeTimer.Interval = TimeSpan.FromMilliseconds(300);
				m_textChangeTimer.Tick += TextChangeTimer_Tick;
			}
			// Stop then Start restarts the interval; for example, edits at 0, 200 and 400 ms give
			// a single tick at about 700 ms.
			m_textChangeTimer.Stop();
			m_textChangeTimer.Start();
			m_lastFilter = text;
		}

		void TextChangeTimer_Tick(object sender, object e)
		{
			// Reset before raising, so a handler that edits the text starts a fresh timer, and
			// each wait ends in one tick only.
			ResetTextChangeTimer();
			OnFilterChanged(FilterChangeKind.EndEditing);
		}

		void ResetTextChangeTimer()
		{
			// Setting null marks that no edit is pending, which filterTextBox_KeyUp checks.
			if (m_textChangeTimer != null)
			{
				m_textChangeTimer.Stop();
				m_textChangeTimer = null;
			}
		}
		
		void filterTextBox_KeyUp(object sender, global::Microsoft.UI.Xaml.Input.KeyRoutedEventArgs e)
		{
			// With an edit pending, Enter raises EndEditing at once and then EnterPressed; with
			// nothing pending, only EnterPressed is raised.
			if (e.Key == VirtualKey.Enter)
			{
				if (m_textChangeTimer != null)
				{
					// Reset timer and call OnFilterChanged immediately
					TextChangeTimer_Tick(null, EventArgs.Empty);					
				}
				OnFilterChanged(FilterChangeKind.EnterPressed);
			}
		}
	
		#endregion
		#region Properties

		public string FilterText
		{
			get { return filterTextBox.Text; }
		}

		public string EmptyFilterText
		{
			get { return emptyFilterText.Text; }
			set { emptyFilterText.Text = value; }
		}

		/// <summary>
		/// Null becomes empty. m_lastFilter takes the new text and the flag stops this change from
		/// starting the timer; the optional event uses ButtonChanged.
		/// </summary>
		public void SetFilterText(string text, bool raiseChangeEvent)
		{
			m_ignoreFilterChanges = true;
			try
			{
				if (text == null)
					text = string.Empty;

				ResetTextChangeTimer();
				m_lastFilter = text;
				filterTextBox.Text = text;
			}
			finally
			{
				// In finally, so the flag is cleared even if setting the text throws.
				m_ignoreFilterChanges = false;
			}
			if (raiseChangeEvent)
				OnFilterChanged(FilterChangeKind.ButtonChanged);
		}	

		/// <summary>
		/// Clears the text without raising FilterChanged and leaves m_lastFilter as it was.
		/// </summary>
		public void ClearFilterText()
		{
			m_ignoreFilterChanges = true;
			try
			{
				ResetTextChangeTimer();
				filterTextBox.Text = string.Empty;
			}
			finally
			{
				m_ignoreFilterChanges = false;
			}
		}

		public bool IsFilterVisible
		{
			get
			{
				return filterPanel.Visibility == Microsoft.UI.Xaml.Visibility.Visible;
			}
			set
			{
				filterPanel.Visibility = value ? Microsoft.UI.Xaml.Visibility.Visible : Microsoft.UI.Xaml.Visibility.Collapsed;
			}
		}

		public List<IListSearchButton> SearchButtons
		{
			get
			{
				return m_searchButtons;
			}
			// Old buttons are found among the grid's children and unhooked through their Tag,
			// which indexes the old list, so that list must still hold them at those indices. The
			// columns are then rebuilt as one star column for the text box plus one per new
			// button.
			set
			{
				// Remove and unsubscribe existing search buttons
				for (int i = filterPanel.Children.Count - 1; i >= 0; i--)
				{
					// Walking backwards keeps RemoveAt from shifting children not yet visited.
					Button child = filterPanel.Children[i] as Button;
					if (child != null)
					{
						filterPanel.Children.RemoveAt(i);
						child.Click -= Button_Click;

						m_searchButtons[(int)child.Tag].Changed -= RenvarenSearchBox_Changed;
					}
				}

				m_searchButtons = value;

				filterPanel.ColumnDefinitions.Clear();				
				filterPanel.ColumnDefinitions.Add(new global::Microsoft.UI.Xaml.Controls.ColumnDefinition() { Width = new global::Microsoft.UI.Xaml.GridLength(1, Microsoft.UI.Xaml.GridUnitType.Star) });

				if (value != null)
				{					
					for (int i = 0; i < value.Count; i++)
					{
						IListSearchButton searchButton = value[i];
						GridLength gl = GetButtonWidth(searchButton);
						filterPanel.ColumnDefinitions.Add(new ColumnDefinition() { Width = gl});

						Button button = CreateButton(searchButton, i + 1);
						button.Click += Button_Click;
						// The index is read back by Button_Click and RenvarenSearchBox_Changed.
						button.Tag = i;

						value[i].Changed += RenvarenSearchBox_Changed;
					}
				}
			}
		}

		private static GridLength GetButtonWidth(IListSearchButton searchButton)
		{
			// Auto columns fit their content; the others share leftover width with the text box in
			// equal star units, so one text column and two such buttons each get a third.
			return searchButton.AutoWidth ? GridLength.Auto : new GridLength(1, GridUnitType.Star);
		}
		#endregion
		#region Events

		/// <summary>
		/// Finds the button whose Tag equals the sender's index in m_searchButtons and rebuilds its
		/// content; a sender not in the list gives -1, which matches no button.
		/// </summary>
		private void RenvarenSearchBox_Changed(object sender, EventArgs e)
		{
			IListSearchButton searchButton = (IListSearchButton)sender;
			int index = m_searchButtons.IndexOf(searchButton);

			foreach (UIElement element in filterPanel.Children)
			{
				Button button = element as Button;
				if (button != null && (int)button.Tag == index)
				{
					UpdateButton(searchButton, button);
					break;
				}
			}
		}
		#endregion
		#region Events

		/// <summary>
		/// The event's sender is the button itself, and the args carry both the index and the
		/// matching model.
		/// </summary>
		void Button_Click(object sender, global::Microsoft.UI.Xaml.RoutedEventArgs e)
		{
			Button button = (Button)sender;
			int index = (int)button.Tag;

			SearchButtonClick?.Invoke(button, new SearchButtonClickEventArgs() { Index = index, Button = m_searchButtons[index] });
		}

		public event EventHandler<FilterChangedEventArgs> FilterChanged;
		public event EventHandler<SearchButtonClickEventArgs> SearchButtonClick;

		private void OnFilterChanged(FilterChangeKind kind)
		{
			FilterChanged?.Invoke(this, new FilterChangedEventArgs(kind));
		}
#endregion
	}
}
