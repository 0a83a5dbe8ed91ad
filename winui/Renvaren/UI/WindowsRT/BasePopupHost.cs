/*
 * Wraps a XAML Popup so callers can await it. Show hooks the popup's Closed event and returns a
 * task that completes when the popup closes, whether through Hide or otherwise. The static helper
 * builds a modal popup by centring an element on a translucent full-window grid that swallows
 * pointer input and follows window resizes. CalcDesiredElementWidth picks the element's width for
 * both the first layout and each resize.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Input;

namespace Renvaren.UI.WindowsRT
{
    public class BasePopupHost
    {
        /// <summary>
        /// Black at alpha 176 of 255 dims the content behind the modal while leaving it faintly
        /// visible.
        /// </summary>
        public static readonly Brush BackgroundBrush = new SolidColorBrush(global::Windows.UI.Color.FromArgb(176, 0, 0, 0));
        protected const double MinPopupWidth = 480;
        protected const double MinPopupMargin = 32;

        private Popup _popup;
        /// <summary>
        /// Set only between Show and the Closed event, and cleared afterwards so a later Closed
        /// can't try to complete it again.
        /// </summary>
        private TaskCompletionSource<object> _taskCompletion; 

        public Task Show()
        {
            // Each Show creates a new source, since a completed TaskCompletionSource can't be
            // reset.
            this._taskCompletion = new();
            this._popup.Closed += _popup_Closed;
            this._popup.ShowPopup(BaseApplication.GetRootFrame());
            return this._taskCompletion.Task;
        }

        public void Hide()
        {
            // Setting IsOpen to false raises Closed, which completes the task returned by Show.
            this._popup.IsOpen = false;
        }

        private void _popup_Closed(object sender, object e)
        {
            // Unsubscribing here keeps one handler attached across repeated Show calls.
            this._popup.Closed -= _popup_Closed;
            this._taskCompletion?.SetResult(null);
            this._taskCompletion = null;
        }

        protected Popup Popup
        {
            get { return this._popup; }
        }

        public bool IsOpen
        {
            get { return this._popup.IsOpen; }
        }

        public event EventHandler<object> Opened
        {
            add { this._popup.Opened += value; }
            remove { this._popup.Opened -= value; }
        }

        public event EventHandler<object> Closed
        {
            add { this._popup.Closed += value; }
            remove { this._popup.Closed -= value; }
        }

        public BasePopupHost(Popup popup)
        {
            this._popup = popup;
        }

        /// <summary>
        /// Takes given element and puts it in the grid that fills entire screen so this element can work as if it's full screen.
        /// There should be no NativeDialog or any other popup in visual tree upon creation
        /// </summary>
        protected static Popup AssignElementToModalPopup(FrameworkElement element)
        {
            Popup popup = new Popup();
            global::Windows.Foundation.Rect r = BaseApplication.GetCurrentWindow().Bounds;
            Grid darkGrid = new Grid
            {
                Background = BackgroundBrush,
                Width = r.Width,
                Height = r.Height,
            };
            element.Width = BasePopupHost.CalcDesiredElementWidth(element, r.Width, r.Height);
            element.HorizontalAlignment = HorizontalAlignment.Center;
            element.VerticalAlignment = VerticalAlignment.Center;
            darkGrid.Children.Add(element);
            // Marking presses and releases handled on the backdrop stops taps outside the element
            // from reaching controls beneath it.
            darkGrid.PointerPressed += (object o, PointerRoutedEventArgs e) => { e.Handled = true; };
            darkGrid.PointerReleased += (object o, PointerRoutedEventArgs e) => { e.Handled = true; };
            var wnd = BaseApplication.GetCurrentWindow();
            global::Windows.Foundation.TypedEventHandler<object,Microsoft.UI.Xaml.WindowSizeChangedEventArgs> sizeChangedHandler = (object o, Microsoft.UI.Xaml.WindowSizeChangedEventArgs e) => 
            { 
                global::Windows.Foundation.Size newSize = e.Size;
                double width = newSize.Width;
                double height = newSize.Height;
                darkGrid.Width = width;
                darkGrid.Height = height;
                element.Width = CalcDesiredElementWidth(element, width, height);
            };
            wnd.SizeChanged += sizeChangedHandler;
            // Detaching on close stops the window from keeping the grid and element alive and
            // resizing them after the popup is gone.
            popup.Closed += (object o, object e) => { wnd.SizeChanged -= sizeChangedHandler; };
            popup.Child = darkGrid;
            return popup;
        }

        public static double CalcDesiredElementWidth(FrameworkElement element, double w, double h)
        {
            // Landscape uses half the width and portrait three quarters. For example, 1000x600
            // gives 500, which stays because it is at least 480; 500x800 gives 375, which is
            // raised to min(480, 468) = 468.
            double elementWidth = w > h ? w * 0.5 : w * 0.75;
            BaseForm f = element as BaseForm;
            if (f != null)// special handling is needed to allow full-size forms on WP
            {
                // Maximized forms return the full width before the minimum check is applied.
                if (f.IsMaximized) // return full width
                    return w;
                else if (f.IsWideModal)
                    elementWidth = Math.Min(1200.0, w - MinPopupMargin);
            }

            if (elementWidth < MinPopupWidth)
                elementWidth = Math.Min(MinPopupWidth, w - MinPopupMargin);
            return elementWidth;
        }
    }
}
