/*
 * Builds one labelled field of a detail form: a templated control whose content is a grid holding
 * a label TextBlock, an editor element that a subclass supplies through ConstructEditor, and a
 * supporting or error TextBlock. The editor is built lazily, on Loaded or on the first
 * GetEditControl call, and FinishConstruction then applies the label text, the stored item style
 * and the enabled state. Value and EditorValue keep each other in step through their change
 * callbacks and the m_ignoreEditorValue guard. A Value set in code reaches the editor quietly,
 * while an edit made in the editor goes through OnEditorValueChanged, where the owning DetailView
 * can cancel it and the old value is pushed back. Layout properties rebuild the grid's rows and
 * columns whenever they change.
 */
using System;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Renvaren.UI;
using Windows.UI.Text;

namespace Renvaren.Controls
{
	/// <summary>
	/// One field of a detail view: a label, the editor built by ConstructEditor and an optional
	/// supporting text, laid out in a grid by the label alignment. Value changes of the editor go
	/// through OnEditorValueChanged to the owning DetailView, which can veto them.
	/// </summary>
	public class DetailItem : Control, IDetailItem
	{
		/// <summary>
		/// Registers a dependency property owned by DetailItem whose type comes from T. When
		/// defaultValue is omitted, the metadata default is default(T): for example null for a
		/// Brush, or a zero Thickness for a Thickness.
		/// </summary>
		static DependencyProperty Reg<T>(string name, T defaultValue = default, PropertyChangedCallback changed = null)
			=> DependencyProperty.Register(name, typeof(T), typeof(DetailItem), new PropertyMetadata(defaultValue, changed));

		/// <summary>
		/// Shared callback for the properties that affect row and column sizes or the label
		/// position. It rebuilds the whole grid rather than adjusting a single definition.
		/// </summary>
		static void OnLayoutPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e) => ((DetailItem)d).UpdateLayoutGrid();

