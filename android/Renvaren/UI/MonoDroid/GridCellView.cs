/*
 * Hosts one grid cell made of a header bar, an optional page indicator and a single replaceable
 * content view, and lays them out top to bottom. Assigning View removes the previous content,
 * subscribes to events on the new content (and on the children of a FlipView), and decides whether
 * the page indicator is shown. OnMeasure chooses the content height according to the cell bounds
 * and the kind of content, and OnLayout places the header at the top, the indicator at the bottom
 * and the content between them. Header clicks either raise HeaderClick or open a filter picker.
 * The voice-control interface members mostly pass calls through to the content view.
 */
namespace Renvaren.UI.MonoDroid
{
	using Android.Content;
	using Android.Graphics;
	using Android.Views;
	using System;
	using System.Drawing;

	internal class GridCellView : ViewGroup, IVoiceControlContainer, IVoiceControlFocus
	{
		/// <summary>
		/// Largest size a MeasureSpec can carry, because the top two bits of the int hold the mode:
		/// int.MaxValue &gt;&gt; 1 is 2^30 - 1.
		/// </summary>
		private static readonly int MAX_SIZE = int.MaxValue >> 1;

		private NavigationBar _header;
		private View _subView;
		private FilterPicker _filterPicker;
		private Color _subViewShadowColor;
		private PageIndicatorView _pager;
		private bool _showPager;
		/// <summary>
		/// Set while any horizontal UltimateList has been found in the content. It is OR-ed as flip
		/// children are added and is cleared only when View is replaced.
		/// </summary>
		private bool _hasHorizontalListChild;
		private bool _isExpanded;
		private bool _hasVoiceFocus;

		public GridCellView(Context context)
			: base(context)
		{
			this.Initialize();
		}

		/// <summary>
		/// Runtime constructor for an existing Java peer. Initialize is not called, so the header
		/// and pager stay null on this path.
		/// </summary>
		protected GridCellView(IntPtr javaReference, Android.Runtime.JniHandleOwnership transfer)
			: base(javaReference, transfer)
		{
		}

		/// <summary>
		/// AddViewInLayout adds a child without requesting a new layout pass. The header goes in
		/// first and the pager second, and the content view is added later through the View setter.
		/// The pager starts Gone even though _showPager is true, because it only appears once a
		/// paged horizontal list is present.
		/// </summary>
		private void Initialize()
		{
			this._isExpanded = true;

			// Header
			this._header = new NavigationBar(this.Context);
			this._header.SetBackgroundColor(Renvaren.UI.MonoDroid.Design.AppColors.TabBackground);
			this._header.ForegroundColor = Renvaren.UI.MonoDroid.Design.AppColors.TabForeground;
			this._header.NavigationBarClicked += this.OnHeaderClick;
			this._header.IsExpandVisible = true;
			this._header.ExpandClicked += this.OnExpandClick;
			this.AddViewInLayout(this._header, -1, new LayoutParams(-1, -2));


			// Pager
			_showPager = true;
			this._pager = new PageIndicatorView(this.Context)
			{
				CurrentPageIndicatorColor = Renvaren.UI.MonoDroid.Design.AppColors.TitleBackground,
				PageIndicatorColor = new Color(0, 0, 0, 64),
				Visibility = ViewStates.Gone,
			};
			this.AddViewInLayout(this._pager, -1, new LayoutParams(-1, -2));
		}

		protected override void Dispose(bool disposing)
		{
			if (disposing)
			{
				// The content view is detached and disposed first, while its event handlers can
				// still be unsubscribed, and only then are the header and pager torn down.
				this.RemoveViewShadow();
				this.RemoveView(true);

				if (this._filterPicker != null)
				{
					this._filterPicker.DismissEvent -= this.OnFilterPickerDismissed;
					this._filterPicker.Dispose();
					this._filterPicker = null;
				}

				if (this._header != null)
				{
					this._header.NavigationBarClicked -= this.OnHeaderClick;
					this._header.ExpandClicked -= this.OnExpandClick;
					this.RemoveViewInLayout(this._header);
					this._header.Dispose();
					this._header = null;
				}

				if (this._pager != null)
				{
					this.RemoveViewInLayout(this._pager);
					this._pager.Dispose();
					this._pager = null;
				}
			}

			base.Dispose(disposing);
		}

