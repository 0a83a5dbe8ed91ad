/*
 * Shows a dropdown list in a Popup placed under a canvas, or above it when there is no room below.
 * Four transparent Popups tile the rest of the window and close the dropdown when tapped.
 * OpenPopup builds or reuses the popup, sizes and positions it, adds a composition drop shadow,
 * opens the tap-catching popups and sets up the list templates; UpdatePopup redoes the layout
 * while the popup is open. The Popup's Closed event drives all teardown: it detaches input pane
 * handlers, restores the scroll viewer shrunk for the on-screen keyboard, removes the tap-catching
 * popups and raises PopupOpened with IsOpen false. Positions are converted between canvas
 * coordinates and the root frame's coordinates, which serve as screen space.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using Microsoft.UI.Composition;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Data;
using Microsoft.UI.Xaml.Hosting;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using Microsoft.UI.Xaml.Navigation;
using Microsoft.UI.Xaml.Shapes;
using Renvaren.Controls;
using Renvaren.UI;
using Renvaren.UI.WindowsRT;
using Windows.Foundation;
using Windows.Foundation.Collections;
using Windows.System;
using Windows.UI;
using Windows.UI.ViewManagement;

namespace Renvaren.UI.WindowsRT
{
    public class DropdownPopup {

        /// <summary>
        /// Set by CreatePopup and cleared in Popup_Closed. Its Child is a Grid whose first child is
        /// the shadow Rectangle and whose second is the Border around the list; ListView,
        /// UpdatePopupPosition and UpdatePopupShadow all index into that order.
        /// </summary>
        private Popup _popup;

        private readonly FrameworkElement _parentElement;
        private readonly FrameworkElement _anchorElement;
        /// <summary>
        /// Hosts the dropdown popup and the tap-catching popups as children; popup offsets are
        /// relative to it.
        /// </summary>
        private readonly Canvas _parentCanvas;
        private readonly DetailView _detailView;

        /// <summary>
        /// Up to four transparent popups covering the window around the dropdown.
        /// UpdateClickInterceptList creates them lazily, and the list is set back to null when they
        /// are removed on close.
        /// </summary>
        private List<Popup> _clickInterceptList;
        /// <summary>
        /// Popup_Closed does nothing unless this is set, so its cleanup runs once per OpenPopup.
        /// </summary>
        private bool _internalOpen; // if the popup is open as intended
        /// <summary>
        /// Set when the keyboard shrank the scroll viewer, so Popup_Closed knows to restore it.
        /// </summary>
        private bool _resetMargin; // if the margin has to be reset
        private readonly Action _onPopupClosedAction;

        /// <summary>
        /// Pattern-matches the tree built by CreatePopup: a root Grid whose second child is a
        /// Border, whose Grid child holds the list first. Yields null when there is no popup or the
        /// tree differs.
        /// </summary>
        public RenvarenListView ListView => _popup?.Child is Grid{ Children: [_, Border{ Child: Grid{ Children: [RenvarenListView listView, ..] } }, .. ] } ? listView : null;
        public bool IsOpen => _popup?.IsOpen ?? false;

        public event EventHandler<PopupOpenedEventArgs> PopupOpened;

        //ignore interior spacing between the items
        const int ItemHeight = 48;
        /// <summary>
        /// 216 is four and a half rows of ItemHeight; UpdatePopupPosition caps the popup height at
        /// this value.
        /// </summary>
        const int PopupMaxHeight = 216;

        /// <summary>
        /// Only stores references; nothing is built until OpenPopup.
        /// </summary>
        public DropdownPopup(FrameworkElement parentElement, FrameworkElement anchorElement, DetailView detailView, Canvas parentCanvas, Action onPopupClosedAction = null)
        {
            _parentElement = parentElement;
            _anchorElement = anchorElement;
            _parentCanvas = parentCanvas;
            _detailView = detailView;
            _onPopupClosedAction = onPopupClosedAction;
        }

        public void OpenPopup(bool isMultiSelect, DetailViewItemStyle<SolidColorBrush> itemStyle, bool isReference = false)
        {
            // Must run first, because every following step reads _popup or its child tree. A popup
            // left in the canvas by an earlier open is reused, so itemStyle and isReference only
            // take effect when the popup is first created.
            CreatePopup(itemStyle, isReference);
            SetFilterText(string.Empty);
            UpdatePopupPosition();
            UpdatePopupShadow();
            _popup.ShowPopup(_parentElement); //on UI thread by default
            // Arms Popup_Closed; until this is set, a Closed event is ignored.
            _internalOpen = true;
            OnPopupOpened(true);
            // Subscribed on every open and removed in Popup_Closed, so the keyboard handler only
            // acts while this dropdown is open.
            InputPaneInterop.GetForWindow(BaseApplication.GetCurrentWindowHandle()).Showing += InputPane_Showing;

            // Runs after positioning because the tap-catching areas are cut around the popup's
            // current bounds.
            OpenClickInterceptList(true);

            if(!isReference) {

                // Combo box parents get the grid variant of the dropdown template.
                bool useGridTemplate = _parentElement is DetailItemComboBox;
                // Templates are cleared before adding, so index 0 is the unnamed template and
                // index 1 the one named Selected, which SelectedTemplateIndex picks.
                ListView.AdvancedList.ClearTemplates();
                ListView.AdvancedList.Background = (Platform.AppStyle.Background != (AppColor<SolidColorBrush>)0 ? (SolidColorBrush)Platform.AppStyle.Background : (SolidColorBrush)Platform.AppStyle.ListBackground);
                ListView.AddDropDownTemplate("", 320, ItemHeight, isMultiSelect, itemStyle, useGridTemplate);
                ListView.AddDropDownTemplate("Selected", 320, ItemHeight, isMultiSelect, itemStyle, useGridTemplate);
                ListView.SelectedTemplateIndex = 1;
            }
        }

        /// <summary>
        /// Only sets IsOpen to false; the cleanup happens in Popup_Closed when the Closed event
        /// fires.
        /// </summary>
        public void ClosePopup()
        {
            if(_popup != null) 
                _popup.IsOpen = false;
        }

        /// <summary>
        /// Returns null rather than a closed or missing popup.
        /// </summary>
        public Popup GetPopup()
        {
            if(_popup == null || _popup.IsOpen == false)
                return null;
            return _popup;
        }

        /// <summary>
        /// Re-lays out position, shadow and tap-catching areas, for example after the anchor moves;
        /// does nothing while closed.
        /// </summary>
        public void UpdatePopup()
        {
            if(_popup != null && _popup.IsOpen) {
                UpdatePopupPosition();
                UpdatePopupShadow();
                UpdateClickInterceptList();
            }
        }

        /// <summary>
        /// Does nothing while there is no popup tree holding a list.
        /// </summary>
        public void SetFilterText(string filterText, bool updateImmediately = false)
        {
            if(ListView != null) {
                 ListView.SetFilterText(filterText, updateImmediately);
            }
        }

        /// <summary>
        /// Finds a vertical band from the highest of the editor top, popup top and phone button top
        /// down to the lower of the editor and popup bottoms. It then covers, in root frame
        /// coordinates, a full-width strip above the band, the parts of the band left and right of
        /// the popup, and a full-width strip below. The popup's own column within the band stays
        /// uncovered, so taps there reach the popup and the editor.
        /// </summary>
        public void UpdateClickInterceptList()
        {
            if(_popup != null && _popup.IsOpen) {

                if(_clickInterceptList == null) {
                    _clickInterceptList = new List<Popup>();
                }

                double editorTop = 0;
                double editorBottom = 0;
                FrameworkElement container = null;
                container = _parentCanvas.Children.OfType<PhoneTextBox>().FirstOrDefault();
                if(container != null) {
                    // Editor bounds stay 0 when the canvas holds no PhoneTextBox.
                    editorTop = GetPositionOnScreen(container, 0, 0).Y + container.Margin.Top;
                    editorBottom = editorTop + container.ActualHeight;
                }

                // The popup's offsets are canvas coordinates, so they are mapped into root frame
                // coordinates before comparing with the editor.
                var popupLocation = GetPositionOnScreen(_parentCanvas, _popup.HorizontalOffset, _popup.VerticalOffset);
                var popupBottom = popupLocation.Y + _popup.ActualHeight;

                double top = Math.Min(editorTop, popupLocation.Y);

                // A PhoneButton inside the anchor grid can raise the band's top so taps on it are
                // not caught.
                if(_anchorElement is Grid grid) {
                    var phoneDropdown = grid.Children.OfType<PhoneButton>().FirstOrDefault();
                    if (phoneDropdown != null) {
                        top = Math.Min(top, GetPositionOnScreen(phoneDropdown, 0, 0).Y);
                    }
                }
                double positionY = Math.Max(editorBottom, popupBottom);
                double x = popupLocation.X;
                double width = (double)_popup.ActualWidth;
                double height = positionY - top;

                var windowRect = BaseApplication.GetCurrentWindow().Bounds;
                var w = windowRect.Width;
                var h = windowRect.Height;

                // Example: window 400x800, popup x 20 and width 300, band top 100 and height 300
                // give rects (0,0,400,100), (0,100,20,300), (320,100,80,300) and (0,400,400,400).
                const int interceptSegments = 4;
                for (int i = 0; i < interceptSegments; i++) {
                    // Existing popups are reused by index. Only missing ones are created, hooked
                    // to close the dropdown on tap and added to the canvas.
                    var interceptPopup = _clickInterceptList.ElementAtOrDefault(i);
                    if (interceptPopup == null) {
                        interceptPopup = new Popup {
                            Child = new Border {
                                Background = Platform.AppStyle.TransparentColor
                            }
                        };
                        _clickInterceptList.Add(interceptPopup);
                        ((Border)interceptPopup.Child).Tapped += InteceptPopupClicked;
                        _parentCanvas.Children.Add(interceptPopup);
                    }

                    Rect rect;
                    switch (i) {
                        case 0: // upper part (including editor control)
                            rect = SafeRect(0, 0, w, top);
                            break;
                        case 1: // lower half / left half
                            rect = SafeRect(0, top, x, height);
                            break;
                        case 2: // lower (right) half
                            rect = SafeRect(x + width, top, w - x - width, height);
                            break;
                        case 3:
                        default: // lower part (including close button)
                            rect = SafeRect(0, top + height, w, h - top - height);
                            break;
                    }
                    // The rects are in root frame coordinates, so their origin is mapped back into
                    // the canvas's space before it becomes the popup offset.
                    var position = GetPositionFromScreen(_parentCanvas, rect.X, rect.Y);
                    interceptPopup.HorizontalOffset = position.X;
                    interceptPopup.VerticalOffset = position.Y;
                    interceptPopup.Width = rect.Width;
                    interceptPopup.Height = rect.Height;
                    ((Border)interceptPopup.Child).Width = rect.Width;
                    ((Border)interceptPopup.Child).Height = rect.Height;
                }
            }
        }


        /// <summary>
        /// Looks for any Popup already in the canvas before building one. The dropdown popup is
        /// added once and the shown code never removes it, so later opens reuse it along with the
        /// Closed handler attached here.
        /// </summary>
        private void CreatePopup(DetailViewItemStyle<SolidColorBrush> itemStyle, bool isReference)
        {
            var appStyle = Platform.AppStyle;

            _popup = _parentCanvas.Children.OfType<Popup>().FirstOrDefault();

            if (_popup == null)
            {
                _popup = new Popup();
                ((Popup)_popup).Closed += Popup_Closed;

                // Child 0 is the rectangle that carries the composition shadow; its corner radius
                // falls back to 5 without an item style.
                var shadowBorder = new Rectangle { RadiusX = (itemStyle != null ? itemStyle.EditorCornerRadius : 5), RadiusY = (itemStyle != null ? itemStyle.EditorCornerRadius : 5) };

                // Colors fall back to the list colors when the style color compares equal to
                // AppColor 0; highlighting is off for reference lists.
                var listView = new RenvarenListView() {
                    VerticalAlignment = VerticalAlignment.Stretch,
                    HorizontalAlignment = HorizontalAlignment.Stretch,
                    IsFilterVisible = false,
                    EmptyFilterText = string.Format(Renvaren.UI.Platform.GetLocalizedString("FmtSearch"), string.Empty),
                    Foreground = appStyle.OnBackground != (AppColor<SolidColorBrush>)0 ? (SolidColorBrush)appStyle.OnBackground : appStyle.ListForeground,
                    Background = appStyle.Background != (AppColor<SolidColorBrush>)0 ? (SolidColorBrush)appStyle.Background : appStyle.ListBackground,
                    IsHighlighting = !isReference,
                };
                var innerGrid = new Grid() {
                    RowDefinitions = { new RowDefinition { Height = new GridLength(1,GridUnitType.Star) } },
                    Children = { listView }
                };
                // Child 1 is the bordered container whose inner Grid holds the list; ListView and
                // UpdatePopupPosition rely on this position.
                var listBorder = new Border {
                    BorderThickness = new Thickness(1.0),
                    CornerRadius = new CornerRadius(itemStyle != null ? itemStyle.EditorCornerRadius : 5),
                    BorderBrush = appStyle.Outline != (AppColor<SolidColorBrush>)0 ? (SolidColorBrush)appStyle.Outline : appStyle.ListSeparator,
                    Child = innerGrid,
                };
                var popupGrid = new Grid();
                popupGrid.Children.Add(shadowBorder);
                popupGrid.Children.Add(listBorder);
                _popup.Child = popupGrid;

                _parentCanvas.Children.Add(_popup);
            }
        }

        private void UpdatePopupPosition()
        {
            var listBorder = (Border)((Grid)_popup.Child).Children[1];

            // With itemCount fixed at 5 the list would be 240 tall, so min(216, 240) always gives
            // a height of 216.
            int itemCount = 5;
            int listSize = ItemHeight * itemCount;
            int popupSize = Math.Min(PopupMaxHeight, listSize);

            // Places the popup at the canvas's left edge and 2 units below its bottom edge.
            _popup.HorizontalOffset = Canvas.GetLeft(_parentCanvas) - _parentCanvas.Margin.Left;
            _popup.VerticalOffset = _parentCanvas.ActualHeight + _parentCanvas.Margin.Bottom + 2;
            _popup.Height = popupSize;
            _popup.Width = _anchorElement.ActualWidth;
            
            var popupLocation = GetPositionOnScreen(_parentCanvas, _popup.HorizontalOffset, _popup.VerticalOffset);
            var windowRect = BaseApplication.GetCurrentWindow().Bounds;
            var h = windowRect.Height;
            // Flips the popup above the canvas when its bottom would leave the window. Example:
            // VerticalOffset 42, Canvas.GetTop 0 and margin 0 give newY -218 and diff 260. If the
            // popup's screen top is 200, diff is clamped to 200, so the popup stops at the root
            // frame's top instead of going above it.
            if (popupLocation.Y + popupSize > h) {
                var hint = 2;
                var newY = Canvas.GetTop(_parentCanvas) - popupSize - _parentCanvas.Margin.Bottom - hint;
                var diff = _popup.VerticalOffset - newY;
                if (diff > popupLocation.Y) {
                    diff = popupLocation.Y;
                }
                _popup.VerticalOffset -= diff;
            }

            listBorder.Width = _popup.Width;
            listBorder.Height = _popup.Height;

            // Scrolls the parent element into view after the popup has moved.
            EnsureInputBoxVisible();
        }

        /// <summary>
        /// Builds a new drop shadow sprite on every call and sets it as the rectangle's child
        /// visual, replacing the previous one, so the shadow matches the current popup size. The
        /// shadow uses the style's Shadow color or black.
        /// </summary>
        private void UpdatePopupShadow()
        {
            var shadowBorder = (Rectangle)((Grid)_popup.Child).Children[0];

            shadowBorder.Width = _popup.Width;
            shadowBorder.Height = _popup.Height;

            var compositor = ElementCompositionPreview.GetElementVisual(shadowBorder).Compositor;
            DropShadow _shadow = compositor.CreateDropShadow();
            _shadow.Color = Platform.AppStyle.Shadow != (AppColor<SolidColorBrush>)0 ? Platform.AppStyle.Shadow.Color.Color : Platform.AppStyle.BlackColor.Color.Color;
            _shadow.BlurRadius = 16.0f;
            _shadow.Opacity = 0.4f;
            var _spriteShadow = compositor.CreateSpriteVisual();
            _spriteShadow.Shadow = _shadow;
            _spriteShadow.Size = new Vector2((float)shadowBorder.Width, (float)shadowBorder.Height);
            ElementCompositionPreview.SetElementChildVisual(shadowBorder, _spriteShadow);
        }

        /// <summary>
        /// With true, refreshes the tap-catching popups and shows each one. With false, closes
        /// them, unhooks their tap handler, removes them from the canvas and drops the list, so the
        /// next open builds fresh ones.
        /// </summary>
        private void OpenClickInterceptList(bool open)
        {
            if(open) {

                if(_popup != null) { // share the action with UpdatePopup()
                    UpdateClickInterceptList();
                }

                foreach (var listItem in _clickInterceptList) {
                    listItem.ShowPopup(_parentElement);
                }
            } else {
                if(_clickInterceptList != null) {
                    foreach(var listItem in _clickInterceptList) {
                        listItem.IsOpen = false;
                        ((Border)listItem.Child).Tapped -= InteceptPopupClicked;
                        _parentCanvas?.Children.Remove(listItem);
                    }
                    _clickInterceptList = null;
                }
            }
        }

        /// <summary>
        /// A tap anywhere outside the dropdown's column closes it; Popup_Closed then removes these
        /// popups.
        /// </summary>
        private void InteceptPopupClicked(object sender, TappedRoutedEventArgs e)
        {
            ClosePopup();
        }

        private void Popup_Closed(object sender, object e)
        {
            // Ignores Closed events that do not follow an OpenPopup, so teardown runs once per
            // open.
            if(!_internalOpen) {
                return;
            }
            _internalOpen = false;
            nint windowHandle = BaseApplication.GetCurrentWindowHandle();
            // A zero window handle means there is no input pane to unsubscribe from.
            var inputPane = (windowHandle != nint.Zero) ? InputPaneInterop.GetForWindow(windowHandle) : null;
            if(inputPane != null) {
                inputPane.Showing -= InputPane_Showing;
                inputPane.Hiding -= InputPane_Hiding;
            }
            // Restores the scroll viewer if the keyboard shrank it and InputPane_Hiding has not
            // already done so.
            if(_resetMargin) {
                ResetFrameMargin();
            }
            _onPopupClosedAction?.Invoke();

            // PopupOpened is raised before _popup is cleared, so the event still carries the list.
            OpenClickInterceptList(false);
            OnPopupOpened(false);
            _popup = null;
        }

        void OnPopupOpened(bool open) => PopupOpened?.Invoke(this, new PopupOpenedEventArgs { ListView = ListView, IsOpen = open });

        /// <summary>
        /// Called when input pane is about to show. If popup is opened, resizes it to match left view size.
        /// If textbox is entered, input pane covers it by default, so scroll view is scrolled automatically.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="args"></param>
        void InputPane_Showing(InputPane sender, InputPaneVisibilityEventArgs args)
        {
            if(_popup != null && _popup.IsOpen) {
                // UWP App Issue: SIP doesn't resize properly if the parent ScrollViewer has Auto Height
                // Solution: Make the ScrollViewer have remainder height by keyboard
                var scrollView = GetScrollViewer(BaseApplication.GetRootFrame());
                // GetScrollViewer starts at the root frame itself and walks up, so this is the
                // nearest viewer at or above the frame.
                if(scrollView != null) {
                    scrollView.VerticalScrollMode = ScrollMode.Disabled;
                    // OccludedRect.Top is where the keyboard begins, so the viewer ends just above
                    // it.
                    scrollView.Height = args.OccludedRect.Top;
                    scrollView.UpdateLayout();
                    EnsureInputBoxVisible();
                    UpdateClickInterceptList();
                }

                // Much like Application.EnteredBackgroundEvent, we need to know when the keyboard was closed
                sender.Hiding += InputPane_Hiding;
                // Lets Popup_Closed restore the viewer if the dropdown closes while the keyboard
                // is still up.
                _resetMargin = true;

                // Tells the system the app has kept the focused element visible, so the system
                // does not shift the view itself.
                args.EnsuredFocusedElementInView = true;
            }
        }

        /// <summary>
        /// Called when input pane will hide
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="args"></param>
        void InputPane_Hiding(InputPane sender, InputPaneVisibilityEventArgs args)
        {
            // Unsubscribes itself, since InputPane_Showing adds it again each time the keyboard
            // appears.
            sender.Hiding -= InputPane_Hiding;
            ResetFrameMargin();

            args.EnsuredFocusedElementInView = true;
        }

        private void ResetFrameMargin()
        {
            // Cleared first, so a later close does not reset the viewer a second time.
            _resetMargin = false;
            // Return ScrollViewer to normal size
            var scrollView = GetScrollViewer(BaseApplication.GetRootFrame());
            if(scrollView != null) {
                // Returning the height to auto and enabling scrolling undoes what InputPane_Showing
                // set.
                scrollView.VerticalScrollMode = ScrollMode.Enabled;
                scrollView.Height = double.NaN;
            }
        }

        /// <summary>
        /// Ensures that the parent DetailItem belonging to DetailChildEditControl is fully visible
        /// Does not account for padding and neccessary spacing, so it may cause control not to be shown fully if padded
        /// </summary>
        private void EnsureInputBoxVisible()
        {
            // Only a DetailViewEx can bring the element into view; other detail views are left
            // unchanged.
            var detailViewWrapper = _detailView as DetailViewEx;
            if(detailViewWrapper != null) {
                detailViewWrapper.EnsureChildVisible(_parentElement);
            }
        }

        /// <summary>
        /// Clamps negative sizes to zero, which happens when the band or popup reaches past the
        /// window edges; the position is kept.
        /// </summary>
        private Rect SafeRect(double x, double y, double w, double h)
        {
            if (w < 0) w = 0;
            if (h < 0) h = 0;
            return new Rect(x, y, w, h);
        }

        /// <summary>
        /// Maps a point in the element's local space into the root frame's space, which this class
        /// treats as the screen.
        /// </summary>
        private Point GetPositionOnScreen(FrameworkElement element, double x, double y)
        {
            GeneralTransform gt = element.TransformToVisual(BaseApplication.GetRootFrame());
            return gt.TransformPoint(new Point(x, y));
        }

        /// <summary>
        /// The inverse of GetPositionOnScreen: maps a root frame point into the element's local
        /// space.
        /// </summary>
        private Point GetPositionFromScreen(FrameworkElement element, double x, double y)
        {
            var frame = BaseApplication.GetRootFrame();
            GeneralTransform gt = frame.TransformToVisual(element);
            return gt.TransformPoint(new Point(x, y));
        }

        /// <summary>
        /// Returns the nearest ScrollViewer, starting at parent itself and walking up the visual
        /// tree, or null when there is none.
        /// </summary>
        private ScrollViewer GetScrollViewer(DependencyObject parent)
        {
            while (parent != null) {
                var scrollViewer = parent as ScrollViewer;
                if (scrollViewer != null) {
                    return scrollViewer;
                }

                parent = VisualTreeHelper.GetParent(parent);
            }

            return null;
        }
    }

    /// <summary>
    /// Carries the list and whether the dropdown just opened or closed; ListView is null when the
    /// popup tree is missing.
    /// </summary>
    public class PopupOpenedEventArgs : EventArgs
    {
        public IFilterListView ListView { get; set; }
        public bool IsOpen { get; set; }
    }
}