		/// <summary>
		/// Changing Value copies the new value into EditorValue with edit handling suppressed, then
		/// calls OnValueChanged for subclasses.
		/// </summary>
		public static readonly DependencyProperty ValueProperty = Reg<object>("Value", null, (d, e) => ((DetailItem)d).OnValuePropertyChanged(e.OldValue, e.NewValue));
		/// <summary>
		/// EditorValue is the side that editors write to. Its callback sends each change to the
		/// view for approval unless the guard flag suppresses it.
		/// </summary>
		public static readonly DependencyProperty EditorValueProperty = Reg<object>("EditorValue", null, (d, e) => ((DetailItem)d).OnEditorValuePropertyChanged(e.OldValue, e.NewValue));
		/// <summary>
		/// Label, SupportingText, ErrorMessage and IsNullable all feed the label and the supporting
		/// line, so a change to any of them re-runs UpdateLabel.
		/// </summary>
		public static readonly DependencyProperty LabelProperty = Reg<string>("Label", null, (d, e) => ((DetailItem)d).UpdateLabel());
		public static readonly DependencyProperty SupportingTextProperty = Reg<string>("SupportingText", null, (d, e) => ((DetailItem)d).UpdateLabel());
		public static readonly DependencyProperty ErrorMessageProperty = Reg<string>("ErrorMessage", null, (d, e) => ((DetailItem)d).UpdateLabel());
		/// <summary>
		/// Defaults to true, so no required-field asterisk appears until this is set to false while
		/// Validate is true.
		/// </summary>
		public static readonly DependencyProperty IsNullableProperty = Reg("IsNullable", true, (d, e) => ((DetailItem)d).UpdateLabel());
		public static readonly DependencyProperty FormatStringProperty = Reg<string>("FormatString");
		public static readonly DependencyProperty NullTextProperty = Reg<string>("NullText");
		/// <summary>
		/// A change in label alignment rebuilds the grid. Top and BorderTop stack the label over
		/// the editor, Right swaps the two columns, and any other value puts the label on the left.
		/// </summary>
		public static readonly DependencyProperty LabelAlignmentProperty = Reg("LabelAlignment", DetailItemLabelAlignment.Left, OnLayoutPropertyChanged);
		public static readonly DependencyProperty LabelTextWrappingProperty = Reg("LabelTextWrapping", TextWrapping.NoWrap);
		/// <summary>
		/// The star defaults give the label and editor columns equal shares of the width in
		/// side-by-side layouts. The heights default to Auto and are sized by content.
		/// </summary>
		public static readonly DependencyProperty EditorWidthProperty = Reg("EditorWidth", new GridLength(1, GridUnitType.Star), OnLayoutPropertyChanged);
		public static readonly DependencyProperty EditorHeightProperty = Reg("EditorHeight", GridLength.Auto, OnLayoutPropertyChanged);
		public static readonly DependencyProperty LabelWidthProperty = Reg("LabelWidth", new GridLength(1, GridUnitType.Star), OnLayoutPropertyChanged);
		public static readonly DependencyProperty LabelHeightProperty = Reg("LabelHeight", GridLength.Auto, OnLayoutPropertyChanged);
		/// <summary>
		/// The editor appearance properties from here on have no change callback in this class.
		/// Changing one affects only what reads or binds to it.
		/// </summary>
		public static readonly DependencyProperty EditorBorderThicknessProperty = Reg<Thickness>("EditorBorderThickness");
		public static readonly DependencyProperty EditorPaddingProperty = Reg<Thickness>("EditorPadding");
		public static readonly DependencyProperty EditorMarginProperty = Reg<Thickness>("EditorMargin");
		public static readonly DependencyProperty EditorFontFamilyProperty = Reg("EditorFontFamily", new FontFamily("Segoe UI"));
		public static readonly DependencyProperty EditorFontWeightProperty = Reg("EditorFontWeight", FontWeights.Normal);
		public static readonly DependencyProperty EditorFontStyleProperty = Reg("EditorFontStyle", FontStyle.Normal);
		public static readonly DependencyProperty EditorTextDecorationsProperty = Reg("EditorTextDecorations", TextDecorations.None);
		public static readonly DependencyProperty EditorFontSizeProperty = Reg("EditorFontSize", 15.0);
		public static readonly DependencyProperty EditorHorizontalAlignmentProperty = Reg("EditorHorizontalAlignment", HorizontalAlignment.Stretch);
		public static readonly DependencyProperty EditorTextAlignmentProperty = Reg("EditorTextAlignment", TextAlignment.Left);
		public static readonly DependencyProperty EditorVerticalAlignmentProperty = Reg("EditorVerticalAlignment", VerticalAlignment.Center);
		public static readonly DependencyProperty EditorForegroundProperty = Reg<Brush>("EditorForeground");
		public static readonly DependencyProperty EditorBackgroundProperty = Reg<Brush>("EditorBackground");
		public static readonly DependencyProperty EditorCornerRadiusProperty = Reg<CornerRadius>("EditorCornerRadius");
		public static readonly DependencyProperty EditorBorderBrushProperty = Reg<Brush>("EditorBorderBrush");
		public static readonly DependencyProperty EditorFocusedBackgroundProperty = Reg<Brush>("EditorFocusedBackground");
		public static readonly DependencyProperty EditorFocusedForegroundProperty = Reg<Brush>("EditorFocusedForeground");
		public static readonly DependencyProperty EditorFocusedBorderBrushProperty = Reg<Brush>("EditorFocusedBorderBrush");
		public static readonly DependencyProperty EditorFocusedBorderThicknessProperty = Reg<Thickness>("EditorFocusedBorderThickness");
		public static readonly DependencyProperty EditorSelectedForegroundProperty = Reg<Brush>("EditorSelectedForeground");
		public static readonly DependencyProperty EditorSelectedBackgroundProperty = Reg<Brush>("EditorSelectedBackground");
		public static readonly DependencyProperty EditorDisabledForegroundProperty = Reg<Brush>("EditorDisabledForeground");
		public static readonly DependencyProperty EditorDisabledBackgroundProperty = Reg<Brush>("EditorDisabledBackground");
		public static readonly DependencyProperty EditorDisabledBorderBrushProperty = Reg<Brush>("EditorDisabledBorderBrush");
		public static readonly DependencyProperty ButtonPointerOverBrushProperty = Reg<Brush>("ButtonPointerOverBrush");
		public static readonly DependencyProperty LabelFontFamilyProperty = Reg("LabelFontFamily", new FontFamily("Segoe UI"));
		public static readonly DependencyProperty LabelFontSizeProperty = Reg("LabelFontSize", 15.0);
		public static readonly DependencyProperty LabelForegroundProperty = Reg<Brush>("LabelForeground");
		/// <summary>
		/// Red by default. The same brush colours the required-field asterisk and also the
		/// supporting line while an ErrorMessage is shown, and a style's ErrorColor replaces it.
		/// </summary>
		public static readonly DependencyProperty LabelAsteriskForegroundProperty = Reg<Brush>("LabelAsteriskForeground", new SolidColorBrush(Microsoft.UI.Colors.Red));
		public static readonly DependencyProperty SupportingTextFontFamilyProperty = Reg("SupportingTextFontFamily", new FontFamily("Segoe UI"));
		public static readonly DependencyProperty SupportingTextFontSizeProperty = Reg("SupportingTextFontSize", 12.0);
		/// <summary>
		/// Hides Control.IsEnabledProperty with a separate property, so setting IsEnabled through
		/// this class runs OverrideSetIsEnabled instead of changing the control's own enabled
		/// state. Code holding a Control reference still reaches the base property.
		/// </summary>
		public static readonly new DependencyProperty IsEnabledProperty = Reg("IsEnabled", true, (d, e) => ((DetailItem)d).OverrideSetIsEnabled((bool)e.NewValue));

		/// <summary>
		/// m_root is the content placed into the template's Host presenter. The label and
		/// supporting text are added once in the constructor, and ReplaceEditor adds and removes
		/// the editor.
		/// </summary>
		readonly Grid m_root = new Grid();
		readonly TextBlock m_label = new TextBlock { VerticalAlignment = VerticalAlignment.Center };
		/// <summary>
		/// Starts collapsed, and UpdateLabel shows it only when there is text to display.
		/// </summary>
		readonly TextBlock m_supportingText = new TextBlock { TextWrapping = TextWrapping.Wrap, Visibility = Visibility.Collapsed };
		public static readonly Thickness ZeroThickness = new Thickness(0);