		public View View
		{
			get { return this._subView; }
			set
			{
				// Assigning the same instance does nothing. A new value disposes the old content
				// through RemoveView(true), so the caller gives up ownership of the old view.
				if (this._subView != value)
				{
					this.RemoveView(true);
					this._hasHorizontalListChild = false;
					this._subView = value;

					IView control = (IView)this._subView;
					if (control != null)
					{
						// The whole cell's visibility follows the content's IsVisible, and
						// OnSubviewVisibilityChanged keeps it in sync later on.
						this.Visibility = control.IsVisible ? ViewStates.Visible : ViewStates.Gone;
					}

					IViewEx viewEx = (IViewEx)this._subView;
					this.Caption = viewEx != null ? viewEx.Label : string.Empty;

					if (this._subView != null)
					{
						if (this._subView is IFilterGroupView)
						{
							this._header.Subtitle = ((IFilterGroupView)this._subView).Caption;
						}

						if (this._subView is NewDetailView.NewDetailView)
						{
							((NewDetailView.NewDetailView)this._subView).ScrollToFocusedChildWhenSizeChanged = false;
						}
						this.RegisterViewNotifications(this._subView, true);
						IVoiceControlFocus vcf = this._subView as IVoiceControlFocus;
						if (vcf != null)
						{
							vcf.VoiceFocusGainedExternally += new EventHandler(OnVoiceFocusGainedExternally);
						}

						// The list that drives the pager is either the content itself or the page
						// currently selected in a FlipView. Every FlipView child is scanned so
						// that a horizontal list on a page that is not selected still sets
						// _hasHorizontalListChild.
						var listView = this._subView as UltimateList.UltimateList;
						if (listView == null)
						{
							var flipView = this._subView as FlipView;
							if (flipView != null)
							{
								for (int v = flipView.ChildCount, i = 0; i < v; i++)
								{
									var list = flipView.GetChildAt(i) as UltimateList.UltimateList;
									this._hasHorizontalListChild |= list != null && !list.IsVertical;
								}

								listView = flipView.SelectedView as UltimateList.UltimateList;
							}
						}

						var newVisiblePager = this.GetPagerVisibleState(listView);
						this._pager.Visibility = newVisiblePager;
						if (newVisiblePager != ViewStates.Gone)
						{
							// The pager is only made visible when listView is non-null, so reading
							// Pages here is guarded by GetPagerVisibleState.
							this._pager.Pages = listView.Pages;
							this._pager.CurrentPage = listView.CurrentPage;
						}
						this._hasHorizontalListChild |= listView != null && !listView.IsVertical;

						// New content starts hidden if the cell is collapsed. AddView, unlike
						// AddViewInLayout, triggers a relayout.
						this._subView.Visibility = this.IsExpanded ? ViewStates.Visible : ViewStates.Gone;
						this.AddView(this._subView);
					}
					else
					{
						this.RemoveViewShadow();
					}
				}
			}
		}

		public Color ViewShadowColor
		{
			get { return this._subViewShadowColor; }
			set { this._subViewShadowColor = value; }
		}

		public string Caption
		{
			get { return this._header.Title; }
			set { this._header.Title = value; }
		}

		public GridRectangle CellBounds { get; set; }

