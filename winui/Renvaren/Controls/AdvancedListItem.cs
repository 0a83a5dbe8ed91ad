/*
 * Provides the row container used by AdvancedList: each item knows its parent list, reports
 * selection changes and taps back to it, and shows its content through a ContentPresenter. A
 * self-binding mirrors IsSelected into ItemIsSelected, whose change callback forwards to the list.
 * Static state (the brush, the parsed control template and the dependency properties) is built
 * once and shared by all instances. A data template can be supplied before or after the control
 * template is applied.
 */
using System;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using System.Xml.Serialization;
using System.IO;
using Microsoft.UI.Xaml.Data;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Input;
using Windows.System.Threading;
using Windows.UI.Core;
using Microsoft.UI.Xaml.Automation;

namespace Renvaren.Controls
{
	public class AdvancedListItem : ListBoxItem 
	{
		public AdvancedListItem(AdvancedList parent) 
		{
			this.CreateItem();
			this.List = parent;

            // Passing true lets this handler run even when an inner element has already marked the
            // manipulation as handled.
            this.AddHandler(AdvancedListItem.ManipulationCompletedEvent, new ManipulationCompletedEventHandler(AdvancedListItem_ManipulationCompleted), true);
		}

		private void CreateItem()
		{
			this.Background = AdvancedListItem.transparentBrush;
			this.HorizontalContentAlignment = HorizontalAlignment.Left;
			this.VerticalContentAlignment = VerticalAlignment.Top;
			this.Template = AdvancedListItem.itemTemplate;

			// Mirrors IsSelected into ItemIsSelected so that its property-changed callback,
			// SelectionChanged, can notify the parent list whenever selection flips.
			Binding eventBinding = new Binding() { Source = this, Path = new PropertyPath("IsSelected") };
			this.SetBinding(AdvancedListItem.ItemIsSelectedProperty, eventBinding);
		}

		private static void SelectionChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
		{
			AdvancedListItem owner = (AdvancedListItem)d;
			// Items with no content yet are not reported to the list.
			if (owner.Content != null)
				owner.List.OnSelectionChanged(owner);
		}

		#region Properties ------------------------------------------------------------------------------

		public AdvancedList List { get; private set; }

		#endregion

		#region Templates -------------------------------------------------------------------------------
		
		public static readonly DependencyProperty ItemIsSelectedProperty;
		private static Brush transparentBrush = null;
		private static ControlTemplate itemTemplate;
		
		private const string itemTemplateString =
		"\r\n" +
		"<ControlTemplate \r\n" +
		"xmlns=\"http://schemas.microsoft.com/winfx/2006/xaml/presentation\"\r\n" +
		"xmlns:x=\"http://schemas.microsoft.com/winfx/2006/xaml\"\r\n" +
		">\r\n" +
		 "<ContentPresenter x:Name=\"ContentPresenter\" HorizontalAlignment=\"Stretch\" VerticalAlignment=\"Top\" Margin=\"{TemplateBinding Padding}\"/>\r\n" +
		"</ControlTemplate>";
		
		private ContentPresenter contentPresenter;
		private DataTemplate m_template;

		static AdvancedListItem()
		{
			AdvancedListItem.ItemIsSelectedProperty = DependencyProperty.Register("ItemIsSelected", typeof(bool), typeof(AdvancedListItem), new PropertyMetadata(false, new PropertyChangedCallback(AdvancedListItem.SelectionChanged)));

			AdvancedListItem.transparentBrush = (SolidColorBrush)Renvaren.UI.WindowsRT.Platform.AppStyle.TransparentColor;
			// Parsed once here, and every item reuses the same template; OnApplyTemplate looks up
			// its ContentPresenter by name.
			itemTemplate = (ControlTemplate)Microsoft.UI.Xaml.Markup.XamlReader.Load(AdvancedListItem.itemTemplateString);

		}

		protected override void OnApplyTemplate()
		{
			contentPresenter = (ContentPresenter)GetTemplateChild("ContentPresenter");
			// Applies a data template that SetContentTemplate stored before the control template
			// existed.
			if (m_template != null)
				contentPresenter.ContentTemplate = m_template;
		}
		internal void SetContentTemplate(DataTemplate dt)
		{
			// Kept so that OnApplyTemplate can apply it if the presenter has not been created yet.
			m_template = dt;
			if (contentPresenter != null)
				contentPresenter.ContentTemplate = dt;
		}
		#endregion

		#region Templates ---------------------------------------
		internal DataTemplate NormalTemplate
		{
			get { return (DataTemplate)GetValue(NormalTemplateProperty); }
			set { SetValue(NormalTemplateProperty, value); }
		} 
		
		internal DataTemplate SelectedTemplate
		{
			get { return (DataTemplate)GetValue(SelectedTemplateProperty); }
			set { SetValue(SelectedTemplateProperty, value); }
		}
		
		public static readonly DependencyProperty NormalTemplateProperty = DependencyProperty.Register("NormalTemplate", typeof(DataTemplate), typeof(AdvancedListItem), null);
		public static readonly DependencyProperty SelectedTemplateProperty = DependencyProperty.Register("SelectedTemplate", typeof(DataTemplate), typeof(AdvancedListItem), null); 
		#endregion

		private const int ClickTreshold = 5;

		private void AdvancedListItem_ManipulationCompleted(object sender, ManipulationCompletedRoutedEventArgs e)
		{
			// Counts as a click only if movement stays under the threshold on both axes; for
			// example, a translation of (3, -4) clicks but (5, 0) does not.
			if (Math.Abs(e.Cumulative.Translation.X) < ClickTreshold && Math.Abs(e.Cumulative.Translation.Y) < ClickTreshold)
				this.List.OnRowClick(this);
		}

	}

}