		/// <summary>
		/// Null until Construct runs. It stays null if ConstructEditor returns null, in which case
		/// Construct tries again on each later call.
		/// </summary>
		protected FrameworkElement m_editor;
		/// <summary>The grid that lays out label, editor and supporting text (its padding is the item's padding).</summary>
		protected readonly Grid m_layoutRoot;
		/// <summary>
		/// Backing value for IsVisible, set only by that property's setter.
		/// </summary>
		bool m_isVisible = true;
		/// <summary>
		/// Set by ApplyStyle when the style hides the label. It collapses the label and gives the
		/// label column zero width.
		/// </summary>
		bool m_labelHidden;
		/// <summary>
		/// Re-entrancy guard: while it is true, changes to EditorValue are not treated as user
		/// edits. It is raised around each internal write of EditorValue or Value, so the two
		/// properties can update each other without looping or asking the view twice.
		/// </summary>
		bool m_ignoreEditorValue;
		/// <summary>
		/// The last style assigned, kept so it can be applied once the editor exists.
		/// </summary>
		DetailViewItemStyle<SolidColorBrush> m_itemStyle;

		public DetailItem()
		{
			// m_layoutRoot gives subclasses the same grid through a read-only field.
			m_layoutRoot = m_root;
			// The item's Padding is passed to the inner grid by binding, so the content is inset
			// inside the template's Border.
			m_root.SetBinding(Grid.PaddingProperty, new Microsoft.UI.Xaml.Data.Binding { Source = this, Path = new PropertyPath("Padding") });
			// The label and supporting text fonts follow the item's properties through bindings
			// with this item as source, so later changes, such as those made by ApplyStyle, reach
			// them without extra code.
			m_label.SetBinding(TextBlock.FontFamilyProperty, new Microsoft.UI.Xaml.Data.Binding { Source = this, Path = new PropertyPath("LabelFontFamily") });
			m_label.SetBinding(TextBlock.FontSizeProperty, new Microsoft.UI.Xaml.Data.Binding { Source = this, Path = new PropertyPath("LabelFontSize") });
			m_label.SetBinding(TextBlock.ForegroundProperty, new Microsoft.UI.Xaml.Data.Binding { Source = this, Path = new PropertyPath("LabelForeground") });
			m_label.SetBinding(TextBlock.TextWrappingProperty, new Microsoft.UI.Xaml.Data.Binding { Source = this, Path = new PropertyPath("LabelTextWrapping") });
			m_supportingText.SetBinding(TextBlock.FontFamilyProperty, new Microsoft.UI.Xaml.Data.Binding { Source = this, Path = new PropertyPath("SupportingTextFontFamily") });
			m_supportingText.SetBinding(TextBlock.FontSizeProperty, new Microsoft.UI.Xaml.Data.Binding { Source = this, Path = new PropertyPath("SupportingTextFontSize") });
			m_root.Children.Add(m_label);
			m_root.Children.Add(m_supportingText);
			// The template is built from a XAML string: a Border bound to the item's Background,
			// BorderBrush and BorderThickness, holding a ContentPresenter named Host that
			// OnApplyTemplate fills with m_root.
			Template = (ControlTemplate)Microsoft.UI.Xaml.Markup.XamlReader.Load(
				"<ControlTemplate xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation'><Border xmlns:x='http://schemas.microsoft.com/winfx/2006/xaml' Background='{TemplateBinding Background}' BorderBrush='{TemplateBinding BorderBrush}' BorderThickness='{TemplateBinding BorderThickness}'><ContentPresenter x:Name='Host'/></Border></ControlTemplate>");
			// Editor creation waits until the control is loaded. Once an editor exists, Construct
			// returns early on later Loaded events, so reloading does not rebuild the editor.
			Loaded += (s, e) => Construct();
		}

		protected override void OnApplyTemplate()
		{
			base.OnApplyTemplate();
			// The identity check avoids reassigning the grid when the template is applied again
			// with the grid already in place.
			if (GetTemplateChild("Host") is ContentPresenter host && host.Content != m_root)
				host.Content = m_root;
		}

		/// <summary>Builds the editor once, places it and lets the subclass hook it up.</summary>
		public void Construct()
		{
			if (m_editor != null)
				return;
			// Order matters here. The editor must be in the grid before FinishConstruction,
			// because UpdateLabel, ApplyStyle and OverrideSetIsEnabled all act on m_editor.
			// IsLoaded is set before FinishConstruction so that subclass code in OnConstructed
			// sees it as true.
			ReplaceEditor(ConstructEditor());
			IsLoaded = true;
			FinishConstruction();
		}

		/// <summary>Puts a (re)built editor in place of the current one.</summary>
		protected void ReplaceEditor(FrameworkElement editor)
		{
			// Removing the old editor first keeps a single editor child, and a call with null
			// simply removes the current one. UpdateLayoutGrid then assigns a grid cell to the new
			// element.
			if (m_editor != null)
				m_root.Children.Remove(m_editor);
			m_editor = editor;
			if (m_editor != null)
				m_root.Children.Add(m_editor);
			UpdateLayoutGrid();
		}