		/// <returns>0 if not visible, 1 if visible with icon, 2 if visible without icon.</returns>
		public int IsHeaderVisible
		{
			get { return this._header != null && this._header.Visibility == ViewStates.Visible ? this._header.IconVisible ? 1 : 2 : 0; }
			set
			{
				// Any value above zero shows the header, but the icon is shown only for exactly 1;
				// for example, 3 gives a visible header without an icon.
				if (this._header != null)
				{
					this._header.Visibility = value > 0 ? ViewStates.Visible : ViewStates.Gone;
					this._header.IconVisible = value == 1;
				}
			}
		}

		public Color HeaderBackgroundColor
		{
			get { return this._header.BackgroundColor; }
			set { this._header.BackgroundColor = value; }
		}

		public Color HeaderForegroundColor
		{
			get { return this._header.ForegroundColor; }
			set { this._header.ForegroundColor = value; }
		}

		public Paint.Align HeaderTitleAlignment
		{
			get { return this._header.TitleAlignment; }
			set { this._header.TitleAlignment = value; }
		}

		public int HeaderHeight
		{
			get
			{
				// Measures the header on its own with an AtMost bound of MAX_SIZE in both
				// directions, so the result does not depend on the current layout pass. It also
				// overwrites the header's measured size.
				int height = 0;
				if (this._header != null && this._header.Visibility != ViewStates.Gone)
				{
					int measureSpec = MeasureSpec.MakeMeasureSpec(MAX_SIZE, MeasureSpecMode.AtMost);
					this._header.Measure(measureSpec, measureSpec);
					height = this._header.MeasuredHeight;
				}
				return height;
			}
		}

		public event EventHandler<HeaderClickEventArgs> HeaderClick;
		public event EventHandler<HeaderClickEventArgs> ExpandClick;

		public bool ShowPager
		{
			get { return this._showPager; }
			set
			{
				if (this._showPager != value)
				{
					this._showPager = value;

					if (this._showPager)
					{
						// Turning the pager back on recomputes its state from the current list.
						// Turning it off hides it regardless of the list.
						var list = this.GetViewList();
						this._pager.Visibility = this.GetPagerVisibleState(list);
						if (this._pager.Visibility != ViewStates.Gone)
						{
							this._pager.Pages = list.Pages;
							this._pager.CurrentPage = list.CurrentPage;
						}
					}
					else this._pager.Visibility = ViewStates.Gone;
				}
			}
		}

		public event EventHandler VisibilityChanged;


		public bool CanStretchView
		{ get { return this.View is IListView || this.View is IFlipView; } }

		public bool IsExpanded
		{
			get { return this._isExpanded; }
			set
			{
				if (this._isExpanded != value)
				{
					this._isExpanded = value;

					// Collapsing hides the content and the pager but keeps the header, so the
					// expand control stays reachable.
					this._header.IsExpanded = this._isExpanded;

					if (this._subView != null)
					{
						this._subView.Visibility = this._isExpanded ? ViewStates.Visible : ViewStates.Gone;
						this._pager.Visibility = this._isExpanded ? this.GetPagerVisibleState(this.GetViewList()) : ViewStates.Gone;
					}
				}
			}
		}

		public bool IsHeaderExpandVisible
		{
			get
			{
				return this._header != null && this._header.IsExpandVisible;
			}
			set
			{
				if (this._header != null && this._header.IsExpandVisible != value)
				{
					this._header.IsExpandVisible = value;
				}
			}
		}

		public void ClearView()
		{
			// Detaches the content without disposing it, so the caller can reuse it elsewhere.
			this.RemoveView(false);
			this.Caption = string.Empty;
		}

		public void SetHeaderIcon(string name)
		{
			this._header.ShowIcon(name);
		}

		public void SetHeaderCommands(ICommand primary, ICommand secondary)
		{
			this._header.SetCommands(primary, secondary);
		}

