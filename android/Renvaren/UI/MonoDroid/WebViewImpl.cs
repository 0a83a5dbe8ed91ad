/*
 * Shows a web page in a WebView that also carries an optional header view on top and a TabBar
 * footer used as a toolbar, keeping both in view while the page scrolls. Once the page reports it
 * has loaded, the header and footer heights are divided by the zoom scale and written into the
 * body's top and bottom padding through JavaScript. Scale changes come from the WebViewClientEx
 * until CreateJavascriptBridge runs, and from the bridge after that. The view also takes over
 * drags past the touch slop and turns footer selections into ToolbarClicked events.
 */
using Android.Content;
using Android.Util;
using Android.Views;
using Android.Webkit;
using Android.Widget;
using Renvaren.UI.MonoDroid.Forms.Tools;
using System;
using System.Drawing;
using System.IO;

namespace Renvaren.UI.MonoDroid
{
    public class WebViewImpl : DocumentView.WebViewEx, IWebView2, IWebView, IWebDocumentView, IView, IViewEx
    {
        public IForm Form { get; set; }

        private Android.Views.View _headerView;
        private JSBridge _jsBridge;
        private DocumentView.WebViewClientEx _webViewClient;
        private WebChromeClient _webChromeClient;
        /// <summary>
        /// Last known zoom scale. Padding values are computed as a pixel height divided by this.
        /// </summary>
        private float _scale;
        private TabBar _footerView;
        /// <summary>
        /// Distance in pixels a finger must move before a drag is taken over.
        /// </summary>
        private int _touchSlop;
        /// <summary>
        /// Set by OnDocumentLoaded and cleared by Load. While it is false, SetTopPadding and
        /// SetBottomPadding do nothing.
        /// </summary>
        private bool _loaded;
        /// <summary>
        /// Position of the Down event. Move distances are measured from it, and it is not updated
        /// on moves.
        /// </summary>
        private Point _lastMotionPos;
        /// <summary>
        /// True from a Down until the first move past the slop, so the scrollable-child test runs
        /// at most once per gesture.
        /// </summary>
        private bool _checkScrollableChild;
        /// <summary>
        /// -1 means no pointer is being tracked.
        /// </summary>
        private int _activePointerId = -1;
        /// <summary>
        /// Last padding values written to the page, kept so the same value is not sent twice.
        /// </summary>
        private int _topPadding;
        private int _bottomPadding;

        public WebViewImpl(Context context)
          : base(context)
        {
            // Starts from the current scale, so UpdatePadding reacts only to real changes.
            this._scale = this.Scale;
            this.Visibility = ViewStates.Visible;
            this.Settings.JavaScriptEnabled = true;
            this._webViewClient = new DocumentView.WebViewClientEx();
            // The client's scale events feed UpdatePadding until a JavaScript bridge replaces the
            // client.
            this._webViewClient.ScaleChanged += new EventHandler<DocumentView.WebViewClientEx.WebViewScaleChangedArgs>(this.OnScaleChanged);
            this.SetWebViewClient((WebViewClient)this._webViewClient);
            this._webChromeClient = new DocumentView.WebChromeClientEx();
            this.SetWebChromeClient(this._webChromeClient);
            this._touchSlop = ViewConfiguration.Get(context).ScaledTouchSlop;
        }

        protected WebViewImpl(IntPtr handle, Android.Runtime.JniHandleOwnership transfer)
          : base(handle, transfer)
        {
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                // The header is removed and the WebView destroyed first. The bridge is then
                // detached from this view and its events, and finally the clients, the bridge and
                // the footer are disposed and their fields cleared.
                this.RemoveHeaderView();
                this.Destroy();
                if (this._jsBridge != null)
                {
                    this._jsBridge.WebView = (WebView)null;
                    this._jsBridge.ScaleChanged -= new EventHandler<DocumentView.WebViewClientEx.WebViewScaleChangedArgs>(this.OnScaleChanged);
                    this._jsBridge.DocumentLoaded -= new EventHandler<DocumentLoadedEventArgs>(this.OnDocumentLoaded);
                }
                if (this._webViewClient != null)
                {
                    this._webViewClient.ScaleChanged -= new EventHandler<DocumentView.WebViewClientEx.WebViewScaleChangedArgs>(this.OnScaleChanged);
                    this._webViewClient.Dispose();
                    this._webViewClient = (DocumentView.WebViewClientEx)null;
                }
                if (this._webChromeClient != null)
                {
                    this._webChromeClient.Dispose();
                    this._webChromeClient = (WebChromeClient)null;
                }
                if (this._jsBridge != null)
                {
                    this._jsBridge.Dispose();
                    this._jsBridge = (JSBridge)null;
                }
                if (this._footerView != null)
                {
                    this._footerView.ItemSelected -= new EventHandler(this.OnFooterViewItemSelected);
                    this.RemoveView((Android.Views.View)this._footerView);
                    this._footerView.Dispose();
                    this._footerView = (TabBar)null;
                }
            }
            base.Dispose(disposing);
        }