		/// <summary>Applies label, style and enabled state to the new editor and lets the subclass hook it up.</summary>
		protected void FinishConstruction()
		{
			// The style is applied after UpdateLabel and before OnConstructed, so the subclass
			// hook sees the final brushes and sizes. A style set before the editor existed is
			// applied only here, because the ItemStyle setter skips it while m_editor is null.
			UpdateLabel();
			if (m_itemStyle != null)
				ApplyStyle(m_itemStyle);
			OnConstructed();
			// The enabled state is applied last, so it overrides whatever the style or
			// OnConstructed did to the editor's IsEnabled or Opacity.
			OverrideSetIsEnabled(IsEnabled);
		}

		/// <summary>Lays label and editor out again for the current label alignment.</summary>
		protected void OnLabelAlignmentChanged()
		{
			UpdateLayoutGrid();
		}

		/// <summary>Whether the editor has been built.</summary>
		protected new bool IsLoaded { get; set; }

		/// <summary>
		/// Delegates to the WindowsRT DetailItem helper with a null third argument. GetChild is a
		/// protected alias for this method.
		/// </summary>
		public static FrameworkElement FindChild(FrameworkElement parent, Type itemType)
		{
			return Renvaren.UI.WindowsRT.DetailItem.FindChild(parent, itemType, null);
		}

		protected static FrameworkElement GetChild(FrameworkElement parent, Type itemType) => FindChild(parent, itemType);

		/// <summary>
		/// Maps a text alignment to an element alignment, so an editor can be placed the way its
		/// text is aligned. Justify maps to Stretch, and Left or any other value maps to Left.
		/// </summary>
		public static HorizontalAlignment TextAlignToHorizontalAlign(TextAlignment alignment)
		{
			switch (alignment)
			{
				case TextAlignment.Center: return HorizontalAlignment.Center;
				case TextAlignment.Right: return HorizontalAlignment.Right;
				case TextAlignment.Justify: return HorizontalAlignment.Stretch;
				default: return HorizontalAlignment.Left;
			}
		}

		/// <summary>
		/// Subclasses override this to create their editor. The base returns null, which leaves an
		/// item with only a label and supporting text.
		/// </summary>
		protected virtual FrameworkElement ConstructEditor() => null;

		/// <summary>
		/// Runs once per construction, after the editor is placed and styled but before the enabled
		/// state is applied.
		/// </summary>
		protected virtual void OnConstructed() { }

		public FrameworkElement Editor => m_editor;

		/// <summary>The first element of the given type in the editor (the editor itself included).</summary>
		protected FrameworkElement GetEditControl(Type type)
		{
			// Builds the editor on demand, so callers can reach edit controls before the Loaded
			// event has fired.
			if (m_editor == null)
				Construct();
			return m_editor == null ? null : Renvaren.UI.WindowsRT.DetailItem.FindChild(m_editor, type, null);
		}

		/// <summary>
		/// Clears and rebuilds the rows and columns on every call, then re-assigns each child's
		/// cell. The top layout has three rows (label, editor, supporting text) in a single column.
		/// The side layout has two columns and two rows, with the supporting text under the editor.
		/// For example, Right gives columns [editor, label], with the label at (0,1), the editor at
		/// (0,0) and the supporting text at (1,0).
		/// </summary>
		void UpdateLayoutGrid()
		{
			m_root.RowDefinitions.Clear();
			m_root.ColumnDefinitions.Clear();
			// BorderTop produces the same layout as Top here.
			bool top = LabelAlignment == DetailItemLabelAlignment.Top || LabelAlignment == DetailItemLabelAlignment.BorderTop;
			bool right = LabelAlignment == DetailItemLabelAlignment.Right;
			// In the top layout, a hidden label keeps its row, sized by LabelHeight, and is only
			// collapsed. In the side layouts its column width becomes 0.
			bool hidden = m_labelHidden;
			if (top)
			{
				m_root.RowDefinitions.Add(new RowDefinition { Height = LabelHeight });
				m_root.RowDefinitions.Add(new RowDefinition { Height = EditorHeight });
				m_root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
				Place(m_label, 0, 0);
				if (m_editor != null) Place(m_editor, 1, 0);
				Place(m_supportingText, 2, 0);
			}
			else
			{
				var labelColumn = new ColumnDefinition { Width = hidden ? new GridLength(0) : LabelWidth };
				var editorColumn = new ColumnDefinition { Width = EditorWidth };
				// Right puts the editor column first so the label sits on the far side. The label
				// column object is the same in either position, so its width rule does not change.
				m_root.ColumnDefinitions.Add(right ? editorColumn : labelColumn);
				m_root.ColumnDefinitions.Add(right ? labelColumn : editorColumn);
				m_root.RowDefinitions.Add(new RowDefinition { Height = EditorHeight });
				m_root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
				Place(m_label, 0, right ? 1 : 0);
				if (m_editor != null) Place(m_editor, 0, right ? 0 : 1);
				Place(m_supportingText, 1, right ? 0 : 1);
			}
			m_label.Visibility = hidden ? Visibility.Collapsed : Visibility.Visible;
		}

		/// <summary>
		/// Sets only the attached Grid.Row and Grid.Column; any spans are left as they were.
		/// </summary>
		static void Place(FrameworkElement e, int row, int column)
		{
			Grid.SetRow(e, row);
			Grid.SetColumn(e, column);
		}