		protected override void OnMeasure(int widthMeasureSpec, int heightMeasureSpec)
		{
			int height = 0;

			// Accumulates the height of each visible part in turn. Each later part is offered only
			// the height that is still left.
			bool isHeaderVisible = this._header.Visibility != ViewStates.Gone;
			if (isHeaderVisible)
			{
				this._header.Measure(widthMeasureSpec, MeasureSpec.MakeMeasureSpec(MeasureSpec.GetSize(heightMeasureSpec), MeasureSpecMode.AtMost));
				height += this._header.MeasuredHeight;
			}

			// This condition must match the one in OnLayout, so the pager is laid out only when it
			// has just been measured.
			if (this._pager.Visibility == ViewStates.Visible && this._hasHorizontalListChild && this.IsHorizontalListVisible())
			{
				this._pager.Measure(widthMeasureSpec, MeasureSpec.MakeMeasureSpec(MeasureSpec.GetSize(heightMeasureSpec) - height, MeasureSpecMode.AtMost));
				height += this._pager.MeasuredHeight;
			}

			bool isSubViewVisible = this._subView != null && this._subView.Visibility != ViewStates.Gone;
			if (isSubViewVisible)
			{
				// The content height is chosen in priority order: an exact parent height wins,
				// then a pixel cell height, then rules for each content type.
				if (MeasureSpec.GetMode(heightMeasureSpec) == MeasureSpecMode.Exactly)
				{
					this._subView.Measure(widthMeasureSpec, MeasureSpec.MakeMeasureSpec(MeasureSpec.GetSize(heightMeasureSpec) - height, MeasureSpecMode.Exactly));
					height += this._subView.MeasuredHeight;
				}
				else if (this.CellBounds.Height.Kind == GridUnitKind.Pixels)
				{
					this._subView.Measure(widthMeasureSpec, MeasureSpec.MakeMeasureSpec(this.CellBounds.Height.Value, MeasureSpecMode.Exactly));
					height += this._subView.MeasuredHeight;
				}
				else if (this._subView is NewDetailView.NewDetailView)
				{
					this._subView.Measure(widthMeasureSpec, MeasureSpec.MakeMeasureSpec(MeasureSpec.GetSize(heightMeasureSpec), MeasureSpecMode.Unspecified));
					height += this._subView.MeasuredHeight;
				}
				else if (this._subView is IDetailView)
				{
					this._subView.Measure(widthMeasureSpec, MeasureSpec.MakeMeasureSpec(MAX_SIZE, MeasureSpecMode.AtMost));
					height += this._subView.MeasuredHeight;
				}
				else if (this._subView is IListView || this._subView is FlipView && ((FlipView)this._subView).SelectedView is IListView)
				{
					// Measures the list unconstrained as a fallback height, then replaces it with
					// a fixed per-item height when the header title matches one of these cases.
					this._subView.Measure(widthMeasureSpec, MeasureSpec.MakeMeasureSpec(0, MeasureSpecMode.Unspecified));
					int minHeightPerItem = this._subView.MeasuredHeight;
					switch (this._header.Title)
					{
						case "Tasks":
							minHeightPerItem = Platform.Scale(39);
							break;
						case "Task Materials":
							minHeightPerItem = Platform.Scale(34);
							break;
						case "PO Lines":
							minHeightPerItem = Platform.Scale(94);
							break;
						case "Inventory":
							minHeightPerItem = Platform.Scale(84);
							break;
						case "Time Entries":
							minHeightPerItem = Platform.Scale(79);
							break;
						case "Reports":
							minHeightPerItem = Platform.Scale(69);
							break;
						case "Notes":
							minHeightPerItem = Platform.Scale(48);
							break;
					}

					var listView = this._subView is FlipView ? ((FlipView)this._subView).SelectedView : this._subView;
					var list = listView as UltimateList.UltimateList;
					if (list != null)
					{
						// Scales the per-item height by the cell height units and divides by the
						// list's MaxItems, then adds the list chrome. For example, 78 * 4 / 8 =
						// 39, plus search bar, header and footer heights. When the list is not an
						// UltimateList, the fallback is added without remeasuring the view.
						minHeightPerItem = minHeightPerItem * this.CellBounds.Height.Value / list.MaxItems;
						minHeightPerItem += list.SearchBarHeight + list.HeaderHeight + list.FooterHeight;
						this._subView.Measure(widthMeasureSpec, MeasureSpec.MakeMeasureSpec(minHeightPerItem, MeasureSpecMode.Exactly));
					}
					height += minHeightPerItem;
				}
				else if (this._subView is IDocumentView || this._subView is FlipView && ((FlipView)this._subView).SelectedView is IDocumentView)
				{
					// Takes half of the remaining height multiplied by the cell's height value.
					// For example, (1000 - 100) * 1 / 2 = 450 pixels, forced as an exact size.
					int measureHeight = (MeasureSpec.GetSize(heightMeasureSpec) - height) * this.CellBounds.Height.Value / 2;
					this._subView.Measure(widthMeasureSpec, MeasureSpec.MakeMeasureSpec(measureHeight, MeasureSpecMode.Exactly));
					height += this._subView.MeasuredHeight;
				}
				else
				{
					int measureHeight = (MeasureSpec.GetSize(heightMeasureSpec) - height) * this.CellBounds.Height.Value / 2;
					// Same formula as the document branch, but it keeps the parent's measure mode
					// instead of forcing Exactly.
					this._subView.Measure(widthMeasureSpec, MeasureSpec.MakeMeasureSpec(measureHeight, MeasureSpec.GetMode(heightMeasureSpec)));
					height += this._subView.MeasuredHeight;
				}
			}

			// The width always takes the parent's spec size. The height is the sum of the visible
			// parts, which may differ from what the parent offered.
			this.SetMeasuredDimension(MeasureSpec.GetSize(widthMeasureSpec), height);
		}

