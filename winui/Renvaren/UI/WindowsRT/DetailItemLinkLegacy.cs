/*
 * Shows a form item's value either as a segmented selector or as a row of chips on a canvas next
 * to a drop-down button, and offers a searchable popup list for picking values.
 * UpdateEditorControl chooses the mode from the item style and the handler's option count, and
 * builds the matching child controls in the editor grid. In chip mode, UpdateLinkText re-creates
 * and lays out the chips whenever the value, the size or the typed text changes. OpenPopupList
 * builds a popup with a list view, a drop shadow and a search input box, plus four transparent
 * popups around it that close it on outside taps. The handler delegate supplies the options,
 * formatting, click actions and add/remove, and m_popup, m_inputBox and m_isInputEnabled carry the
 * popup state across these methods.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Collections;
using System.Linq;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Data;
using Microsoft.UI.Input;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Documents;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Shapes;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml.Media.Animation;
using Windows.Foundation;
using Windows.UI.ViewManagement;
using Microsoft.UI.Xaml.Hosting;
using Microsoft.UI.Composition;
using System.Numerics;

using HorizontalAlignment = Microsoft.UI.Xaml.HorizontalAlignment;
using VerticalAlignment = Microsoft.UI.Xaml.VerticalAlignment;
using Rectangle = Microsoft.UI.Xaml.Shapes.Rectangle;
using Colors = Microsoft.UI.Colors;
using Thickness = Microsoft.UI.Xaml.Thickness;
using TextWrapping = Microsoft.UI.Xaml.TextWrapping;
using TextDecorations = Windows.UI.Text.TextDecorations;
using FocusState = Microsoft.UI.Xaml.FocusState;
using TappedRoutedEventArgs = Microsoft.UI.Xaml.Input.TappedRoutedEventArgs;
using KeyRoutedEventArgs = Microsoft.UI.Xaml.Input.KeyRoutedEventArgs;
using FocusManager = Microsoft.UI.Xaml.Input.FocusManager;
using GridUnitType = Microsoft.UI.Xaml.GridUnitType;
using GridLength = Microsoft.UI.Xaml.GridLength;
using PointerEventHandler = Microsoft.UI.Xaml.Input.PointerEventHandler;
using PointerRoutedEventArgs = Microsoft.UI.Xaml.Input.PointerRoutedEventArgs;
using KeyEventHandler = Microsoft.UI.Xaml.Input.KeyEventHandler;
using VirtualKey = global::Windows.System.VirtualKey;
using Renvaren.Controls;
using Renvaren.UI;
using Geometry = Microsoft.UI.Xaml.Media.Geometry;
using PathGeometry = Microsoft.UI.Xaml.Media.PathGeometry;
using PathFigure = Microsoft.UI.Xaml.Media.PathFigure;
using Point = Windows.Foundation.Point;
using Rect = Windows.Foundation.Rect;
using Path = Microsoft.UI.Xaml.Shapes.Path;
using Image = Microsoft.UI.Xaml.Controls.Image;
using Button = Microsoft.UI.Xaml.Controls.Button;
using FrameworkElement = Microsoft.UI.Xaml.FrameworkElement;
using DependencyObject = Microsoft.UI.Xaml.DependencyObject;
using Canvas = Microsoft.UI.Xaml.Controls.Canvas;
using Popup = Microsoft.UI.Xaml.Controls.Primitives.Popup;
using Grid = Microsoft.UI.Xaml.Controls.Grid;
using Border = Microsoft.UI.Xaml.Controls.Border;

namespace Renvaren.UI.WindowsRT
{
    /// <summary>
    /// The handler delegate supplies options, text formatting, clicks and add/remove; the optional
    /// delegate interfaces 2, 3 and 4 are tested with "as", so each extra capability is used only
    /// when the handler implements it.
    /// </summary>
    internal class DetailItemLinkLegacy : DetailItem, IDetailItemInlineLink, IDetailItemLink
    {
        #region Fields

        /// <summary>
        /// Local multiselect flag; the IsMultiselect getter ORs it with the handler's own setting.
        /// </summary>
        private bool _isMultiSelect;
        /// <summary>
        /// Grid returned by ConstructEditor; it holds either a single SegmentControl or the text
        /// control, the drop-down button and a canvas that GetCanvas adds lazily.
        /// </summary>
        private Grid _editorControl;
        private PhoneButton _buttonControl;
        private PhoneTextControl _textControl;
        private SegmentControl _segmentControl;

        /// <summary>
        /// Data context currently subscribed for PropertyChanged, kept so its handler can be
        /// detached when the context changes again.
        /// </summary>
        private INotifyPropertyChanged m_oldContext;
        /// <summary>
        /// Search box shown as the last slot of the chip layout while the popup is open;
        /// CreateInputBox creates it once and reuses it.
        /// </summary>
        private PhoneTextBox m_inputBox;
        /// <summary>
        /// Measured height of one input line plus the canvas top margin; computed once, when still
        /// &lt;= 0, and reused for row height and focus bounds.
        /// </summary>
        private double m_inputBoxHeight;
        /// <summary>
        /// True while the input box takes part in the chip layout; UpdateInputBoxVisibility and
        /// ClosePopup change it.
        /// </summary>
        private bool m_isInputEnabled;
        /// <summary>
        /// Set when OpenPopupList shows the popup; m_popup_Closed runs its cleanup only while this
        /// is set and then clears it.
        /// </summary>
        private bool m_internalOpen;
        private IDetailViewItemDelegate _handler;
        private bool _wrapText;

        /// <summary>
        /// Width, in pixels, given to an empty input box and reserved after the last chip in
        /// UpdateLinkText.
        /// </summary>
        private const int MinimumInputWidth = 64;
        /// <summary>
        /// Lower bound on a chip's width in the layout.
        /// </summary>
        private const int MinimumBubbleWidth = 40;
        /// <summary>
        /// Counts Back key-downs between key-ups, so that a held Back key moves focus to the last
        /// chip only once; m_inputBox_KeyUp resets it.
        /// </summary>
        private int m_repeatCount;
        /// <summary>
        /// Pending focus request made before the canvas was laid out; Canvas_Loaded consumes it.
        /// </summary>
        private bool m_takeFocus;
        /// <summary>
        /// Set when the input pane resized the root scroll viewer, so closing the popup restores
        /// it.
        /// </summary>
        private bool m_resetMargin;
        /// <summary>
        /// The four transparent popups that surround the open list; null while the list is closed.
        /// </summary>
        private List<Popup> m_clickInterceptList;
        #endregion

        #region Properties
        private Popup m_popup;
        #endregion

        /// <summary>
        /// Enables SegmentedItem
        /// </summary>
        public bool AllowSegmentedControl
        {
            get;
            set;
        }

        /// <summary>
        /// The setter stores only the local flag, so setting false does not override a handler that
        /// reports multiselect; the combined value is then pushed to the segment control.
        /// </summary>
        public bool IsMultiselect
        {
            get
            {
                if (this._isMultiSelect)
                    return true;
                var handler = this._handler as IDetailViewItemDelegate4;
                return handler?.IsMultiselect ?? false;
            }

            set
            {
                if (this._isMultiSelect != value)
                {
                    this._isMultiSelect = value;
                    if (this._segmentControl != null)
                        this._segmentControl.IsMultiSelect = this.IsMultiselect;
                }
            }
        }

        /// <summary>
        /// Recomputed in the Handler setter: true without a delegate4 handler or when it allows
        /// link clicks. It selects link color, underlining and whether bubble taps call the
        /// handler.
        /// </summary>
        private bool _clickableBubbles = true;

        #region Ctors, UI control

        /// <summary>
        /// Size and data-context changes both lead to UpdateLinkText, so the chips are laid out
        /// again for the new width or value.
        /// </summary>
        public DetailItemLinkLegacy()
        {
            this.EditorHorizontalAlignment = HorizontalAlignment.Left;
            this.SizeChanged += this.DetailItemLinkLegacy_SizeChanged;
            this.DataContextChanged += DetailItemLinkLegacy_DataContextChanged;
        }

        /// <summary>
        /// The foreground is chosen from _clickableBubbles before the base style is applied; an
        /// editor that already exists is rebuilt for the new style and then recolored by
        /// UpdateStyle.
        /// </summary>
        protected override void ApplyStyle(DetailViewItemStyle<SolidColorBrush> style)
        {
            this.EditorForeground = (SolidColorBrush)(this._clickableBubbles ? style.LinkColor : style.EditorForegroundColor);
            base.ApplyStyle(style);

            if (this._editorControl != null)
                UpdateEditorControl();

            this.UpdateStyle();
        }

        /// <summary>
        /// EditorPart's initializer
        /// </summary>
        protected override FrameworkElement ConstructEditor()
        {
            // The grid is created empty, and UpdateEditorControl fills it for the current style.
            this._editorControl = new Grid();
            this.UpdateEditorControl();

            return this._editorControl;
        }

        /// <summary>
        /// Segment mode needs AllowSegmentedControl and a style, plus either an explicit
        /// SegmentedControl component type or a positive RadioButtonMaxCount at least as large as
        /// the option count. Example: max 3 with 3 options gives segments, 4 options gives chips. A
        /// null handler or null options makes the lifted &lt;= comparison false, so only the
        /// component type can select segments then.
        /// </summary>
        private void UpdateEditorControl()
        {
            DetailViewItemStyle<SolidColorBrush> style = this.ItemStyle;

            var handler = this.Handler as IDetailViewItemDelegate3;
            if (this.AllowSegmentedControl && style != null
                && (style.ComponentType == ComponentType.SegmentedControl
                || (style.RadioButtonMaxCount > 0 && handler?.GetOptions()?.Length <= style.RadioButtonMaxCount)))
            {
                // Leaving chip mode drops the text control, the button and the columns, so they
                // are built again from scratch if chip mode returns.
                if (this._textControl != null || this._buttonControl != null)
                {
                    this._editorControl.Children.Clear();
                    this._editorControl.ColumnDefinitions.Clear();
                    this._textControl = null;
                    this._buttonControl = null;
                }

                if (this._segmentControl == null)
                {
                    var segmentControl = new SegmentControl
                    {
                        IsMultiSelect = this.IsMultiselect,
                        ValueMemberPath = "Key",
                        DisplayMemberPath = "Value",
                    };
                    segmentControl.ApplyStyle(style, this);

                    // A fully transparent border brush is replaced by the style's border color, or
                    // by the editor foreground when that color is transparent too, so the
                    // segmented control gets a visible outline.
                    var bb = this.EditorBorderBrush as SolidColorBrush;
                    if (bb != null && bb.Color.A== 0 && this.ItemStyle != null)
                    {
                        var brush = style.EditorBorderColor;
                        var color = brush.Color.Color;
                        this.EditorBorderBrush = color.A != 0 ? (Brush)brush : this.EditorForeground;
                    }

                    // BorderTop label alignment is turned into Top in segment mode.
                    if (this.LabelAlignment == DetailItemLabelAlignment.BorderTop)
                        this.LabelAlignment = DetailItemLabelAlignment.Top;

                    segmentControl.ImageAlignment = style.PickerImageStyle;
                    // Slashes become dots, matching the dotted resource names such as
                    // "Controls.arrow_down.png" used with the image provider.
                    segmentControl.ImageBasePath = style.ImageBasePath != null
                        ? style.ImageBasePath.Replace('/', '.')
                        : null;

                    this._segmentControl = segmentControl;
                    this._editorControl.Children.Add(segmentControl);
                    // Disable control after adding it to the tree, otherwise it becomes focusable when idle.
                    this.IsEnabled = this.IsEditorEnabled;
                    // this has to be the last thing to set, otherwise we would enter infinite recursion due to selecting the first item
                    segmentControl.ItemsSource = handler?.GetOptions();
                    // The initial selection is applied before SelectionChanged is subscribed, so
                    // it cannot reach OnSegmentSelectionChanged and call the handler's Add or
                    // Remove.
                    if (this.Value != null)
                        this.UpdateSegmentSelection(this.Value);

                    segmentControl.SelectionChanged += this.OnSegmentSelectionChanged;
                }
                else
                {
                    this._segmentControl.ApplyStyle(style, this);

                    var bb = this.EditorBorderBrush as SolidColorBrush;
                    if (bb != null && bb.Color.A == 0 && style != null)
                    {
                        var brush = this.ItemStyle.EditorBorderColor;
                        var color = brush.Color.Color;
                        this.EditorBorderBrush = color.A != 0 ? (Brush)brush : this.EditorForeground;
                    }

                    if (this.LabelAlignment == DetailItemLabelAlignment.BorderTop)
                        this.LabelAlignment = DetailItemLabelAlignment.Top;
                }
                return;
            }

            // Leaving segment mode removes the segment control, so the chip-mode controls below
            // are created fresh.
            if (this._segmentControl != null)
            {
                this._editorControl.Children.Clear();
                this._editorControl.ColumnDefinitions.Clear();
                this._segmentControl = null;
            }

            // Runs only when the columns were cleared or never made: a star column for the text or
            // canvas and an auto column for the button, with the grid's border, corner, margin and
            // alignment bound to the item's editor properties.
            if (this._editorControl.ColumnDefinitions.Count == 0)
            {
                this._editorControl.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                this._editorControl.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Auto) });
                this._editorControl.SetBinding(Grid.BorderBrushProperty, new Binding { Source = this, Path = new PropertyPath("EditorBorderBrush") });
                this._editorControl.SetBinding(Grid.BorderThicknessProperty, new Binding { Source = this, Path = new PropertyPath("EditorBorderThickness") });
                this._editorControl.SetBinding(Grid.CornerRadiusProperty, new Binding { Source = this, Path = new PropertyPath("EditorCornerRadius") });
                this._editorControl.SetBinding(Grid.MarginProperty, new Binding { Source = this, Path = new PropertyPath("EditorMargin") });
                this._editorControl.SetBinding(Grid.VerticalAlignmentProperty, new Binding { Source = this, Path = new PropertyPath("EditorVerticalAlignment") });
            }

            // These four bindings are shared by the text control and the button; the button binds
            // its pressed colors the other way round, so pressing swaps foreground and background.
            var bindingEditorForeground = new Binding { Source = this, Path = new PropertyPath("EditorForeground") };
            var bindingEditorBackground = new Binding { Source = this, Path = new PropertyPath("EditorBackground") };
            var bindingEditorDisabledForeground = new Binding { Source = this, Path = new PropertyPath("EditorDisabledForeground") };
            var bindingEditorDisabledBackground = new Binding { Source = this, Path = new PropertyPath("EditorDisabledBackground") };

            if (this._textControl == null)
            {
                // The text control shows only the placeholder text when there are no chips;
                // UpdateLinkText switches it between visible and collapsed.
                this._textControl = new PhoneTextControl
                {
                    DataContext = this,
                    UseSystemFocusVisuals = true,
                    HorizontalContentAlignment = HorizontalAlignment.Stretch,
                    VerticalContentAlignment = VerticalAlignment.Stretch
                };

                this._textControl.SetBinding(PhoneTextControl.ForegroundProperty, bindingEditorForeground);
                this._textControl.SetBinding(PhoneTextControl.BackgroundProperty, bindingEditorBackground);
                this._textControl.SetBinding(PhoneTextControl.PaddingProperty, new Binding { Source = this, Path = new PropertyPath("EditorPadding") });
                this._textControl.SetBinding(FrameworkElement.HorizontalAlignmentProperty, new Binding { Source = this, Path = new PropertyPath("EditorHorizontalAlignment") });
                this._textControl.SetBinding(PhoneTextControl.TextProperty, new Binding { Source = this, Path = new PropertyPath("EditorValue") });
                this._textControl.SetBinding(PhoneTextControl.FontFamilyProperty, new Binding { Source = this, Path = new PropertyPath("EditorFontFamily") });
                this._textControl.SetBinding(PhoneTextControl.FontSizeProperty, new Binding { Source = this, Path = new PropertyPath("EditorFontSize") });
                this._textControl.SetBinding(PhoneTextControl.FontWeightProperty, new Binding { Source = this, Path = new PropertyPath("EditorFontWeight") });
                this._textControl.SetBinding(PhoneTextControl.FontStyleProperty, new Binding { Source = this, Path = new PropertyPath("EditorFontStyle") });
                this._textControl.SetBinding(PhoneTextControl.TextDecorationsProperty, new Binding { Source = this, Path = new PropertyPath("EditorTextDecorations") });
                this._textControl.SetBinding(PhoneTextControl.DisabledForegroundProperty, bindingEditorDisabledForeground);
                this._textControl.SetBinding(PhoneTextControl.DisabledBackgroundProperty, bindingEditorDisabledBackground);

                this._editorControl.Children.Add(this._textControl);
            }

            if (this._buttonControl == null)
            {
                var zeroMargin = new Thickness(0);
                // The arrow is colorized with the editor foreground, or with the app form
                // foreground when there is no style or the color is transparent; the pressed image
                // uses the resolved editor background from GetEditorBackgroundColor.
                this._buttonControl = new PhoneButton
                {
                    DataContext = this,
                    Content = GetImage("Controls.arrow_down.png", (int)((style == null || style.EditorForegroundColor.IsTransparent) ? Platform.AppStyle.FormItemForeground : style.EditorForegroundColor)),
                    PressedImage = GetImage("Controls.arrow_down.png", this.GetEditorBackgroundColor(style)),
                    BorderThickness = zeroMargin,
                    FocusVisualPrimaryThickness = zeroMargin,
                    FocusVisualSecondaryThickness = zeroMargin,
                    UseSystemFocusVisuals = true
                };

                int horizontalPadding = 8;
                this._buttonControl.Padding = new Thickness(horizontalPadding, 0, horizontalPadding, 0);
                // With 8 px padding on each side, the button is capped at 28 + 16 = 44 px wide and
                // 28 px high.
                this._buttonControl.MaxWidth = 28 + (2 * horizontalPadding);
                this._buttonControl.MaxHeight = 28;

                this._buttonControl.SetBinding(PhoneButton.ForegroundProperty, bindingEditorForeground);
                this._buttonControl.SetBinding(PhoneButton.BackgroundProperty, bindingEditorBackground);
                this._buttonControl.SetBinding(PhoneButton.PressedBackgroundProperty, bindingEditorForeground);
                this._buttonControl.SetBinding(PhoneButton.PressedForegroundProperty, bindingEditorBackground);

                this._buttonControl.SetBinding(PhoneButton.PointerOverBackgroundProperty, new Binding { Source = this, Path = new PropertyPath("ButtonPointerOverBrush") });

                this._buttonControl.SetBinding(PhoneButton.DisabledForegroundProperty, bindingEditorDisabledForeground);
                this._buttonControl.SetBinding(PhoneButton.DisabledBackgroundProperty, bindingEditorDisabledBackground);

                // The button sits in the auto column; OnConstructed swaps the columns for
                // right-to-left layouts.
                Grid.SetColumn(this._buttonControl, 1);
                this._editorControl.Children.Add(this._buttonControl);
            }

            // A rebuild closes an open list. In segment mode the popup is dropped here only when
            // no internal open is pending; otherwise m_popup_Closed drops it during its cleanup.
            if (this.m_popup != null)
            {
                if (m_popup.IsOpen)
                    this.ClosePopup();

                if (!this.m_internalOpen && this._segmentControl != null)
                    this.m_popup = null;
            }
        }

        #endregion

        /// <summary>
        /// Subscribes only when the item is bound to a DataMember, detaching from the previous
        /// context first so the handler is never attached twice.
        /// </summary>
        void DetailItemLinkLegacy_DataContextChanged(FrameworkElement sender, DataContextChangedEventArgs args)
        {
            if (!String.IsNullOrEmpty(this.DataMember))
            {
                if (m_oldContext != null)
                    m_oldContext.PropertyChanged -= m_oldContext_PropertyChanged;

                m_oldContext = args.NewValue as INotifyPropertyChanged;
                if (m_oldContext != null)
                    m_oldContext.PropertyChanged += m_oldContext_PropertyChanged;
            }
        }

        /// <summary>
        /// Reacts only to changes of the bound member. An observable collection keeps the same
        /// reference, so OnValueChanged is called with it as both old and new value to force a
        /// refresh before relayout.
        /// </summary>
        void m_oldContext_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (DataMember == e.PropertyName)
            {
                object value = Value;
                if (value is INotifyCollectionChanged)
                    OnValueChanged(value, value);

                this.UpdateLinkText();
            }
        }

        /// <summary>
        /// After a size change the chips are laid out again, and an open popup, its shadow and the
        /// intercept areas are resized to match.
        /// </summary>
        void DetailItemLinkLegacy_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            this.UpdateLinkText();
            if (m_popup != null && m_popup.IsOpen)
            {
                this.UpdatePopupPosition();
                this.UpdatePopupShadow();
                this.UpdateClickInterceptList();
            }
        }

        #region Properties, events

        public bool IsMultiline
        {
            get;
            set;
        }

        /// <summary>
        /// The setter compares with the current value: when the same reference is assigned again,
        /// an observable collection forces OnValueChanged, and any other same value only relays out
        /// the chips, because the base setter may not report an unchanged value.
        /// </summary>
        object IDetailItem.Value
        {
            get
            {
                return this.Value;
            }
            set
            {
                bool isCollection = this.Value == value;
                bool force = isCollection && value is INotifyCollectionChanged;
                this.Value = value;
                if (force)
                    OnValueChanged(value, value);
                else if (isCollection)
                    this.UpdateLinkText();
            }
        }

        /// <summary>
        /// In chip mode this only refreshes the link text and button visibility; the base
        /// implementation runs only when a segment control exists.
        /// </summary>
        protected override void OverrideSetIsEnabled(bool enable)
        {
            this.UpdateLinkAndButton();
            if (this._segmentControl != null)
                base.OverrideSetIsEnabled(enable);
        }

        /// <summary>
        /// ClearValue removes the EditorValue binding set in UpdateEditorControl, so the
        /// placeholder text set by UpdateLinkText is kept. KeyUp is detached before it is attached
        /// so that repeated calls leave exactly one subscription.
        /// </summary>
        private void UpdateLinkAndButton()
        {
            if (this._textControl != null)
            {
                this._textControl.ClearValue(PhoneTextControl.TextProperty);
                this.UpdateLinkText();
                this._textControl.KeyUp -= this.LinkKeyUp;
                this._textControl.KeyUp += this.LinkKeyUp;
            }
            this.UpdateButtonVisibility(null);
        }

        /// <summary>
        /// Enter or Space on the placeholder text opens the list the same way a tap does.
        /// </summary>
        private void LinkKeyUp(object sender, KeyRoutedEventArgs e)
        {
            if (e.Key == VirtualKey.Enter || e.Key == VirtualKey.Space)
                this.HandleNonLinkClick(false);
        }

        /// <summary>
        /// A null argument makes the button follow IsEditorEnabled; the accessibility label is
        /// rebuilt from the localized lookup format and the item label each time.
        /// </summary>
        private void UpdateButtonVisibility(bool? visible)
        {
            if (this._buttonControl != null)
            {
                bool active = visible ?? this.IsEditorEnabled;
                this._buttonControl.Visibility = active ? Visibility.Visible : Visibility.Collapsed;
                this._buttonControl.AccesibilityLabel = String.Format(Renvaren.UI.Platform.GetLocalizedString("FmtLookup"), this.Label);
            }
        }

        /// <summary>
        /// Completes a TakeFocus request that came before the canvas existed or had a width.
        /// </summary>
        void Canvas_Loaded(object sender, RoutedEventArgs e)
        {
            if (this.m_takeFocus)
            {
                this.TakeFocus();
                this.m_takeFocus = false;
            }
        }

        /// <summary>
        /// Returns null in segment mode or before the editor exists, and otherwise adds the canvas
        /// on first use in the grid's first column. With uiReady it also returns null until the
        /// canvas has a positive width, so layout code waits for the first layout pass.
        /// </summary>
        private Canvas GetCanvas(bool uiReady = false)
        {
            if (this.m_editor == null || this._segmentControl != null)
                return null;

            var grid = (Grid)this.m_editor;
            var c = grid.Children.OfType<Canvas>().FirstOrDefault();

            if (c == null)
            {
                c = new Canvas { MinWidth = 1, HorizontalAlignment = HorizontalAlignment.Stretch };
                c.SetBinding(FrameworkElement.MarginProperty, new Binding { Source = this, Path = new PropertyPath("EditorPadding") });
                c.SetBinding(FrameworkElement.VerticalAlignmentProperty, new Binding { Source = this, Path = new PropertyPath("EditorVerticalAlignment") });
                c.Loaded += Canvas_Loaded;

                grid.Children.Add(c);
            }
            if (uiReady && c.ActualWidth <= 0)
                c = null;
            return c;
        }

        /// <summary>
        /// Rebuilds the chip layout on the canvas: it removes the old chips, then places one bubble
        /// per item and the input box left to right, wrapping to new rows, and sets the canvas
        /// height to the rows' total.
        /// </summary>
        private void UpdateLinkText()
        {
            if (this._segmentControl != null)
                return;
            Canvas canvas = this.GetCanvas(true);
            if (canvas == null)
                return;

            // Items come from an observable collection value itself, from a delegate3 handler's
            // item values when the value is a string, or from the single value wrapped in an
            // array; a null value gives no items.
            IList items = null;
            if (Value is INotifyCollectionChanged)
                items = Value as IList;
            else if (Value is string)
            {
                var handler = Handler as IDetailViewItemDelegate3;
                if (handler != null)
                    items = handler.GetItemValues();
            }

            if (items == null && Value != null)
                items = new object[] { Value };

            // Removes everything except popups (the list and its intercept areas live on this
            // canvas) and the active input box; the loop runs backwards so RemoveAt does not shift
            // indices still to be visited.
            for (int i = canvas.Children.Count - 1; i >= 0; i--)
            {
                UIElement element = canvas.Children[i];
                if (element is Popup ||
                    (this.m_isInputEnabled && element == this.m_inputBox))
                {
                    continue;
                }
                canvas.Children.RemoveAt(i);
            }

            // The height is reset before layout, so the canvas takes no space if the placeholder
            // path returns early.
            canvas.Height = 0;

            if (this._textControl != null)
            {
                // With no items and no input box, the placeholder is shown instead: ApplyTemplate
                // makes the template's TextBlock exist, and it gets the handler's formatting of
                // null, underlined.
                if (this.m_isInputEnabled == false && (items == null || items.Count == 0))
                {
                    this._textControl.ApplyTemplate();
                    
                    var textBlock = (TextBlock)(GetChild(this._textControl, typeof(TextBlock)));
                    if (textBlock != null)
                    {
                        textBlock.Text = Handler.FormatValue(null) ?? string.Empty;
                        textBlock.TextDecorations = TextDecorations.Underline;
                    }

                    this._textControl.Visibility = Visibility.Visible;
                    return;
                }
                else
                    this._textControl.Visibility = Visibility.Collapsed;
            }

            // Width for chips is the editor width less the canvas margins and the drop-down
            // button.
            double w = this.m_editor.ActualWidth - canvas.Margin.Left - canvas.Margin.Right;
            if (this._buttonControl != null)
                w -= this._buttonControl.ActualWidth;
            double maxWidth = w;
            double left = 0;
            double top = 0;
            double rowHeight = 0;
            // chipCount counts real items; totalChips adds one slot for the input box, which is
            // always placed last.
            int totalChips = items != null ? items.Count : 0;
            int chipCount = totalChips;
            if (this.m_isInputEnabled)
                ++totalChips;
            
            // Left and right alignment are mirrored in right-to-left layouts, so the chips line up
            // from the reading start.
            var ha = ContentAlignment.Left;
            if (this.ItemStyle != null)
                ha = this.ItemStyle.EditorHorizontalAlignment;

            if (Renvaren.UI.Platform.IsRightToLeft)
            {
                if (ha == ContentAlignment.Left)
                    ha = ContentAlignment.Right;
                else if (ha == ContentAlignment.Right)
                    ha = ContentAlignment.Left;
            } 

            // Index of the first chip on the current row, used to shift that row when centering.
            int firstTopChip = 0;
            for (int i = 0; i < totalChips; i++)
            {
                FrameworkElement e;
                // The input box's row height starts from its cached line height, so a row holding
                // only the input box is not measured as zero.
                if (i == totalChips - 1 && this.m_isInputEnabled)
                {
                    e = this.CreateInputBox();
                    if (this.m_inputBoxHeight > 0)
                        rowHeight = this.m_inputBoxHeight;
                    // reset maxWidth, otherwise the input box might be too small
                    maxWidth = w;
                }
                else
                {
                    e = this.CreateChip(items[i], maxWidth);
                }
                e.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));

                // The measured width is rounded up after adding 1 px; for example 57.3 becomes 59.
                double width = Math.Ceiling(e.DesiredSize.Width + 1);
                double height = e.DesiredSize.Height;
                double inputIndent = 0;
                
                // An empty input box gets the fixed minimum width; with text, its left margin is
                // taken off, and when centered it is indented by half of the row's remaining
                // space.
                if (e == this.m_inputBox)
                {
                    if (String.IsNullOrEmpty(this.m_inputBox.Text))
                    {
                        width = MinimumInputWidth;
                    }
                    else
                    {
                        width -= e.Margin.Left;
                        if (ha == ContentAlignment.Center)
                            inputIndent = (maxWidth - left) / 2;
                        
                    }
                }
                // Each element is clamped between the 40 px minimum and the full row width.
                if (width < MinimumBubbleWidth) 
                    width = MinimumBubbleWidth;
                if (width > maxWidth)
                    width = maxWidth;

                bool newRow = (left + width + inputIndent > maxWidth);
                // After the last chip of an editable item, room is reserved for the input box: 64
                // px while it is shown, 16 px otherwise. If it doesn't fit and the row already has
                // chips, the chip moves to a new row and is checked again; alone on a row it
                // shrinks by the reserve, to no less than 40 px. Example: row 300, left 200, chip
                // 60, input shown: 324 > 300, so a new row, where 124 fits.
                if (i == chipCount - 1 && this.IsEditorEnabled)
                {
                    int extraInputWidth;
                    for (; ; )
                    {
                        if (newRow)
                            left = 0;

                        extraInputWidth = MinimumInputWidth;
                        if (!this.m_isInputEnabled)
                            extraInputWidth /= 4;
                        double indent = (ha == ContentAlignment.Center) ? (maxWidth - left) / 2 : 0;
                        if (left + width + indent + extraInputWidth > maxWidth)
                        {
                            if (left > 0)
                            {
                                // at least 1 chip on row, try a new one
                                newRow = true;
                                continue;
                            }
                            width = Math.Max(width - extraInputWidth, MinimumBubbleWidth);
                        }
                        break;
                    }
                }

                // When a row wraps in centered mode, the finished row is shifted by half of its
                // leftover space, including the trailing 8 px gap: a 300 px row that ended at left
                // 208 moves right by 46. All old bubbles were removed above and new ones are
                // appended in order, so bubbles[j] is chip j.
                if (newRow)
                {
                    if (ha == ContentAlignment.Center)
                    {
                        double indent = (maxWidth - left) / 2;
                        var bubbles = canvas.Children.OfType<TextBubble>().ToArray();
                        for (int j = firstTopChip; j < i; j++)
                        {
                            var bubble = bubbles[j];
                            Canvas.SetLeft(bubble, Canvas.GetLeft(bubble) + indent);
                        }
                        firstTopChip = i;
                    }
                    left = 0;
                    // Rows are stacked with a 2 px gap.
                    top += (rowHeight + 2);
                    rowHeight = 0;
                }

                // The input box stretches to fill the rest of its row.
                var leftRow = maxWidth - left;
                if (e == this.m_inputBox && width < leftRow)
                {
                    width = leftRow;
                }
                if (width < 0)
                    width = 0;

                // Right alignment places elements from the right edge: with row width 300, left 0
                // and width 80, x is 220; the result never goes below 0.
                if (ha == ContentAlignment.Right)
                {
                    Canvas.SetLeft(e, Math.Max(0, maxWidth - width - left));
                }
                else
                {
                    Canvas.SetLeft(e, left);
                }
                Canvas.SetTop(e, top);
                e.Width = width;
                // With wrapping, the element is measured again at its final width, so a wrapped
                // chip reports its real multi-line height.
                if (this.WrapText)
                {
                    e.Measure(new Size(width, double.PositiveInfinity));
                    height = e.DesiredSize.Height;
                }
                if (!canvas.Children.Contains(e))
                    canvas.Children.Add(e);

                if (rowHeight < height)
                    rowHeight = height;

                // Elements on a row are separated by 8 px.
                left += width + 8;
            }

            canvas.Height = (top + rowHeight);

            bool hasInputBox = this.m_isInputEnabled && this.m_inputBox != null;

            // The last row is centered here: the input box and its gap are left out of the used
            // width, and the input box is then moved right by the indent and narrowed by the same
            // amount, so it still ends at the row's edge.
            if (totalChips > 0 && ha == ContentAlignment.Center)
            {
                if (hasInputBox)
                    left -= (this.m_inputBox.Width + 8);
                double indent = (maxWidth - left) / 2;
                var bubbles = canvas.Children.OfType<TextBubble>().ToArray();
                for (int j = firstTopChip; j < totalChips - (hasInputBox ? 1 : 0); j++)
                {
                    var bubble = bubbles[j];
                    if (bubble != null)
                        Canvas.SetLeft(bubble, Canvas.GetLeft(bubble) + indent);
                }

                if (hasInputBox && left > 0)
                {
                    Canvas.SetLeft(this.m_inputBox, Canvas.GetLeft(this.m_inputBox) + indent);
                    this.m_inputBox.Width = this.m_inputBox.Width - indent;
                }
            }

            // Every relayout with a visible input box gives it keyboard focus and scrolls it into
            // view, which keeps focus in the box while the user types.
            if (hasInputBox)
            {
                this.m_inputBox.Focus(FocusState.Keyboard);
                this.EnsureInputBoxVisible();
            }
        }

        /// <summary>
        /// A string pair shows its Value, and anything else is formatted by the handler; a text
        /// color of 0 means no explicit color. Delete buttons appear only for editable multiselect
        /// items, and Tag keeps the original item for clicks and removal.
        /// </summary>
        private FrameworkElement CreateChip(object item, double maxWidth)
        {
            var pair = item as KeyValuePair<string, string>?;
            string text = pair != null ? pair.Value.Value : Handler.FormatValue(item);
            int explicitColor = (Handler as IDetailViewItemDelegate2)?.GetTextColor(item) ?? 0;
            
            TextBlock tb = CreateTextBlock(text, this.WrapText);
            Action<TextBubble> deleteCallback = null;
            if (this.IsEditorEnabled && this.IsMultiselect)
                deleteCallback = this.RemoveChip;
            var b = new TextBubble(tb, ItemStyle, this.IsMultiselect, explicitColor, maxWidth, deleteCallback)
            {
                HorizontalAlignment = HorizontalAlignment.Left,
                VerticalAlignment = VerticalAlignment.Top
            };
            b.Tapped += this.OnBubbleTapped;
            b.Tag = item;
            b.KeyUp += this.OnBubbleKeyUp;

            return b;
        }

        /// <summary>
        /// Enter or Space act like a tap on the chip; Back or Delete remove it.
        /// </summary>
        private void OnBubbleKeyUp(object sender, KeyRoutedEventArgs e) 
        {
            switch (e.Key)
            {
                case VirtualKey.Enter:
                case VirtualKey.Space:
                    this.OnBubbleTapped(sender, new TappedRoutedEventArgs());
                    break;
                case VirtualKey.Back:
                case VirtualKey.Delete:
                    this.RemoveChip((TextBubble)sender);
                    break;
            }
        }

        /// <summary>
        /// The box is created once with its event handlers; colors are reapplied on each call, and
        /// Width is reset to auto so that the next measure returns its natural width before the
        /// layout sets an explicit one.
        /// </summary>
        TextBox CreateInputBox()
        {
            if (this.m_inputBox == null)
            {
                this.m_inputBox = new PhoneTextBox
                {
                    Padding = new Thickness(4),
                    FontSize = this.EditorFontSize,
                    FontWeight = this.EditorFontWeight,
                    VerticalAlignment = VerticalAlignment.Stretch,
                    BorderThickness = DetailItem.ZeroThickness,
                    BorderBrush = (SolidColorBrush)Platform.AppStyle.TransparentColor
                };
                this.m_inputBox.TextChanged += this.m_inputBox_TextChanged;

                this.m_inputBox.KeyUp += this.m_inputBox_KeyUp;
                this.m_inputBox.KeyDown += this.m_inputBox_KeyDown;
                
            }
            if (this.ItemStyle != null)
            {
                this.m_inputBox.Background = (SolidColorBrush)this.ItemStyle.EditorBackgroundColor;
                this.m_inputBox.Foreground = (SolidColorBrush)this.ItemStyle.EditorForegroundColor;
                this.m_inputBox.FocusedBackground = (SolidColorBrush)this.ItemStyle.EditorBackgroundColor;
                this.m_inputBox.FocusedForeground = (SolidColorBrush)this.ItemStyle.EditorForegroundColor;
            }

            this.m_inputBox.Width = double.NaN;

            // The line height is taken once from a measured sample text in the editor font, plus
            // the canvas top margin.
            if (this.m_inputBoxHeight <= 0)
            {
                var textBlock = this.CreateTextBlock("AyjJgG");
                textBlock.Measure(new Size { Width = double.PositiveInfinity, Height = double.PositiveInfinity });
                this.m_inputBoxHeight = textBlock.DesiredSize.Height + this.GetCanvas().Margin.Top;
            }
            return this.m_inputBox;
        }

        /// <summary>
        /// Returns the vertical span from the input box down to the popup's bottom (or up to its
        /// top), across the full canvas width, in relativeTo's coordinates. Example: input at 40,
        /// line height 24, popup at 66 and 216 tall gives top 40 and bottom 282. Returns null
        /// without an input box or a canvas.
        /// </summary>
        public Rect? GetActiveFocusedBounds(FrameworkElement relativeTo) 
        {
            if (this.m_inputBox == null)
                return null;
            var canvas = this.GetCanvas();
            if (canvas == null)
                return null;

            double top = Canvas.GetTop(this.m_inputBox);
            double bottom = top + this.m_inputBoxHeight;
            if (this.m_popup != null && this.m_popup.IsOpen) 
            {
                double popupTop = this.m_popup.VerticalOffset;
                double popupBottom = popupTop + m_popup.Height;
                if (top > popupTop)
                    top = popupTop;
                if (bottom < popupBottom)
                    bottom = popupBottom;
            }
            var rect = new Rect(0, top, canvas.ActualWidth, bottom - top);
            rect = canvas.TransformToVisual(relativeTo).TransformBounds(rect);
            return rect;
        }

        /// <summary>
        /// Asks a DetailViewEx host to scroll the whole item into view; other hosts are left
        /// unchanged.
        /// </summary>
        private void EnsureInputBoxVisible() 
        {
            var view = this.DetailView as DetailViewEx;
            if (view != null)
                view.EnsureChildVisible(this);
        }

        /// <summary>
        /// Showing the box clears its old text first; the relayout then adds or removes the input
        /// slot.
        /// </summary>
        private void UpdateInputBoxVisibility(bool visible)
        {
            if (visible && this.m_inputBox != null)
                this.m_inputBox.Text = string.Empty;

            this.m_isInputEnabled = visible;
            this.UpdateLinkText();
        }
        
        /// <summary>
        /// While the list is open, the button shows an Add icon when the handler allows link
        /// clicks, and otherwise the down arrow turned by 180 degrees; when closed it shows the
        /// plain down arrow.
        /// </summary>
        private void UpdateButtonImage(bool? popupOpened)
        {
            var handler = this.Handler as IDetailViewItemDelegate4;
            var allowLinkClick = handler != null && handler.AllowLinkClick;
            
            if (this._buttonControl != null)
            {
                DetailViewItemStyle<SolidColorBrush> style = this.ItemStyle;
                AppColor<SolidColorBrush> fg = (style == null || style.EditorForegroundColor.IsTransparent) ? Platform.AppStyle.FormItemForeground : style.EditorForegroundColor;
                int normal = (int)fg;
                int selected = this.GetEditorBackgroundColor(style);
                if (popupOpened != null && (bool)popupOpened)
                {
                    if (allowLinkClick)
                        this.SetButtonContent("Controls.Add.png", normal, selected);
                    else
                        this.SetButtonContent("Controls.arrow_down.png", normal, selected, 180);
                }
                else
                    this.SetButtonContent("Controls.arrow_down.png", normal, selected);
            }
        }

        /// <summary>
        /// Both images share one RotateTransform turned around their centers, so the normal and
        /// pressed images always point the same way.
        /// </summary>
        private void SetButtonContent(string imagePath, int colorize, int selectedColorize, double rotationAngle = 0)
        {
            var normal = GetImage(imagePath, colorize);
            var selected = GetImage(imagePath, selectedColorize);
            if (rotationAngle != 0)
            {
                var rt = new RotateTransform() { Angle = rotationAngle };
                normal.RenderTransform = rt;
                normal.RenderTransformOrigin = new Point(0.5, 0.5);
                selected.RenderTransform = rt;
                selected.RenderTransformOrigin = new Point(0.5, 0.5);
            }
            
            this._buttonControl.Content = normal;
            this._buttonControl.PressedImage = selected;
        }
        
        /// <summary>
        /// Back on an empty box moves focus to the last chip, only for the first key-down before a
        /// key-up. Tab is handled so focus goes to the drop-down button rather than onward. Down on
        /// an empty box is marked handled, and with text it counts as a repeat; the key-up then
        /// moves focus into the list.
        /// </summary>
        void m_inputBox_KeyDown(object sender, KeyRoutedEventArgs e)
        {
            VirtualKey key = e.Key;
            switch (key)
            {
                case VirtualKey.Back:
                    if (m_repeatCount++ < 1 && string.IsNullOrEmpty(this.m_inputBox.Text))
                    {
                        var c = this.GetCanvas();
                        if (c == null)
                            break;
                        var col = c.Children;
                        if (col == null)
                            break;

                        TextBubble[] bubbles;
                        bubbles = col.OfType<TextBubble>().ToArray();
                        bubbles.LastOrDefault()?.Focus(FocusState.Keyboard);
                    }
                    break;
                case VirtualKey.Tab:
                    this._buttonControl?.Focus(FocusState.Keyboard);
                    e.Handled = true;
                    break;
                case VirtualKey.Down:
                    if (this.m_inputBox.Text?.Length > 0)
                        m_repeatCount++;
                    else
                    {
                        e.Handled = true;
                    }
                    break;
            }
        }

        /// <summary>
        /// Enter commits the typed text, Escape closes the list, and Down moves into it; every
        /// key-up resets the Back repeat count.
        /// </summary>
        void m_inputBox_KeyUp(object sender, KeyRoutedEventArgs e)
        {
            VirtualKey key = e.Key;
            switch (key)
            {
                case VirtualKey.Enter:
                    this.OnTextChanged(true);
                    break;
                case VirtualKey.Escape:
                    this.ClosePopup();
                    break;
                case VirtualKey.Down:
                    this.FocusPopupList();
                    e.Handled = true;
                    break;
            }
            this.m_repeatCount = 0;
        }

        /// <summary>
        /// Selects the first entry when nothing is selected and an entry exists, so keyboard focus
        /// lands on an item.
        /// </summary>
        private void FocusPopupList()
        {
            var list = this.PopupList;

            if (list.SelectedIndex == -1)
            {
                if (list.GetItemValue(0) != null)
                    list.SelectedIndex = 0;
            }
            list.AdvancedList.Focus(FocusState.Keyboard);
        }

        /// <summary>
        /// Otherwise focus returns to the item itself once the popup closes.
        /// </summary>
        private void ResetFocus()
        {
            if (this._buttonControl == FocusManager.GetFocusedElement())
                return; // Don't move focus, native ListView would steal it from popup

            this.Focus(FocusState.Keyboard);
        }

        /// <summary>
        /// Typing changes the input box's width, so the chips are laid out again before the text is
        /// reported.
        /// </summary>
        void m_inputBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            this.UpdateLinkText();
            this.OnTextChanged(false);
        }

        /// <summary>
        /// Ignored while no input box is shown. Subscribers get the text and the popup list, may
        /// rewrite the text in the args, and the result is written back and used as the list
        /// filter. Enter on a box that was empty before and after the subscribers closes the list
        /// and moves focus to the next element.
        /// </summary>
        private void OnTextChanged(bool enterPressed)
        {
            if (!m_isInputEnabled)
                return;

            var handler = TextChanged;
            bool empty = String.IsNullOrEmpty(m_inputBox.Text);

            if (handler != null)
            {
                LinkItemTextChangedArgs args = new LinkItemTextChangedArgs { ListView = this.PopupList, Text = m_inputBox.Text, EnterPressed = enterPressed };
                handler(this, args);
                m_inputBox.Text = args.Text;
                PopupList.SetFilterText(m_inputBox.Text, false);
            }
            if (enterPressed)
            {
                if (String.IsNullOrEmpty(m_inputBox.Text) && empty)
                {
                    this.ClosePopup();
                    FocusManager.TryMoveFocus(FocusNavigationDirection.Next);
                }
            }
        }

        /// <summary>
        /// A tap on a chip is marked handled so the editor's empty-space tap does not also open the
        /// list. While the list is open the tap only closes it; otherwise, with clickable bubbles,
        /// the handler gets the chip's item with onText set.
        /// </summary>
        protected virtual void OnBubbleTapped(object sender, TappedRoutedEventArgs e)
        {
            var bubble = sender as TextBubble;
            if (bubble == null)
                return;

            e.Handled = true;
            bubble.Focus(FocusState.Pointer);

            if (this.m_popup?.IsOpen == true)
            {
                this.ClosePopup();
                return;
            }
            var handler = this.Handler;
            if (this._clickableBubbles)
            {
                var item = bubble.Tag;
                handler.OnClick(item, true);
            }
        }

        /// <summary>
        /// A string tag is removed through a delegate3 handler together with the popup list;
        /// otherwise the item is removed from an observable collection value, or a single value is
        /// cleared and the text change reported.
        /// </summary>
        private void RemoveChip(TextBubble bubbleToDelete)
        {
            if (bubbleToDelete == null)
                return;

            var item = bubbleToDelete.Tag;

            string key = item as string;
            if (key != null)
            {
                var handler = this.Handler as IDetailViewItemDelegate3;
                if (handler != null)
                {
                    handler.Remove(key, this.PopupList);
                    return;
                }
            }

            if (this.Value is INotifyCollectionChanged)
            {
                ((IList)this.Value).Remove(item);
            }
            else
            {
                Value = null;
                this.OnTextChanged(false);
            }
        }

        /// <summary>
        /// Long text is cut with an ellipsis; underline is added for clickable bubbles on top of
        /// the editor's own decorations.
        /// </summary>
        private TextBlock CreateTextBlock(string text, bool wrap = false)
        {
            TextWrapping wrapping = wrap ? TextWrapping.Wrap : TextWrapping.NoWrap;
            var tb = new TextBlock
            {
                Text = text,
                TextWrapping = wrapping,
                TextTrimming = TextTrimming.CharacterEllipsis,
                FontSize = this.EditorFontSize,
                FontWeight = this.EditorFontWeight,
                FontStyle = this.EditorFontStyle,
                FontFamily = this.EditorFontFamily,
            };
            tb.TextDecorations = (this._clickableBubbles ? TextDecorations.Underline : TextDecorations.None) | this.EditorTextDecorations;
            tb.Foreground = this.EditorForeground;
            tb.VerticalAlignment = VerticalAlignment.Center;
            tb.IsHoldingEnabled = true;
            return tb;
        }

        /// <summary>
        /// Button events are wired here, so only a button that exists at construction gets Click
        /// and Tapped. In right-to-left layouts the two columns and their controls are swapped, so
        /// the button appears on the left. A pointer press focuses the item, and taps on the
        /// editor's empty area open the list.
        /// </summary>
        protected override void OnConstructed()
        {
            if (this._buttonControl != null)
            {
                this._buttonControl.Click += this.OnButtonClick;
                this._buttonControl.Tapped += this.ButtonControl_Tapped;
            }
            base.OnConstructed();
            this.UpdateLinkAndButton();

            if (Renvaren.UI.Platform.IsRightToLeft && this._textControl != null && this._buttonControl != null)
            {
                var grid = (Grid)this.m_editor;
                GridLength firstWidth = grid.ColumnDefinitions[0].Width;
                grid.ColumnDefinitions[0].Width = grid.ColumnDefinitions[1].Width;
                grid.ColumnDefinitions[1].Width = firstWidth;
                Grid.SetColumn(this._buttonControl, 0);
                Grid.SetColumn(this._textControl, 1);
            }

            this.UpdateStyle();
            this.m_editor.PointerPressed += (o, e) => this.Focus(FocusState.Pointer);
            this.m_editor.Tapped += this.EmptySpaceTapped;
        }

        /// <summary>
        /// Applies only in chip mode: recolors the editor grid and button, refreshes the button
        /// image for the popup state, and restyles every chip on the canvas.
        /// </summary>
        private void UpdateStyle()
        {
            if (this.m_editor != null && this.ItemStyle != null && this._segmentControl == null)
            {
                var grid = (Grid)this.m_editor;
                grid.Background = (SolidColorBrush)this.ItemStyle.EditorBackgroundColor;
                if (this._buttonControl != null)
                {
                    this._buttonControl.Foreground = (SolidColorBrush)this.ItemStyle.EditorForegroundColor;
                    this._buttonControl.Background = (SolidColorBrush)this.ItemStyle.EditorBackgroundColor;
                    this._buttonControl.RefreshState();
                    this.UpdateButtonImage(this.m_popup?.IsOpen ?? false);
                }

                foreach (var canvas in grid.Children.OfType<Canvas>())
                {
                    foreach (var bubble in canvas.Children.OfType<TextBubble>())
                        bubble.UpdateStyle(this.ItemStyle);
                }
            }
        }

        /// <summary>
        /// Marked handled so the tap is acted on once, here.
        /// </summary>
        private void EmptySpaceTapped(object sender, TappedRoutedEventArgs e)
        {
            e.Handled = true;
            this.HandleNonLinkClick(false);
        }

        public void OpenPopup()
        {
            this.HandleNonLinkClick(false);
        }

        /// <summary>
        /// Opens at once when the canvas is laid out; otherwise the request is stored and carried
        /// out in Canvas_Loaded.
        /// </summary>
        public void TakeFocus()
        {
            if (this.GetCanvas(true) != null)
            {
                this.HandleNonLinkClick(false);
                return;
            }
            this.m_takeFocus = true;
        }

        /// <summary>
        /// Nothing happens on a disabled editor. With no PopupOpened subscribers the popup is not
        /// used: the handler's click runs with the current value unless openListOnly is set. A
        /// closed list is opened. Every caller in this class passes toggle false, so a second call
        /// while open leaves it open.
        /// </summary>
        private void HandleNonLinkClick(bool toggle, bool openListOnly = false)
        {
            if (!this.IsEditorEnabled)
                return;

            if (this.PopupOpened == null)
            {
                if (!openListOnly)
                    this.ExecuteHandler(false);
                return;
            }

            if (this.m_popup == null || !this.m_popup.IsOpen)
            {
                this.OpenPopupList(true);
                return;
            }

            if (toggle && this.m_popup != null && this.m_popup.IsOpen)
                this.ClosePopup();
        }

        /// <summary>
        /// A new value clears any typed search text, updates the segment selection in segment mode,
        /// and lays the chips out again in chip mode.
        /// </summary>
        protected override void OnValueChanged(object oldValue, object newValue)
        {
            base.OnValueChanged(oldValue, newValue);
            if (this.m_inputBox != null)
                this.m_inputBox.Text = string.Empty;

            this.UpdateSegmentSelection(newValue);
            this.UpdateLinkText();
        }

        /// <summary>
        /// In multiselect mode the selection comes from a delegate3 handler's item values, else
        /// from the value as a sequence; in any other case the value becomes the single selected
        /// entry.
        /// </summary>
        private void UpdateSegmentSelection(object newValue)
        {
            if (this._segmentControl == null)
                return;

            if (this._segmentControl.IsMultiSelect)
            {
                var handler = this._handler as IDetailViewItemDelegate3;
                if (handler != null)
                {
                    this._segmentControl.SelectedValues = handler.GetItemValues();
                    return;
                }

                var values = newValue as IEnumerable;
                if (values != null)
                {
                    this._segmentControl.SelectedValues = values.Cast<object>();
                    return;
                }
            }
            this._segmentControl.SelectedValues = new object[] { newValue };
        }

        /// <summary>
        /// With a delegate3 handler, removed and added pairs are forwarded as Remove and Add by
        /// key. Otherwise the changes are applied to an IList ItemsSource, or, in single select,
        /// the first selected value becomes Value.
        /// </summary>
        private void OnSegmentSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            var segmentControl = (SegmentControl)sender;
            var handler = this._handler as IDetailViewItemDelegate3;
            if (handler != null)
            {
                foreach (KeyValuePair<string, string> removed in e.RemovedItems)
                    handler.Remove(removed.Key, null);
                foreach (KeyValuePair<string, string> added in e.AddedItems)
                    handler.Add(added.Key);
            }
            else
            {
                var list = segmentControl.ItemsSource as IList;
                if (list != null)
                {
                    foreach (string removed in e.RemovedItems)
                        list.Remove(removed);
                    foreach (string added in e.AddedItems)
                        list.Add(added);
                }
                else if (!this.IsMultiselect)
                {
                    this.Value = segmentControl.SelectedValues.FirstOrDefault();
                }
            }
        }

        /// <summary>
        /// Passes the whole current value to the handler's click; onText tells it whether the click
        /// came from chip text.
        /// </summary>
        private void ExecuteHandler(bool onText)
        {
            var handler = this.Handler;
            if (handler != null)
                handler.OnClick(this.Value, onText);
        }

        private void OnButtonClick(object sender, RoutedEventArgs e)
        {
            // A button press while the list is open closes it and, when AllowLinkClick is set,
            // runs the handler's click action. This is the "add" mode, shown by the Add icon in
            // UpdateButtonImage when AllowLinkClick is set.
            if (this.m_popup != null && this.m_popup.IsOpen)
            {
                this.ClosePopup();
                if ((this.Handler as IDetailViewItemDelegate4)?.AllowLinkClick == true)
                    this.ExecuteHandler(false);
                return;
            }
            this.HandleNonLinkClick(false);
        }

        /// <summary>
        /// Marks the tap handled so it does not reach the editor's EmptySpaceTapped, which would
        /// open the list again after Click has already toggled it.
        /// </summary>
        private void ButtonControl_Tapped(object sender, TappedRoutedEventArgs e)
        {
            e.Handled = true;
        }

        #endregion

        #region Popup

        /// <summary>
        /// The popup is built once: a grid with the shadow rectangle as child 0 and the list border
        /// as child 1. UpdatePopupPosition, UpdatePopupShadow, OnPopupOpened and PopupList all rely
        /// on that order. It sits on the canvas, where UpdateLinkText keeps it. Each open shows the
        /// input box first, so the canvas height includes it before the popup is positioned below
        /// it.
        /// </summary>
        private void OpenPopupList(bool focusSearch)
        {
            if (this._segmentControl != null)
                return;

            if (this.m_popup == null)
            {
                var appStyle = Platform.AppStyle;
                this.m_popup = new Popup();
                this.m_popup.Closed += this.m_popup_Closed;

                var shadow = new Rectangle
                {
                    RadiusX = this.ItemStyle != null ? this.ItemStyle.EditorCornerRadius : 5f,
                    RadiusY = this.ItemStyle != null ? this.ItemStyle.EditorCornerRadius : 5f
                };

                var listView = new RenvarenListView
                {
                    VerticalAlignment = VerticalAlignment.Stretch,
                    HorizontalAlignment = HorizontalAlignment.Stretch,
                    IsFilterVisible = false,
                    EmptyFilterText = String.Format(Renvaren.UI.Platform.GetLocalizedString("FmtSearch"), string.Empty)
                };
                // Non-zero app background colors are used, and the list colors serve as fallback.
                listView.Foreground = (SolidColorBrush)(appStyle.OnBackground != 0 ? appStyle.OnBackground : appStyle.ListForeground);
                listView.Background = (SolidColorBrush)(appStyle.Background != 0 ? appStyle.Background : appStyle.ListBackground);

                var handler = this.Handler as IDetailViewItemDelegate4;
                // Highlighting is off only for handlers that report IsReference.
                listView.IsHighlighting = handler != null ? !handler.IsReference : true;

                var listGrid = new Grid();
                listGrid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
                listGrid.Children.Add(listView);

                var listBorder = new Border
                {
                    BorderThickness = new Thickness(1),
                    CornerRadius = new CornerRadius(this.ItemStyle != null ? this.ItemStyle.EditorCornerRadius : 5f),
                    BorderBrush = (SolidColorBrush)(appStyle.Outline != 0 ? appStyle.Outline : appStyle.ListSeparator),
                    Child = listGrid
                };

                var popupGrid = new Grid();
                popupGrid.Children.Add(shadow);
                popupGrid.Children.Add(listBorder);
                this.m_popup.Child = popupGrid;

                var view = this.DetailView as DetailViewEx;
                if (view != null)
                    listView.Form = view.Form;

                this.GetCanvas().Children.Add(this.m_popup);
            }

            this.UpdateButtonImage(true);
            this.UpdateInputBoxVisibility(true);
            this.PopupList.SetFilterText(string.Empty, false);
            this.UpdatePopupPosition();
            this.UpdatePopupShadow();
            this.m_popup.ShowPopup(this);
            this.m_internalOpen = true;
            this.OnPopupOpened(true);

            // These window and input-pane subscriptions are removed again in m_popup_Closed.
            BaseApplication.GetCurrentWindow().SizeChanged += this.Current_SizeChanged;
            InputPaneInterop.GetForWindow(BaseApplication.GetCurrentWindowHandle()).Showing += this.inputPane_Showing;
            this.OpenClickInterceptList(true);
        }

        /// <summary>
        /// Stretch None keeps the image at its natural size inside the button.
        /// </summary>
        private static Image GetImage(string imageName, int colorize = 0)
        {
            var source = BaseForm.ImageProvider.GetImage(imageName, colorize, 0);
            return new Image { Source = source, Stretch = Microsoft.UI.Xaml.Media.Stretch.None };
        }

        /// <summary>
        /// While the list is open, the nearest scroll viewer at or above the root frame is cut to
        /// the top of the keyboard's occluded area, so the input box and list can be scrolled above
        /// the keyboard. Hiding is subscribed here and m_resetMargin is set, so that the height is
        /// restored later.
        /// </summary>
        private void inputPane_Showing(InputPane sender, InputPaneVisibilityEventArgs args)
        {
            if (this.m_popup == null || !this.m_popup.IsOpen)
                return;

            var scrollViewer = GetScrollViewer(BaseApplication.GetRootFrame());
            if (scrollViewer != null)
            {
                scrollViewer.VerticalScrollMode = ScrollMode.Auto;
                scrollViewer.Height = args.OccludedRect.Top;
                scrollViewer.UpdateLayout();
                this.EnsureInputBoxVisible();
                this.UpdateClickInterceptList();
            }
            sender.Hiding += this.inputPane_Hiding;
            this.m_resetMargin = true;
            args.EnsuredFocusedElementInView = true;
        }

        /// <summary>
        /// Detaches itself, so each Showing adds exactly one Hiding handler.
        /// </summary>
        private void inputPane_Hiding(InputPane sender, InputPaneVisibilityEventArgs args)
        {
            sender.Hiding -= this.inputPane_Hiding;
            this.ResetFrameMargin();
            args.EnsuredFocusedElementInView = true;
        }

        private void ResetFrameMargin()
        {
            this.m_resetMargin = false;
            var scrollViewer = GetScrollViewer(BaseApplication.GetRootFrame());
            // Clears the height set while the keyboard was shown.
            if (scrollViewer != null)
                scrollViewer.ClearValue(FrameworkElement.HeightProperty);
        }

        /// <summary>
        /// Checks the given element itself first and then each visual parent, returning the closest
        /// ScrollViewer or null.
        /// </summary>
        private static ScrollViewer GetScrollViewer(DependencyObject parent)
        {
            for (; parent != null; parent = VisualTreeHelper.GetParent(parent))
            {
                var scrollViewer = parent as ScrollViewer;
                if (scrollViewer != null)
                    return scrollViewer;
            }
            return null;
        }

        /// <summary>
        /// Keeps the popup and its intercept areas aligned when the window is resized.
        /// </summary>
        private void Current_SizeChanged(object sender, WindowSizeChangedEventArgs e)
        {
            if (this.m_popup != null && this.m_popup.IsOpen)
            {
                this.UpdatePopupPosition();
                this.UpdateClickInterceptList();
            }
        }

        /// <summary>
        /// Opening positions the intercept popups and then shows them; closing hides them, detaches
        /// their tap handlers, removes them from the canvas and drops the list, so the next open
        /// creates new ones.
        /// </summary>
        private void OpenClickInterceptList(bool open)
        {
            if (open)
            {
                if (this.m_popup != null)
                    this.UpdateClickInterceptList();

                foreach (var popup in this.m_clickInterceptList)
                    popup.ShowPopup(this);
            }
            else if (this.m_clickInterceptList != null)
            {
                var canvas = this.GetCanvas();
                foreach (var popup in this.m_clickInterceptList)
                {
                    popup.IsOpen = false;
                    ((Border)popup.Child).Tapped -= this.InteceptPopupClicked;
                    canvas?.Children.Remove(popup);
                }
                this.m_clickInterceptList = null;
            }
        }

        /// <summary>
        /// Converts element coordinates into root-frame coordinates.
        /// </summary>
        private static Point GetPositionOnScreen(FrameworkElement element, double x, double y)
        {
            return element.TransformToVisual(BaseApplication.GetRootFrame()).TransformPoint(new Point(x, y));
        }

        /// <summary>
        /// Converts root-frame coordinates into the element's coordinates.
        /// </summary>
        private static Point GetPositionFromScreen(FrameworkElement element, double x, double y)
        {
            return BaseApplication.GetRootFrame().TransformToVisual(element).TransformPoint(new Point(x, y));
        }

        /// <summary>
        /// Covers the window, apart from the column spanning the input box, button and list, with
        /// four transparent tap areas: above, left, right and below. Example: window 800x600 with
        /// top 100, bottom 400, left 50 and width 300 gives (0,0,800,100), (0,100,50,300),
        /// (350,100,450,300) and (0,400,800,200). A tap on any of them closes the list.
        /// </summary>
        private void UpdateClickInterceptList()
        {
            if (this.m_clickInterceptList == null)
                this.m_clickInterceptList = new List<Popup>();

            var canvas = this.GetCanvas();
            double inputTop = GetPositionOnScreen(this.m_inputBox, 0, 0).Y + this.m_inputBox.Margin.Top;
            double inputBottom = inputTop + this.m_inputBoxHeight;
            Point popupPosition = GetPositionOnScreen(canvas, this.m_popup.HorizontalOffset, this.m_popup.VerticalOffset);
            double popupBottom = popupPosition.Y + this.m_popup.ActualHeight;

            double top = Math.Min(inputTop, popupPosition.Y);
            if (this._buttonControl != null)
                top = Math.Min(top, GetPositionOnScreen(this._buttonControl, 0, 0).Y);
            double bottom = Math.Max(inputBottom, popupBottom);
            double left = popupPosition.X;
            double width = this.m_popup.ActualWidth;
            double height = bottom - top;

            Rect bounds = BaseApplication.GetCurrentWindow().Bounds;
            double screenWidth = bounds.Width;
            double screenHeight = bounds.Height;

            for (int i = 0; i < 4; i++)
            {
                // Existing popups are reused by index, so repeated updates only move and resize
                // them.
                var popup = this.m_clickInterceptList.ElementAtOrDefault(i);
                if (popup == null)
                {
                    popup = new Popup { Child = new Border { Background = (SolidColorBrush)Platform.AppStyle.TransparentColor } };
                    this.m_clickInterceptList.Add(popup);
                    ((Border)popup.Child).Tapped += this.InteceptPopupClicked;
                    canvas.Children.Add(popup);
                }

                Rect area;
                switch (i)
                {
                    case 0:
                        area = SafeRect(0, 0, screenWidth, top);
                        break;
                    case 1:
                        area = SafeRect(0, top, left, height);
                        break;
                    case 2:
                        area = SafeRect(left + width, top, screenWidth - left - width, height);
                        break;
                    default:
                        area = SafeRect(0, top + height, screenWidth, screenHeight - top - height);
                        break;
                }

                // Screen areas are converted back to canvas coordinates, since the popups are
                // children of the canvas.
                Point position = GetPositionFromScreen(canvas, area.X, area.Y);
                popup.HorizontalOffset = position.X;
                popup.VerticalOffset = position.Y;
                popup.Width = area.Width;
                popup.Height = area.Height;
                ((Border)popup.Child).Width = area.Width;
                ((Border)popup.Child).Height = area.Height;
            }
        }

        /// <summary>
        /// Band sizes go negative when the list reaches past a window edge, and Rect does not
        /// accept a negative width or height, so they are clamped to zero.
        /// </summary>
        private static Rect SafeRect(double x, double y, double w, double h)
        {
            if (w < 0)
                w = 0;
            if (h < 0)
                h = 0;
            return new Rect(x, y, w, h);
        }

        private void InteceptPopupClicked(object sender, TappedRoutedEventArgs e)
        {
            this.ClosePopup();
        }

        /// <summary>
        /// Places the 216 px list just below the canvas (its height plus bottom margin, border and
        /// a 2 px gap) at the editor's width. If it would pass the window bottom it is moved up
        /// toward the above-canvas position, but never by more than its screen Y. Example: canvas
        /// at 0, height 30, border 1: offset 33, above-offset -219, shift 252, so the popup moves
        /// above.
        /// </summary>
        private void UpdatePopupPosition()
        {
            var listBorder = (Border)((Grid)this.m_popup.Child).Children[1];
            var canvas = this.GetCanvas();
            int popupHeight = 216;

            this.m_popup.HorizontalOffset = Canvas.GetLeft(canvas) - canvas.Margin.Left - this.EditorBorderThickness.Left;
            this.m_popup.VerticalOffset = canvas.Height + canvas.Margin.Bottom + this.EditorBorderThickness.Bottom + 2;
            this.m_popup.Height = popupHeight;
            this.m_popup.Width = this.m_editor.ActualWidth;

            Point position = GetPositionOnScreen(canvas, this.m_popup.HorizontalOffset, this.m_popup.VerticalOffset);
            double screenHeight = BaseApplication.GetCurrentWindow().Bounds.Height;
            if (position.Y + popupHeight > screenHeight)
            {
                double aboveOffset = Canvas.GetTop(canvas) - popupHeight - canvas.Margin.Bottom - this.EditorBorderThickness.Bottom - 2;
                double shift = this.m_popup.VerticalOffset - aboveOffset;
                if (shift > position.Y)
                    shift = position.Y;
                this.m_popup.VerticalOffset -= shift;
            }

            listBorder.Width = this.m_popup.Width;
            listBorder.Height = this.m_popup.Height;
            this.EnsureInputBoxVisible();
        }

        /// <summary>
        /// The shadow is a composition sprite with a drop shadow, sized to the popup and set as the
        /// rectangle's child visual, which replaces the one from the previous call. Its color is
        /// the app shadow color, or black when that is 0.
        /// </summary>
        private void UpdatePopupShadow()
        {
            var shadowRect = (Rectangle)((Grid)this.m_popup.Child).Children[0];
            shadowRect.Width = this.m_popup.Width;
            shadowRect.Height = this.m_popup.Height;

            var compositor = ElementCompositionPreview.GetElementVisual(shadowRect).Compositor;
            var dropShadow = compositor.CreateDropShadow();
            dropShadow.Color = Platform.AppStyle.Shadow != 0 ? Platform.AppStyle.Shadow.Color.Color : Platform.AppStyle.BlackColor.Color.Color;
            dropShadow.BlurRadius = 16f;
            dropShadow.Opacity = 0.4f;

            var shadowVisual = compositor.CreateSpriteVisual();
            shadowVisual.Shadow = dropShadow;
            shadowVisual.Size = new Vector2((float)shadowRect.Width, (float)shadowRect.Height);
            ElementCompositionPreview.SetElementChildVisual(shadowRect, shadowVisual);
        }

        /// <summary>
        /// Cleanup runs only after an internal open. It detaches the input-pane and window
        /// handlers, restores the scroll viewer height if the keyboard changed it, hides the input
        /// box, removes the intercept areas and raises PopupOpened with false. In segment mode the
        /// popup itself is dropped.
        /// </summary>
        private void m_popup_Closed(object sender, object e)
        {
            if (!this.m_internalOpen)
                return;

            this.m_internalOpen = false;
            var inputPane = InputPaneInterop.GetForWindow(BaseApplication.GetCurrentWindowHandle());
            inputPane.Showing -= this.inputPane_Showing;
            inputPane.Hiding -= this.inputPane_Hiding;
            if (this.m_resetMargin)
                this.ResetFrameMargin();

            BaseApplication.GetCurrentWindow().SizeChanged -= this.Current_SizeChanged;
            this.UpdateInputBoxVisibility(false);
            this.OpenClickInterceptList(false);
            this.OnPopupOpened(false);

            if (this._segmentControl != null)
                this.m_popup = null;
        }

        #endregion

        #region Inner classes, event processing and initialization

        /// <summary>
        /// One chip: its content is a grid with a text column and, when deleting is allowed, an
        /// auto-width column for the delete button. The selected look follows keyboard focus only
        /// in bordered chips.
        /// </summary>
        class TextBubble : ContentControl
        {
            internal const double CornerRadiusSize = 6.0;
            internal const double VerticalMargin = 2.0;
            internal const double VerticalPadding = 4.0;
            internal const double HorizontalPadding = 8.0;

            internal const int DelIconSize = 10;

            private TextBlock _textBlock;
            private int _explicitColor;
            private bool _chipBorder;

            private Brush _background;
            private Brush _foreground;
            private Brush _selectedBackground;
            private Brush _selectedForeground;
            private bool _isSelected;

            /// <summary>
            /// The setter swaps the grid background; the text color is swapped only when no
            /// explicit color was given.
            /// </summary>
            private bool IsSelected
            {
                get
                {
                    return this._isSelected;
                }
                set
                {
                    if (value != this._isSelected)
                    {
                        this._isSelected = value;
                        ((Grid)this.Content).Background = this._isSelected ? this._selectedBackground : this._background;
    
                        if (this._explicitColor == 0)
                            this._textBlock.Foreground = this._isSelected ? this._selectedForeground : this._foreground;
                    }
                }
            }

            /// <summary>
            /// Brushes come from the style, using the general background when the editor background
            /// is 0, or from the app's form-item colors. An explicit color overrides both the text
            /// color and the stored foreground.
            /// </summary>
            public TextBubble(TextBlock textBlock, DetailViewItemStyle<SolidColorBrush> style, bool chipBorder, int explicitColor, double maxWidth, Action<TextBubble> deleteCallback)
            {
                Brush borderBrush;
                if (style != null)
                {
                    this._background = (SolidColorBrush)(style.EditorBackgroundColor == 0 ? style.BackgroundColor : style.EditorBackgroundColor);
                    this._selectedBackground = (SolidColorBrush)style.EditorSelectedBackgroundColor;
                    this._foreground = (SolidColorBrush)style.EditorForegroundColor;
                    this._selectedForeground = (SolidColorBrush)style.EditorSelectedForegroundColor;
                    borderBrush = (SolidColorBrush)(style.EditorBorderColor);
                }
                else
                {
                    this._background = (SolidColorBrush)Platform.AppStyle.FormItemBackground;
                    this._selectedBackground = (SolidColorBrush)Platform.AppStyle.FormItemBackground;
                    this._foreground = (SolidColorBrush)Platform.AppStyle.FormItemForeground;
                    this._selectedForeground = (SolidColorBrush)Platform.AppStyle.FormItemSelectedForeground;
                    borderBrush = (SolidColorBrush)Platform.AppStyle.FormItemBorder;
                }

                bool deleteEnabled = deleteCallback != null;
                this._textBlock = textBlock;
                if (explicitColor != 0)
                {
                    this._explicitColor = explicitColor;
                    this._textBlock.Foreground = _foreground = Platform.GetColorBrush(explicitColor);
                }

                var g = new Grid
                {
                    Background = this._background
                };
                // The chip grid is capped at the row width passed by the layout.
                if (maxWidth > 0)
                    g.MaxWidth = maxWidth;

                g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                this._chipBorder = chipBorder;
                // Bordered chips, used for multiselect, get padding, a border, rounded corners,
                // focus-driven selection and hover feedback; other chips use the system focus
                // visuals.
                if (this._chipBorder)
                {
                    // The right padding is 0 when a delete button follows, since the button has
                    // its own padding.
                    this._textBlock.Margin = new Thickness(HorizontalPadding, VerticalPadding, deleteEnabled ? 0 : HorizontalPadding, VerticalPadding);
                    g.BorderBrush = borderBrush;
                    g.BorderThickness = new Thickness(1);
                    g.CornerRadius = new CornerRadius(CornerRadiusSize);
                    this.GotFocus += (o, e) => { this.IsSelected = true; };
                    this.LostFocus += (o, e) => { this.IsSelected = false; };
                    this.PointerEntered += this.b_PointerEntered;
                    this.PointerExited += this.b_PointerExited;
                }
                else
                {
                    this.UseSystemFocusVisuals = true;
                }

                g.Children.Add(textBlock);

                if (deleteEnabled)
                {
                    // The button is not a tab stop, so keyboard focus stays on the chip, where
                    // Back or Delete also remove it.
                    var deleteButton = new Button
                    {
                        Content = new Image { Source = BaseForm.ImageProvider.GetImage("Buttons.Delete.png", (int)(Platform.AppStyle.FormItemChipDeleteButton), DelIconSize), Width = 10, Height = 10, Stretch = Microsoft.UI.Xaml.Media.Stretch.Uniform },
                        Width = 26,
                        VerticalAlignment = VerticalAlignment.Stretch,
                        BorderThickness = new Thickness(0),
                        Padding = new Thickness(HorizontalPadding, VerticalPadding, HorizontalPadding, VerticalPadding),
                        Background = (SolidColorBrush)Platform.AppStyle.TransparentColor,
                        IsTabStop = false
                    };

                    g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Auto) });
                    Grid.SetColumn(deleteButton, 1);

                    deleteButton.Tapped += (s, e) => deleteCallback(this);

                    g.Children.Add(deleteButton);
                }

                // Makes every chip keyboard-focusable for the key handling in OnBubbleKeyUp.
                base.IsTabStop = true;
                base.Content = g;
            }

            /// <summary>
            /// Restores full opacity and the arrow cursor when the pointer leaves.
            /// </summary>
            void b_PointerExited(object sender, PointerRoutedEventArgs e)
            {
                ((Microsoft.UI.Xaml.Controls.Control)sender).Opacity = 1.0;
                this.ProtectedCursor = InputSystemCursor.Create(InputSystemCursorShape.Arrow);
            }

            /// <summary>
            /// Dims the chip to 70% opacity and shows a hand cursor while the pointer is over it.
            /// </summary>
            void b_PointerEntered(object sender, PointerRoutedEventArgs e)
            {
                ((Microsoft.UI.Xaml.Controls.Control)sender).Opacity = 0.7;
                this.ProtectedCursor = InputSystemCursor.Create(InputSystemCursorShape.Hand);
            }

            public string Text
            {
                get
                {
                    return this._textBlock.Text;
                }
            }

            /// <summary>
            /// Exposes the chip to automation as text named by its label.
            /// </summary>
            protected override AutomationPeer OnCreateAutomationPeer()
            {
                return new AccessibleButtonAutomationPeer(this);
            }

            public class AccessibleButtonAutomationPeer : FrameworkElementAutomationPeer
            {
                public AccessibleButtonAutomationPeer(FrameworkElement owner)
                  : base(owner)
                {
                }

                /// <summary>
                /// Returning no children hides the inner grid, text block and delete button from
                /// automation.
                /// </summary>
                protected override IList<AutomationPeer> GetChildrenCore()
                {
                    return null;
                }

                protected override string GetNameCore()
                {
                    return ((TextBubble)base.Owner).Text;
                }

                protected override AutomationControlType GetAutomationControlTypeCore()
                {
                    return AutomationControlType.Text;
                }
            }

            /// <summary>
            /// Reapplies the style's editor colors to the chip background and, for bordered chips,
            /// the border; the text color and the selected state are left as they are.
            /// </summary>
            public void UpdateStyle(DetailViewItemStyle<SolidColorBrush> style)
            {
                if (style != null)
                {
                    Grid g = (Grid)this.Content;

                    this._background = (SolidColorBrush)style.EditorBackgroundColor;
                    this._selectedBackground = (SolidColorBrush)style.EditorSelectedBackgroundColor;
                    this._foreground = (SolidColorBrush)style.EditorForegroundColor;
                    this._selectedForeground = (SolidColorBrush)style.EditorSelectedForegroundColor;

                    g.Background = this._background;
                    if (this._chipBorder)
                        g.BorderBrush = (SolidColorBrush)(style.EditorBorderColor);
                }
            }
        }
        #endregion
        #region ILinkItem

        /// <summary>
        /// Having a subscriber is what enables the popup list: without one, HandleNonLinkClick
        /// calls the handler's click instead.
        /// </summary>
        public event EventHandler<LinkItemPopupArgs> PopupOpened;

        /// <summary>
        /// Subscribers receive the popup list with the open state. Afterwards, for non-reference
        /// delegate4 handlers, the list's templates are replaced by drop-down templates for normal
        /// and selected rows, each 320 by 48.
        /// </summary>
        private void OnPopupOpened(bool open)
        {
            this.UpdateButtonImage(open);

            var handler = this.PopupOpened;
            if (handler != null && m_popup != null)
            {
                var widget = (Border)((Grid)this.m_popup.Child).Children[1];
                handler(this, new LinkItemPopupArgs { ListView = this.PopupList, IsOpen = open });

                var itemDelegate = this.Handler as IDetailViewItemDelegate4;
                if (itemDelegate != null && !itemDelegate.IsReference)
                {
                    this.PopupList.AdvancedList.ClearTemplates();
                    this.PopupList.AdvancedList.Background = (SolidColorBrush)((Platform.AppStyle.Background == 0) ? Platform.AppStyle.ListBackground : Platform.AppStyle.Background);
                    this.PopupList.AddDropDownTemplate("", 320, 48, this.IsMultiselect, this.ItemStyle, false);
                    this.PopupList.AddDropDownTemplate("Selected", 320, 48, this.IsMultiselect, this.ItemStyle, false);
                }
            }
        }

        /// <summary>
        /// Raised by OnTextChanged; subscribers may rewrite LinkItemTextChangedArgs.Text, and that
        /// rewritten text is put back into the input box.
        /// </summary>
        public event EventHandler<LinkItemTextChangedArgs> TextChanged;

        /// <summary>
        /// Returns if text should be wrapped in chips.
        /// </summary>
        public bool WrapText
        {
            // Wrapping is on when set locally or by the item style.
            get => this._wrapText || (this.ItemStyle?.WrapText ?? false);
            set => this._wrapText = value;
        }

        /// <summary>
        /// Clears the input state directly; setting IsOpen to false leads to m_popup_Closed, which
        /// lays the chips out again. Focus then returns to the item. This also works when no popup
        /// was ever built.
        /// </summary>
        public void ClosePopup()
        {
            if (this.m_isInputEnabled && this.m_inputBox != null)
            {
                this.m_isInputEnabled = false;
                this.m_inputBox.Text = string.Empty;
            }

            if (this.m_popup != null)
            {
                this.m_popup.IsOpen = false;
            }
            this.ResetFocus();
        }
        #endregion

        #region PopupList
        /// <summary>
        /// Walks the fixed popup structure to the list view; null when the popup was never built or
        /// the structure does not match.
        /// </summary>
        private RenvarenListView PopupList
        {
            get
            {
                var grid = this.m_popup?.Child as Grid;
                if (grid != null)
                {
                    var listBorder = grid.Children[1] as Border;
                    if (listBorder != null)
                    {
                        var itemsGrid = listBorder.Child as Grid;
                        if (itemsGrid != null)
                        {
                            var itemsList = itemsGrid.Children[0] as RenvarenListView;
                            if (itemsList != null)
                                return itemsList;
                        }
                    }
                }
                return null;
            }
        }
        #endregion

        /// <summary>
        /// Picks the first non-transparent color from the style's editor background, then the app's
        /// editor background, the form-item background and the form background. Example: style and
        /// app editor backgrounds transparent, form-item background set, gives the form-item
        /// background.
        /// </summary>
        int GetEditorBackgroundColor(DetailViewItemStyle<SolidColorBrush> style)
        {
            AppColor<SolidColorBrush> c = style?.EditorBackgroundColor ?? Platform.AppStyle.FormItemEditorBackground;
            c = c.IsTransparent ? Platform.AppStyle.FormItemEditorBackground : c;
            c = c.IsTransparent ? Platform.AppStyle.FormItemBackground : c;
            c = c.IsTransparent ? Platform.AppStyle.FormBackground : c;
            return (int)c;
        }

        /// <summary>
        /// The setter recomputes _clickableBubbles and the segment control's multiselect flag, but
        /// does not reapply the editor foreground, which ApplyStyle chooses from _clickableBubbles.
        /// </summary>
        public IDetailViewItemDelegate Handler
        {
            get
            {
                return this._handler;
            }
            set
            {
                if (value != this._handler)
                {
                    this._handler = value;
                    var handler = this._handler as IDetailViewItemDelegate4;
                    this._clickableBubbles = handler == null || handler.AllowLinkClick;
                    if (this._segmentControl != null)
                        this._segmentControl.IsMultiSelect = this.IsMultiselect;
                }
            }
        }
    }
}
