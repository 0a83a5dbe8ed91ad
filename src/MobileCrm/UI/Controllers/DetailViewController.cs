/*
 * Binds one or more detail views of a form to a dynamic entity and keeps the two in step in both
 * directions. Load copies entity values into the view items and subscribes to their changes, which
 * are validated and written back to the entity. Entity property changes are pushed back into
 * matching items. Clear undoes every subscription Load made and releases the barcode scanner and
 * any pending GPS request. Static auto-grid methods arrange items into columns from the view's
 * width. The last address-like view added enables address commands: GPS update, reverse or forward
 * geocoding through OsmService, navigation and address lookup.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using MobileCrm.Data;
using Renvaren.Data;
using MobileCrm.UI.Workflow;
using Renvaren.UI;
using MobileCrm.Data.WebService;
using System.Globalization;
using MobileCrm.Data.Logging.Usage;
using MobileCrm.Data.Integration;
using System.Collections;


namespace MobileCrm.UI.Controllers
{
	public class DetailViewController : ViewController
	{
		public DetailViewController(IForm form)
		{
			this.DetailViews = new DetailViewCollection();
			this.DelayLoad = false;
			this.Form = form;
		}

		public DetailViewCollection DetailViews { get; private set; }

		public void AddDetailView(IDetailView detailView)
		{
			this.DetailViews.Add(detailView);
		}

		/// <summary>
		/// Creates the view through the form with a label localized from the entity name,
		/// "DetailView" and the view name, and suspends redraw until the view is fully set up.
		/// Every entry of properties must be non-empty, because its first character is read to find
		/// '%' data-image items.
		/// </summary>
		public IDetailView AddDetailView(MetaEntity meta, Type entityType, EntityCustomVariable formSharedVariable, FlexiViewLayout layout, string name, string[] properties, int[] groups, Func<DynamicEntity> getEntityDelegate = null)
		{
			string caption = Localization.GetComponentLabel(meta.Name, "DetailView", name);
			IDetailView detailView = (IDetailView)this.Form.CreateView(typeof(IDetailView), name, caption);
			detailView.SetRedraw(false);
			this.AddDetailView(detailView);

			// Grid limits come from the layout before Setup and before the first auto-grid pass
			// reads them.
			if (detailView is IDetailView2)
			{
				IDetailView2 v2 = (IDetailView2)detailView;
				v2.AutoGridColumns = layout.FormGridColumns;
				v2.AutoGridWidth = layout.FormGridWidth;
			}

			DetailViewBuilder.Setup(detailView, meta, entityType, formSharedVariable, getEntityDelegate, properties);


			// For these view names the first properties ending in "latitude" and "longitude"
			// become the GPS fields, but only when both exist. The view is recorded as the address
			// view either way, and a later matching view replaces an earlier one.
			if (name == "Address" || name == "Ship" || name == "appointment" || name == "location" || name == "equipment")
			{
				MetaProperty latitudeProp = meta.Properties.FirstOrDefault(p => p.Name.EndsWith("latitude"));
				MetaProperty longitudeProp = meta.Properties.FirstOrDefault(p => p.Name.EndsWith("longitude"));
				if (longitudeProp != null && latitudeProp != null)
				{					
					this.m_latitudeField = latitudeProp.Name;
					this.m_longitudeField = longitudeProp.Name;
				}
				this.m_addressView = detailView;
			}

			detailView.SetupGroups(groups);

			var view2 = detailView as IDetailView2;
			if (view2 != null)
			{
				// A size change only triggers a layout when the column count changes, while a
				// visibility change queues one layout on the UI thread.
				view2.ViewSizeChanged += OnDetailViewSizeChanged;
				view2.ItemVisibilityChanged += OnDetailItemVisiblityChanged;
				PerformAutoGridLayout(view2);
			}

            // A '%' prefix marks a data-image item, so Load will register for image cache
            // notifications.
            if (properties.Any(p => p[0] == '%'))
			{
				this.m_hasDataImages = true;
			}

			detailView.SetRedraw(true);
			return detailView;
		}

		static void OnDetailItemVisiblityChanged(object sender, DetailViewItemArgs e)
		{
			RequestAutoGridLayout((IDetailView)sender);
		}

		/// <summary>
		/// Re-layout happens only when the new width gives a column count different from the
		/// current grid's, so small resizes cost nothing.
		/// </summary>
		static void OnDetailViewSizeChanged(object sender, EventArgs e)
		{
			IDetailView2 view2 = sender as IDetailView2;
			if (view2 != null && view2.AutoGridRoot != null)
			{
				int columns = GetAutoGridColumns(view2);
				var autoItemGrid = view2.AutoGridRoot;
				if (autoItemGrid.Columns == null || autoItemGrid.Columns.Length != columns)
				{
					PerformAutoGridLayout((IDetailView2)sender);
				}
			}
		}

		/// <summary>
		/// Ceiling division of width by column width, capped by AutoGridColumns and raised to at
		/// least 1. For example, width 700 and column width 300 give (700+299)/300 = 3, capped to 2
		/// if AutoGridColumns is 2. Width 0 gives 299/300 = 0, raised to 1. AutoGridWidth must be
		/// positive.
		/// </summary>
		static int GetAutoGridColumns(IDetailView2 view2)
		{
			int columns = (view2.LogicalWidth + view2.AutoGridWidth - 1) / view2.AutoGridWidth;
			if (columns > view2.AutoGridColumns)
			{
				columns = view2.AutoGridColumns;
			}
			if (columns < 1)
			{
				columns = 1;
			}
			return columns;
		}

		/// <summary>
		/// The AutoGridLayoutRequested flag allows at most one queued layout per view.
		/// PerformAutoGridLayout clears it, so requests arriving before the queued pass runs are
		/// merged into it.
		/// </summary>
		public static void RequestAutoGridLayout(IDetailView view)
		{
			IDetailView2 view2 = view as IDetailView2;
			if (view2 != null && view2.AutoGridRoot != null && view2.AutoGridLayoutRequested == false)
			{
				view2.AutoGridLayoutRequested = true;
				view2.Form.InvokeOnUIThread((w) => {
					PerformAutoGridLayout((IDetailView2)w);
				}, view2);
			}
		}

		/// <summary>
		/// Starts with a grid of one auto row per child. With several columns, hidden items are
		/// skipped. A visible item with a nonzero AutoGridLayout gets its own row, spanning all
		/// columns if FullWidth is set. Each run of zero-flag items is spread column by column over
		/// ceil(run/columns) rows. With one column, every child, visible or not, is placed in
		/// column 0 at row equal to its index.
		/// </summary>
		public static void PerformAutoGridLayout(IDetailView2 detailView)
		{
			detailView.AutoGridLayoutRequested = false;
			var autoItemGrid = detailView.AutoGridRoot;
			if (autoItemGrid != null)
			{
				int columns = GetAutoGridColumns(detailView);
				int recommendedRow = 0;
				int childCount = autoItemGrid.Count;

				autoItemGrid.SetGrid(
					Enumerable.Range(0, columns).Select(x => new DetailGridLength(1, DetailGridUnitType.Weight)).ToArray(),
					Enumerable.Range(0, childCount).Select(x => new DetailGridLength(1, DetailGridUnitType.Auto)).ToArray());

				if (columns > 1)
				{
					List<IDetailItem> visibleItems = new List<IDetailItem>();
					for (int i = 0; i < childCount; i++)
					{
						var item = autoItemGrid[i];
						if (item.IsVisible)
						{
							visibleItems.Add(item);
						}
					}

					recommendedRow = 0;
					for (int i = 0; i < visibleItems.Count;)
					{
						int shared;
						// Finds the end of the run of items whose AutoGridLayout is 0, starting at
						// i; if item i itself has a flag, the run is empty.
						for (shared = i; shared < visibleItems.Count; shared++)
						{
							if (((IDetailItemGridSupport)visibleItems[shared]).AutoGridLayout != 0)
							{
								break;
							}
						}
						if (i == shared)
						{
							var item = (IDetailItemGridSupport)visibleItems[i];
							item.Column = 0;
							item.Row = recommendedRow++;
							if (item.AutoGridLayout.HasFlag(AutoGridLayout.FullWidth))
							{
								item.ColSpan = columns;
							}
							else
							{
								item.ColSpan = 1;
							}
							++i;
						}
						else
						{
							int subPos = 0;
							// For example, 5 run items in 2 columns give subRows 3. Positions 0 to
							// 2 fill column 0 at rows r, r+1 and r+2, and positions 3 and 4 fill
							// column 1 at rows r and r+1. recommendedRow then advances by 3.
							int subRows = (shared - i + columns - 1) / columns;
							for (; i < shared; i++)
							{
								var item = (IDetailItemGridSupport)visibleItems[i];
								item.Column = subPos / subRows;
								item.Row = recommendedRow + subPos % subRows;
								item.ColSpan = 1;
								subPos++;
							}
							recommendedRow += subRows;
						}
					}

					// The row count is rebuilt from the rows actually used, plus one extra auto
					// row.
					autoItemGrid.SetGrid(
						Enumerable.Range(0, columns).Select(x => new DetailGridLength(1, DetailGridUnitType.Weight)).ToArray(),
						Enumerable.Range(0, recommendedRow + 1).Select(x => new DetailGridLength(1, DetailGridUnitType.Auto)).ToArray());
			
					return;
				}

				// Reached only with a single column, where recommendedRow is still 0, so each
				// child lands in row i.
				for (int i = recommendedRow; i < childCount; ++i)
				{
					var item = (IDetailItemGridSupport)autoItemGrid[i];
					item.Column = 0;
					item.Row = recommendedRow++;
				}
			}
		}

		/// <summary>
		/// Set by AddDetailView when any property has the '%' prefix. Load registers image cache
		/// events only when it is true.
		/// </summary>
		bool m_hasDataImages;
		/// <summary>
		/// Records whether the ImageLoaded handler is attached, so RegisterImageCacheEvents never
		/// adds it twice or removes it when absent.
		/// </summary>
		bool m_imageCacheEvents;

		void RegisterImageCacheEvents(bool register)
		{
			if (m_imageCacheEvents != register)
			{
				var cache = DataImageCache.Instance;
				if (register)
				{
					cache.ImageLoaded += this.DataImageCache_ImageLoaded;
				}
				else
				{
					cache.ImageLoaded -= this.DataImageCache_ImageLoaded;
				}
				m_imageCacheEvents = register;
			}
		}

		/// <summary>
		/// The scanner is obtained on the first scan-button press and disposed in Clear.
		/// m_scanTargetItem is the item that receives the next scan result.
		/// </summary>
		IBarcodeScanner m_scanner;
		IDetailItem m_scanTargetItem;

		public override bool ManagesView(IView view)
		{
			var detailView = view as IDetailView;
			return detailView != null && this.DetailViews.Contains(detailView);
		}

		public override IEnumerable<IView> GetViews()
		{
			return this.DetailViews.Cast<IView>();	
		}

		/// <summary>
		/// Set on every UpdateGPS call and read when the location arrives, to decide whether to
		/// reverse-geocode the new position.
		/// </summary>
		bool m_updateAddressAfterGPS;

		/// <summary>
		/// Escaped fetch filter for customeraddress rows whose parentid equals {0} and whose
		/// addressnumber is greater than 2. LookupAddress fills {0} with the parent Id using the
		/// invariant culture.
		/// </summary>
		const string AddressLookupFilter = "<extra><filter entity='customeraddress'>&lt;fetch version='1.0'&gt;&lt;entity name='customeraddress'&gt;&lt;filter type='and'&gt;&lt;condition attribute='parentid' operator='eq' value='{0}' /&gt;&lt;condition attribute='addressnumber' operator='gt' value='2' /&gt;&lt;/filter&gt;&lt;/entity&gt;&lt;/fetch&gt;</filter></extra>";

		/// <summary>
		/// Null when no address-like view was added, which disables every address command except
		/// NavigateTo.
		/// </summary>
		IDetailView m_addressView;

		public List<FormCommand> FormCommands {get; set;}
		/// <summary>
		/// The names IsAddressCommand accepts, matching those ExecuteAddressCommand and
		/// CanExecuteAddressCommand handle.
		/// </summary>
		static readonly string[] AddressCommands = new string[] {"UpdateGPS", "UpdateAddress", "NavigateTo", "LookupAddress"};
		
		public Action<FormCommand> ExecuteCommand { get; set; }
		
		/// <summary>
		/// While the address view is the selected view and at least one enabled address command
		/// exists, a new adapter over those commands is returned on each read. Otherwise the base
		/// command is returned.
		/// </summary>
		public override ICommand PrimaryCommand
		{
			get
			{
				if (this.FormCommands != null)
				{
					if (this.m_addressView != null && this.m_addressView.Form.SelectedView == this.m_addressView)
					{
						var items = this.FormCommands.Where(c => c.IsEnabled && IsAddressCommand(c)).ToArray();
						if (items.Length > 0)
						{
							return new FormCommandAdapter(this.Form, this.ExecuteCommand, items);
						}
					}
				}
				return base.PrimaryCommand;
			}
			protected set
			{
				base.PrimaryCommand = value;
			}
		}


		/// <summary>
		/// Fills every view from this.Entity and attaches handlers that Clear detaches. Running
		/// Load twice without a Clear in between would attach each handler twice.
		/// </summary>
		protected override void Load(MobileCrm.Data.DynamicEntity entity)
		{
			foreach (IDetailView detailView in DetailViews)
			{
				this.LoadView(detailView, this.Entity);
				detailView.ItemChanged += this.detailView_ItemChanged;
				detailView.TextButtonClick += detailView_TextButtonClick;
			}

			this.RegisterImageCacheEvents(this.m_hasDataImages);

			entity.DynamicPropertyChanged += this.Entity_DynamicPropertyChanged;
			
		}

		/// <summary>
		/// Reapplies only permissions, not currency formatting, and then enables or disables each
		/// whole view.
		/// </summary>
		public override void OnEntityStateChanged(bool canEdit)
		{
			foreach (IDetailView detailView in DetailViews)
			{
				SetupFields(detailView, this.Entity, false, true);
				detailView.IsEnabled = canEdit;
			}
		}

		protected IForm Form { get; private set; }

		/// <summary>
		/// A scan starts only when both the item and its view are enabled and a scanner service is
		/// available. Every other button kind goes to OnTextButtonClick with the item's text.
		/// </summary>
		protected virtual void detailView_TextButtonClick(object sender, DetailViewItemTextClickArgs e)
		{
			var item = (IDetailItemTextBox)e.Item;
			switch (item.Kind)
			{
				case ItemTextBoxKind.ScanBarcode:
					if (item.IsEnabled && ((IDetailView)sender).IsEnabled)
					{
						if (this.m_scanner == null)
						{
							this.m_scanner = Platform.GetService<IBarcodeScanner>();
							if (this.m_scanner != null)
							{
								this.m_scanner.ScanCompleted += this.ItemScanCompleted;
								this.m_scanner.RequiredLength = Configuration.Instance.Settings.BarcodeRequiredLength;
								this.m_scanner.RfidDeviceAddress = Configuration.Instance.Settings.RfidDeviceAddress;								
							}
						}
						if (this.m_scanner != null)
						{
							this.m_scanTargetItem = item;
							this.m_scanner.StartScan();
						}
					}
					break;
				default:
					OnTextButtonClick(this.Form, Entity, item.Kind, item.Value as string, e.LongPress);
					break;
			}
		}

		/// <summary>
		/// Does nothing for kind None or an empty address, and kinds other than Email, Web and
		/// Phone also return without action. Long presses on Email and Phone show a choice dialog
		/// instead of acting at once.
		/// </summary>
		public static void OnTextButtonClick(IForm form, DynamicEntity entity, ItemTextBoxKind kind, string address, bool longPress)
		{
			if (kind != ItemTextBoxKind.None && !string.IsNullOrEmpty(address))
			{
				PlatformAction ac;
				switch (kind)
				{
					case ItemTextBoxKind.Email:
						ac = PlatformAction.SendEmail;
						if (longPress)
						{
							var supported = Synchronization.QueryOutgoingEmailMethods();
							var list = new List<OutgoingEmailMethodType>();
							var names = new List<string>();

							// Tests the four lowest bits of the supported mask and offers each one
							// that is set. For example, a mask of 0b0101 offers methods 1 and 4 in
							// that order.
							for (int i = 0; i < 4; i++)
							{
								var method = (OutgoingEmailMethodType)(1 << i);
								if ((supported & method) != 0)
								{
									list.Add(method);
									names.Add(Localization.Get("OutgoingEmailMethodType." + (int)method));
								}
							}

							// The chosen method replaces the configured one only for this send and
							// is restored in finally, even if Execute throws.
							form.MessageBox(result =>
							{
								var s = Configuration.Instance.Settings;
								var oldMethod = s.OutgoingEmailMethod;
								s.OutgoingEmailMethod = list[result];
								try
								{
									Communication.Execute(entity, PlatformAction.SendEmail, address, null);
								}
								finally
								{
									s.OutgoingEmailMethod = oldMethod;
								}
							}, Localization.Get("Setup.OutgoingEmailMethod"), false, Localization.Get("Cmd.Cancel"), names.ToArray());
							return;
						}
						break;
					case ItemTextBoxKind.Web:
						ac = PlatformAction.BrowseUrl;
						break;
					case ItemTextBoxKind.Phone:
						ac = PlatformAction.Call;
						if(longPress)
						{
							var apps = Renvaren.UI.Platform.Instance.InstalledPhoneApplications;
							// With no installed phone apps, one "Phone" entry with a null value
							// stands in, so the list always has at least one call option.
							if(apps == null || apps.Count == 0)
							{
								apps = new KeyValuePair<string, object>[] { new KeyValuePair<string, object>("Phone", null) };
							}

							// After the loop r equals apps.Count, the index of the SMS option
							// appended last. The dialog callback compares the result with it.
							int r = 0;
							var options = new string[apps.Count + 1];
							foreach(var app in apps) options[r++] = app.Key;
							options[r] = "Cmd.Sms";

							form.MessageBox((int result) =>
							{
								if (result == r)
								{
									Communication.Execute(entity, PlatformAction.SendSMS, address, null);
								}
								else
								{

									Communication.ExecuteCall(entity, address, (string)apps[result].Value);
								}
							}, "Cmd.Action", "Cmd.Cancel", options);
							return;
						}						
						break;
					default:
						return;
				}
				Communication.Execute(entity, ac, address, null);

			}
		}

		/// <summary>
		/// Only the first barcode is used, and results are ignored when there are none or no target
		/// item is set.
		/// </summary>
		void ItemScanCompleted(object sender, ScanCompletedEventArgs args)
		{
			if (args.Barcodes != null && args.Barcodes.Length > 0 && this.m_scanTargetItem != null)
			{
				UsageLogger.LogFeature("IBarcodeScanner", (this.Entity != null) ? this.Entity.EntityName : null, null);
				this.m_scanTargetItem.Value = args.Barcodes[0];
			}
		}

		/// <summary>
		/// By default an item is in error when it is empty; subclasses can override this check.
		/// </summary>
		protected virtual bool CheckItemError(IDetailItem item)
		{
			return IsItemEmpty(item);
		}

		protected void UpdateItemError(IDetailItem item)
		{
			UpdateItemError(item, this.CheckItemError);
		}

		/// <summary>
		/// Only items that validate and are enabled and visible are checked, so others keep
		/// whatever ErrorMessage they had. A failed check sets a localized message with the item
		/// label, and a passing one clears it to null.
		/// </summary>
		public static void UpdateItemError(IDetailItem item, Func<IDetailItem, bool> checkItemError)
		{
			if (item.Validate && item.IsEnabled && item.IsVisible)
			{
				bool error = checkItemError(item);
				item.ErrorMessage = error ? Localization.Format("Alert.FmtFieldNotEmpty", item.Label) : null;
			}
		}

		public event EventHandler<DetailViewItemArgs> DetailViewItemChanged;

		/// <summary>
		/// Only dynamic items are written to the entity. The error is refreshed first, and
		/// non-empty strings are normalized with XmlNormalizeString before TrySetValue.
		/// </summary>
		protected virtual void OnItemChanged(IDetailItem item)
		{
			if (IsDynamicItem(item))
			{
				this.UpdateItemError(item);
				object val = item.Value;
				var text = val as string;
				if (!string.IsNullOrEmpty(text))
				{
					val = HttpUtility.XmlNormalizeString(text);
				}
				Entity.TrySetValue(item.Name, val);
			}
		}

		void detailView_ItemChanged(object sender, DetailViewItemArgs e)
		{
			// The entity is updated before outside subscribers are told, so handlers of
			// DetailViewItemChanged see the new value in the entity.
			this.OnItemChanged(e.Item);
			var evHandler = this.DetailViewItemChanged;
			if (evHandler != null)
			{
				evHandler(sender, e);
			}
		}

		/// <summary>
		/// Returns the first non-empty ErrorMessage across views in view and item order. Errors are
		/// not recomputed here; they come from earlier UpdateItemError calls.
		/// </summary>
		public override string Validate(DynamicEntity entity)
		{
			foreach (IDetailView detailView in DetailViews)
			{
				int n = detailView.Count;
				for (int i = 0; i < n; i++)
				{
					string err = detailView[i].ErrorMessage;
					if (!string.IsNullOrEmpty(err))
					{
						return err;
					}
				}
			}
			return ValidateResultOK;
		}

		public override void Save()
		{
		}

		/// <summary>
		/// Reverses Load: detaches entity, image cache and view handlers, clears each view,
		/// disposes the scanner and any pending GPS request, then restores lookup filters.
		/// </summary>
		protected override void Clear()
		{
			if (this.Entity != null)
			{
				this.Entity.DynamicPropertyChanged -= this.Entity_DynamicPropertyChanged;
			}
			this.RegisterImageCacheEvents(false);

			foreach (IDetailView detailView in DetailViews)
			{
				detailView.ItemChanged -= this.detailView_ItemChanged;
				detailView.TextButtonClick -= detailView_TextButtonClick;
				ClearView(detailView);
			}

			if (this.m_scanner != null)
			{
				this.m_scanner.ScanCompleted -= this.ItemScanCompleted;
				this.m_scanner.Dispose();
				this.m_scanner = null;
			}
			
			if (this.m_gpsRequest != null)
			{
				this.m_gpsRequest.Dispose();
				this.m_gpsRequest = null;
			}

			this.DetailViews.RestoreFilterOnLookups();
		}

		/// <summary>
		/// Pushes the entity's current value into every item with the same name in all views. A
		/// change to transactioncurrencyid reformats money fields. Only non-custom properties mark
		/// the controller dirty.
		/// </summary>
		void Entity_DynamicPropertyChanged(object sender, PropertyChangedEventArgs e)
		{
			string prop = e.PropertyName;
			object val = this.Entity[prop];

			//entity property changed outside, update field
			foreach (IDetailView detailView in DetailViews)
			{
				int n = detailView.Count;
				for (int i = 0; i < n; i++)
				{
					IDetailItem item = detailView[i];
					if (item != null && item.Name == prop)
					{
						item.Value = val;
					}
				}
			}

			if (string.Compare(prop, "transactioncurrencyid", StringComparison.OrdinalIgnoreCase) == 0)
			{
				foreach (IDetailView detailView in DetailViews)
				{
					SetupFields(detailView, this.Entity, true, false);
				}
			}

			if (!Entity.IsCustomProperty(prop))
			{
				this.IsDirty = true;
			}
		}

		/// <summary>
		/// Refreshes every image item whose ImageQuery equals the loaded image's.
		/// </summary>
		void DataImageCache_ImageLoaded(object sender, IDataImageCacheItem image)
		{
			var cache = DataImageCache.Instance;
			foreach (IDetailView detailView in DetailViews)
			{
				int n = detailView.Count;
				for (int i = 0; i < n; i++)
				{
					var item = detailView[i] as IDetailItemImage;
					if (item != null && item.ImageQuery == image.ImageQuery)
					{
						item.Refresh();
					}
				}
			}
		}

		/// <summary>
		/// Redraw is suspended while items are filled and restored in finally, even if an exception
		/// escapes.
		/// </summary>
		public void LoadView(IDetailView detailView, DynamicEntity entity)
		{
			detailView.SetRedraw(false);
			try
			{
				int n = detailView.Count;
				for (int i = 0; i < n; i++)
				{
					var item = detailView[i];

					object val;
					if (IsDynamicItem(item) && entity.TryGetValue(item.Name, out val))
					{
						try
						{
							item.Value = val;
						}
						catch (ArgumentOutOfRangeException)
						{
							var nu = item as IDetailItemNumeric;
							if (nu != null)
							{
								object defVal = null;
								if (!nu.IsNullable)
								{
									defVal = 0;
									if (0 < nu.Minimum)
									{
										defVal = nu.Minimum;
									}
								}
								nu.Value = defVal;
							}
							else
							{
								throw;
							}
						}
					}
					else if (String.IsNullOrEmpty(item.DataMember) && item is IDetailItemImage && item.ItemStyle != null && String.IsNullOrEmpty(item.ItemStyle.ImageQuery))
					{
						// For example, an item named "%logo%" gets the value "logo".
						item.Value = item.Name.Trim('%'); // custom images
					}

					this.UpdateItemError(item);
				}

				// DataSource is assigned only after all items hold their values, and money
				// formatting follows.
				detailView.DataSource = entity;
				SetupFields(detailView, entity, true, false);
			}
			finally
			{
				detailView.SetRedraw(true);
			}
		}

		public static void ClearView(IDetailView detailView)
		{
			detailView.DataSource = null;
			detailView.ClearContents();
		}

		/// <summary>
		/// New entities are checked against Create permission, others against Update. An item is
		/// enabled when its property permission contains that flag, and a permission of None leaves
		/// the item unchanged. Money items must be numeric items, and with no currency reference
		/// they are formatted from a null currency.
		/// </summary>
		public static void SetupFields(IDetailView detailView, MobileCrm.Data.DynamicEntity entity, bool updateCurrency, bool updatePermissions)
		{
			var props = entity.Repository.Properties;

			PropertyPermission perm = (entity.IsNew ? PropertyPermission.Create : PropertyPermission.Update);

			MobileCrm.Data.IReference priceCurrency = null;

			if (updateCurrency)
			{
				priceCurrency = entity.TryGetValue<object>("transactioncurrencyid") as MobileCrm.Data.IReference;
			}

			int n = detailView.Count;
			for (int i = 0; i < n; i++)
			{
				IDetailItem item = detailView[i];
				if (IsDynamicItem(item) && props.TryGetIndex(item.Name, out int index))
				{
					MobileCrm.Data.MetaProperty prop = props[index].MetaProperty;

					if (updateCurrency && prop.Type == CrmType.Money)
					{
						int decimalPlaces;
						string formatting = MobileCrm.Data.CurrencyManager.GetFormatting(priceCurrency, prop, out decimalPlaces);
						var numItem = (IDetailItemNumeric)item;
						numItem.DecimalPlaces = decimalPlaces;
						numItem.DisplayFormat = formatting;
					}

					if (updatePermissions)
					{
						PropertyPermission p = prop.Permission;
						if (p != PropertyPermission.None)
						{
							item.IsEnabled = ((p & perm) != 0);
						}
					}
				}
			}
		}

		public static bool IsDynamicItem(IDetailItem item)
		{
			// An item is dynamic when it has a non-empty name, no DataMember, and a name that does
			// not start with '-'.
			return !string.IsNullOrEmpty(item.Name) && string.IsNullOrEmpty(item.DataMember) && item.Name[0] != '-';
		}

		public static bool IsItemEmpty(IDetailItem item)
		{
			object val = item.Value;

			// Empty means null, the empty string, an empty Guid, DateTime.MinValue or
			// TimeSpan.Zero.
			bool res = (val == null
				|| string.Empty.Equals(val)
				|| Guid.Empty.Equals(val)
				|| DateTime.MinValue.Equals(val)
				|| TimeSpan.Zero.Equals(val));

			if (!res)
			{
				// Only a boxed int of -1 matches here, and it counts as empty only for combo
				// boxes. A reference with an empty Id, or an empty reference list, also counts as
				// empty.
				if ((-1).Equals(val))
				{
					if (item is IDetailItemComboBox)
					{
						res = true;
					}
				}
				else
				{
					var iRef = val as IReference;
					if (iRef != null && iRef.Id == Guid.Empty)
					{
						res = true;
					}
					var collection = val as IList<IReference>;
					if (collection != null && collection.Count == 0)
					{
						res = true;
					}
				}
			}

			return res;
		}

		/// <summary>
		/// Non-null while a location request is pending, which blocks a second request. It is
		/// cleared on completion and disposed in Clear.
		/// </summary>
		IDisposable m_gpsRequest;
		string m_latitudeField;
		string m_longitudeField;

		/// <summary>
		/// The address flag is updated even while a request is pending, so the latest call decides
		/// whether the pending result also updates the address. A null handle means location could
		/// not start.
		/// </summary>
		void UpdateGPS(bool updateAddress)
		{
			m_updateAddressAfterGPS = updateAddress;
			if (m_gpsRequest == null)
			{
				var settings = Configuration.Instance.Settings;
				m_gpsRequest = Platform.GetLocationAsync(() => Form.ShowLocalizedWait("Cmd.UpdateGPS"), GetLocationAsync_Completed, settings.GPSAccuracy, settings.GPSMaxAge);
				if (m_gpsRequest == null)
				{
					this.Form.SayLocalizedText("ErrorGpsInit");
				}
				else
				{
					UsageLogger.LogFeature("UpdateGPS", (this.Entity != null) ? this.Entity.EntityName : null, null);
				}
			}
		}

		/// <summary>
		/// Clears the pending handle first so a new request can start. Coordinates are written only
		/// when the entity allows it, and reverse geocoding runs only without error.
		/// UpdateGPSFromAddress also calls this with a null handle.
		/// </summary>
		void GetLocationAsync_Completed(IDisposable handle, double latitude, double longitude, string error)
		{
			m_gpsRequest = null;
			if (string.IsNullOrEmpty(error))
			{
				if (Entity.CanUpdateLocation(m_latitudeField, m_longitudeField))
				{
					Entity[m_latitudeField] = latitude;
					Entity[m_longitudeField] = longitude;
				}

				if (m_updateAddressAfterGPS)
				{
					this.UpdateAddress(latitude, longitude);
				}
			}
			else
			{
				this.Form.SayText(Localization.Format("Alert.FmtErrorGpsRead", error));
			}
		}

		void UpdateAddress_Completed(object a)
		{
			var address = (OsmAddress)a;
			if (address != null)
			{
				if (address.IsValid && this.Entity != null)
				{
					// UpdateAddressFields takes values by position, so this order, including the
					// empty seventh slot, must be kept.
					string[] values = new string[]
					{
						address.Street,
						address.StreetNumber,
						address.City,
						address.Zip,
						address.StateOrProvice,
						address.Country,
						"",
						address.CountryCode
					};
					Entity.UpdateAddressFields(values);

				}
			}
		}

		/// <summary>
		/// The wait indicator is disposed on the UI thread whatever the outcome. The address is
		/// applied only when there is no exception and a result came back.
		/// </summary>
		void UpdateAddress(double latitude, double longitude)
		{
			var wait = this.Form.ShowLocalizedWait("Cmd.UpdateAddress");
			var form = this.Form;
			OsmService.FindAddressAsync(latitude, longitude, (addr, ex) => {
				form.InvokeOnUIThread(f =>
				{
					((IDisposable)f).Dispose();
				}, wait);
				if (ex == null && addr != null)
					this.Form.InvokeOnUIThread(UpdateAddress_Completed, addr);
			});
		}



		/// <summary>
		/// For both GPS and address updates, parameter 2 asks the user (choice 0 uses the record's
		/// data, others use the current location), 1 uses the record's data, and any other value
		/// uses the device location. When the record has no usable address or coordinates, device
		/// GPS is used directly.
		/// </summary>
		public void ExecuteAddressCommand(string command, int commandParameter)
		{
			Platform.LogUiCommand(command, this);

			if (command == "UpdateGPS")
			{
				var adr = this.Entity.GetAddressForOsm();
				if (adr != null)
				{
					if (commandParameter == 2)
					{
						this.Form.MessageBox(f =>
						{
							if (f == 0)
							{
								UpdateGPSFromAddress(adr);
							}
							else
							{
								UpdateGPS(false);
							}
						}, Localization.Get("Cmd.UpdateAddress"), false, Localization.Get("Cmd.Cancel"), Localization.Get("Cmd.UpdateFromRecordLocation"), Localization.Get("Cmd.UpdateFromCurrentLocation"));
					}
					else if (commandParameter == 1)
					{
						UpdateGPSFromAddress(adr);
					}
					else
					{
						UpdateGPS(false);
					}
				}
				else
				{
					UpdateGPS(false);
				}
			}
			else if (command == "UpdateAddress")
			{
				double lat = SimpleMapController.GetEntityGpsValue(this.Entity, this.m_latitudeField);
				double lon = SimpleMapController.GetEntityGpsValue(this.Entity, this.m_longitudeField);

				if (!double.IsNaN(lat) && !double.IsNaN(lon))
				{
					if (commandParameter == 2)
					{
						this.Form.MessageBox(f =>
						{
							if (f == 0)
							{
								UpdateAddress(lat, lon);
							}
							else
							{
								UpdateGPS(true);
							}
						}, Localization.Get("Cmd.UpdateAddress"), false, Localization.Get("Cmd.Cancel"), Localization.Get("Cmd.UpdateFromRecordLocation"), Localization.Get("Cmd.UpdateFromCurrentLocation"));
					}
					else if (commandParameter == 1)
					{
						UpdateAddress(lat, lon);
					}
					else
					{
						UpdateGPS(true);
					}
				}
				else
				{
					UpdateGPS(true);
				}
			}
			else if (command == "NavigateTo")
			{
				SimpleMapController.NavigateTo(this.Entity, m_latitudeField, m_longitudeField);
			}
			else if (command == "LookupAddress")
			{
				this.LookupAddress();
			}
		}

		/// <summary>
		/// Forward-geocodes the record's address and routes the result through
		/// GetLocationAsync_Completed, passing the exception text as the error.
		/// </summary>
		void UpdateGPSFromAddress(OsmAddress address)
		{
			var wait = this.Form.ShowLocalizedWait("Cmd.UpdateGPS");
			OsmService.FindPositionAsync(address, (p1, p2, ex) =>
			{
				var error = ex != null ? ex.ToString() : null;
				if(this.Form != null) this.Form.InvokeOnUIThread(_ =>
				{
					if(wait!=null) wait.Dispose();
					GetLocationAsync_Completed(null, p1, p2, error);
				}, null);
			});
		}

		/// <summary>
		/// Requires the parent lookup to hold a value, which CanExecuteAddressCommand checks. The
		/// chosen address is loaded online or offline to match the entity and is copied only if the
		/// entity still exists and the form is visible.
		/// </summary>
		void LookupAddress()
		{
			string parentLookup = this.GetAddressParentLookupName();
			var parent = (IReference)Entity[parentLookup];
			string extra = string.Format(CultureInfo.InvariantCulture, AddressLookupFilter, parent.Id);

			LookupForm.SelectEntityDialog(null, null, e =>
			{
				var repo = DynamicRepository.GetInstance(e.EntityName, null);
				repo.LoadInstanceById(Entity.IsOnline, e.Id, (address, ex) =>
				{
					if (Entity != null && Form.Visible)
					{
						if (address != null)
						{
							CopyAddressFrom(address);
							return;
						}
						if (ex != null)
						{
							Form.SayError(ex);
						}
					}
				}, () => Form.ShowLocalizedWait("Msg.Loading"));
			}, extra, false, "customeraddress");
		}

		/// <summary>
		/// Copies each non-null, non-empty property of the address into every dynamic item of the
		/// address view whose name ends with that property's name. For example, "line1" fills an
		/// item named "address1_line1".
		/// </summary>
		void CopyAddressFrom(DynamicEntity address)
		{
			var props = address.Repository.Properties;
			for (int i = 0; i < props.Count; i++)
			{
				string name = props[i].Name;
				var val = address.GetPropertyValue(i, false);
				if (val != null && !string.Empty.Equals(val))
				{
					int n = m_addressView.Count;
					for (int j = 0; j < n; j++)
					{
						IDetailItem item = m_addressView[j];
						if (IsDynamicItem(item) && item.Name.EndsWith(name))
						{
							item.Value = val;
						}
					}
				}
			}
		}

		/// <summary>
		/// Chooses the first Lookup-typed property, else the first one targeting account, else
		/// contact. Returns null when there is no entity or no match.
		/// </summary>
		string GetAddressParentLookupName()
		{
			if (this.Entity != null)
			{
				var props = this.Entity.Meta.Properties;
				var parent = props.FirstOrDefault(a => a.Type == CrmType.Lookup) ?? props.FirstOrDefault(a => a.Targets != null && a.Targets.Contains("account")) ?? props.FirstOrDefault(a => a.Targets != null && a.Targets.Contains("contact"));
				if (parent != null)
				{
					return parent.Name;
				}
			}
			return null;
		}

		/// <summary>
		/// UpdateGPS and UpdateAddress need an enabled address view, location services and entity
		/// permission. NavigateTo needs both stored coordinates to be numbers. LookupAddress also
		/// needs customeraddress metadata with parentid and addressnumber and a filled parent
		/// lookup.
		/// </summary>
		public bool CanExecuteAddressCommand(string command)
		{
			switch (command)
			{
				case "UpdateGPS":
					return (this.m_addressView != null && this.m_addressView.IsEnabled && Platform.UseLocationServices && this.Entity.CanUpdateLocation(this.m_latitudeField, this.m_longitudeField));
				case "UpdateAddress":
					return (this.m_addressView != null && this.m_addressView.IsEnabled && Platform.UseLocationServices && this.Entity.CanUpdateAddress(null));
				case "NavigateTo":
					double lat = SimpleMapController.GetEntityGpsValue(this.Entity, this.m_latitudeField);
					double lon = SimpleMapController.GetEntityGpsValue(this.Entity, this.m_longitudeField);
					return !double.IsNaN(lat) && !double.IsNaN(lon);
				case "LookupAddress":
					if (this.m_addressView != null && this.m_addressView.IsEnabled && Entity.CanUpdateAddress(null))
					{
						var ad = Metadata.TryGetEntity("customeraddress");
						if (ad != null && ad["parentid"] != null && ad["addressnumber"] != null)
						{
							string parentLookupName = GetAddressParentLookupName();
							return parentLookupName != null && Entity[parentLookupName] != null;
						}
					}
					return false;
			}
			return false;
		}

		/// <summary>
		/// Matches exact command names, with case sensitivity.
		/// </summary>
		public static bool IsAddressCommand(FormCommand cmd)
		{
			return (Array.IndexOf(AddressCommands, cmd.Name) >= 0);
		}

	}
}