		protected override void OnLayout(bool changed, int l, int t, int r, int b)
		{
			// r1 starts as the whole cell in local coordinates and is cut down by each part that
			// is placed.
			Rectangle r1 = new Rectangle(0, 0, r - l, b - t);

			bool isHeaderVisible = this._header.Visibility != ViewStates.Gone;
			if (isHeaderVisible)
			{
				r1.Height = this._header.MeasuredHeight;
				this._header.Layout(r1.Left, r1.Top, r1.Right, r1.Bottom);
				// Moves the top of r1 to the bottom of the header and then recomputes the height,
				// so the rectangle covers exactly the area below the header.
				r1.Y = r1.Bottom;
				r1.Height = (b - t) - r1.Top;
			}

			if (this._pager.Visibility == ViewStates.Visible && this._hasHorizontalListChild && this.IsHorizontalListVisible())
			{
				// The pager sits at the bottom of the remaining area, and the content receives
				// what lies between the header and the pager.
				this._pager.Layout(r1.Left, r1.Bottom - this._pager.MeasuredHeight, r1.Right, r1.Bottom);
				r1.Height -= this._pager.MeasuredHeight;
			}

			bool isSubViewVisible = this._subView != null && this._subView.Visibility != ViewStates.Gone;
			if (isSubViewVisible)
			{
				this._subView.Layout(r1.Left, r1.Top, r1.Right, r1.Bottom);
			}
		}

		protected override void OnVisibilityChanged(View changedView, ViewStates visibility)
		{
			base.OnVisibilityChanged(changedView, visibility);

			EventHandler ev = this.VisibilityChanged;
			// OnVisibilityChanged also fires when an ancestor changes visibility, so the event is
			// raised only for changes to this cell itself.
			if (changedView == this && ev != null)
			{
				ev(this, EventArgs.Empty);
			}
		}

		private void OnExpandClick(object sender, EventArgs e)
		{
			EventHandler<HeaderClickEventArgs> ev = this.ExpandClick;
			if (ev != null)
			{
				IView view = this._subView as IView;
				HeaderClickEventArgs ea = new HeaderClickEventArgs { View = view };
				ev(this, ea);
			}
		}