		/// <summary>
		/// Rebuilds the label from Runs so that the asterisk can have its own brush. Validate is
		/// read at call time and has no change callback of its own.
		/// </summary>
		void UpdateLabel()
		{
			string label = Label ?? string.Empty;
			m_label.Inlines.Clear();
			m_label.Inlines.Add(new Microsoft.UI.Xaml.Documents.Run { Text = label });
			// The asterisk appears only when IsNullable is false, Validate is true and the label
			// is not empty. A null Label becomes an empty string, so an unlabelled field never
			// shows a lone asterisk.
			if (!IsNullable && Validate && label.Length > 0)
				m_label.Inlines.Add(new Microsoft.UI.Xaml.Documents.Run { Text = " *", Foreground = LabelAsteriskForeground });
			// A non-empty error message takes the place of the supporting text and uses the
			// asterisk brush. For example, SupportingText "Max 20" with ErrorMessage "Required"
			// shows "Required" in the error colour, and clearing the error brings "Max 20" back in
			// the label foreground.
			string supporting = string.IsNullOrEmpty(ErrorMessage) ? SupportingText : ErrorMessage;
			m_supportingText.Text = supporting ?? string.Empty;
			m_supportingText.Foreground = string.IsNullOrEmpty(ErrorMessage) ? LabelForeground : LabelAsteriskForeground;
			// Collapsed when neither text is set, so the Auto-height row under the editor takes no
			// space.
			m_supportingText.Visibility = string.IsNullOrEmpty(supporting) ? Visibility.Collapsed : Visibility.Visible;
		}

		/// <summary>Whether the supporting (or error) text line is shown.</summary>
		public bool SupportingTextVisible => m_supportingText.Visibility == Visibility.Visible;

		/// <summary>
		/// Copies a style onto the item's properties. Most settings are applied only when present
		/// (nullable widths that have a value, positive sizes, non-zero colours), and absent ones
		/// leave the current value. Because it writes the public properties, applying a different
		/// style later does not reset the values that the new style leaves unset.
		/// </summary>
		protected virtual void ApplyStyle(DetailViewItemStyle<SolidColorBrush> style)
		{
			if (style == null)
				return;
			switch (style.LabelPosition)
			{
				// Hidden falls to the default case, so a hidden label uses the left side layout
				// with a zero-width label column.
				case LabelPosition.Top: LabelAlignment = DetailItemLabelAlignment.Top; break;
				case LabelPosition.Right: LabelAlignment = DetailItemLabelAlignment.Right; break;
				default: LabelAlignment = DetailItemLabelAlignment.Left; break;
			}
			m_labelHidden = style.LabelPosition == LabelPosition.Hidden;
			// A rebuild is needed here because m_labelHidden has no property callback, and
			// LabelAlignment may not have changed. The width assignments below trigger their own
			// rebuilds.
			UpdateLayoutGrid();
			if (style.LabelWidth.HasValue)
				LabelWidth = ToGridLength(style.LabelWidth.Value);
			if (style.EditorWidth.HasValue)
				EditorWidth = ToGridLength(style.EditorWidth.Value);
			// Height sets only the editor row, in pixels.
			if (style.Height > 0)
				EditorHeight = new GridLength(style.Height);
			if ((uint)style.LabelForegroundColor != 0)
				LabelForeground = (SolidColorBrush)style.LabelForegroundColor;
			// The foreground colour also becomes the focused foreground. Background and border
			// thickness below are handled the same way, so focus does not change them unless they
			// are set separately later.
			if ((uint)style.EditorForegroundColor != 0)
				EditorForeground = EditorFocusedForeground = (SolidColorBrush)style.EditorForegroundColor;
			if ((uint)style.EditorBackgroundColor != 0)
				EditorBackground = EditorFocusedBackground = (SolidColorBrush)style.EditorBackgroundColor;
			if ((uint)style.EditorBorderColor != 0)
				EditorBorderBrush = (SolidColorBrush)style.EditorBorderColor;
			if (style.EditorBorderWidth > 0)
				EditorBorderThickness = EditorFocusedBorderThickness = new Thickness(style.EditorBorderWidth);
			if (style.EditorCornerRadius > 0)
				EditorCornerRadius = new CornerRadius(style.EditorCornerRadius);
			if ((uint)style.EditorDisabledColor != 0)
				EditorDisabledForeground = (SolidColorBrush)style.EditorDisabledColor;
			if ((uint)style.BackgroundColor != 0)
				Background = (SolidColorBrush)style.BackgroundColor;
			if ((uint)style.SeparatorColor != 0)
				BorderBrush = (SolidColorBrush)style.SeparatorColor;
			if ((uint)style.ErrorColor != 0)
				LabelAsteriskForeground = (SolidColorBrush)style.ErrorColor;
			// The editor alignment falls back to its current value when the style value is not
			// recognised, while the label falls back to Left. The label's alignment is set
			// directly on the TextBlock, not through a property.
			EditorHorizontalAlignment = ToHorizontalAlignment(style.EditorHorizontalAlignment, EditorHorizontalAlignment);
			m_label.HorizontalAlignment = ToHorizontalAlignment(style.LabelHorizontalAlignment, HorizontalAlignment.Left);
			// Font sizes are relative offsets added to the current size and clamped at 1. For
			// example, size 15 with RelativeLabelFontSize -4 gives 11, and with -20 it gives 1.
			// Each call adds the offset to whatever size is current.
			if (style.RelativeLabelFontSize != 0)
				LabelFontSize = Math.Max(1, LabelFontSize + style.RelativeLabelFontSize);
			if (style.RelativeTextFontSize != 0)
				EditorFontSize = Math.Max(1, EditorFontSize + style.RelativeTextFontSize);
			if (!string.IsNullOrEmpty(style.EditorFontName))
				EditorFontFamily = new FontFamily(style.EditorFontName);
			if (!string.IsNullOrEmpty(style.LabelFontName))
				LabelFontFamily = new FontFamily(style.LabelFontName);
			// This only turns wrapping on; a style without it leaves wrapping as it was.
			if (style.IsMultiLine)
				LabelTextWrapping = TextWrapping.Wrap;
		}

