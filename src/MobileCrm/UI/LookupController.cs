/*
 * Drives a lookup list for picking a record. An "entity" filter holds the entity types on offer,
 * and when its selection changes, OnFilterChanged binds a list controller for that entity to the
 * view in lookup mode. A row click, or a row's "Select" button, passes the row's record to
 * EntitySelected. Setup fills the entity choices and must run before a selection can load a list.
 * If the view has a scan button, a platform barcode scanner is created, and each scan narrows the
 * list's query and selects its first result; Clear releases the controller and the scanner.
 */
using System;
using System.Collections.Generic;
using MobileCrm.Data;
using MobileCrm.Data.FetchXml;
using Renvaren.UI;
using Renvaren.UI.DalveRo;
using System.Linq;

namespace MobileCrm.UI
{
	public class LookupController
	{
		public LookupController(IFilterListView listView)
		{
			m_listView = listView;
			m_listView.FilterChanged += OnFilterChanged;
			m_listView.ButtonClick += OnButtonClick;
			m_listView.RowClick += OnRowClick;
			m_listView.EmptyListClick += OnEmptyListClick;
			listView.EditingStart += OnListEditingStart;

			// The group holds one filter, so index 0 is always the entity filter.
			m_filterGroup = new FilterGroup();
			m_filterGroup.Filters.Add(new FilterItem("entity", Localization.Get("Entity"), new List<KeyValuePair<string, object>>()));
			m_filterGroup[0].Changed += OnEntityChanged;
		}

		void OnEntityChanged(object sender, EventArgs e)
		{
			// Picking another entity is handled as a filter selection change.
			OnFilterChanged(sender, new FilterChangedEventArgs(FilterChangeKind.Selection));
		}

		public FilterItem EntityFilter
		{
			get { return m_filterGroup[0]; }
		} 

		void OnEmptyListClick(object sender, EventArgs e)
		{
			if (m_listController != null)
				m_listController.OnEmptyListClick(sender, e);
			// Leaves barcode navigation mode after passing the click on.
			NavigationUtil.Instance.BarcodeNavMode.Deactivate();
		}

		public Action<string> EntityChanged { get; set; }

		public Action<IReference> EntitySelected { get; set; }

		public ICommand SelectNoneCommand { get; set; }

		public BaseEntityList ListController
		{
			get { return m_listController; }
		}

		void OnButtonClick(object sender, ListButtonEventArgs args)
		{
			if (args.Name == "Select")
				OnEntitySelected(args.Row);
		}

		void OnRowClick(object sender, EventArgs e)
		{
			if (m_listController != null && m_listController.HandleRowClick)
				OnEntitySelected(ListView.SelectedIndex);
		}

		private void OnEntitySelected(int rowIndex)
		{
			// A negative index means no row is selected; EntitySelected must be set.
			if (rowIndex >= 0)
			{
				IReference entity = (IReference)ListView.GetItemValue(rowIndex);
				EntitySelected(entity);
			}
		}

		void OnListEditingStart(object sender, EditingStartEventArgs e)
		{
			// A negative row is the header, which goes to the list controller; any other row keeps
			// its row selection.
			if (e.Row < 0)
				m_listController.OnHeaderClick(sender, e);
			else
				e.CancelRowSelect = false;
		}

		void OnFilterChanged(object sender, FilterChangedEventArgs args)
		{
			var entityFilter = m_filterGroup[0];
			string entityName = (string)entityFilter.SelectedValue;

			// A new controller is built only when the entity changes; otherwise only the filter
			// change is forwarded.
			if (m_listController == null || m_listController.EntityName != entityName)
			{
				ClearController();
				m_listView.ClearTemplates();
				m_listController = ControllerFactory.Instance.GetListController(entityName);
				m_listController.LookupSource = LookupSource;
				// Clearing the group lets SetView install the list's own filter group, to which
				// the entity filter is then appended when more than one entity is offered.
				m_listView.FilterGroup = null;
				m_listController.SetupAllowedViews(Views);
				m_listController.SetView(ViewMode.Lookup, m_listView);

				if (entityFilter.Values.Count > 1)
				{
					var filterGroup = m_listView.FilterGroup;
					if (filterGroup != null)
						filterGroup.Filters.Add(entityFilter);
					else
						m_listView.FilterGroup = m_filterGroup;
				}
				var changed = EntityChanged;
				if (changed != null)
					changed(entityName);
			}
			m_listController.OnFilterChanged(m_listView, args);

			if (string.IsNullOrEmpty(m_listView.Caption))
				m_listView.Caption = Localization.Get(entityName);

			SetupBarcode();
		}