        private void RemoveHeaderView()
        {
            if (this._headerView == null)
                return;
            this.RemoveView(this._headerView);
            this._headerView.Dispose();
            this._headerView = (Android.Views.View)null;
        }

        protected override void OnMeasure(int widthMeasureSpec, int heightMeasureSpec)
        {
            // The offered height is read before the base class measures.
            int size = MeasureSpec.GetSize(heightMeasureSpec);
            base.OnMeasure(widthMeasureSpec, heightMeasureSpec);
            // Only a header at least as tall as the offered height is measured again, using the
            // AtMost spec below, so it is not bounded by this view's height.
            if (this._headerView == null || this._headerView.MeasuredHeight < size)
                return;
            int headerHeightSpec = MeasureSpec.MakeMeasureSpec(1073741823, MeasureSpecMode.AtMost);
            this._headerView.Measure(widthMeasureSpec, headerHeightSpec);
        }

        protected override void OnScrollChanged(int l, int t, int oldl, int oldt)
        {
            base.OnScrollChanged(l, t, oldl, oldt);
            int scrollX = this.ScrollX;
            // The header keeps its top at 0 but follows the horizontal scroll. It stays in view
            // sideways and scrolls away vertically with the page.
            if (this._headerView != null && this._headerView.Left != scrollX)
                this._headerView.Layout(scrollX, 0, scrollX + this._headerView.MeasuredWidth, this._headerView.MeasuredHeight);
            if (this._footerView == null)
                return;
            int scrollY = this.ScrollY;
            int height = this.Height;
            // The footer is pinned to the bottom of the visible area. For example, scrollY 500,
            // height 800 and a 60 pixel footer place it from 1240 to 1300 in content coordinates.
            this._footerView.Layout(scrollX, scrollY + height - this._footerView.MeasuredHeight, scrollX + this._footerView.MeasuredWidth, scrollY + height);
        }

        protected override void OnLayout(bool changed, int l, int t, int r, int b)
        {
            base.OnLayout(changed, l, t, r, b);
            int width = r - l;
            int headerHeight = 0;
            int footerHeight = 0;
            int scrollX = this.ScrollX;
            if (this._headerView != null)
            {
                headerHeight = this._headerView.MeasuredHeight;
                // The header spans the full width at the horizontal scroll offset.
                this._headerView.Layout(scrollX, 0, scrollX + width, headerHeight);
            }
            if (this._footerView != null)
            {
                int scrollY = this.ScrollY;
                int height = this.Height;
                footerHeight = this._footerView.MeasuredHeight;
                this._footerView.Layout(scrollX, scrollY + height - footerHeight, scrollX + this._footerView.MeasuredWidth, scrollY + height);
            }
            // Padding is written only when a bridge exists and reports the document as loaded.
            if (this._jsBridge == null || !this._jsBridge.IsDocumentLoaded)
                return;
            // Heights become CSS pixels by dividing by the scale and rounding up. A 90 pixel
            // header at scale 1.5 gives 60px of top padding.
            this.SetTopPadding((int)Math.Ceiling((double)(headerHeight / this._scale)));
            this.SetBottomPadding((int)Math.Ceiling((double)(footerHeight / this._scale)));
        }