		private void OnHeaderClick(object sender, NavigationBar.NavigationBarClickedEventArgs e)
		{
			// A double click raises HeaderClick, and if no one is subscribed it does nothing. A
			// single click opens the filter picker, but only when the content has a filter group
			// and no picker is already open.
			if (e.Double)
			{
				EventHandler<HeaderClickEventArgs> ev = this.HeaderClick;
				if (ev != null)
				{
					IView view = this._subView as IView;
					HeaderClickEventArgs ea = new HeaderClickEventArgs { View = view };
					ev(this, ea);
					return;
				}
			}
			else
			{
				IFilterGroupView fgf = this._subView as IFilterGroupView;
				if (fgf != null && fgf.FilterGroup != null && this._filterPicker == null)
				{
					this._filterPicker = new FilterPicker(this.Context);
					this._filterPicker.DoneText = "OK";
					this._filterPicker.DismissEvent += this.OnFilterPickerDismissed;
					this._filterPicker.FilterView = fgf;
					// The picker is anchored to the header view that sent the click.
					this._filterPicker.Show((View)sender);
				}
			}
		}

		private void OnSubviewCaptionFilterGroupChanged(object sender, EventArgs e)
		{
			this._header.Subtitle = ((IFilterGroupView)sender).Caption;
			this._header.IsPickerIndicatorVisible = ((IFilterGroupView)sender).FilterGroup != null;

			if (sender is FlipView)
			{
				var list = ((FlipView)sender).SelectedView as UltimateList.UltimateList;
				this._pager.Visibility = this.GetPagerVisibleState(list);
				if (this._pager.Visibility != ViewStates.Gone)
				{
					this._pager.Pages = list.Pages;
					this._pager.CurrentPage = list.CurrentPage;
				}
			}
		}

		private void OnFilterPickerDismissed(object sender, EventArgs e)
		{
			var dialog = sender as FilterPicker;
			// Clearing _filterPicker allows the next single click to open a new picker. Disposal
			// is posted to run later rather than inside the dismiss event of the dialog being
			// disposed.
			if (dialog == this._filterPicker)
			{
				this._filterPicker = null;
				dialog.DismissEvent -= this.OnFilterPickerDismissed;
				AppForm.Instance.Post(dialog.Dispose);
			}

			// The content's filter change is raised on every dismissal, including dismissals of a
			// picker that is no longer the current one.
			if (this._subView is IFilterGroupView)
			{
				((IFilterGroupView)this._subView).RaiseFilterChanged();
			}
		}

		private void OnSubviewVisibilityChanged(object sender, EventArgs e)
		{
			IView v = sender as IView;
			if (v != null)
			{
				this.Visibility = v.IsVisible ? ViewStates.Visible : ViewStates.Gone;
			}
		}

		private void OnContentSizeChanged(object sender, EventArgs e)
		{
		}

		private void OnFlipViewViewAdded(object sender, FlipView.ViewAddedEventArgs e)
		{
			this.RegisterViewNotifications(e.View, true);
			var list = e.View as UltimateList.UltimateList;
			this._hasHorizontalListChild |= list != null && !list.IsVertical;

			var currentList = ((FlipView)sender).SelectedView as UltimateList.UltimateList;
			var newVisiblePager = this.GetPagerVisibleState(currentList);
			this._pager.Visibility = newVisiblePager;
			if (newVisiblePager != ViewStates.Gone)
			{
				this._pager.Pages = currentList.Pages;
				this._pager.CurrentPage = currentList.CurrentPage;
			}
		}