		/// <summary>
		/// Auto ignores Value. Star uses Value as a weight, so a column with Value 2 Star gets
		/// twice the space of a 1 Star column. Any other unit becomes a pixel length.
		/// </summary>
		static GridLength ToGridLength(DetailGridLength length)
		{
			switch (length.GridUnitType)
			{
				case DetailGridUnitType.Auto: return GridLength.Auto;
				case DetailGridUnitType.Star: return new GridLength(length.Value, GridUnitType.Star);
				default: return new GridLength(length.Value);
			}
		}

		/// <summary>
		/// Near, Center and Far map to Left, Center and Right; any other value returns the
		/// fallback.
		/// </summary>
		static HorizontalAlignment ToHorizontalAlignment(ContentAlignment alignment, HorizontalAlignment fallback)
		{
			switch (alignment)
			{
				case ContentAlignment.Near: return HorizontalAlignment.Left;
				case ContentAlignment.Center: return HorizontalAlignment.Center;
				case ContentAlignment.Far: return HorizontalAlignment.Right;
				default: return fallback;
			}
		}

		/// <summary>
		/// The style is always stored, but it is applied at once only when the editor exists;
		/// otherwise FinishConstruction applies it later. Setting null keeps the current
		/// appearance.
		/// </summary>
		public DetailViewItemStyle<SolidColorBrush> ItemStyle
		{
			get { return m_itemStyle; }
			set
			{
				m_itemStyle = value;
				if (value != null && m_editor != null)
					ApplyStyle(value);
			}
		}

		/// <summary>
		/// Both this setter and ItemStyleBase go through the typed ItemStyle. A style of another
		/// type casts to null and clears the stored style.
		/// </summary>
		IDetailViewItemStyle IDetailItem.ItemStyle
		{
			get { return m_itemStyle; }
			set { ItemStyleBase = value; }
		}

		public IDetailViewItemStyle ItemStyleBase
		{
			get { return m_itemStyle; }
			set { ItemStyle = value as DetailViewItemStyle<SolidColorBrush>; }
		}

		#region Value flow

		/// <summary>The view that holds the item (walks up the visual tree when not set).</summary>
		public DetailView DetailView
		{
			// An explicitly set view wins. Otherwise the visual tree is walked on every access,
			// starting at the item itself, and the result is null when no DetailView is above it,
			// for example before the item is in the tree.
			get
			{
				if (m_detailView != null)
					return m_detailView;
				DependencyObject p = this;
				while (p != null && !(p is DetailView))
					p = VisualTreeHelper.GetParent(p);
				return p as DetailView;
			}
			set { m_detailView = value; }
		}
		DetailView m_detailView;

		public object Value
		{
			get { return GetValue(ValueProperty); }
			set { SetValue(ValueProperty, value); }
		}

		/// <summary>The value as the editor shows it; editors bind to it (two-way).</summary>
		public object EditorValue
		{
			get { return GetValue(EditorValueProperty); }
			set { SetValue(EditorValueProperty, value); }
		}

		/// <summary>
		/// Pushes Value into EditorValue with the guard raised, so the editor shows the new value
		/// without it counting as an edit. OnValueChanged runs afterwards, so subclasses see both
		/// properties equal.
		/// </summary>
		void OnValuePropertyChanged(object oldValue, object newValue)
		{
			m_ignoreEditorValue = true;
			try { EditorValue = newValue; }
			finally { m_ignoreEditorValue = false; }
			OnValueChanged(oldValue, newValue);
		}

		/// <summary>
		/// If the view rejects the edit, the old value is written back under the guard. The editor
		/// returns to that value without a second round of approval.
		/// </summary>
		void OnEditorValuePropertyChanged(object oldValue, object newValue)
		{
			if (m_ignoreEditorValue)
				return;
			if (!OnEditorValueChanged(oldValue, newValue))
			{
				m_ignoreEditorValue = true;
				try { EditorValue = oldValue; }
				finally { m_ignoreEditorValue = false; }
			}
		}