        public override bool OnInterceptTouchEvent(MotionEvent ev)
        {
            // The view tracks the gesture itself only when the base class does not already
            // intercept.
            bool intercept = base.OnInterceptTouchEvent(ev);
            if (!intercept)
            {
                switch (ev.ActionMasked)
                {
                    case MotionEventActions.Down:
                        this._lastMotionPos = new Point((int)ev.GetX(), (int)ev.GetY());
                        // The first pointer is remembered, so moves follow that finger even if
                        // others join.
                        this._activePointerId = ev.GetPointerId(0);
                        this._checkScrollableChild = true;
                        break;
                    case MotionEventActions.Move:
                        int activePointerId = this._activePointerId;
                        if (activePointerId != -1)
                        {
                            int pointerIndex = ev.FindPointerIndex(activePointerId);
                            // FindPointerIndex returns -1 once the tracked pointer is gone, and
                            // the move is then ignored.
                            if (pointerIndex != -1)
                            {
                                int x = (int)ev.GetX(pointerIndex);
                                int deltaX = Math.Abs(x - this._lastMotionPos.X);
                                int y = (int)ev.GetY(pointerIndex);
                                int deltaY = Math.Abs(y - this._lastMotionPos.Y);
                                // Example: with a slop of 16, a Down at (100,200) and a Move to
                                // (105,220) give deltaY 20, so the drag is considered.
                                if (deltaX > this._touchSlop || deltaY > this._touchSlop)
                                {
                                    // The gesture is taken over unless this is the first
                                    // qualifying move and ScrollView.FindScrollableChild returns
                                    // true for the point shifted by the current scroll offsets.
                                    if (!this._checkScrollableChild || !ScrollView.FindScrollableChild((Android.Views.View)this, x + this.ScrollX, y + this.ScrollY))
                                    {
                                        intercept = true;
                                        // A copy of the move, turned into a Down, starts the
                                        // WebView's own touch handling at the current point and is
                                        // then recycled. The parent is then told not to intercept
                                        // the rest of the gesture.
                                        using (MotionEvent downEvent = MotionEvent.Obtain(ev))
                                        {
                                            downEvent.Action = MotionEventActions.Down;
                                            this.OnTouchEvent(downEvent);
                                            downEvent.Recycle();
                                        }
                                        IViewParent parent = this.Parent;
                                        if (parent != null)
                                            parent.RequestDisallowInterceptTouchEvent(true);
                                    }
                                    // After the first move past the slop the child check is
                                    // switched off, so later moves in the gesture are intercepted
                                    // without it.
                                    this._checkScrollableChild = false;
                                    break;
                                }
                                break;
                            }
                            break;
                        }
                        break;
                }
            }
            return intercept;
        }

        private void OnDocumentLoaded(object sender, EventArgs args)
        {
            // Zeroing the stored paddings lets the new document receive non-zero values again.
            // RequestLayout leads to OnLayout, which writes them.
            this._topPadding = 0;
            this._bottomPadding = 0;
            this._loaded = true;
            this.RequestLayout();
        }

        private void OnScaleChanged(
          object sender,
          DocumentView.WebViewClientEx.WebViewScaleChangedArgs e)
        {
            this.UpdatePadding(e.NewScale);
        }

        private void UpdatePadding(float scale)
        {
            // An unchanged scale returns early. Otherwise the paddings are recomputed from the
            // measured heights, as in OnLayout.
            if ((double)this._scale == (double)scale)
                return;
            this._scale = scale;
            if (this._headerView != null)
                this.SetTopPadding((int)Math.Ceiling((double)(this._headerView.MeasuredHeight / scale)));
            if (this._footerView == null)
                return;
            this.SetBottomPadding((int)Math.Ceiling((double)(this._footerView.MeasuredHeight / scale)));
        }

        private void SetTopPadding(int padding)
        {
            // Nothing is sent before the document has loaded or when the value is unchanged.
            if (!this._loaded || padding == this._topPadding)
                return;
            this._topPadding = padding;
            string str = "document.getElementsByTagName('body')[0].style.paddingTop='" + (object)padding + "px'";
            // API level 19 and later run the script with EvaluateJavascript. Older levels load it
            // as a javascript: URL.
            if ((int)Android.OS.Build.VERSION.SdkInt >= 19)
                this.EvaluateJavascript(str, (IValueCallback)null);
            else
                this.LoadUrl("javascript:" + str);
        }

        private void SetBottomPadding(int padding)
        {
            if (!this._loaded || padding == this._bottomPadding)
                return;
            this._bottomPadding = padding;
            // Same as SetTopPadding, but sets the body's paddingBottom.
            string str = "document.getElementsByTagName('body')[0].style.paddingBottom='" + (object)padding + "px'";
            if ((int)Android.OS.Build.VERSION.SdkInt >= 19)
                this.EvaluateJavascript(str, (IValueCallback)null);
            else
                this.LoadUrl("javascript:" + str);
        }

        private void OnFooterViewItemSelected(object sender, EventArgs e)
        {
            // The handler is copied first, so the null check and the call use the same delegate.
            // The index comes from the sending TabBar's SelectedIndex.
            EventHandler<WebViewToolbarClickEventArgs> toolbarClicked = this.ToolbarClicked;
            if (toolbarClicked == null)
                return;
            WebViewToolbarClickEventArgs args = new WebViewToolbarClickEventArgs();
            args.Index = ((TabBar)sender).SelectedIndex;
            toolbarClicked((object)this, args);
        }

