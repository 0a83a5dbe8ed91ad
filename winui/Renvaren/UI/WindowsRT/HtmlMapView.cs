/*
 * Presents a map drawn inside a native web view. Commands go to an IHtmlMapController, and the
 * controller's callbacks (the IHtmlMapView.On… methods) come back as public events.
 * SetMapController must run before most members are used, since they dereference _controller
 * without checks. Center, region and zoom are cached locally, with NaN meaning unknown, so
 * GetCenter and GetRegion report false until the caller or the controller supplies values. The
 * grid has three rows: the web view in the star row 1, an optional footer in row 2, and a lazily
 * created search box that, having no row set, sits in row 0.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Renvaren.UI.GVM;
using System;
using System.Collections.Generic;
using System.IO;


namespace Renvaren.UI.WindowsRT
{
	class HtmlMapView : Grid, IHtmlMapView, IInternalFilterView, IFormTabView
	{
		private const int DefaultZoom = 13;
		/// <summary>
		/// The cached zoom holds this value until SetCenter, ZoomLevel or the controller supplies
		/// another.
		/// </summary>
		private const int InitialZoom = 2;

		private IHtmlMapController _controller;
		private RenvarenSearchBox _searchBox;
		private INativeWebView _webView;
		private IJavascriptBridge _jsBridge;
		private AdvancedListExItem _footer;
		private object _footerData;

		#region IView
		public HtmlMapView()
		{
			// banner at the top
			RowDefinitions.Add(new RowDefinition()
			{
				Height = new GridLength(1.0, GridUnitType.Auto),
			});

			// map in the middle
			RowDefinitions.Add(new RowDefinition()
			{
				Height = new GridLength(1.0, GridUnitType.Star),
			});

			// footer
			RowDefinitions.Add(new RowDefinition()
			{
				Height = new GridLength(1.0, GridUnitType.Auto),
			});

			_webView = WebViewFactory.Create(true);

			FrameworkElement webFE = (FrameworkElement)_webView;
			// The web view goes in the star row, so it takes whatever height the search box and
			// footer leave.
			Grid.SetRow(webFE, 1);
			this.Children.Add(webFE);
		}

		void IHtmlMapView.SetMapController(IHtmlMapController controller)
		{
			_controller = controller;
		}

		void IHtmlMapView.Unload()
		{
			_webView.Clear();
			// The unloaded page's region is gone: GetRegion reports false until the next page reports one.
			_minLat = _minLng = _maxLat = _maxLng = double.NaN;
		}

		/// <summary>
		/// Drops the local selection without raising AnnotationSelected, then clears the selection
		/// and the annotations on the controller.
		/// </summary>
		void IMapView.Clear()
		{
			_selectedAnnotation = null;
			_controller.ClearSelection();
			_controller.Annotations.Clear();
		}

		MapAnnotationCollection IMapView.Annotations { get { return _controller.Annotations; } }

		public event EventHandler RegionChanged;
		public event EventHandler<MapAnnotationEventArgs> AnnotationCallout;
		public event Action<double, double> CurrentLocationChanged;
		public event EventHandler<MapDirectionsFoundArgs> DirectionsFound;
		public event EventHandler<LongPressEventArgs> MapLongPress;
		public event EventHandler<LongPressEventArgs> MapPointSelected;

		private MapAnnotation _selectedAnnotation;

		public MapAnnotation SelectedAnnotation
		{
			get { return _selectedAnnotation; }
			// Acts only on a real change. It pushes the selection to the controller and raises
			// AnnotationSelected with both flags false.
			set
			{
				if (value != _selectedAnnotation)
				{
					_selectedAnnotation = value;
					_controller.SelectAnnotation(_selectedAnnotation);
					AnnotationSelected?.Invoke(this, new MapAnnotationEventArgs(_selectedAnnotation, false, false));
				}
			}
		}

		public event EventHandler<MapAnnotationEventArgs> AnnotationSelected;
		public event EventHandler MultiSelectionChanged;

		void IHtmlMapView.OnMultiSelectionChanged()
		{
			MultiSelectionChanged?.Invoke(this, EventArgs.Empty);
		}

		public bool GetCenter(out double latitude, out double longitude)
		{
			latitude = _centerLat;
			longitude = _centerLng;
			return !double.IsNaN(latitude) && !double.IsNaN(longitude);
		}

		double _centerLat = double.NaN;
		double _centerLng = double.NaN;

		/// <summary>
		/// The center is cached at once, so GetCenter succeeds before the controller reports back.
		/// A negative zoomLevel still reaches the controller's SetCenter but leaves the cached zoom
		/// alone and skips SetZoom.
		/// </summary>
		public void SetCenter(double latitude, double longitude, int zoomLevel, bool animate)
		{
			_centerLat = latitude;
			_centerLng = longitude;
			_controller.SetCenter(latitude, longitude, zoomLevel);
			if (zoomLevel >= 0)
			{
				_zoomLevel = zoomLevel;
				_controller.SetZoom(zoomLevel);
			}
		}

		/// <summary>
		/// Controller reports, such as after the user pans, only refresh the cache and raise no
		/// event.
		/// </summary>
		void IHtmlMapView.OnCenterChanged(double latitude, double longitude)
		{
			_centerLat = latitude;
			_centerLng = longitude;
		}

		public bool GetRegion(out double minLat, out double minLng, out double maxLat, out double maxLng)
		{
			minLat = _minLat;
			minLng = _minLng;
			maxLat = _maxLat;
			maxLng = _maxLng;
			return !double.IsNaN(minLat) && !double.IsNaN(minLng) && !double.IsNaN(maxLat) && !double.IsNaN(maxLng);
		}

		double _minLat = double.NaN;
		double _minLng = double.NaN;
		double _maxLat = double.NaN;
		double _maxLng = double.NaN;

		/// <summary>
		/// Caches the bounds and forwards them. RegionChanged is not raised here; it comes only
		/// from the controller's OnRegionChanged.
		/// </summary>
		public void SetRegion(double minLat, double minLng, double maxLat, double maxLng, bool animate)
		{
			_minLat = minLat;
			_minLng = minLng;
			_maxLat = maxLat;
			_maxLng = maxLng;
			_controller.SetRegion(minLat, minLng, maxLat, maxLng);
		}

		/// <summary>
		/// The cache is always updated, but the event is coalesced. While one dispatch is queued,
		/// further reports only overwrite the bounds, and the single handler call then reads the
		/// latest values through GetRegion. Nothing is queued without subscribers or when the form
		/// is missing or disposed.
		/// </summary>
		void IHtmlMapView.OnRegionChanged(double minLat, double minLng, double maxLat, double maxLng)
		{
			_minLat = minLat;
			_minLng = minLng;
			_maxLat = maxLat;
			_maxLng = maxLng;
			IForm self = this.Form;
			if (RegionChanged != null && self != null && !self.IsDisposed && !_pendingRegionChangeEvent)
			{
				_pendingRegionChangeEvent = true;
				self.InvokeOnUIThread(_ =>
				{
					_pendingRegionChangeEvent = false;
					RegionChanged?.Invoke(this, EventArgs.Empty);
				}, 100);
			}
		}

		/// <summary>
		/// Set when a RegionChanged dispatch is queued and cleared inside it, just before the event
		/// fires.
		/// </summary>
		private bool _pendingRegionChangeEvent;

		public int ZoomLevel
		{
			get { return _zoomLevel; }
			set
			{
				// Negative or unchanged values are ignored, so the controller sees only real zoom
				// changes.
				if (value != _zoomLevel && value >= 0)
				{
					_zoomLevel = value;
					_controller.SetZoom(value);
				}
			}
		}

		void IHtmlMapView.OnZoomChanged(int zoom)
		{
			// Updates the cache only; calling the controller back here would echo the change.
			_zoomLevel = zoom;
		}

		private int _zoomLevel = InitialZoom;

		public event EventHandler ListButtonClicked;

		private bool _isListButtonVisible;

		public bool IsListButtonVisible
		{
			get { return _isListButtonVisible; }
			set
			{
				// The overlay button keyed "FilterList" is added or removed only on a real change,
				// so it is never added twice. Clicking it raises ListButtonClicked.
				if (_isListButtonVisible != value)
				{
					_isListButtonVisible = value;
					if (_isListButtonVisible)
						_controller.AddOverlayButton("FilterList", 0, _ => { ListButtonClicked?.Invoke(this, EventArgs.Empty); });
					else
						_controller.RemoveOverlayButton("FilterList");
				}
			}
		}

		void IMapView.GrabTouch(Action<double, double> handler)
		{
			_controller.GrabTouch(handler);
		}

		void IMapView.MarkCurrentLocation(string markerTitle, string markerSubtitle)
		{
			_controller.MarkCurrentLocation(markerTitle);
		}

		void IHtmlMapView.OnAnnotationClick(MapAnnotation annotation)
		{
			AnnotationCallout?.Invoke(this, new MapAnnotationEventArgs(annotation, true, false));
		}

		void IHtmlMapView.OnAnnotationSelected(MapAnnotation annotation)
		{
			// Unlike the SelectedAnnotation setter, this does not call the controller, because the
			// selection already came from it.
			if (annotation != _selectedAnnotation)
			{
				_selectedAnnotation = annotation;
				AnnotationSelected?.Invoke(this, new MapAnnotationEventArgs(_selectedAnnotation, false, false));
			}
		}

		void IMapView.ShowNoDataMessage(string text)
		{
			_controller.ShowNoData(text);
		}

		void IHtmlMapView.OnCurrentLocationChanged(double lat, double lon)
		{
			CurrentLocationChanged?.Invoke(lat, lon);
		}

		void IMapView.ShowDirections(bool showRegion, double[] coordinates)
		{
			_controller.ShowDirections(showRegion, coordinates);
		}

		void IHtmlMapView.OnDirectionsFound(MapDirectionsFoundArgs args)
		{
			DirectionsFound?.Invoke(this, args);
		}

		object IMapView.AppendPolyline(double[] coordinates, int color)
		{
			return _controller.AppendPolyline(coordinates, color);
		}

		void IMapView.RemovePolyline(object polyline)
		{
			_controller.RemovePolyline(polyline);
		}

		void IMapView.SelectPointOnMap(double latitude, double longitude, string message)
		{
			_controller.SelectPointOnMap(latitude, longitude, message);
		}

		void IHtmlMapView.OnMapLongPress(LongPressEventArgs args)
		{
			MapLongPress?.Invoke(this, args);
		}

		void IHtmlMapView.OnMapPointSelected(LongPressEventArgs args)
		{
			MapPointSelected?.Invoke(this, args);
		}

		public IDisposable ShowWait()
		{
			return null;
		}

		GvmPoint IMapView.SignificantDistance => _controller.SignificantDistance;

		#endregion

		#region IMultiSelectMapView

		private bool _allowMultiSelection = false;
		public bool AllowMultiSelection
		{
			get { return _allowMultiSelection; }
			set
			{
				// Toggles the two-image "MultiSelect" overlay button. Its state changes arrive in
				// OnMultiSelectChanged.
				if (_allowMultiSelection != value)
				{
					_allowMultiSelection = value;
					if (_allowMultiSelection)
						_controller.AddOverlayButton("MultiSelect", 2, OnMultiSelectChanged, "Controls.MultiSelect.png", "Controls.MultiSelectOn.png");
					else
						_controller.RemoveOverlayButton("MultiSelect");
				}
			}
		}

		public bool MultiSelectMode { get; private set; }

		private void OnMultiSelectChanged(int buttonState)
		{
			// Button state 1 turns multi-select on and any other state turns it off. The mode is
			// stored, passed to the controller, and then announced.
			_controller.SetMultiSelectMode(MultiSelectMode = buttonState == 1);
			MultiSelectModeChanged?.Invoke(this, EventArgs.Empty);
		}

		public IEnumerable<MapAnnotation> GetSelectedAnnotations()
		{
			return _controller.GetSelectedAnnotations();
		}

		public event EventHandler MultiSelectModeChanged;

		#endregion

		#region IFilterView / IInternalFilterView

		public event EventHandler<FilterChangedEventArgs> FilterChanged;

		public string Caption
		{
			get { return m_caption; }
			set
			{
				// Caption and FilterGroup both raise TitleChanged, but only when the value
				// actually changes.
				if (m_caption != value)
				{
					m_caption = value;
					TitleChanged?.Invoke(this, EventArgs.Empty);
				}
			}
		}

		private string m_caption;

		#endregion

		#region IFilterView

		public IFilterView View => this;

		private FilterGroup _filterGroup;
		public FilterGroup FilterGroup
		{
			get { return _filterGroup; }
			set
			{
				if (value != _filterGroup)
				{
					_filterGroup = value;
					TitleChanged?.Invoke(this, EventArgs.Empty);
				}
			}
		}

		/// <summary>
		/// Kept locally so that a search box created later starts with the current text.
		/// </summary>
		private string _emptyFilterText = string.Empty;
		string IFilterView.EmptyFilterText
		{
			get { return _emptyFilterText; }
			set
			{
				if (value != _emptyFilterText)
				{
					_emptyFilterText = value;
					if (_searchBox != null)
					{
						_searchBox.EmptyFilterText = value;
					}
				}
			}
		}

		private bool _isFilterVisible;

		public bool IsFilterVisible
		{
			get { return _isFilterVisible; }
			set
			{
				if (value != _isFilterVisible)
				{
					_isFilterVisible = value;
					// Only creation is deferred. If the box already exists its visibility is set
					// directly; otherwise CreateSearchBox applies it once it runs.
					if (value && _searchBox == null)
					{
						// Better rely on main UI thread.
						// Creating new RenvarenSearchBox when in some other thread might crash the application
						// because of unobserved UI component when FilterGroups in Manage.xaml are arranged.
						BaseApplication.RunOnUIThread(CreateSearchBox);
					}
					if (_searchBox != null)
					{
						_searchBox.IsFilterVisible = value;
					}
				}
			}
		}


		private void CreateSearchBox()
		{
			// Re-reads the flag because IsFilterVisible may have changed between queueing this
			// call and running it.
			if (_isFilterVisible)
			{
				if (_searchBox == null)
				{
					_searchBox = new RenvarenSearchBox()
					{
						Margin = new Thickness(0.0),
						Padding = new Thickness(0.0),
						VerticalAlignment = VerticalAlignment.Top,
						EmptyFilterText = _emptyFilterText,
					};
					// The box's filter changes are re-raised with this view as the sender.
					_searchBox.FilterChanged += (o, e) => { FilterChanged?.Invoke(this, e); };
					this.Children.Add(_searchBox);
				}
				else if (_searchBox.IsFilterVisible)
					return;

				_searchBox.IsFilterVisible = true;
			}
			else
			{
				if (_searchBox != null)
				{
					if (_searchBox.IsFilterVisible)
						_searchBox.IsFilterVisible = false;
				}
			}
		}

		string IFilterView.FilterText
		{
			// Without a search box the filter text reads as empty and SetFilterText does nothing;
			// a null text is passed on as empty.
			get { return _searchBox?.FilterText ?? string.Empty; }
		}

		void IFilterView.RaiseFilterChanged(FilterChangeKind changeKind)
		{
			FilterChanged?.Invoke(this, new FilterChangedEventArgs(changeKind));
		}

		void IFilterView.SetFilterText(string text, bool raiseChangeEvent)
		{
			_searchBox?.SetFilterText(text ?? string.Empty, raiseChangeEvent);
		}

		public event EventHandler TitleChanged;

		void IInternalFilterView.OnFilterChanged(FilterChangeKind changeKind)
		{
			FilterChanged?.Invoke(this, new FilterChangedEventArgs(changeKind));
		}

		#endregion

		#region IFormTabView

		string IFormTabView.IconName { get; set; }

		public bool HideIcon { get; set; }

		string IFormTabView.TabLabel
		{
			get { return BaseForm.GetLabel(this); }
			set { BaseForm.SetNameAndLabel(this, BaseForm.GetName(this), value); }
		}

		#endregion

		#region IWebDocumentView

		WebDocumentLoadSettings IWebDocumentView.LoadSettings { get; set; }
		IView IWebView.HeaderView { get; set; }

		IJavascriptBridge IWebDocumentView.CreateJavascriptBridge()
		{
			// The bridge is created on first request, bound to the current Form and this web view,
			// and reused afterwards.
			return _jsBridge ?? (_jsBridge = new JSBridge(this.Form) { WebView = _webView });
		}

		void IWebDocumentView.Load(string fileName, string mimeType, Stream input)
		{
			string url;
			// Local storage URLs are rewritten to the web view's storage URI; any other name is
			// navigated to unchanged.
			if (StorageHtmlHelper.IsLocalStorageUrl(fileName, out url))
				fileName = _webView.MakeStorageUri(url);

			_webView.Navigate(fileName);
		}

		#endregion

		#region IView

		string IView.Name { get { return BaseForm.GetName(this); } }
		public IForm Form { get; set; }

		private bool m_isVisible = true;

		bool IView.IsVisible
		{
			get { return m_isVisible; }
			set
			{
				// This notifies the form even when the value is unchanged, and it requires Form to
				// be a BaseForm.
				m_isVisible = value;
				((BaseForm)this.Form).NotifyChildVisibleChanged(this, value);
			}
		}

		internal void OnParentChanged(bool removing)
		{
		}

		#endregion

		#region IFooter

		/// <summary>
		/// A null data value, or a peer list that yields no template, removes the footer. Otherwise
		/// the footer is created once in row 2, and each call rebinds its template, sized to the
		/// current width, and its content.
		/// </summary>
		public void SetFooterData(object data, IListView peerList)
		{
			_footerData = data;
			RowTemplate rowTemplate = data != null ? GetFooterRowTemplate(peerList) : null;
			if (rowTemplate == null)
			{
				if (_footer != null)
				{
					this.Children.Remove(_footer);
					_footer = null;
				}
			}
			else
			{
				if (_footer == null)
				{
					_footer = new AdvancedListExItem(null, OnCellClick);
					Grid.SetRow(_footer, 2);
					this.Children.Add(_footer);
				}
				_footer.ContentTemplate = rowTemplate.GetDataTemplate(this.ActualWidth);
				_footer.Content = _footerData;
			}
		}

		private RowTemplate GetFooterRowTemplate(IListView peerList)
		{
			RenvarenListView list = peerList as RenvarenListView;
			if (list != null)
			{
				// The list's TemplateSelector picks the template when it is set; otherwise the
				// list's FooterTemplateIndex is used. Peers that are not RenvarenListView give no
				// footer.
				int templateIndex = list.TemplateSelector?.Invoke(this, _footerData, false, null) ?? list.FooterTemplateIndex;
				return list.GetRowTemplate(templateIndex);
			}
			return null;
		}

		public event EventHandler<FooterCellClickedEventArgs> FooterCellClicked;

		private void OnCellClick(AdvancedListExItem item, int cell)
		{
			// Only the clicked cell's index is passed on; the footer item itself is not included.
			FooterCellClicked?.Invoke(this, new FooterCellClickedEventArgs(cell));
		}

		#endregion
	}
}
