/*
 * A scrolling form view that lays out a vertical list of item views, attaching as children only
 * those that intersect the visible area and detaching the rest. Top-level items live in
 * _rootItems. Containers add their nested items to a flattened AllItems list, which is used for
 * indexing, lookup by name and voice focus. OnMeasure remeasures from _startMeasureIndex, which
 * insertions and layout changes lower through SetNeedsLayout, and OnLayout works outward from the
 * _firstVisibleItem anchor to add children around the viewport. Setting DataSource fills bound
 * items by reflection on each item's DataMember, and item edits flow back to the source through
 * OnItemChanged.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Android.Graphics;
using Android.OS;
using Android.Views;
using Android.Runtime;
using System.ComponentModel;
using System.Reflection;
using System.Drawing;
using System.Linq;
using Android.Content;
using Android.Widget;
using Renvaren.UI.Valid;
using Android.Text;
using Android.Views.InputMethods;
using Android.Views.Accessibility;
using AG = Android.Widget.Gallery;
using Renvaren.UI.Accessibility;
using Renvaren.UI.VoiceControl;
namespace Renvaren.UI.MonoDroid.NewDetailView
{
	public class NewDetailView : ScrollView, IDetailView2, IVoiceControlContainer, IVoiceControlFocus {
        internal static readonly int DefaultFontHeight = 14;
        /// <summary>
        /// Starting height budget for measuring, 1073741823. OnMeasure subtracts each item's height
        /// from it, so MAX_SIZE minus the remainder is the content height. Halving int.MaxValue
        /// leaves room to subtract without overflow.
        /// </summary>
        private static readonly int MAX_SIZE = int.MaxValue >> 1;

        #region Fields
        /// <summary>
        /// Top-level items in display order; OnMeasure, OnLayout and key scrolling index into this
        /// list, not into AllItems.
        /// </summary>
        private List<NewDetailItem> _rootItems;
        private DetailViewItemStyle _itemStyle;
        /// <summary>
        /// Lazily built map from item name to item for the string indexer; ClearCache drops it
        /// whenever items are inserted or removed.
        /// </summary>
        private Dictionary<string, IDetailItem> _nameCache;
        /// <summary>
        /// Cached flattened list of root and nested items; it is only built once a container has
        /// been inserted, and ClearCache resets it.
        /// </summary>
        private List<NewDetailItem> _allItems;
        private bool _hasContainers;
        
        /// <summary>
        /// Lowest root index whose measurement is out of date; -1 makes the next OnMeasure start at
        /// the first item, and any later request replaces it.
        /// </summary>
        private int _startMeasureIndex;
        
        /// <summary>
        /// Root index of the layout anchor, the item from which OnLayout walks up and down to fill
        /// the viewport; -1 means no anchor and forces one to be chosen again.
        /// </summary>
        private int _firstVisibleItem;
        /// <summary>
        /// Top of the anchor item in content coordinates, paired with _firstVisibleItem.
        /// </summary>
        private int _firstVisibleItemY;
        
        private object _dataSource;

        private bool _isEnabled;
        
        /// <summary>
        /// True while values are loaded or cleared programmatically, so ItemChanged, ItemValidating
        /// and IsDirty are not triggered by those writes.
        /// </summary>
        private bool _ignoreChangedEvent;

        /// <summary>
        /// Item queued by StartEditItem(int) while the view is detached; OnAttachedToWindow starts
        /// editing it.
        /// </summary>
        private NewDetailItem _itemToEdit;

        private ActionRunnable _startEditItem, _viewSizeChanged;

        private bool _hasVoiceFocus;
        /// <summary>
        /// Index into AllItems, not _rootItems, of the item that carries voice focus; it may
        /// temporarily sit at -1 or at the item count after a failed move.
        /// </summary>
        private int _voiceFocusIndex;
        /// <summary>
        /// The visible range reported by the last scroll accessibility event, used to drop repeated
        /// scroll events for the same range.
        /// </summary>
        private int _lastAccessibilityScrollEventFirstVisibleIndex;
        private int _lastAccessibilityScrollEventLastVisibleIndex;
        #endregion

        /// <summary>
        /// Sets the view up to take focus itself before its children, so key navigation lands on
        /// the view first. It starts with an empty item list, no measure start and no layout
        /// anchor.
        /// </summary>
        public NewDetailView(Context context)
            : base(context)
        {
            _isEnabled = true;
            this.Focusable = true;
            this.FocusableInTouchMode = true;
            this.DescendantFocusability = DescendantFocusability.BeforeDescendants;

            ScrollToFocusedChildWhenSizeChanged = true;

            _rootItems = new List<NewDetailItem>();
            _startMeasureIndex = -1;
            _firstVisibleItem = -1;
            _firstVisibleItemY = 0;

            this.SetBackgroundColor(Design.AppColors.FormBackground);

            _hasVoiceFocus = false;
            _voiceFocusIndex = 0;
            // Only an Auto setting is raised to Yes, which leaves an explicit No or
            // NoHideDescendants in place.
            if (ImportantForAccessibility == ImportantForAccessibility.Auto)
            {
                ImportantForAccessibility = ImportantForAccessibility.Yes;
            }
        }

        protected NewDetailView(IntPtr javaReference, JniHandleOwnership transfer)
            :base(javaReference, transfer)
        {
        }

        protected override void Dispose(bool disposing)
        {
            // Teardown order: caches and selection are released first, then root items are
            // disposed and removed from the view. After that the data source handler is unhooked
            // so no further property changes reach disposed items, and posted runnables are
            // cancelled so they cannot run on a disposed view.
            if (disposing)
            {
                ClearCache();

                _itemStyle = null;
                SelectedItem = null;

                if (_rootItems != null)
                {
                    foreach (NewDetailItem rootItem in _rootItems)
                        DisposeRootItem(rootItem);
                    _rootItems.Clear();
                    _rootItems = null;
                }

                if (_dataSource != null)
                {
                    RegisterNotify(false);
                    _dataSource = null;
                }

                if (_startEditItem != null)
                    RemoveStartEditItemCallback();
                if (_viewSizeChanged != null)
                {
                    this.RemoveCallbacks(_viewSizeChanged);
                    _viewSizeChanged.Dispose();
                    _viewSizeChanged = null;
                }
            }

            base.Dispose(disposing);
        }

        #region Create and destroy items
        /// <summary>
        /// Built on demand by MakeTypeMap and set back to null by CreateItem after each lookup.
        /// </summary>
        static private Dictionary<Type, Func<IDetailItem>> ItemTypes;

        /// <summary>
        /// Maps both item interfaces and plain value types to factories bound to the given context.
        /// The value-type entries reuse the interface factories, so string gives a text item,
        /// decimal, double and float give numeric items, bool gives a check box and DateTime gives
        /// a date-time item. int has its own factory that sets zero decimal places.
        /// </summary>
        static private void MakeTypeMap(Context context)
        {
            Dictionary<Type, Func<IDetailItem>> map = new Dictionary<Type, Func<IDetailItem>>();
            map[typeof(IDetailItemTextBox)] = () => new NewDetailItemText(context);
            map[typeof(IDetailItemNumeric)] = () => new NewDetailItemNumeric(context);
            map[typeof(IDetailItemCheckBox)] = () => new NewDetailItemCheckBox(context);
            map[typeof(IDetailItemDateTime)] = () => new NewDetailItemDateTime(context);
            map[typeof(IDetailItemDuration)] = () => new NewDetailItemDuration(context);
            map[typeof(IDetailItemComboBox)] = () => new NewDetailItemComboBox(context);
            map[typeof(IDetailItemLink)] = () => new NewDetailItemInlineLink(context);
            map[typeof(IDetailItemImage)] = () => new NewDetailItemImage(context);
            map[typeof(IDetailItemSeparator)] = () => new NewDetailItemSeparator(context);
            map[typeof(IWSDetailItemPanel)] = () => new WSDetailItemPanel(context);
            map[typeof(IDetailItemGrid)] = () => new NewDetailItemGrid(context);

            map[typeof(string)] = map[typeof(IDetailItemTextBox)];
            map[typeof(decimal)] = map[typeof(IDetailItemNumeric)];
            map[typeof(double)] = map[typeof(IDetailItemNumeric)];
            map[typeof(float)] = map[typeof(IDetailItemNumeric)];
            map[typeof(int)] = () => new NewDetailItemNumeric(context) { DecimalPlaces = 0 };
            map[typeof(bool)] = map[typeof(IDetailItemCheckBox)];
            map[typeof(DateTime)] = map[typeof(IDetailItemDateTime)];

            ItemTypes = map;
        }
        #endregion

        #region UIs
        /// <summary>
        /// Only a width change raises ViewSizeChanged; a height-only change is ignored. The event
        /// is posted instead of raised inline, which keeps handlers out of the layout pass.
        /// </summary>
        protected override void OnSizeChanged(int w, int h, int oldw, int oldh)
        {
            base.OnSizeChanged(w, h, oldw, oldh);

            #region Events for parent layout (DVContainer)
            if (w != oldw)
            {
                // The runnable is created once and any pending post is removed first, so a burst
                // of width changes raises ViewSizeChanged only once.
                if (_viewSizeChanged == null)
                    _viewSizeChanged = new ActionRunnable(() => { var vs = ViewSizeChanged; if (vs != null) vs(this, EventArgs.Empty); });
                else
                    this.RemoveCallbacks(_viewSizeChanged);
                this.Post(_viewSizeChanged);
            }
            #endregion
        }
        #endregion

        #region Layout
        /// <summary>
        /// Remeasures only from the first out-of-date item. The item before it supplies the
        /// starting top (its Bottom), and its group position seeds firstItem. It also assigns each
        /// item's GroupPosition and detaches items whose position has shifted, so OnLayout re-adds
        /// them where they now belong.
        /// </summary>
        protected override void OnMeasure(int widthMeasureSpec, int heightMeasureSpec)
        {
            IsInMeasure = true;
            int nextIndex = _startMeasureIndex;
            // With _startMeasureIndex -1 the previous-item search finds nothing and leaves
            // nextIndex at -2. The clamp below then makes the forward search start at index 0.
            var _item = GetPrevVisibleRootItem(ref nextIndex);
            bool firstItem = _item == null || _item is NewDetailItemSeparator;
            int itemTop = _item != null ? _item.Bottom : 0;
            int height = MAX_SIZE - itemTop;


            if (nextIndex < -1)
                nextIndex = -1;
            _item = GetNextVisibleRootItem(ref nextIndex);

            #region Measure Items
            _startMeasureIndex = -1;
            int width = MeasureSpec.GetSize(widthMeasureSpec);
            int childWidthMeasureSpec = MeasureSpec.MakeMeasureSpec(width, MeasureSpecMode.Exactly);

            int maxHeight = MeasureSpec.GetSize(heightMeasureSpec);

            bool newPosition = false;

            // Each pass measures prevItem while _item already points at the next visible item; the
            // next item decides whether prevItem closes its group.
            while (_item != null)
            {
                var prevItem = _item;
                int i = nextIndex;

                _item = GetNextVisibleRootItem(ref nextIndex);

                var prevGroup = prevItem as NewDetailItemContainer;
                if (prevGroup != null)
                    prevGroup.AddBottomEmptyLine = _item is NewDetailItemContainer;
                if (prevItem is NewDetailItemSeparator || prevGroup != null)
                    firstItem = true;
                else
                {
                    // Groups run between separators and containers. For items A, B, separator, C,
                    // the positions are A Top, B Middle|Bottom and C Top|Bottom; a lone item
                    // between two separators gets Top|Bottom.
                    ItemGroupPosition pos = ItemGroupPosition.None;
                    if (firstItem)
                    {
                        pos = ItemGroupPosition.Top;
                        firstItem = false;
                    }
                    else
                        pos = ItemGroupPosition.Middle;

                    if (_item is NewDetailItemSeparator || _item is NewDetailItemContainer || _item == null)
                        pos |= ItemGroupPosition.Bottom;
                    prevItem.GroupPosition = pos;
                }

                // The old height is read before measuring so that a change in height can be
                // detected below. Once newPosition is set it is no longer compared, so 0 serves as
                // a placeholder.
                int prevItemHeight = newPosition ? 0 : prevItem.MeasuredHeight;

                // Inline links and containers are bounded by the view's own height; other items
                // are bounded by the budget that remains.
                if (prevItem is NewDetailItemInlineLink || prevGroup != null)
                    prevItem.Measure(childWidthMeasureSpec, MeasureSpec.MakeMeasureSpec(maxHeight, MeasureSpecMode.AtMost));
                else
                    prevItem.Measure(childWidthMeasureSpec, MeasureSpec.MakeMeasureSpec(height, MeasureSpecMode.AtMost));
                int itemHeight = prevItem.MeasuredHeight;

                height -= itemHeight;

                // If an item's current top differs from the running top, everything from here on
                // has moved. Later items then stay on the new-position path, even when their own
                // heights are unchanged.
                if (!newPosition && itemTop != prevItem.Top)
                {
                    newPosition = true;
                }
                itemTop += itemHeight;
                if (newPosition)
                {
                    // Moved items are detached so OnLayout can reattach them at the right offset.
                    // Focused or animating items are kept attached to preserve focus and running
                    // animations.
                    if (!prevItem.HasFocus && prevItem.WillAnimate == WillAnimateType.None)
                    {
                        RemoveViewInLayout(prevItem);
                        PostInvalidate();
                    }

                    // If the anchor or an item before it moved, the anchor's stored top is stale,
                    // so the anchor is reset and OnLayout chooses a new one.
                    if (i <= _firstVisibleItem)
                    {
                        _firstVisibleItem = -1;
                        _firstVisibleItemY = 0;
                    }

                }

                // A height change moves every item after this one, so those items follow the
                // new-position path.
                if (!newPosition && prevItemHeight != itemHeight)
                    newPosition = true;
            }
            // Example: measuring all items with heights 44, 44 and 120 leaves MAX_SIZE - 208 in
            // the budget, so the content height is 208. A partial remeasure that starts after an
            // item ending at 500 and adds 300 gives 800.
            Size contentSize = new Size(width, MAX_SIZE - height);
            if (contentSize != ContentSize)
                ContentSize = contentSize;
            #endregion
            #region Set own dimension
            // AtMost caps the view at the offered height, Exactly takes that height as given, and
            // Unspecified reports the full content height.
            var heightMode = MeasureSpec.GetMode(heightMeasureSpec);
            if (heightMode == MeasureSpecMode.AtMost)
                contentSize.Height = Math.Min(contentSize.Height, maxHeight);
            else if (heightMode == MeasureSpecMode.Exactly)
                contentSize.Height = MeasureSpec.GetSize(heightMeasureSpec);

            SetMeasuredDimension(contentSize.Width, contentSize.Height);
            #endregion 
            IsInMeasure = false;
        }

        /// <summary>
        /// Recycles children against the scrolled viewport. Children that are off-screen or hidden
        /// and not focused are removed, and the rest are laid out again. An anchor item is then
        /// found, and the view walks upward from it and then downward, attaching each visible root
        /// item that intersects the viewport. Items above the anchor are inserted at child index 0,
        /// so children stay in root order.
        /// </summary>
        protected override void OnLayout(bool changed, int l, int t, int r, int b)
        {
            Rectangle viewport = this.Bounds;
            int width = r - l;

            #region Layouting children
            var _item = _firstVisibleItem >= 0 && _firstVisibleItem < _rootItems.Count ? _rootItems[_firstVisibleItem] : null;

            int i = 0;
            while (i < this.ChildCount)
            {
                var item = this.GetChildAt(i) as NewDetailItem;
                if (item != null)
                {
                    int itemTop = item.Top;
                    if (!item.HasFocus)
                    {
                        // Bounds is in scrolled content coordinates; for example, with ScrollY
                        // 300, top padding 8 and height 800, an item from 1150 to 1200 lies below
                        // the 308 to 1092 window and is removed.
                        if (!item.IsVisible || itemTop >= viewport.Bottom || item.Bottom <= viewport.Top)
                        {
                            this.RemoveViewInLayout(item);
                            // Removing the first child when it is the anchor invalidates the
                            // anchor; continue skips ++i because the next child has shifted down
                            // into slot i.
                            if (i == 0 && item == _item)
                            {
                                _firstVisibleItem = -1;
                                _firstVisibleItemY = 0;
                            }
                            continue;
                        }
                    }
                    if (changed || item.IsLayoutRequested)
                    {
                        int itemLeft = item.Left;
                        item.Layout(itemLeft, itemTop, itemLeft + width, itemTop + item.MeasuredHeight);
                    }
                    ++i;
                }
                else
                    ++i;
            }
            // With no anchor, the first remaining child becomes the anchor at its current top, so
            // positions stay stable across scrolling.
            if (ChildCount > 0 && _firstVisibleItem == -1)
            {
                for (i = 0; i < this.ChildCount; ++i)
                {
                    _item = this.GetChildAt(i) as NewDetailItem;
                    if (_item != null)
                    {
                        _firstVisibleItem = _rootItems.IndexOf(_item);
                        _firstVisibleItemY = _item.Top;
                        break;
                    }
                }
            }

            int itemY = _firstVisibleItemY;
            int index = _firstVisibleItem;
            if (index >= 0)
            {
                // Walks upward, stacking each previous visible item directly above the one after
                // it. It stops once an item lies fully above the viewport; an item below the
                // viewport bottom is passed over and the walk goes on.
                while ((_item = GetPrevVisibleRootItem(ref index)) != null)
                {
                    int itemHeight = _item.MeasuredHeight;
                    itemY -= itemHeight;
                    if (itemY < viewport.Bottom && itemY + itemHeight > viewport.Top)
                    {
                        if (_item.Parent == null)
                        {
                            this.AddViewInLayout(_item, 0, new ViewGroup.LayoutParams(ViewGroup.LayoutParams.MatchParent, itemHeight));
                            _item.Measure(MeasureSpec.MakeMeasureSpec(width, MeasureSpecMode.Exactly), MeasureSpec.MakeMeasureSpec(itemHeight, MeasureSpecMode.Exactly));
                            _item.Layout(0, itemY, width, itemY + itemHeight);
                        }
                    }
                    else if (itemY < viewport.Top)
                        break;
                    // The anchor moves up to the earliest item reached, so later layouts and key
                    // navigation start from the topmost attached item.
                    if (_firstVisibleItem > index)
                    {
                        _firstVisibleItem = index;
                        _firstVisibleItemY = itemY;
                    }
                }
            }

            // The downward walk starts right below the anchor. Items already attached at a
            // different top are moved, and the walk stops at the first item that starts past the
            // viewport bottom.
            index = _firstVisibleItem;
            itemY = _firstVisibleItemY;
            _item = index >= 0 && index < _rootItems.Count ? _rootItems[index] : null;
            if (_item != null)
                itemY += _item.MeasuredHeight;
            while ((_item = GetNextVisibleRootItem(ref index)) != null)
            {
                int itemHeight = _item.MeasuredHeight;

                if (itemY < viewport.Bottom && itemY + itemHeight > viewport.Top)
                {
                    if (_item.Parent == null)
                    {
                        this.AddViewInLayout(_item, -1, new ViewGroup.LayoutParams(ViewGroup.LayoutParams.MatchParent, itemHeight));
                        _item.Measure(MeasureSpec.MakeMeasureSpec(width, MeasureSpecMode.Exactly), MeasureSpec.MakeMeasureSpec(itemHeight, MeasureSpecMode.Exactly));
                        _item.Layout(0, itemY, width, itemY + itemHeight);
                    }
                    else if (_item.Top != itemY)
                        _item.Layout(0, itemY, width, itemY + itemHeight);
                }
                else if (itemY > viewport.Bottom)
                    break;

                // With no anchor, for example on the first layout or after a reset, the first item
                // at or below the viewport top becomes the anchor.
                if (_firstVisibleItem == -1 && itemY >= viewport.Top)
                {
                    _firstVisibleItem = index;
                    _firstVisibleItemY = itemY;
                }

                itemY += itemHeight;
            }

            // While the selected item grows, the topmost vertically scrollable ancestor is
            // scrolled so the item's bottom stays in view. Example: viewport bottom 800 and item
            // bottom 860 give ScrollBy(0, 60).
            if (this.SelectedItem != null && SelectedItem.WillAnimate == WillAnimateType.Grow)
            {
                ScrollView topMostScrollView = FindTopScrollableScrolViewAncestor(ScrollView.ScrollDirection.Vertical);
                if (topMostScrollView != null && topMostScrollView.CanScroll(ScrollView.ScrollDirection.Vertical))
                {
                    int selY;
                    if (topMostScrollView != this)
                    {
                        int pl = topMostScrollView.PaddingLeft;
                        int pt = topMostScrollView.PaddingTop;
                        viewport = new Rectangle(topMostScrollView.ScrollX + pl,
                                                 topMostScrollView.ScrollY + pt,
                                                 topMostScrollView.Width - pl - topMostScrollView.PaddingRight,
                                                 topMostScrollView.Height - pt - topMostScrollView.PaddingBottom);
                        // The zero-width rectangle spans the item's height and is mapped into the
                        // ancestor's coordinates, so its Bottom is the item's bottom in the
                        // ancestor's scrolled space.
                        using (Rect absRect = new Rect(0, 0, 0, this.SelectedItem.Height))
                        {
                            topMostScrollView.OffsetDescendantRectToMyCoords(this.SelectedItem, absRect);
                            selY = absRect.Bottom;
                        }
                    }
                    else
                        selY = this.SelectedItem.Bottom;
                    int delta = selY - viewport.Bottom;
                    if (delta > 0)
                        topMostScrollView.ScrollBy(0, delta);
                }
            }
            #endregion 
        }
        #endregion

        /// <summary>
        /// If no descendant consumed the event and a child has focus, key-down events are routed
        /// into this view's own key handling so arrow and tab keys can scroll to detached items.
        /// </summary>
        public override bool DispatchKeyEvent(KeyEvent e)
        {
            bool interceptKey = base.DispatchKeyEvent(e);
            if (!interceptKey && FocusedChild != null && e.Action == KeyEventActions.Down)
                interceptKey = OnKeyDown(e.KeyCode, e);
            return interceptKey;
        }

        public override bool OnKeyDown(Keycode keyCode, KeyEvent e)
        {
            return ProcessKeyEvent(keyCode, 1, e);
        }

        public override bool OnKeyMultiple(Keycode keyCode, int repeatCount, KeyEvent e)
        {
            return ProcessKeyEvent(keyCode, repeatCount, e);
        }

        public override bool OnKeyUp(Keycode keyCode, KeyEvent e)
        {
            return ProcessKeyEvent(keyCode, 1, e);
        }

        /// <summary>
        /// When focus arrives by keyboard rather than touch, moving down gives focus to the first
        /// focusable child and moving up to the last, so focus enters the form from the side it
        /// came from.
        /// </summary>
        protected override void OnFocusChanged(bool gainFocus, FocusSearchDirection direction, Rect previouslyFocusedRect)
        {
            base.OnFocusChanged(gainFocus, direction, previouslyFocusedRect);

            if (gainFocus && !this.IsInTouchMode)
            {
                if (direction == FocusSearchDirection.Down || direction == FocusSearchDirection.Up)
                {
                    int cc = this.ChildCount;
                    if (cc > 0)
                    {
                        bool down = direction == FocusSearchDirection.Down;
                        int s = down ? 1 : -1;

                        int limit = cc;
                        int start = down ? 0 : (cc - 1);

                        // Children are in root order, so the first and last focusable children are
                        // the nearest items at the top and bottom edges.
                        for (int i = start; (down && i < limit) || (!down && i >= 0); i += s)
                        {
                            var child = this.GetChildAt(i);
                            if (child != null && child.Focusable)
                            {
                                child.RequestFocus();
                                break;
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// An edit requested while detached is posted instead of run inline, so it runs after
        /// attachment completes. Any earlier posted edit is cancelled first, which keeps at most
        /// one pending.
        /// </summary>
        protected override void OnAttachedToWindow()
        {
            base.OnAttachedToWindow();
            if (_itemToEdit != null)
            {
                if (_startEditItem != null)
                    RemoveStartEditItemCallback();
                _startEditItem = new ActionRunnable(() =>
                {
                    this.StartEditItem(_itemToEdit);
                    _itemToEdit = null;
                });
                this.Post(_startEditItem);
            }
        }

        protected override void OnDetachedFromWindow()
        {
            base.OnDetachedFromWindow();
            if (_startEditItem != null)
                RemoveStartEditItemCallback();
        }

        #region IDetailView + properties
        public object DataSource
        {
            get { return _dataSource; }
            // Replaces the bound object. The old source is unhooked and cleared, and values are
            // then read from the new source with change events suppressed. After that, ItemChanged
            // is raised once for every item and IsDirty is reset. The finally block restores both
            // flags even if reading a property throws.
            set
            {
                try
                {
                    RegisterNotify(false);
                    // _dataSource is nulled before clearing. OnItemChanged writes values back only
                    // while a source is set, so no OnItemChanged raised by the clearing can push
                    // the cleared nulls into the old source.
                    _dataSource = null;
                    this.ClearContents(true);
                    this.ScrollTo(0, 0);
                    _ignoreChangedEvent = true;
                    _dataSource = value;
                    if (_dataSource != null)
                    {
                        UpdateBindingValues();
                        RegisterNotify(true);
                        var itemChanged = this.ItemChanged;
                        if (itemChanged != null)
                        {
                            // Raised in AllItems order so subscribers see every item, nested ones
                            // included, once the new values are in place.
                            foreach (NewDetailItem item in this.AllItems)
                            {
                                DetailViewItemArgs argsChanged = new DetailViewItemArgs(item);
                                itemChanged(this, argsChanged);
                            }
                        }
                    }
                }
                finally
                {
                    _ignoreChangedEvent = false;
                    IsDirty = false;
                }
            }
        }

        public DetailViewItemStyle ItemStyle
        {
            // Lazily creates the default style used by InsertItem for items inserted without a
            // style of their own.
            get
            {
                if (_itemStyle == null)
                {
                    _itemStyle = new DetailViewItemStyle
                    {
                        Height = 44,
                        EditorFontWeight = FontWeight.Regular,
                        LabelFontWeight = FontWeight.Bold,
                        LabelHorizontalAlignment = ContentAlignment.MiddleLeft,
                        LabelForegroundColor = (int)Design.AppColors.FormItemLabelForeground,
                        EditorForegroundColor = (int)Design.AppColors.FormItemForeground,
                        ErrorColor = (int)Android.Graphics.Color.Red,
                        EditorDisabledColor = (int)Design.AppColors.FormItemDisabled,
                        LinkColor = (int)Design.AppColors.FormItemLink,
                        ButtonColor = (int)Design.AppColors.TabSelForeground,
                        BackgroundColor = (int)Design.AppColors.FormItemBackground,
                        PickerImageStyle = ComboBoxImageAlignment.None
                    };
                }
                return _itemStyle;
            }
            set
            {
                _itemStyle = value;
            }
        }

        public bool IsDirty { get; set; }

        public bool IsEnabled
        {
            get { return _isEnabled; }
            // On a real change, every item, nested ones included, is asked to refresh its enabled
            // state.
            set
            {
                if (_isEnabled != value)
                {
                    _isEnabled = value;
                    foreach (NewDetailItem item in this.AllItems)
                        item.RequestItemEnabledStateUpdate();
                }
            }
        }

        /// <summary>
        /// Returns null for a type with no creator; the type map is built for each call with this
        /// view's context and released afterwards.
        /// </summary>
        public IDetailItem CreateItem(Type itemType)
        {
            MakeTypeMap(base.Context);

            Func<IDetailItem> itemCreator;
            // The lookup matches the exact type, with no inheritance, so for example typeof(long)
            // or a class that implements IDetailItemTextBox gets null.
            bool found = ItemTypes.TryGetValue(itemType, out itemCreator);
            ItemTypes = null;
            if (!found)
                return null;
            IDetailItem NewItem = itemCreator();
            return NewItem;
        }

        /// <summary>
        /// Inserts a top-level item, or a cell of AutoGridRoot when one is set. An index outside 0
        /// to Count - 1 appends; for example, with 5 items both -1 and 7 insert at 5. It returns
        /// the index used and requests a remeasure from that index onward.
        /// </summary>
        public int InsertItem(int index, IDetailItem item, DetailViewItemStyle style)
        {
            if (AutoGridRoot != null)
                return this.InsertItem(AutoGridRoot, index, item, style);

            ClearCache();
            if (index < 0 || index >= _rootItems.Count)
                index = _rootItems.Count;
            NewDetailItem newItem = (NewDetailItem)item;

            if (style != null)
            {
                // A style's image query is copied onto image items before the style is assigned.
                if (!string.IsNullOrEmpty(style.ImageQuery))
                {
                    IDetailItemImage imgItem = item as IDetailItemImage;
                    if (imgItem != null)
                        imgItem.ImageQuery = style.ImageQuery;
                }
                newItem.ItemStyle = style;
            }
            else
                newItem.ItemStyle = this.ItemStyle;
            // The new item takes over the voice-focus slot. The item it pushes down loses its
            // flag, and the new item receives the view's state below. This compares a root index
            // with _voiceFocusIndex; the two only coincide while no containers exist.
            if (index == _voiceFocusIndex && index >= 0 && index < _rootItems.Count)
            {
                var oldItem = _rootItems[index];
                if (oldItem != null)
                    oldItem.HasVoiceFocus = false;
            }
            newItem.DetailView = this;
            _rootItems.Insert(index, newItem);
            this.SetNeedsLayout(index);
            // The anchor index now points at the new item instead of the item it was measured for,
            // so the anchor is reset.
            if (_firstVisibleItem == index)
            {
                _firstVisibleItem = -1;
                _firstVisibleItemY = 0;
            }
            if (index == _voiceFocusIndex)
                newItem.HasVoiceFocus = (this as IVoiceControlFocus).HasVoiceFocus;
            return index;
        }

        /// <summary>
        /// index addresses AllItems, so nested items can be removed. It is converted to the root
        /// index of the item's top-level ancestor for remeasuring. Nested items are removed by
        /// their container, while root items are disposed and dropped from the list.
        /// </summary>
        public void RemoveItem(int index)
        {
            var item = this.AllItems[index];
            var container = item.ParentItem;
            if (container != null)
            {
                index = _rootItems.IndexOf(item.RootItem);
                container.RemoveItem(item);
            }
            else
            {
                index = _rootItems.IndexOf(item);
                this.DisposeRootItem(item);
                _rootItems.Remove(item);
            }
            this.SetNeedsLayout(index);
            // The caches are cleared after removal, so the Count and voice-focus reads below see
            // the updated list.
            ClearCache();
            if (AllItems.Count() == 0)
            {
                _voiceFocusIndex = 0;
            }
            else
            {
                // Reading VoiceFocusedItem moves _voiceFocusIndex onto a speakable item and moves
                // the item voice-focus flags to match, so the flags follow the removal.
                var focusedItem = (this as IVoiceControlContainer).VoiceFocusedItem;
            }
        }

        #endregion
        /// <summary>
        /// index addresses AllItems. A negative index or a disabled view does nothing; an index
        /// past the end throws from the list indexer. When the view is detached the item is queued
        /// until OnAttachedToWindow.
        /// </summary>
        public void StartEditItem(int index)
        {
            if ((index >= 0) && IsEnabled)
            {
                _itemToEdit = null;
                NewDetailItem itemToEdit = this.AllItems[index];
                if ((itemToEdit != null) && this.IsAttachedToWindow)
                    this.StartEditItem(itemToEdit);
                else
                    _itemToEdit = itemToEdit;
            }
        }

        public void ClearContents()
        {
            this.ClearContents(false);
        }

        public void SetRedraw(bool enable)
        {
        }

        #region Properties
        public IDetailItem this[int index]
        {
            get
            {
                return this.AllItems[index];
            }
        }

        /// <summary>
        /// The cache keeps the first item in AllItems order for each non-empty name, so duplicate
        /// names resolve to the earliest item.
        /// </summary>
        public IDetailItem this[string name]
        {
            get
            {
                if (_nameCache == null)
                {
                    _nameCache = new Dictionary<string, IDetailItem>();
                    foreach (NewDetailItem item in this.AllItems)
                    {
                        string itemName = item.Name;
                        if (!string.IsNullOrEmpty(itemName) && !_nameCache.ContainsKey(itemName))
                            _nameCache[itemName] = item;
                    }
                }

                IDetailItem cacheItem;
                if (!string.IsNullOrEmpty(name) && _nameCache.TryGetValue(name, out cacheItem))
                    return cacheItem;
                // A name missing from the cache falls back to a scan. This finds items renamed
                // after the cache was built and lets a null or empty name match the first item
                // whose Name is equal to it.
                foreach (NewDetailItem item in this.AllItems)
                    if (item.Name == name)
                        return item;
                return null;
            }
        }

        #endregion

        #region Injected from ListControl

        private NewDetailItem _selectedItem;

        public NewDetailItem SelectedItem
        {
            get { return _selectedItem; }
            // When the selection changes, the previous item finishes editing if it still holds
            // focus, which commits its value before the new selection takes over.
            set
            {
                if (_selectedItem != value)
                {
                    var old = _selectedItem;
                    _selectedItem = value;
                    if (old != null && old.HasFocus)
                        old.FinishEdit();
                }
            }
        }

        public int Count
        {
            get { return this.AllItems.Count(); }
        }

        public event EventHandler<DetailViewItemArgs> ItemChanged;
        public event EventHandler<DetailViewItemValidatingArgs> ItemValidating;
        public event EventHandler<DetailViewItemTextClickArgs> TextButtonClick;

        /// <summary>
        /// Converts pixel width to logical units with integer division; for example, a Width of
        /// 1080 with ScreenDensity 480 gives 360.
        /// </summary>
        public int LogicalWidth { get { return this.Width * 160 / Renvaren.UI.Platform.Instance.ScreenDensity; } }

        # region IListControl methods

        public event EventHandler ViewSizeChanged;

        #endregion

        #region IViewEx Members

        public event EventHandler<DetailViewItemArgs> ItemVisibilityChanged;

        #endregion

        #endregion

        #region AutoGrid
        public IDetailItemGrid AutoGridRoot { get; set; }

        public bool AutoGridLayoutRequested { get; set; }

        public int AutoGridWidth { get; set; }

        public int AutoGridColumns { get; set; }

        /// <summary>
        /// Inserts into a nested container and always returns -1. The remeasure starts at the
        /// container's top-level ancestor. Because _hasContainers is set, AllItems then becomes a
        /// flattened, cached list.
        /// </summary>
        public int InsertItem(IDetailItemContainer container, int index, IDetailItem item, DetailViewItemStyle style)
        {
            NewDetailItemContainer itemsContainer = (NewDetailItemContainer) container;
            this.ClearCache();
            NewDetailItem newItem = (NewDetailItem) item;
            if (style != null)
            {
                if (!string.IsNullOrEmpty(style.ImageQuery))
                {
                    IDetailItemImage imgItem = item as IDetailItemImage;
                    if (imgItem != null)
                        imgItem.ImageQuery = style.ImageQuery;
                }
                newItem.ItemStyle = style;
            }
            else
                newItem.ItemStyle = this.ItemStyle;
            newItem.DetailView = this;

            
            // The container's root index decides where measuring restarts and whether the anchor
            // must be reset, as in the root overload.
            int rootIndex = _rootItems.IndexOf(itemsContainer.RootItem);
            this.SetNeedsLayout(rootIndex);
            if (_firstVisibleItem == rootIndex)
            {
                _firstVisibleItem = -1;
                _firstVisibleItemY = 0;
            }
            itemsContainer.InsertItem(index, newItem);

            if (AllItems.IndexOf(newItem) == _voiceFocusIndex)
                newItem.HasVoiceFocus = (this as IVoiceControlFocus).HasVoiceFocus;
            _hasContainers = true;
            return -1;
        }
        #endregion

        public IForm Form { get; set; }

        /// <summary>
        /// Visible content rectangle in scrolled coordinates, inside the padding; for example,
        /// ScrollY 300, top padding 8 and Height 800 give Y 308 and height 784.
        /// </summary>
        private Rectangle Bounds
        {
            get
            {
                int paddingLeft = this.PaddingLeft;
                int paddingTop = this.PaddingTop;
                return new Rectangle(this.ScrollX + paddingLeft, this.ScrollY + paddingTop, this.Width - paddingLeft - this.PaddingRight, this.Height - paddingTop - this.PaddingBottom);
            }
        }

        #region Properties
        /// <summary>
        /// With no containers, this returns _rootItems itself, so its indices match root indices.
        /// Otherwise each root item is followed by what its container's VisitItems adds.
        /// AutoGridRoot itself is left out, so only the grid's contents appear.
        /// </summary>
        private IList<NewDetailItem> AllItems
        {
            get
            {
                if (_hasContainers)
                {
                    if (_allItems == null)
                    {
                        _allItems = new List<NewDetailItem>();
                        foreach (var item in _rootItems)
                        {
                            if (item != this.AutoGridRoot)
                                _allItems.Add(item);

                            NewDetailItemContainer container = item as NewDetailItemContainer;
                            if (container != null)
                                container.VisitItems(_allItems);
                        }
                    }
                    return _allItems;
                }
                else
                    return _rootItems;
            }
        }

        #endregion

        #region Misc private
        private void ThrowIfItemNotRoot(NewDetailItem item)
        {
        }

        /// <summary>
        /// Non-container items have their links back to this view and their parent cleared, and
        /// they are deselected before disposal. Every item is then removed from the children and
        /// disposed.
        /// </summary>
        private void DisposeRootItem(NewDetailItem item)
        {
            ThrowIfItemNotRoot(item);
            
            if (!(item is NewDetailItemContainer))
            {
                item.DetailView = null;
                item.ParentItem = null;

                if (this.SelectedItem == item)
                    this.SelectedItem = null;
            }

            this.RemoveView(item);
            item.Dispose();
        }

        /// <summary>
        /// Only sources that implement INotifyPropertyChanged are subscribed; other objects are
        /// read once when assigned and never refreshed.
        /// </summary>
        private void RegisterNotify(bool register)
        {
            INotifyPropertyChanged iNotify = _dataSource as INotifyPropertyChanged;
            if (iNotify != null)
            {
                if (register)
                    iNotify.PropertyChanged += OnDataSourcePropertyChanged;
                else
                    iNotify.PropertyChanged -= OnDataSourcePropertyChanged;
            }
        }

        /// <summary>
        /// With onlyDataBound true only items that have a DataMember are cleared, so unbound items
        /// keep their values across a data source change; false clears every item.
        /// </summary>
        private void ClearContents(bool onlyDataBound)
        {
            try
            {
                _ignoreChangedEvent = true;

                foreach (NewDetailItem item in this.AllItems)
                {
                    if (!onlyDataBound || !string.IsNullOrEmpty(item.DataMember))
                        item.Value = null;
                }
            }
            finally
            {
                _ignoreChangedEvent = false;
            }
        }

        private void ClearCache()
        {
            _nameCache = null;
            _allItems = null;
        }

        /// <summary>
        /// Bound items are loaded from the source; unbound image items are refreshed instead, as
        /// they may depend on data the items do not hold.
        /// </summary>
        private void UpdateBindingValues()
        {
            foreach (NewDetailItem item in this.AllItems)
            {
                if (!string.IsNullOrEmpty(item.DataMember))
                    UpdateItemBindingValue(item, true);
                else
                {
                    var img = item as NewDetailItemImage;
                    if (img != null)
                        img.Refresh();
                }
            }
        }

        /// <summary>
        /// Looks up a public property named by DataMember on the source's runtime type; a missing
        /// property is ignored. updateItem true copies source to item; false copies item to source,
        /// only when the property has a setter.
        /// </summary>
        private void UpdateItemBindingValue(IDetailItem item, bool updateItem)
        {
            PropertyInfo prop = _dataSource.GetType().GetProperty(item.DataMember);
            if (prop != null)
            {
                if (updateItem)
                    item.Value = prop.GetValue(_dataSource);
                else if (prop.CanWrite)
                {
                    object value = item.Value;
                    prop.SetValue(_dataSource, value);
                }
            }
        }
        #endregion

        #region Indexes and items
        /// <summary>
        /// Pre-increments before each test, so a start of -1 examines index 0 first. Values below
        /// -1 step up to 0 without reading. On a miss, index is left at items.Count.
        /// </summary>
        private NewDetailItem GetNextItem(ref int index, IList<NewDetailItem> items, Predicate<NewDetailItem> predicate)
        {
            for (; ++index < items.Count; )
            {
                if (index >= 0)
                {
                    var item = items[index];
                    if (predicate(item))
                        return item;
                }
            }
            return null;
        }

        /// <summary>
        /// Pre-decrements before each test; a start above the range steps down into it, so index 5
        /// with 3 items tests 2, 1 and 0. On a miss, index ends at -1; an empty list leaves index
        /// unchanged.
        /// </summary>
        private NewDetailItem GetPrevItem(ref int index, IList<NewDetailItem> items, Predicate<NewDetailItem> predicate)
        {
            if (items.Count > 0)
            {
                for (; --index >= 0; )
                {
                    if (index < items.Count)
                    {
                        var item = items[index];
                        if (predicate(item))
                            return item;
                    }
                }
            }
            return null;
        }

        private NewDetailItem GetNextVisibleRootItem(ref int index)
        {
            return GetNextItem(ref index, _rootItems, item => item.IsVisible);
        }

        private NewDetailItem GetPrevVisibleRootItem(ref int index)
        {
            return GetPrevItem(ref index, _rootItems, item => item.IsVisible);
        }
        #endregion

        #region Layout helpers
        /// <summary>
        /// Records where remeasuring must start and schedules a layout pass.
        /// </summary>
        private void SetNeedsLayout(int startIndex)
        {
            this.SetStartMeasureIndex(startIndex);
            this.RequestLayout();
        }

        /// <summary>
        /// Keeps the lowest pending start; for example, requests at 6 and then 2 leave 2. A value
        /// of -1, such as an IndexOf miss, also wins and forces measuring from the first item.
        /// </summary>
        private void SetStartMeasureIndex(int startIndex)
        {
            if (startIndex < _startMeasureIndex || _startMeasureIndex == -1)
                _startMeasureIndex = startIndex;
        }
        internal void SetStartMeasureItem(NewDetailItem item)
        {
            ThrowIfItemNotRoot(item);
            int index = _rootItems.IndexOf(item);
            this.SetStartMeasureIndex(index);
        }
        #endregion

        #region Internal
        /// <summary>
        /// Ends editing of the selection and hides the soft keyboard if the item used it. With no
        /// selection, the view takes focus itself, which pulls focus off any child.
        /// </summary>
        internal void FinishEdit()
        {
            if (SelectedItem != null)
            {
                var selectedItem = this.SelectedItem;
                selectedItem.FinishEdit();
                if (selectedItem.HasKeyboardInput)
                {
                    var imm = (InputMethodManager)this.Context.GetSystemService(Context.InputMethodService);
                    imm.HideSoftInputFromWindow(this.WindowToken, 0);
                }
            }
            else
                this.RequestFocus();
        }

        internal void SetSelectedItem(NewDetailItem item)
        {
            this.SelectedItem = item;
        }

        /// <summary>
        /// Moves editing to the next visible, enabled, non-separator root item after the selection,
        /// for example when the keyboard's next action is pressed. Editing starts only on an item
        /// with keyboard input, which is attached first if it has been recycled. Otherwise the
        /// current edit is finished and false is returned.
        /// </summary>
        internal bool SelectNextItemIfHasTextInput()
        {
            if (this.SelectedItem != null)
            {
                NewDetailItem item = null;
                NewDetailItemSeparator separator;
                int index = _rootItems.IndexOf(this.SelectedItem);
                do
                {
                    item = this.GetNextVisibleRootItem(ref index);
                    if (item == null)
                        break;
                    separator = item as NewDetailItemSeparator;
                }
                while (separator != null || !item.IsEnabled);
                if (item != null && item.HasKeyboardInput)
                {
                    if (item.Parent == null)
                        this.AddView(item);
                    item.StartEdit();
                    return true;
                }
                this.SelectedItem.FinishEdit();
            }
            return false;
        }

        internal void ButtonClick(IDetailItem item, bool longPress)
        {
            var textButtonClick = this.TextButtonClick;
            if (textButtonClick != null)
            {
                DetailViewItemTextClickArgs args = new DetailViewItemTextClickArgs(item) { LongPress = longPress };
                textButtonClick(this, args);
            }
        }
        #endregion

        /// <summary>
        /// Computes an item's rectangle in content coordinates by summing measured heights of
        /// visible root items from the top. An item never measured (height 0) is measured first.
        /// Nested items are placed by their container and shifted by the root's top. Example:
        /// heights 44, 44 and 120 put the third item at (0, 88, width, 120). Returns
        /// Rectangle.Empty when the item's root is not visible.
        /// </summary>
        internal Rectangle GetItemRect(NewDetailItem item)
        {
            int y = 0;

            int height = MAX_SIZE - y;

            int index = -1;
            var nextItem = this.GetNextVisibleRootItem(ref index);

            #region Measure Items
            int width = this.Width;
            int childWidthMeasureSpec = MeasureSpec.MakeMeasureSpec(width, MeasureSpecMode.Exactly);
            int maxHeight = this.Height;

            var rootItem = item.RootItem;
            

            while (nextItem != null)
            {
                var prevItem = nextItem;
                nextItem = this.GetNextVisibleRootItem(ref index);

                int itemHeight = prevItem.MeasuredHeight;
                if (itemHeight == 0)
                {
                    if (prevItem is NewDetailItemInlineLink)
                        prevItem.Measure(childWidthMeasureSpec, MeasureSpec.MakeMeasureSpec(maxHeight, MeasureSpecMode.AtMost));
                    else
                        prevItem.Measure(childWidthMeasureSpec, MeasureSpec.MakeMeasureSpec(height, MeasureSpecMode.AtMost));
                    itemHeight = prevItem.MeasuredHeight;
                }
                if (prevItem == rootItem)
                {
                    var container = rootItem as NewDetailItemContainer;
                    if (container != null)
                    {
                        var r = container.GetItemRect(item);
                        r.Y = r.Y + y;
                        return r;
                    }
                    return new Rectangle(0, y, width, itemHeight);
                }

                height -= itemHeight;

                y += itemHeight;
            }
            #endregion

            return Rectangle.Empty;
        }

        #region Key events
        /// <summary>
        /// Handles key-down and multiple events only. When the edge child holds focus, it scrolls
        /// by the total height of the hidden items up to the next focusable one, so layout attaches
        /// it and focus can move there. The index sums assume children are consecutive root items
        /// starting at the anchor. The return value stays false, so these scrolls never consume the
        /// key.
        /// </summary>
        private bool ProcessKeyEvent(Keycode keyCode, int repeatCount, KeyEvent e)
        {
            if (!this.IsAttachedToWindow)
                return false;

            bool handled = false;
            var action = e.Action;
            if (!handled && action != KeyEventActions.Up)
            {
                int cc = this.ChildCount;
                if (cc > 0)
                {
                    // Selecting items - i.e. scrolling on arrow keys.
                    if ((keyCode == Keycode.DpadDown || keyCode == Keycode.Tab) && e.HasNoModifiers)
                    {
                        View child = this.GetChildAt(cc - 1);
                        if (child != null && child.HasFocus)
                        {
                            // Example: with the anchor at 3 and 4 children, the search starts
                            // after index 6. If the next two items are 44 (not focusable) and 60
                            // (focusable), the view scrolls by 104.
                            int itemIndex = _firstVisibleItem + cc - 1;
                            int scrollY = 0;
                            while ((child = this.GetNextVisibleRootItem(ref itemIndex)) != null)
                            {
                                scrollY += child.MeasuredHeight;
                                if (child.Focusable)
                                {
                                    this.ScrollBy(0, scrollY);
                                    break;
                                }
                            }
                        }
                    }
                    else if ((keyCode == Keycode.DpadUp && e.HasNoModifiers) || (keyCode == Keycode.Tab && e.HasModifiers(MetaKeyStates.ShiftOn)))
                    {
                        View child = this.GetChildAt(0);
                        if (child != null && child.HasFocus)
                        {
                            int itemIndex = _firstVisibleItem;
                            int scrollY = 0;
                            while ((child = this.GetPrevVisibleRootItem(ref itemIndex)) != null)
                            {
                                scrollY += child.MeasuredHeight;
                                if (child.Focusable)
                                {
                                    this.ScrollBy(0, -scrollY);
                                    break;
                                }
                            }
                        }
                    }
                }
            }
            return handled;
        }

        /// <summary>
        /// A recycled item has no view parent. Before editing, its root is attached, each container
        /// on the path down to the item is attached, and the root is laid out at the rectangle from
        /// GetItemRect. StartEdit is then called only for visible, enabled items.
        /// </summary>
        private void StartEditItem(NewDetailItem item)
        {
            if (item == null)
                return;

            if (item.Parent == null)
            {
                var rootItem = item.RootItem;
                Rectangle r = GetItemRect(rootItem);
                if (rootItem.Parent == null)
                    this.AddView(rootItem);
                {
                    var cur = item;
                    var group = cur.ParentItem;
                    while (group != null)
                    {
                        if (cur.Parent == null)
                            group.AddView(cur);
                        cur = group;
                        group = cur.ParentItem;
                    }
                }
                rootItem.Layout(r.Left, r.Top, r.Right, r.Bottom);
            }

            if (item.IsVisible && item.IsEnabled)
                item.StartEdit();
        }

        /// <summary>
        /// Cancels the posted edit and releases the runnable so a later attach can post a fresh
        /// one.
        /// </summary>
        private void RemoveStartEditItemCallback()
        {
            this.RemoveCallbacks(_startEditItem);
            _startEditItem.Dispose();
            _startEditItem = null;
        }
        #endregion

        #region Events
        /// <summary>
        /// Only items whose DataMember equals the reported property name exactly are reloaded from
        /// the source.
        /// </summary>
        private void OnDataSourcePropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            foreach (NewDetailItem item in this.AllItems)
            {
                if (item.DataMember == e.PropertyName)
                    UpdateItemBindingValue(item, true);
            }
        }

        /// <summary>
        /// Validation is forwarded only when a source is bound and values are not being loaded or
        /// cleared.
        /// </summary>
        internal void OnItemValidating(DetailViewItemValidatingArgs e)
        {
            if (!_ignoreChangedEvent)
            {
                var itemValidating = this.ItemValidating;
                if (itemValidating != null && this.DataSource != null)
                    itemValidating(this, e);
            }
        }

        /// <summary>
        /// Writes the item's value back to the bound property even while events are suppressed.
        /// ItemChanged and IsDirty are triggered only for changes outside loading and clearing.
        /// </summary>
        internal void OnItemChanged(NewDetailItem item)
        {
            if (this.DataSource != null)
            {
                if (!string.IsNullOrEmpty(item.DataMember))
                    UpdateItemBindingValue(item, false);

                if (!_ignoreChangedEvent)
                {
                    var valueChanged = this.ItemChanged;
                    if (valueChanged != null)
                        valueChanged(this, new DetailViewItemArgs(item));
                    this.IsDirty = true;
                }
            }
        }

        /// <summary>
        /// A hidden item still attached is removed from the children. If it was the anchor, the
        /// anchor is moved to the next visible item or reset. Measuring then restarts at the item's
        /// index.
        /// </summary>
        internal void OnItemLayoutChanged(NewDetailItem item)
        {
            ThrowIfItemNotRoot(item);
            int index = _rootItems.IndexOf(item);

            if (!item.IsVisible && item.Parent != null)
            {
                this.RemoveViewInLayout(item);
                this.PostInvalidate();
                if (_firstVisibleItem == index)
                {
                    int i = index;
                    var next = this.GetNextVisibleRootItem(ref i);
                    if (next != null && item.Parent != null)
                    {
                        _firstVisibleItem = i;
                        _firstVisibleItemY = next.Top;
                    }
                    else
                    {
                        _firstVisibleItem = -1;
                        _firstVisibleItemY = 0;
                    }
                }
            }

            this.SetNeedsLayout(index);
        }

        internal void OnItemVisibilityChanged(NewDetailItem item)
        {
            var itemVisibilityChanged = this.ItemVisibilityChanged;
            if (itemVisibilityChanged != null)
                itemVisibilityChanged(this, new DetailViewItemArgs(item));
        }
        #endregion


        #region Voice control
        bool IVoiceControlFocus.HasVoiceFocus
        {
            get
            {
                return _hasVoiceFocus;
            }
            // Turning voice focus on or off for the whole view also updates the flag on the item
            // that currently holds it.
            set
            {
                if (_hasVoiceFocus != value)
                {
                    _hasVoiceFocus = value;
                    var item = (this as IVoiceControlContainer).VoiceFocusedItem as NewDetailItem;
                    if (item != null)
                        item.HasVoiceFocus = _hasVoiceFocus;
                }
            }
        }

        /// <summary>
        /// The view can take voice focus only if at least one item in AllItems is speakable.
        /// </summary>
        bool IVoiceControlFocus.IsVoiceFocusable
        {
            get
            {
                IList<NewDetailItem> items = AllItems;
                int dummy = -1;
                var item = GetNextItem(ref dummy, items, itm => IsItemSpeakable(itm));
                return item != null;
            }
        }

        public event EventHandler VoiceFocusGainedExternally;

        /// <summary>
        /// Returns the focused item's rectangle relative to the visible area by subtracting the
        /// scroll offset; null when the index is out of range.
        /// </summary>
        VoiceControlRectangle IVoiceControlFocus.GetVoiceFocusedRect()
        {
            var items = AllItems;
            if (_voiceFocusIndex >= 0 && _voiceFocusIndex < items.Count)
            {
                var item = items[_voiceFocusIndex];
                return new VoiceControlRectangle(item.Left - ScrollX, item.Top - ScrollY, item.Width, item.Height);
            }
            return null;
        }

        /// <summary>
        /// Normalizes _voiceFocusIndex before returning. An index at or past the end searches
        /// backward; for example, 7 with 5 items checks 4 down to 0. Otherwise the search runs
        /// forward from the index itself, so the current item is kept when speakable. If the index
        /// moves, the item flags are moved as well.
        /// </summary>
        IVoiceControlItem IVoiceControlContainer.VoiceFocusedItem
        {
            get
            {
                IList<NewDetailItem> items = AllItems;
                if (items.Count > 0)
                {
                    NewDetailItem item = null;
                    int oldIndex = _voiceFocusIndex;
                    if (_voiceFocusIndex >= items.Count)
                    {
                        item = GetPrevItem(ref _voiceFocusIndex, items, itm => IsItemSpeakable(itm));
                    }
                    else
                    {
                        --_voiceFocusIndex;
                        item = GetNextItem(ref _voiceFocusIndex, items, itm => IsItemSpeakable(itm));
                    }
                    if (_voiceFocusIndex != oldIndex)
                        UpdateVoiceFocusedItem(oldIndex, _voiceFocusIndex);
                    return item;
                }
                return null;
            }
        }

        /// <summary>
        /// Moves voice focus to the next or previous speakable item; restart begins before the
        /// first or after the last item. On a miss, the index is left at -1 or at the count and
        /// false is returned; the next VoiceFocusedItem read pulls it back into range. On success,
        /// the item is scrolled into view.
        /// </summary>
        bool IVoiceControlContainer.MoveVoiceFocus(bool forward, bool restart)
        {
            IList<NewDetailItem> items = AllItems;
            if (items.Count > 0)
            {
                NewDetailItem item = null;
                int oldIndex = _voiceFocusIndex;

                if (restart)
                    _voiceFocusIndex = forward ? -1 : items.Count;

                if (forward)
                {
                    item = GetNextItem(ref _voiceFocusIndex, items, itm => IsItemSpeakable(itm));
                }
                else
                {
                    item = GetPrevItem(ref _voiceFocusIndex, items, itm => IsItemSpeakable(itm));
                }
                if (_voiceFocusIndex != oldIndex && item != null)
                    UpdateVoiceFocusedItem(oldIndex, _voiceFocusIndex);
                if (item != null)
                {
                    this.ScrollChildToVisible(item, true);
                    return true;
                }
            }
            return false;
        }

        #region Unsupported - DV is always only one sceen
        bool IVoiceControlContainer.OpenVoiceFocusItem(IVoiceControlItem item)
        {
            return false;
        }

        bool IVoiceControlContainer.CloseCurrentVoiceForm()
        {
            return false;
        }

        string[] IVoiceControlContainer.CurrentVoiceFormCommands
        {
            get { return null; }
        }

        bool IVoiceControlContainer.ExecuteVoiceFormCommand(string commandLabel)
        {
            return false;
        }

        bool IVoiceControlContainer.StartVoiceSearch(string searchText)
        {
            return false;
        }
        #endregion

        /// <summary>
        /// Containers and hidden items are never spoken; separators count only when they have a
        /// label and their style displays it.
        /// </summary>
        private bool IsItemSpeakable(NewDetailItem item)
        {
            return !(item is IDetailItemContainer) && item.IsVisible && (!(item is IDetailItemSeparator) || (!string.IsNullOrEmpty(item.Label) && (item.ItemStyle == null || item.ItemStyle.LabelPosition != LabelPosition.Nowhere)));
        }

        /// <summary>
        /// The old item loses its flag, and the new one takes the view's current voice-focus state.
        /// </summary>
        private void UpdateVoiceFocusedItem(int oldIndex, int newIndex)
        {
            IList<NewDetailItem> items = AllItems;
            if (oldIndex >= 0 && oldIndex < items.Count)
                items[oldIndex].HasVoiceFocus = false;
            if (newIndex >= 0 && newIndex < items.Count)
                items[newIndex].HasVoiceFocus = (this as IVoiceControlFocus).HasVoiceFocus;
        }

        /// <summary>
        /// Records an item chosen outside voice navigation. With voice control enabled and the view
        /// holding voice focus, the flags move at once. With voice control enabled but no voice
        /// focus on the view, VoiceFocusGainedExternally is raised instead. With voice control
        /// disabled, only the index is stored.
        /// </summary>
        internal void SetVoiceFocusToItem(NewDetailItem item)
        {
            if (item == null || !IsItemSpeakable(item))
                return;
            int index = AllItems.IndexOf(item);
            if (index >= 0)
            {
                bool voiceControlEnabled = Renvaren.UI.Platform.IsVoiceControlEnabled;
                bool hasFocus = (this as IVoiceControlFocus).HasVoiceFocus;
                if (index != _voiceFocusIndex || (voiceControlEnabled && !hasFocus))
                {
                    int oldIndex = _voiceFocusIndex;
                    _voiceFocusIndex = index;
                    if (voiceControlEnabled)
                    {
                        if (hasFocus)
                            UpdateVoiceFocusedItem(oldIndex, _voiceFocusIndex);
                        else
                        {
                            var vgfe = this.VoiceFocusGainedExternally;
                            if (vgfe != null)
                                vgfe(this, EventArgs.Empty);
                        }
                    }
                }
            }
        }
        #endregion

        #region Accessibility

        /// <summary>
        /// Only the selected, visible item populates events; otherwise false is returned without
        /// populating anything, so the attached items do not contribute text of their own.
        /// </summary>
        public override bool DispatchPopulateAccessibilityEvent(AccessibilityEvent e)
        {
            NewDetailItem item = SelectedItem;
            if ((item != null) && (item.Visibility == ViewStates.Visible) && item.DispatchPopulateAccessibilityEvent(e))
                return true;
            return false;
        }

        /// <summary>
        /// When the base allows sending, a record describing this view and filled with the child's
        /// content is appended to the event, giving the child's event the list context.
        /// </summary>
        public override bool OnRequestSendAccessibilityEvent(View child, AccessibilityEvent e)
        {
            if (base.OnRequestSendAccessibilityEvent(child, e))
            {
                AccessibilityEvent accessibilityEvent = AccessibilityEvent.Obtain();
                this.OnInitializeAccessibilityEvent(accessibilityEvent);
                child.DispatchPopulateAccessibilityEvent(accessibilityEvent);
                e.AppendRecord((AccessibilityRecord)accessibilityEvent);
                return true;
            }
            return false;
        }

        /// <summary>
        /// Scroll events are dropped when the reported visible range has not changed since the last
        /// one, which suppresses repeats during small scrolls.
        /// </summary>
        public override void SendAccessibilityEvent(EventTypes eventType)
        {
            if (eventType == EventTypes.ViewScrolled)
            {
                int firstVisibleIndex = _firstVisibleItem, lastVisibleIndex = _firstVisibleItem + ChildCount;
                if (_lastAccessibilityScrollEventFirstVisibleIndex == firstVisibleIndex &&
                    _lastAccessibilityScrollEventLastVisibleIndex == lastVisibleIndex)
                    return;
                _lastAccessibilityScrollEventFirstVisibleIndex = firstVisibleIndex;
                _lastAccessibilityScrollEventLastVisibleIndex = lastVisibleIndex;
            }
            base.SendAccessibilityEvent(eventType);
        }

        public override Java.Lang.ICharSequence AccessibilityClassNameFormatted
        {
            get
            {
                Java.Lang.Class @class = base.Class;
                return new Java.Lang.String(@class.Name);
            }
        }




        /// <summary>
        /// Scroll actions are offered only in directions where scrolling is possible, with the
        /// directional up and down actions added on API 23 and later. Click is removed, so the view
        /// is not announced as clickable. The collection has one row per root item and a single
        /// column.
        /// </summary>
        public override void OnInitializeAccessibilityNodeInfo(AccessibilityNodeInfo info)
        {
            base.OnInitializeAccessibilityNodeInfo(info);
            info.Scrollable = IsScrollableForAccessibility;
            info.Enabled = true;
            if (Enabled)
            {
                if (CanAccessibilityScrollBackward)
                {
                    info.AddAction(Android.Views.Accessibility.Action.ScrollBackward);
                    if (Build.VERSION.SdkInt >= BuildVersionCodes.M)
                    {
                        AccessibilityNodeInfo.AccessibilityAction actionScrollUp = AccessibilityNodeInfo.AccessibilityAction.ActionScrollUp;
                        AddAccessibilityNodeInfoAction(info, actionScrollUp);
                    }
                    info.Scrollable = true;
                }
                if (CanAccessibilityScrollForward)
                {
                    info.AddAction(Android.Views.Accessibility.Action.ScrollForward);
                    if (Build.VERSION.SdkInt >= BuildVersionCodes.M)
                    {
                        AccessibilityNodeInfo.AccessibilityAction actionScrollDown = AccessibilityNodeInfo.AccessibilityAction.ActionScrollDown;
                        AddAccessibilityNodeInfoAction(info, actionScrollDown);
                    }
                    info.Scrollable = true;
                }
            }
            if (Build.VERSION.SdkInt >= BuildVersionCodes.Lollipop)
            {
                info.RemoveAction(AccessibilityNodeInfo.AccessibilityAction.ActionClick);
            }
            info.Clickable = false;
            
            AccessibilityNodeInfo.CollectionInfo animator;
            if (Build.VERSION.SdkInt < BuildVersionCodes.Lollipop)
            {
                animator = AccessibilityNodeInfo.CollectionInfo.Obtain(_rootItems.Count, 1, false);
            }
            else
            {
                animator = AccessibilityNodeInfo.CollectionInfo.Obtain(_rootItems.Count, 1, false, SelectionMode.Single);
            }
            info.SetCollectionInfo(animator);
        }



        public override void OnInitializeAccessibilityEvent(AccessibilityEvent e)
        {
            base.OnInitializeAccessibilityEvent(e);
            e.Scrollable = IsScrollableForAccessibility;
            e.Enabled = true;
            e.CurrentItemIndex = SelectedItem != null ? _rootItems.IndexOf(SelectedItem) : -1;
            e.FromIndex = _firstVisibleItem;
            e.ItemCount = _rootItems.Count;

            e.ToIndex = _firstVisibleItem + ChildCount;

        }

        /// <summary>
        /// Pages forward or backward by one viewport height, clamped to the scroll range. Example:
        /// with MaxScrollY 2000, AvailableHeight 800 and Bounds.Y 1000, the target 1800 exceeds
        /// 1200 and is clamped to 1200.
        /// </summary>
        public override bool PerformAccessibilityAction(Android.Views.Accessibility.Action action, Bundle arguments)
        {
            if (base.PerformAccessibilityAction(action, arguments))
            {
                return true;
            }
            if (Enabled)
            {
                switch (action)
                {
                    case Android.Views.Accessibility.Action.ScrollForward:
                    case Android.Views.Accessibility.Action.ScrollDown:
                        {
                            if (CanAccessibilityScrollForward)
                            {
                                Rectangle bounds = Bounds;
                                bounds.Y += AvailableHeight;
                                if (bounds.Y > MaxScrollY - AvailableHeight)
                                {
                                    bounds.Y = MaxScrollY - AvailableHeight;
                                }
                                ScrollRectToVisible(bounds, true);
                                return true;
                            }
                            return false;
                        }
                    case Android.Views.Accessibility.Action.ScrollBackward:
                    case Android.Views.Accessibility.Action.ScrollUp:
                        {
                            if (CanAccessibilityScrollBackward)
                            {
                                Rectangle bounds2 = Bounds;
                                bounds2.Y -= AvailableHeight;
                                if (bounds2.Y < MinScrollY)
                                {
                                    bounds2.Y = MinScrollY;
                                }
                                ScrollRectToVisible(bounds2, true);
                                return true;
                            }
                            return false;
                        }
                }
            }
            return false;
        }

        /// <summary>
        /// True only strictly between the two ends, so at the top or bottom this reports false;
        /// node info still sets Scrollable when one direction remains.
        /// </summary>
        private bool IsScrollableForAccessibility
        {
            get
            {
                int scrollY = ScrollY;
                return scrollY > MinScrollY && scrollY < MaxScrollY - AvailableHeight;
            }
        }

        private bool CanAccessibilityScrollBackward => ScrollY > MinScrollY;

        private bool CanAccessibilityScrollForward => ScrollY < MaxScrollY - AvailableHeight;

        
        #endregion 
    }
}