		private void OnListPagesChanged(object sender, EventArgs e)
		{
			var list = sender as UltimateList.UltimateList;
			if (list != null)
			{
				// This is the inverse of GetPagerVisibleState for a non-null list. Pages are
				// copied whenever the pager is currently visible or is about to become visible,
				// and Visibility is assigned only when it actually changes between Gone and
				// Visible.
				var newNotVisiblePager = this._showPager == false || list.Pages == 0 || list.IsVertical;
				var pagerVisibility = this._pager.Visibility;
				if (pagerVisibility != ViewStates.Gone || !newNotVisiblePager)
				{
					this._pager.Pages = list.Pages;
					this._pager.CurrentPage = list.CurrentPage;
				}
				if ((pagerVisibility == ViewStates.Gone && !newNotVisiblePager) || (pagerVisibility != ViewStates.Gone && newNotVisiblePager))
				{
					this._pager.Visibility = newNotVisiblePager ? ViewStates.Gone : ViewStates.Visible;
				}
			}
		}
		#region IVoiceControlFocus

		bool IVoiceControlFocus.HasVoiceFocus
		{
			get { return this._hasVoiceFocus; }
			set
			{
				if (this._hasVoiceFocus != value)
				{
					this._hasVoiceFocus = value;
					// Voice focus is forwarded to the content so that focus state is held in one
					// place.
					var vcf = this.View as IVoiceControlFocus;
					if (vcf != null)
					{
						vcf.HasVoiceFocus = _hasVoiceFocus;
					}
				}
			}
		}

		bool IVoiceControlFocus.IsVoiceFocusable
		{
			get
			{
				// A collapsed cell is never voice-focusable, whatever its content reports.
				if (this.IsExpanded)
				{
					var vcf = this.View as IVoiceControlFocus;
					if (vcf != null)
					{
						return vcf.IsVoiceFocusable;
					}
				}
				return false;
			}
		}

		public event EventHandler VoiceFocusGainedExternally;

		VoiceControlRectangle IVoiceControlFocus.GetVoiceFocusedRect()
		{
			var vcf = View as IVoiceControlFocus;
			if (vcf != null)
			{
				var focusedRect = vcf.GetVoiceFocusedRect();
				if (focusedRect != null)
				{
					// Converts the content's rectangle into this cell's coordinates by adding the
					// content's offset. The rectangle returned by the content is modified in
					// place.
					var v = (View)vcf;
					focusedRect.Top += v.Top;
					focusedRect.Left += v.Left;
					return focusedRect;
				}
			}
			return null;
		}

		#endregion

		#region IVoiceControlContainer

		IVoiceControlItem IVoiceControlContainer.VoiceFocusedItem
		{
			get
			{
				var vcc = View as IVoiceControlContainer;
				if (vcc != null)
				{
					return vcc.VoiceFocusedItem;
				}
				return null;
			}
		}

		bool IVoiceControlContainer.MoveVoiceFocus(bool forward, bool restart)
		{
			var vcc = View as IVoiceControlContainer;
			return vcc != null && vcc.MoveVoiceFocus(forward, restart);
		}