		/// <summary>
		/// The editor changed the value: the view may cancel it; otherwise Value takes it, the item
		/// becomes dirty and the view is told. Returns whether the change was taken.
		/// </summary>
		protected virtual bool OnEditorValueChanged(object oldValue, object newValue)
		{
			// Builds the changing args from the current and proposed values and lets the view
			// cancel. It then writes Value under the guard, so the EditorValue copy made by
			// Value's callback is not handled as another edit, marks the item dirty and raises the
			// changed event with the previous value. With no view, nothing can cancel, so the
			// change is always taken.
			var view = DetailView;
			var changing = new DetailItemValueChangingEventArgs(this, Value, newValue);
			view?.OnValueChanging(changing);
			if (changing.Cancel)
				return false;
			object previous = Value;
			m_ignoreEditorValue = true;
			// OnValuePropertyChanged still runs for this write and calls OnValueChanged. Its copy
			// into EditorValue finds the value already equal.
			try { SetValue(ValueProperty, newValue); }
			finally { m_ignoreEditorValue = false; }
			// In this class IsDirty is set only here, on accepted editor changes; assigning Value
			// in code does not set it.
			IsDirty = true;
			view?.OnValueChanged(new DetailItemValueChangedEventArgs(this, previous, newValue));
			return true;
		}

		protected virtual void OnValueChanged(object oldValue, object newValue) { }

		/// <summary>Called when the user starts editing the item (focus or click on its editor).</summary>
		protected virtual void OnPrepareEdit()
		{
			// With no view found, nothing happens.
			DetailView?.OnPrepareEdit(this);
		}

		#endregion

		public new bool IsEnabled
		{
			get { return (bool)GetValue(IsEnabledProperty); }
			set { SetValue(IsEnabledProperty, value); }
		}

		/// <summary>The editor accepts input only when both the item and its view are enabled.</summary>
		public bool IsEditorEnabled => IsEnabled && (DetailView?.IsEnabled ?? true);

		/// <summary>
		/// Sets IsEnabled on the editor when it is a Control, then updates its opacity. An editor
		/// that is some other FrameworkElement gets only the opacity change.
		/// </summary>
		protected virtual void OverrideSetIsEnabled(bool enable)
		{
			if (m_editor is Control c)
				c.IsEnabled = enable;
			UpdateEnabled();
		}

		/// <summary>Re-applies the enabled state (e.g. after the view's state changed).</summary>
		public virtual void UpdateEnabled()
		{
			// Opacity 0.6 dims the editor when either the item or its view is disabled. For
			// example, an enabled item inside a disabled view gives 0.6.
			if (m_editor != null)
				m_editor.Opacity = IsEditorEnabled ? 1.0 : 0.6;
		}

		/// <summary>
		/// Hiding collapses the item, so it takes no space in layout rather than leaving an empty
		/// gap.
		/// </summary>
		public bool IsVisible
		{
			get { return m_isVisible; }
			set
			{
				m_isVisible = value;
				Visibility = value ? Visibility.Visible : Visibility.Collapsed;
			}
		}

		/// <summary>
		/// Redeclares Name and passes both get and set straight to the base property.
		/// </summary>
		public new string Name
		{
			get { return base.Name; }
			set { base.Name = value; }
		}

		/// <summary>
		/// Read by UpdateLabel to decide on the asterisk; it has no change callback.
		/// </summary>
		public bool Validate { get; set; }
		public bool IsDirty { get; set; }
		public string DataMember { get; set; }
		public int Column { get; set; }
		/// <summary>
		/// Column and row spans default to 1.
		/// </summary>
		public int ColSpan { get; set; } = 1;
		public int Row { get; set; }
		public int RowSpan { get; set; } = 1;
		public object ContainerParent { get; set; }
		public AutoGridLayout AutoGridLayout { get; set; }