		private void SetupBarcode()
		{
			var listScanButton = FindListScanButton();

			if (listScanButton != null)
				CreateBarcodeScanner();

			// The secondary command becomes Scan only when both a scanner and a scan button exist;
			// otherwise it is SelectNoneCommand.
			var cmd = SelectNoneCommand;
			if (m_barcode != null && listScanButton != null)
				cmd = Command.Create(this, "Scan", f => f.m_barcode.StartScan());

			ListView.Form.SecondaryCommand = cmd;
		}

		private void CreateBarcodeScanner()
		{
			if (m_barcode == null)
			{
				// May return null, in which case no Scan command is offered.
				m_barcode = Renvaren.UI.Platform.GetService<IBarcodeScanner>();
				if (m_barcode != null)
				{
					m_barcode.ScanCompleted += BarcodeScanCompleted;
					m_barcode.RfidDeviceAddress = Configuration.Instance.Settings.RfidDeviceAddress;
				}
			}
		}

		private void DestroyBarcodeScanner()
		{
			if (m_barcode != null)
			{
				m_barcode.ScanCompleted -= BarcodeScanCompleted;
				m_barcode.Dispose();
				m_barcode = null;
			}
			NavigationUtil.Instance.BarcodeNavMode.Deactivate();
			((IWSListView)m_listView).UseBarcodeButton = false;
		}

		private void BarcodeScanCompleted(object sender, ScanCompletedEventArgs e)
		{
			if (e.Barcodes.Length > 0)
			{
				var scanButton = FindListScanButton();
				if (scanButton != null)
				{
					MobileCrm.Data.Logging.Usage.UsageLogger.LogFeature("IBarcodeScanner", null, null);
					var query = ((IDynamicEntityList)m_listController).LoadDataQuery(null);
					var filter = new Filter();
					scanButton.UpdateFilter(filter, e.Barcodes);
					// The list's current filter and the filter the scan button builds from the
					// codes are nested under a new filter.
					query.Entity.Filter = new Filter { Filters = new List<Filter> { query.Entity.Filter, filter } };
					new DynamicRepository(query).LoadList(Configuration.Instance.IsOnline, 
						BarcodeScanLoadCompleted, 
						() => ListView.Form.ShowLocalizedWait("Msg.Loading"));
				}
			}
		}

		/// <summary>
		/// A load error is shown; otherwise the first record found, if any, is selected.
		/// </summary>
		private bool BarcodeScanLoadCompleted(List<DynamicEntity> entities, Exception loadException, bool completed)
		{
			if (loadException != null)
				ListView.Form.SayError(loadException);
			else if (entities.Count > 0)
				EntitySelected(entities[0]);
			return true;
		}

		private ScanButton FindListScanButton()
		{
			if (m_listView is IListSearchButtons listSearchButtons 
				&& listSearchButtons.SearchButtons != null)
				return listSearchButtons.SearchButtons.OfType<ScanButton>().FirstOrDefault();
			return null;
		}

		public void Setup(List<KeyValuePair<string,object>> data, Relationship lookupSource, string allowedViews)
		{
			// Choices are sorted by key, and the entity filter is shown only when there is more
			// than one.
			data.Sort((a, b) => string.Compare(a.Key, b.Key));
			m_filterGroup[0].Values = data;
			m_listView.FilterGroup = data.Count > 1 ? m_filterGroup : null;
			m_listView.SetFilterText(string.Empty, false);
			LookupSource = lookupSource;

			BaseEntityList.SetupAllowedEntities(allowedViews, m_filterGroup[0]);
			Views = allowedViews;
		}

		public void Refresh()
		{
			OnFilterChanged(m_listView, new FilterChangedEventArgs(FilterChangeKind.Selection));
		}

		private void ClearController()
		{
			if (m_listController != null)
			{
				// Unloads and detaches the controller so it no longer drives the view.
				m_listController.IsLoaded = false;
				m_listController.LookupSource = null;
				m_listController.SetView(ViewMode.Lookup, null);
				m_listController = null;
			}
		}

		public void Clear()
		{
			ClearController();
			DestroyBarcodeScanner();
		}

		public bool AllowCreateNew
		{
			get { return m_listController != null && m_listController.AllowCreateNew; }
		}

		string Views { get; set; }

		public IListView ListView
		{
			get { return m_listView; }
		}

		public Relationship LookupSource { get; set; }

		#region Members

		IBarcodeScanner m_barcode;
		FilterGroup m_filterGroup;
		IFilterListView m_listView;
		BaseEntityList m_listController;

		#endregion
	}
}