		bool IVoiceControlContainer.OpenVoiceFocusItem(IVoiceControlItem item)
		{
			var vcc = View as IVoiceControlContainer;
			return vcc != null && vcc.OpenVoiceFocusItem(item);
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

		private void OnVoiceFocusGainedExternally(object sender, EventArgs e)
		{
			// Raised only when the cell did not already hold voice focus, so focus moving inside
			// already-focused content does not re-notify listeners.
			if (!((IVoiceControlFocus)this).HasVoiceFocus)
			{
				var eh = this.VoiceFocusGainedExternally;
				if (eh != null)
					eh(this, EventArgs.Empty);
			}
		}

		public void RemoveView(bool dispose)
		{
			if (this._subView != null)
			{
				IVoiceControlFocus vcf = this._subView as IVoiceControlFocus;
				if (vcf != null)
				{
					// Removing a newly created delegate works because delegate equality compares
					// the target and the method.
					vcf.VoiceFocusGainedExternally -= new EventHandler(OnVoiceFocusGainedExternally);
				}
				this.RegisterViewNotifications(this._subView, false);
				this.RemoveViewInLayout(this._subView);
				if (dispose)
				{
					// When dispose is true, the cell owns the view and disposes it. Otherwise only
					// the detach happens and the caller keeps the view.
					this._subView.Dispose();
				}
				else if (this._subView is NewDetailView.NewDetailView)
				{
					((NewDetailView.NewDetailView)this._subView).ScrollToFocusedChildWhenSizeChanged = true;
				}
				this._subView = null;
			}
		}

		private void RemoveViewShadow()
		{
		}

		/// <summary>
		/// Subscribes or unsubscribes the cell's handlers according to each interface or type the
		/// view implements. For a FlipView it recurses into the current children. Children added
		/// later are registered through OnFlipViewViewAdded, and unregistering walks only the
		/// children present at that moment.
		/// </summary>
		private void RegisterViewNotifications(object view, bool register)
		{
			if (view != null)
			{
				if (register)
				{
					if (view is IFilterGroupView)
					{
						((IFilterGroupView)view).CaptionFilterGroupChanged += this.OnSubviewCaptionFilterGroupChanged;
					}

					if (view is IViewEx)
					{
						((IViewEx)view).VisibilityChanged += this.OnSubviewVisibilityChanged;
					}

					if (view is FlipView)
					{
						((FlipView)view).Flipped += this.OnContentSizeChanged;
						((FlipView)view).ViewAdded += this.OnFlipViewViewAdded;
						for (int i = 0; i < ((FlipView)view).ChildCount; i++)
						{
							this.RegisterViewNotifications(((FlipView)view).GetChildAt(i), true);
						}
					}
					if (view is UltimateList.UltimateList)
					{
						((UltimateList.UltimateList)view).PagesChanged += OnListPagesChanged;
					}
				}
				else
				{
					if (view is IFilterGroupView)
					{
						((IFilterGroupView)view).CaptionFilterGroupChanged -= this.OnSubviewCaptionFilterGroupChanged;
					}

					if (view is IViewEx)
					{
						((IViewEx)view).VisibilityChanged -= this.OnSubviewVisibilityChanged;
					}

					if (view is FlipView)
					{
						((FlipView)view).Flipped -= this.OnContentSizeChanged;
						((FlipView)view).ViewAdded -= this.OnFlipViewViewAdded;
						for (int i = 0; i < ((FlipView)view).ChildCount; i++)
						{
							this.RegisterViewNotifications(((FlipView)view).GetChildAt(i), false);
						}
					}

					if (view is UltimateList.UltimateList)
					{
						((UltimateList.UltimateList)view).PagesChanged -= OnListPagesChanged;
					}
				}
			}
		}

		/// <summary>
		/// The check uses the content itself or the selected page of a FlipView, the same lookup
		/// that GetViewList performs.
		/// </summary>
		private bool IsHorizontalListVisible()
		{
			var list = this._subView as UltimateList.UltimateList;
			if (list == null)
			{
				var flipView = this._subView as FlipView;
				if (flipView != null)
				{
					list = flipView.SelectedView as UltimateList.UltimateList;
				}
			}
			return list != null && !list.IsVertical;
		}

		private ViewStates GetPagerVisibleState(UltimateList.UltimateList list)
		{
			// The pager is shown only when pagination is enabled and the list exists, is
			// horizontal and has at least one page. A null list therefore always yields Gone.
			var newVisiblePager = this._showPager && list != null && !list.IsVertical && list.Pages != 0 ? ViewStates.Visible : ViewStates.Gone;
			return newVisiblePager;
		}

		private UltimateList.UltimateList GetViewList()
		{
			var list = this.View as UltimateList.UltimateList;
			if (list == null && this.View is FlipView)
			{
				list = (this.View as FlipView).SelectedView as UltimateList.UltimateList;
			}
			return list;
		}
	}
}
