using System;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;

namespace Renvaren.UI.WindowsRT
{
	/// <summary>
	/// Header of a dashboard card: icon, title (followed by the filter caption of the card's view)
	/// and an expand/collapse button that raises ExpandClicked.
	/// </summary>
	public class TitleBox : UserControl
	{
		readonly ImageContainer m_icon = new ImageContainer { Width = 24, Height = 24, Margin = new Thickness(8, 0, 0, 0) };
		readonly TextBlock m_text = new TextBlock { VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(8), TextTrimming = TextTrimming.CharacterEllipsis };
		readonly TextBlock m_subtitle = new TextBlock { Margin = new Thickness(8, -6, 8, 8), TextTrimming = TextTrimming.CharacterEllipsis, Opacity = 0.7, Visibility = Visibility.Collapsed };
		readonly Button m_expand = new Button { Background = new SolidColorBrush(Microsoft.UI.Colors.Transparent), BorderThickness = new Thickness(0) };
		readonly Button m_primary = new Button { Visibility = Visibility.Collapsed, Margin = new Thickness(4, 0, 0, 0) };
		readonly Button m_secondary = new Button { Visibility = Visibility.Collapsed, Margin = new Thickness(4, 0, 0, 0) };
		ICommand m_primaryCommand, m_secondaryCommand;
		IInternalFilterView m_filterView;
		string m_title;
		bool m_isExpanded = true;

		public event EventHandler ExpandClicked;

		public TitleBox(AppColor<SolidColorBrush> background, AppColor<SolidColorBrush> foreground, HorizontalAlignment alignment, AppColor<SolidColorBrush> interactiveForeground)
		{
			var grid = new Grid();
			// Columns: 0 icon, 1 title and subtitle (fills the remaining width), 2 secondary
			// button, 3 primary button, 4 expand button.
			grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
			grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
			grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
			grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
			grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
			grid.Children.Add(m_secondary);
			grid.Children.Add(m_primary);
			Grid.SetColumn(m_secondary, 2);
			Grid.SetColumn(m_primary, 3);
			// The handlers read the fields at click time, so replacing a command needs no
			// rewiring, and a null command does nothing.
			m_primary.Click += (s, e) => m_primaryCommand?.Execute();
			m_secondary.Click += (s, e) => m_secondaryCommand?.Execute();
			// No column is set for the icon, so it stays in the default column 0.
			grid.Children.Add(m_icon);
			var texts = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
			texts.Children.Add(m_text);
			texts.Children.Add(m_subtitle);
			grid.Children.Add(texts);
			grid.Children.Add(m_expand);
			Grid.SetColumn(texts, 1);
			Grid.SetColumn(m_expand, 4);
			Background = (SolidColorBrush)background;
			m_text.Foreground = (SolidColorBrush)foreground;
			// The subtitle shares the title brush and is dimmed only through its Opacity.
			m_subtitle.Foreground = m_text.Foreground;
			m_text.HorizontalAlignment = alignment;
			m_expand.Foreground = (SolidColorBrush)interactiveForeground;
			m_expand.Click += (s, e) => ExpandClicked?.Invoke(this, EventArgs.Empty);
			Content = grid;
			// m_isExpanded starts true, so the glyph must be set here once.
			UpdateExpandGlyph();
		}

		public string Text
		{
			get { return m_title; }
			set { m_title = value; UpdateText(); }
		}

		public string IconName
		{
			// Returns null whenever the icon source is not a string.
			get { return m_icon.Source as string; }
			set { m_icon.Source = value; }
		}

		public bool IsIconVisible
		{
			get { return m_icon.Visibility == Visibility.Visible; }
			set { m_icon.Visibility = value ? Visibility.Visible : Visibility.Collapsed; }
		}

		public bool IsExpanded
		{
			get { return m_isExpanded; }
			set { m_isExpanded = value; UpdateExpandGlyph(); }
		}

		public bool IsExpandVisible
		{
			get { return m_expand.Visibility == Visibility.Visible; }
			set { m_expand.Visibility = value ? Visibility.Visible : Visibility.Collapsed; }
		}

		public ICommand PrimaryCommand
		{
			get { return m_primaryCommand; }
			set { m_primaryCommand = value; SetCommand(m_primary, value); }
		}

		public ICommand SecondaryCommand
		{
			get { return m_secondaryCommand; }
			set { m_secondaryCommand = value; SetCommand(m_secondary, value); }
		}

		static void SetCommand(Button button, ICommand command)
		{
			// A null command collapses the button, so its Auto column shrinks to zero width.
			button.Content = command?.Label;
			button.Visibility = command != null ? Visibility.Visible : Visibility.Collapsed;
		}

		/// <summary>Lets a long title wrap onto more lines instead of ending with an ellipsis.</summary>
		public void SetWrapTitle(bool wrap)
		{
			m_text.TextWrapping = wrap ? TextWrapping.Wrap : TextWrapping.NoWrap;
			m_text.TextTrimming = wrap ? TextTrimming.None : TextTrimming.CharacterEllipsis;
		}

		/// <summary>A second line below the title (null or empty hides it).</summary>
		public void SetSubtitle(string subtitle)
		{
			m_subtitle.Text = subtitle ?? string.Empty;
			m_subtitle.Visibility = string.IsNullOrEmpty(subtitle) ? Visibility.Collapsed : Visibility.Visible;
		}

		/// <summary>The card's view whose filter caption follows the title (null for none).</summary>
		internal void SetFilterView(IInternalFilterView view)
		{
			// Unsubscribing the previous view first keeps exactly one subscription. Passing the
			// same view again leaves it subscribed once.
			if (m_filterView != null)
				m_filterView.TitleChanged -= OnTitleChanged;
			m_filterView = view;
			if (m_filterView != null)
				m_filterView.TitleChanged += OnTitleChanged;
			UpdateText();
		}

		void OnTitleChanged(object sender, EventArgs e) => UpdateText();

		void UpdateText()
		{
			string caption = m_filterView?.Caption;
			// With title "Tasks" and caption "Open" this shows "Tasks - Open", and with an empty
			// caption just "Tasks". A null title with caption "Open" gives " - Open".
			m_text.Text = string.IsNullOrEmpty(caption) ? (m_title ?? string.Empty) : (m_title + " - " + caption);
		}

		void UpdateExpandGlyph()
		{
			// A new icon is built on every change. One glyph is used for expanded and another for
			// collapsed.
			m_expand.Content = new FontIcon { Glyph = m_isExpanded ? "\uE70E" : "\uE70D", FontSize = 12 };
		}
	}
}