        public void Load(string fileName, string mimeType, Stream input)
        {
            // Clearing _loaded holds back the padding scripts until the new document reports
            // loaded.
            this._loaded = false;
            this.FixFileUrl(ref fileName);
            this.LoadUrl(fileName);
        }

        public IJavascriptBridge CreateJavascriptBridge()
        {
            // The bridge is created at most once and registered under the name "CrmBridge", and
            // later calls return the same one. From then on the bridge supplies the scale and load
            // events, and the WebViewClientEx handler is removed and the client disposed.
            if (this._jsBridge == null)
            {
                this._jsBridge = new JSBridge(this.Form);
                this._jsBridge.WebView = (WebView)this;
                this._jsBridge.ScaleChanged += new EventHandler<DocumentView.WebViewClientEx.WebViewScaleChangedArgs>(this.OnScaleChanged);
                this.AddJavascriptInterface((Java.Lang.Object)this._jsBridge, "CrmBridge");
                this._jsBridge.DocumentLoaded += new EventHandler<DocumentLoadedEventArgs>(this.OnDocumentLoaded);
                if (this._webViewClient != null)
                {
                    this._webViewClient.ScaleChanged -= new EventHandler<DocumentView.WebViewClientEx.WebViewScaleChangedArgs>(this.OnScaleChanged);
                    this._webViewClient.Dispose();
                    this._webViewClient = (DocumentView.WebViewClientEx)null;
                }
            }
            return (IJavascriptBridge)this._jsBridge;
        }

        public IView HeaderView
        {
            get
            {
                return (IView)this._headerView;
            }
            set
            {
                // The old header is removed but not disposed. The new one goes in at index 0 with
                // match-parent width and wrap-content height, without requesting a layout.
                if (this._headerView != null)
                    this.RemoveView(this._headerView);
                this._headerView = (Android.Views.View)value;
                if (this._headerView == null)
                    return;
                using (ViewGroup.LayoutParams layoutParams = new ViewGroup.LayoutParams(-1, -2))
                    this.AddViewInLayout(this._headerView, 0, layoutParams);
            }
        }

        public event EventHandler<WebViewToolbarClickEventArgs> ToolbarClicked;

        public void Clear()
        {
        }

        public int AddToolbarItem(string name, string label)
        {
            // The footer TabBar is created once with a translucent white background. It remains a
            // child after ClearToolbarItems hides it.
            if (this._footerView == null)
            {
                this._footerView = new TabBar(this.Context);
                this._footerView.SetBackgroundColor(new Android.Graphics.Color(byte.MaxValue, byte.MaxValue, byte.MaxValue, 178));
                this._footerView.ForeColor = Design.AppColors.TabSelForeground;
                this._footerView.ItemSelected += new EventHandler(this.OnFooterViewItemSelected);
                this.AddView((Android.Views.View)this._footerView, (ViewGroup.LayoutParams)new ViewGroup.LayoutParams(-1, -2));
            }
            this._footerView.Visibility = ViewStates.Visible;
            // Returns the new tab's position in Items, which ToolbarClicked later reports as
            // Index.
            return this._footerView.Items.IndexOf(this._footerView.AddTab(label, name));
        }

        public void ShowToolbarItem(int index, bool visible)
        {
            // Expects AddToolbarItem to have created the footer and index to be a valid position.
            // Only the tab's Enabled flag is set.
            this._footerView.Items[index].Enabled = visible;
        }

        public void ClearToolbarItems()
        {
            if (this._footerView == null)
                return;
            // The tabs are removed and the footer hidden but kept for reuse by AddToolbarItem.
            this._footerView.ClearTabs();
            this._footerView.Visibility = ViewStates.Gone;
        }

        public string Name { get; set; }

        public string Label { get; set; }

        private bool _visible = true;

        public bool IsVisible
        {
            get
            {
                return this._visible;
            }
            set
            {
                // Only a real change raises VisibilityChanged. The Android Visibility of the view
                // is not touched here.
                if (this._visible == value)
                    return;
                this._visible = value;
                EventHandler visibilityChanged = this.VisibilityChanged;
                if (visibilityChanged == null)
                    return;
                visibilityChanged((object)this, EventArgs.Empty);
            }
        }

        public event EventHandler VisibilityChanged;
    }
}