		public string Label { get => (string)GetValue(LabelProperty); set => SetValue(LabelProperty, value); }
		public string SupportingText { get => (string)GetValue(SupportingTextProperty); set => SetValue(SupportingTextProperty, value); }
		public string ErrorMessage { get => (string)GetValue(ErrorMessageProperty); set => SetValue(ErrorMessageProperty, value); }
		public bool IsNullable { get => (bool)GetValue(IsNullableProperty); set => SetValue(IsNullableProperty, value); }
		public string FormatString { get => (string)GetValue(FormatStringProperty); set => SetValue(FormatStringProperty, value); }
		public string NullText { get => (string)GetValue(NullTextProperty); set => SetValue(NullTextProperty, value); }
		public DetailItemLabelAlignment LabelAlignment { get => (DetailItemLabelAlignment)GetValue(LabelAlignmentProperty); set => SetValue(LabelAlignmentProperty, value); }
		public TextWrapping LabelTextWrapping { get => (TextWrapping)GetValue(LabelTextWrappingProperty); set => SetValue(LabelTextWrappingProperty, value); }
		public GridLength EditorWidth { get => (GridLength)GetValue(EditorWidthProperty); set => SetValue(EditorWidthProperty, value); }
		public GridLength EditorHeight { get => (GridLength)GetValue(EditorHeightProperty); set => SetValue(EditorHeightProperty, value); }
		public GridLength LabelWidth { get => (GridLength)GetValue(LabelWidthProperty); set => SetValue(LabelWidthProperty, value); }
		public GridLength LabelHeight { get => (GridLength)GetValue(LabelHeightProperty); set => SetValue(LabelHeightProperty, value); }
		public Thickness EditorBorderThickness { get => (Thickness)GetValue(EditorBorderThicknessProperty); set => SetValue(EditorBorderThicknessProperty, value); }
		public Thickness EditorPadding { get => (Thickness)GetValue(EditorPaddingProperty); set => SetValue(EditorPaddingProperty, value); }
		public Thickness EditorMargin { get => (Thickness)GetValue(EditorMarginProperty); set => SetValue(EditorMarginProperty, value); }
		public FontFamily EditorFontFamily { get => (FontFamily)GetValue(EditorFontFamilyProperty); set => SetValue(EditorFontFamilyProperty, value); }
		public Windows.UI.Text.FontWeight EditorFontWeight { get => (Windows.UI.Text.FontWeight)GetValue(EditorFontWeightProperty); set => SetValue(EditorFontWeightProperty, value); }
		public FontStyle EditorFontStyle { get => (FontStyle)GetValue(EditorFontStyleProperty); set => SetValue(EditorFontStyleProperty, value); }
		public TextDecorations EditorTextDecorations { get => (TextDecorations)GetValue(EditorTextDecorationsProperty); set => SetValue(EditorTextDecorationsProperty, value); }
		public double EditorFontSize { get => (double)GetValue(EditorFontSizeProperty); set => SetValue(EditorFontSizeProperty, value); }
		public HorizontalAlignment EditorHorizontalAlignment { get => (HorizontalAlignment)GetValue(EditorHorizontalAlignmentProperty); set => SetValue(EditorHorizontalAlignmentProperty, value); }
		public TextAlignment EditorTextAlignment { get => (TextAlignment)GetValue(EditorTextAlignmentProperty); set => SetValue(EditorTextAlignmentProperty, value); }
		public VerticalAlignment EditorVerticalAlignment { get => (VerticalAlignment)GetValue(EditorVerticalAlignmentProperty); set => SetValue(EditorVerticalAlignmentProperty, value); }
		public Brush EditorForeground { get => (Brush)GetValue(EditorForegroundProperty); set => SetValue(EditorForegroundProperty, value); }
		public Brush EditorBackground { get => (Brush)GetValue(EditorBackgroundProperty); set => SetValue(EditorBackgroundProperty, value); }
		public CornerRadius EditorCornerRadius { get => (CornerRadius)GetValue(EditorCornerRadiusProperty); set => SetValue(EditorCornerRadiusProperty, value); }
		public Brush EditorBorderBrush { get => (Brush)GetValue(EditorBorderBrushProperty); set => SetValue(EditorBorderBrushProperty, value); }
		public Brush EditorFocusedBackground { get => (Brush)GetValue(EditorFocusedBackgroundProperty); set => SetValue(EditorFocusedBackgroundProperty, value); }
		public Brush EditorFocusedForeground { get => (Brush)GetValue(EditorFocusedForegroundProperty); set => SetValue(EditorFocusedForegroundProperty, value); }
		public Brush EditorFocusedBorderBrush { get => (Brush)GetValue(EditorFocusedBorderBrushProperty); set => SetValue(EditorFocusedBorderBrushProperty, value); }
		public Thickness EditorFocusedBorderThickness { get => (Thickness)GetValue(EditorFocusedBorderThicknessProperty); set => SetValue(EditorFocusedBorderThicknessProperty, value); }
		public Brush EditorSelectedForeground { get => (Brush)GetValue(EditorSelectedForegroundProperty); set => SetValue(EditorSelectedForegroundProperty, value); }
		public Brush EditorSelectedBackground { get => (Brush)GetValue(EditorSelectedBackgroundProperty); set => SetValue(EditorSelectedBackgroundProperty, value); }
		public Brush EditorDisabledForeground { get => (Brush)GetValue(EditorDisabledForegroundProperty); set => SetValue(EditorDisabledForegroundProperty, value); }
		public Brush EditorDisabledBackground { get => (Brush)GetValue(EditorDisabledBackgroundProperty); set => SetValue(EditorDisabledBackgroundProperty, value); }
		public Brush EditorDisabledBorderBrush { get => (Brush)GetValue(EditorDisabledBorderBrushProperty); set => SetValue(EditorDisabledBorderBrushProperty, value); }
		public Brush ButtonPointerOverBrush { get => (Brush)GetValue(ButtonPointerOverBrushProperty); set => SetValue(ButtonPointerOverBrushProperty, value); }
		public FontFamily LabelFontFamily { get => (FontFamily)GetValue(LabelFontFamilyProperty); set => SetValue(LabelFontFamilyProperty, value); }
		public double LabelFontSize { get => (double)GetValue(LabelFontSizeProperty); set => SetValue(LabelFontSizeProperty, value); }
		public Brush LabelForeground { get => (Brush)GetValue(LabelForegroundProperty); set => SetValue(LabelForegroundProperty, value); }
		public Brush LabelAsteriskForeground { get => (Brush)GetValue(LabelAsteriskForegroundProperty); set => SetValue(LabelAsteriskForegroundProperty, value); }
		public FontFamily SupportingTextFontFamily { get => (FontFamily)GetValue(SupportingTextFontFamilyProperty); set => SetValue(SupportingTextFontFamilyProperty, value); }
		public double SupportingTextFontSize { get => (double)GetValue(SupportingTextFontSizeProperty); set => SetValue(SupportingTextFontSizeProperty, value); }
	}
}
