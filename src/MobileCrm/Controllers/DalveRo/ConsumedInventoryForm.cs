/*
 * Drives a mobile form that records inventory consumed on an appointment, choosing which fields
 * are shown, required and editable. The choice depends on setup options, the appointment's type,
 * and whether the record is new, processed or non-inventory. Load prepares the entity and views
 * before calling base.Load, then locks or unlocks fields afterwards using the three setup flags it
 * cached. OnDetailViewItemChanged reacts to edits, either swapping between the site-inventory
 * picker and a typed item number or copying stock values into the form. Save refuses a new record
 * that matches an existing unprocessed one, and ExecuteSaveCommand closes the form once saving is
 * handled.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MobileCrm;
using MobileCrm.Controllers.DalveRo;
using MobileCrm.Data;
using MobileCrm.Data.FetchXml;
using MobileCrm.Model;
using MobileCrm.UI;
using MobileCrm.Util;
using Renvaren.UI;

namespace MobileCrm.Controllers.DalveRo
{
	/// <summary>
	/// Every lookup goes through DetailViews[0], so all fields handled here live in the first
	/// detail view.
	/// </summary>
	public class ConsumedInventoryForm : DynamicEntityForm<consumedinventory>
	{
		/// <summary>
		/// These three flags are read from setup options in Load, defaulting to true, and reused
		/// after base.Load to decide which fields can be edited.
		/// </summary>
		private bool _showInventoryCost;

		private bool _showInventoryPrice;

		private bool _useNonInventoryItems;

		/// <summary>
		/// The name of the non-inventory checkbox item; the change handler matches the same literal
		/// "noninventory".
		/// </summary>
		private const string _NonInventoryCheckBox = "noninventory";

		public ConsumedInventoryForm()
		{
		}

		public DynamicEntityList ConsumedInventoryList
		{
			get;
			set;
		}

		/// <summary>
		/// Applies the fixed layout; Load later changes visibility and validation per record.
		/// </summary>
		protected override void Initialize()
		{
			base.Initialize();
			base.Form.Caption = Localization.Get("consumedinventory.caption");
			base.DetailViews[0]["transactiondate"].IsEnabled = true;
			base.DetailViews[0]["transactiondate"].MakeFieldRequired();
			base.DetailViews[0]["transactiondate"].Validate = true;
			((IDetailItemDateTime)base.DetailViews[0]["transactiondate"]).Parts = ItemDateTimeParts.DateOnly;
			base.DetailViews[0]["transactiondate"].IsNullable = false;
			base.DetailViews[0]["costcodeid"].IsEnabled = false;
			base.DetailViews[0]["itemnumber"].IsVisible = false;
			IDetailItemNumeric item = (IDetailItemNumeric)base.DetailViews[0]["quantity"];
			item.Increment = 1;
			item.UpDownVisible = true;
			item.Validate = true;
			item.DecimalPlaces = 2;
			IDetailItemNumeric unitCostItem = (IDetailItemNumeric)base.DetailViews[0]["unitcost"];
			// The decimal constructor gives 25 scaled by 10^-2, so the up/down buttons step unit
			// cost by 0.25.
			unitCostItem.Increment = new decimal(25, 0, 0, false, 2);
			unitCostItem.UpDownVisible = true;
			unitCostItem.DecimalPlaces = 2;
			IDetailItemNumeric listPriceItem = (IDetailItemNumeric)base.DetailViews[0]["listprice"];
			listPriceItem.Increment = new decimal(25, 0, 0, false, 2);
			listPriceItem.UpDownVisible = true;
			// Mirrors the maximum into the minimum so list price may go negative, e.g. a Maximum
			// of 1000 gives a Minimum of -1000. Negative prices are then rejected per item type in
			// OnDetailViewItemChanged.
			listPriceItem.Minimum = listPriceItem.Maximum * (decimal)(-1);
			listPriceItem.DecimalPlaces = 2;
			((IDetailItemTextBox)base.DetailViews[0]["itemdescription"]).NumberOfLines = 3;
		}

		protected override void Load(Dictionary<string, object> options)
		{
			int defaultQuantity = 1;
			base.DisposeOnClose = true;
			// Without an appointment target, none of the setup below runs and the base load is
			// used as is.
			appointment target = base.Relationship.Target as appointment;
			if (target == null)
			{
				base.Load(options);
				return;
			}
			// The entity is loaded from options first, so IsNew and itemnumber reflect any passed
			// values.
			DyanmicEntityFormHelper.LoadEntity(base.Entity, options);
			if (base.Entity.IsNew && !string.IsNullOrWhiteSpace(base.Entity.itemnumber))
			{
				// A new record that arrives with an item number gets its stock link, cost and
				// price resolved, or is marked non-inventory.
				this.SetSiteInventoryId();
			}
			this._useNonInventoryItems = SetupOptionLookup.GetSetupOptionValue<bool>("UseNonInventoryItems", true);
			this._showInventoryCost = SetupOptionLookup.GetSetupOptionValue<bool>("ShowInventoryCost", true);
			this._showInventoryPrice = SetupOptionLookup.GetSetupOptionValue<bool>("ShowInventoryPrice", true);
			base.DetailViews[0][ConsumedInventoryForm._NonInventoryCheckBox].IsVisible = this._useNonInventoryItems;
			base.DetailViews[0]["appointmentid"].IsEnabled = false;
			base.DetailViews[0]["unitcost"].IsVisible = this._showInventoryCost;
			base.DetailViews[0]["unitcost"].Validate = this._showInventoryCost;
			base.DetailViews[0]["listprice"].IsVisible = this._showInventoryPrice;
			base.DetailViews[0]["listprice"].Validate = this._showInventoryPrice;
			// jobcostcodeid borrows costcodeid's label; the branches below make only one of the
			// two visible.
			base.DetailViews[0]["jobcostcodeid"].Label = base.DetailViews[0]["costcodeid"].Label;
			int? nullable = target.gpappointmenttype;
			// This is true only when the type is 1; a null type takes the else branch.
			if ((nullable.GetValueOrDefault() != 1 ? false : nullable.HasValue))
			{
				servicecall serviceCall = DynamicEntity.LoadByPK<servicecall>("servicecall", target.servicecallid.Id);
				string localization = Localization.Get("PendingString");
				// Asks whether the service call has any task whose equipment id is set and is not
				// the localized pending text; the equipment field is shown only then.
				Fetch taskFetch = new Fetch("task");
				taskFetch.Entity.AddAttribute("id", false);
				taskFetch.Entity.Filter.Where("gpservicecallid", serviceCall.gpservicecallid);
				taskFetch.Entity.Filter.Where("gpequipmentid", "ne", localization);
				taskFetch.Entity.Filter.Where("gpequipmentid", "not-null", (object)null);
				bool hasEquipmentTasks = DynamicRepository.ExecuteFetch<task>(taskFetch, false).Any<task>();
				base.DetailViews[0]["equipmentid"].IsVisible = hasEquipmentTasks;
				base.DetailViews[0]["costcodeid"].IsVisible = true;
				base.DetailViews[0]["costcodeid"].Validate = true;
				base.DetailViews[0]["jobcostcodeid"].IsVisible = false;
				base.DetailViews[0]["jobcostcodeid"].Validate = false;
			}
			else
			{
				base.DetailViews[0]["equipmentid"].IsVisible = false;
				base.DetailViews[0]["costcodeid"].IsVisible = false;
				base.DetailViews[0]["costcodeid"].Validate = false;
				base.DetailViews[0]["jobcostcodeid"].IsVisible = true;
				base.DetailViews[0]["jobcostcodeid"].Validate = true;
			}
			if (base.Entity.IsNew)
			{
				base.Entity.gptechnicianid = AppSettings.Instance.GPTechnicianId;
				nullable = target.gpappointmenttype;
				if ((nullable.GetValueOrDefault() != 1 ? false : nullable.HasValue))
				{
					// A type 1 appointment gets indicator 3 and any other gets 2. Save reads 2 to
					// add the job cost code to its duplicate filter.
					base.Entity.productindicator = new int?(3);
					costcode costCodeByCode = costcode.GetCostCodeByCode(2);
					// The cost code is locked only when code 2 is found; otherwise it stays
					// editable.
					if (costCodeByCode != null)
					{
						base.Entity.costcodeid = costCodeByCode;
						base.DetailViews[0]["costcodeid"].IsEnabled = false;
					}
					// With no options, the appointment and site-inventory handlers are not
					// attached. When options are present they must hold "itemnumber", or the
					// dictionary indexer throws.
					if (options != null)
					{
						// The appointment can be changed only when the service call has more than
						// one appointment.
						base.DetailViews[0]["appointmentid"].IsEnabled = servicecall.GetAppointments(target.servicecallid.Id).Count<appointment>() > 1;
						((IDetailItemLink)base.DetailViews[0]["appointmentid"]).Handler = new AppointmentHandler(base.DetailViews[0], (IDetailItemLink)(base.DetailViews[0]["appointmentid"]), base.Relationship.Target);
						taskmaterial taskmaterial = DynamicEntity.CreateNew<taskmaterial>();
						taskmaterial.itemnumber = Convert.ToString(options["itemnumber"]);
						((IDetailItemLink)base.DetailViews[0]["siteinventoryid"]).Handler = new SiteInventoryHandler(base.DetailViews[0], (IDetailItemLink)(base.DetailViews[0]["siteinventoryid"]), taskmaterial);
					}
				}
				else
				{
					base.Entity.productindicator = new int?(2);
					base.Entity.jobnumber = target.gpjobnumber;
					((IDetailItemLink)base.DetailViews[0]["jobcostcodeid"]).Handler = new ChangeOrderCostCodeHandler(base.DetailViews[0], (IDetailItemLink)(base.DetailViews[0]["jobcostcodeid"]));
				}
				base.Entity.transactiondate = new DateTime?(DateTime.Now);
				// Non-inventory mode needs both the setup option and the entity flag; with the
				// option off, bValue is false even if entity.noninventory is true.
				bool bValue = (!this._useNonInventoryItems ? false : base.Entity.noninventory);
				base.DetailViews[0]["siteinventoryid"].IsVisible = !bValue;
				base.DetailViews[0]["itemnumber"].IsVisible = bValue;
				// Exactly one of picker and item number is required, matching whichever is
				// visible.
				if (!bValue)
				{
					base.DetailViews[0]["siteinventoryid"].MakeFieldRequired();
					base.DetailViews[0]["itemnumber"].MakeFieldNotRequired();
				}
				else
				{
					base.DetailViews[0]["siteinventoryid"].MakeFieldNotRequired();
					base.DetailViews[0]["itemnumber"].MakeFieldRequired();
				}
				// Defaults fill only missing values, so values passed through options survive:
				// quantity 1, cost 0 and price 0.
				if (!base.Entity.quantity.HasValue)
				{
					base.Entity.quantity = new decimal?(defaultQuantity);
				}
				if (!base.Entity.unitcost.HasValue)
				{
					base.Entity.unitcost = new decimal?(new decimal());
				}
				if (!base.Entity.listprice.HasValue)
				{
					base.Entity.listprice = new decimal?(new decimal());
				}
				base.Entity.isprocessed = false;
				// Marking the record dirty makes a new record count as needing a save even if the
				// user changes nothing.
				base.Entity.IsDirty = true;
			}
			else if (this._useNonInventoryItems)
			{
				// For an existing record, non-inventory is derived from whether its site inventory
				// loads with a non-empty id, not from the stored flag.
				siteinventory siteInventory = null;
				if (base.Entity.siteinventoryid != null)
				{
					siteInventory = DynamicEntity.LoadByPK<siteinventory>("siteinventory", base.Entity.siteinventoryid.Id);
				}
				if (siteInventory != null && !(siteInventory.id == Guid.Empty))
				{
					base.Entity.noninventory = false;
					nullable = siteInventory.itemtype;
					base.Entity.itemType = nullable.Value;
					base.DetailViews[0][ConsumedInventoryForm._NonInventoryCheckBox].Value = false;
					base.DetailViews[0]["siteinventoryid"].IsVisible = true;
					base.DetailViews[0]["siteinventoryid"].Validate = true;
					base.DetailViews[0]["siteinventoryid"].ErrorMessage = null;
					base.DetailViews[0]["itemnumber"].IsVisible = false;
				}
				else
				{
					base.Entity.noninventory = true;
					base.Entity.itemType = 0;
					((IDetailItemCheckBox)base.DetailViews[0][ConsumedInventoryForm._NonInventoryCheckBox]).Value = true;
					base.DetailViews[0]["siteinventoryid"].IsVisible = false;
					base.DetailViews[0]["siteinventoryid"].Validate = false;
					base.DetailViews[0]["siteinventoryid"].ErrorMessage = null;
					base.DetailViews[0]["itemnumber"].IsVisible = true;
				}
			}
			// base.Load runs only after the entity and views are prepared above.
			base.Load(options);
			if (base.Entity.IsNew)
			{
				nullable = target.gpappointmenttype;
				// The cost code lock is set again after base.Load, so it is the state the form
				// ends with.
				if ((nullable.GetValueOrDefault() != 1 ? false : nullable.HasValue))
				{
					base.DetailViews[0]["costcodeid"].IsEnabled = false;
				}
			}
			// A processed record becomes read-only: each visible item is disabled, and the return
			// skips the enabling below.
			if (Convert.ToBoolean(base.Entity.isprocessed))
			{
				for (int i = 0; i < base.DetailViews[0].Count; i++)
				{
					if (base.DetailViews[0][i].IsVisible)
					{
						base.DetailViews[0][i].IsEnabled = false;
					}
				}
				return;
			}
			base.DetailViews[0]["transactiondate"].IsEnabled = true;
			base.DetailViews[0][ConsumedInventoryForm._NonInventoryCheckBox].IsEnabled = this._useNonInventoryItems;
			// Serialized stock, where gpserialnumber is set, locks quantity. If the linked record
			// fails to load, quantity's enabled state is left as it was.
			if (base.Entity.siteinventoryid != null)
			{
				siteinventory siteInventory = DynamicEntity.LoadByPK<siteinventory>("siteinventory", base.Entity.siteinventoryid.Id);
				if (siteInventory != null)
				{
					if (siteInventory.gpserialnumber != null)
					{
						base.DetailViews[0]["quantity"].IsEnabled = false;
					}
					else
					{
						base.DetailViews[0]["quantity"].IsEnabled = true;
					}
				}
			}
			else
			{
				base.DetailViews[0]["quantity"].IsEnabled = true;
			}
			base.DetailViews[0]["unitcost"].IsEnabled = this._showInventoryCost;
			base.DetailViews[0]["listprice"].IsEnabled = this._showInventoryPrice;
			base.DetailViews[0]["itemdescription"].IsEnabled = true;
			base.DetailViews[0]["jobcostcodeid"].IsEnabled = true;
			// Only the entry field matching the entity's non-inventory flag is enabled.
			if (!base.Entity.noninventory)
			{
				base.DetailViews[0]["siteinventoryid"].IsEnabled = true;
				return;
			}
			base.DetailViews[0]["itemnumber"].IsEnabled = true;
		}

		/// <summary>
		/// Resolves the item number to site inventory. With no match the record becomes
		/// non-inventory and is named "Non-inventory", which Save also treats as non-inventory.
		/// Otherwise the first match is linked, and its cost, price and type are copied.
		/// </summary>
		private void SetSiteInventoryId()
		{
			List<siteinventory> siteInventories = siteinventory.GetSiteInventoriesByItemNumber(base.Entity.itemnumber).ToList<siteinventory>();
			int count = siteInventories.Count<siteinventory>();
			if (count == 0)
			{
				base.Entity.name = "Non-inventory";
				base.Entity.noninventory = true;
				return;
			}
			if (count >= 1)
			{
				siteinventory firstInventory = siteInventories.First<siteinventory>();
				base.Entity.siteinventoryid = firstInventory;
				base.Entity.unitcost = firstInventory.unitcost;
				base.Entity.listprice = firstInventory.listprice;
				base.Entity.itemType = firstInventory.itemtype.Value;
			}
		}

		/// <summary>
		/// The base handler runs first; then the item's name picks the reaction.
		/// </summary>
		protected override void OnDetailViewItemChanged(IDetailItem item)
		{
			string name;
			base.OnDetailViewItemChanged(item);
			if (item != null)
			{
				name = item.Name;
				if (name == null)
				{
					return;
				}
				string itemName = name;
				if (itemName != null)
				{
					switch (itemName)
					{
						case "":
						case "noninventory":
						{
							// Changes raised while loading are ignored, so values Load set are not
							// wiped.
							if (!base.IsLoaded)
							{
								return;
							}
							// Toggling clears the item fields. For example, checking the box
							// resets quantity to 1, cost and price to 0, and sets the unit of
							// measure named "Each".
							base.DetailViews[0]["siteinventoryid"].Value = null;
							base.DetailViews[0]["quantity"].Value = 1;
							base.DetailViews[0]["unitcost"].Value = 0;
							base.DetailViews[0]["listprice"].Value = 0;
							base.DetailViews[0]["itemnumber"].Value = null;
							base.DetailViews[0]["itemdescription"].Value = string.Empty;
							base.Entity.unitofmeasureid = null;
							if (!Convert.ToBoolean(item.Value))
							{
								base.DetailViews[0]["siteinventoryid"].IsVisible = true;
								base.DetailViews[0]["siteinventoryid"].MakeFieldRequired();
								base.DetailViews[0]["itemnumber"].IsVisible = false;
								base.DetailViews[0]["itemnumber"].IsEnabled = false;
								base.DetailViews[0]["itemnumber"].MakeFieldNotRequired();
							}
							else
							{
								base.Entity.name = "Non-inventory";
								base.DetailViews[0]["siteinventoryid"].IsVisible = false;
								base.DetailViews[0]["siteinventoryid"].MakeFieldNotRequired();
								base.DetailViews[0]["itemnumber"].IsVisible = true;
								base.DetailViews[0]["itemnumber"].IsEnabled = true;
								base.DetailViews[0]["itemnumber"].MakeFieldRequired();
								base.Entity.unitofmeasureid = unitofmeasure.GetUnitOfMeasureByName("Each");
							}
							break;
						}
						case "itemnumber":
						{
							// Forces the item number to upper case, assigning only when the value
							// differs, so an already upper-case value is left untouched.
							if (item.Value != null && Convert.ToString(item.Value) != Convert.ToString(item.Value).ToUpper())
							{
								item.Value = Convert.ToString(item.Value).ToUpper();
							}
							break;
						}
						default:
						{
							if (itemName == "siteinventoryid")
							{
								if (item.Value == null)
								{
									return;
								}
								siteinventory siteInventory = DynamicEntity.LoadByPK<siteinventory>("siteinventory", base.Entity.siteinventoryid.Id);
								// Stock values are copied only after load, so a stored record's
								// own quantity, cost and price are kept while the form opens.
								if (siteInventory != null && base.IsLoaded)
								{
									base.Entity.name = siteInventory.name;
									base.DetailViews[0]["quantity"].Value = 1;
									base.DetailViews[0]["unitcost"].Value = siteInventory.unitcost;
									base.DetailViews[0]["listprice"].Value = siteInventory.listprice;
									base.DetailViews[0]["itemdescription"].Value = siteInventory.description;
									base.Entity.itemnumber = siteInventory.itemnumber;
									base.Entity.itemType = siteInventory.itemtype.Value;
									if (siteInventory.unitofmeasureid != null)
									{
										base.Entity.unitofmeasureid = DynamicEntity.LoadByPK<unitofmeasure>("unitofmeasure", siteInventory.unitofmeasureid.Id);
									}
									if (siteInventory.gpserialnumber != null)
									{
										base.DetailViews[0]["quantity"].IsEnabled = false;
									}
									else
									{
										base.DetailViews[0]["quantity"].IsEnabled = true;
									}
								}
							}
							else if (itemName == "quantity")
							{
								// A zero quantity, such as 0.00, is flagged with a localized error
								// naming the field.
								if (Convert.ToDecimal(item.Value) == decimal.Zero)
								{
									item.Validate = true;
									item.ErrorMessage = Localization.Format("Alert.FmtFieldNotZero", new object[] { base.DetailViews[0]["quantity"].Label });
								}
							}
							else if (itemName == "listprice")
							{
								// Negative list prices are rejected only for item types 1, 2 and
								// 3; any other type, such as the 0 Load gives non-inventory
								// records, may keep a negative price.
								if (Convert.ToDecimal(item.Value) < decimal.Zero && (base.Entity.itemType.Equals(1) || base.Entity.itemType.Equals(2) || base.Entity.itemType.Equals(3)))
								{
									item.Validate = true;
									item.ErrorMessage = Localization.Format("Alert.FmtFieldListPriceNotLessThanZero", new object[] { base.DetailViews[0]["listprice"].Label });
								}
							}
							break;
						}
					}
				}
			}
		}

		/// <summary>
		/// Skips the base reaction until an entity instance exists.
		/// </summary>
		protected override void OnSelectedViewChanged()
		{
			if (this.EntityInstance == null)
			{
				return;
			}
			base.OnSelectedViewChanged();
		}

		/// <summary>
		/// Only new records are checked for duplicates; edits pass straight to base.Save.
		/// </summary>
		protected override void Save(Action continueWith)
		{
			if (base.Entity.IsNew)
			{
				// A duplicate means an unprocessed record with the same appointment, the same
				// equipment when it is set, and the same item. The item is compared by number for
				// non-inventory and by site inventory otherwise. The description must match too,
				// and so must the job cost code when the indicator is 2.
				Fetch duplicateFetch = new Fetch("consumedinventory");
				duplicateFetch.Entity.AddAttributes();
				duplicateFetch.Entity.Filter.Where("isprocessed", false);
				duplicateFetch.Entity.Filter.Where("appointmentid", base.Entity.appointmentid.Id);
				if (base.Entity.equipmentid != null)
				{
					duplicateFetch.Entity.Filter.Where("equipmentid", base.Entity.equipmentid.Id);
				}
				siteinventory siteInventory = null;
				// An empty name is built from the stock record. For example, item "ABC" with
				// serial "S1" at site "MAIN" gives "ABC - S1 - MAIN", and without a serial it
				// gives "ABC - MAIN". With no stock record the name is just the item number.
				if (string.IsNullOrEmpty(base.Entity.name))
				{
					siteInventory = DynamicEntity.LoadByPK<siteinventory>("siteinventory", base.Entity.siteinventoryid.Id);
					if (siteInventory == null)
					{
						base.Entity.name = base.Entity.itemnumber;
					}
					else if (string.IsNullOrEmpty(siteInventory.gpserialnumber))
					{
						base.Entity.name = string.Format("{0} - {1}", base.Entity.itemnumber, siteInventory.gpsiteid);
					}
					else
					{
						base.Entity.name = string.Format("{0} - {1} - {2}", base.Entity.itemnumber, siteInventory.gpserialnumber, siteInventory.gpsiteid);
					}
				}
				// The name "Non-inventory" counts as non-inventory even if the flag is false.
				if ((base.Entity.name == "Non-inventory" ? true : base.Entity.noninventory))
				{
					duplicateFetch.Entity.Filter.Where("itemnumber", base.DetailViews[0]["itemnumber"].Value.ToString());
				}
				else
				{
					duplicateFetch.Entity.Filter.Where("siteinventoryid", base.Entity.siteinventoryid.Id);
				}
				duplicateFetch.Entity.Filter.Where("itemdescription", base.Entity.itemdescription);
				int? nullable = base.Entity.productindicator;
				if ((nullable.GetValueOrDefault() != 2 ? false : nullable.HasValue))
				{
					duplicateFetch.Entity.Filter.Where("jobcostcodeid", base.Entity.jobcostcodeid);
				}
				// Any match shows a message and returns without calling base.Save, so continueWith
				// is not run.
				if (
					(from c in DynamicRepository.ExecuteFetch<consumedinventory>(duplicateFetch, true)
					orderby c.itemnumber
					select c).ToList<consumedinventory>().Count<consumedinventory>() > 0)
				{
					FormExtensions.SayText(base.Form, Localization.Get("Alert.ConsumedInventoryDuplicate"));
					return;
				}
			}
			base.Save(continueWith);
		}

		/// <summary>
		/// Existing records save and close through SaveAndClose. For new records, the callback
		/// passed to TrySave clears IsDirty, raises OnEntityStateChanged and then closes the form.
		/// </summary>
		protected override void ExecuteSaveCommand()
		{
			if (!this.EntityInstance.IsNew)
			{
				base.SaveAndClose(this.NeedSave(true));
				return;
			}
			this.TrySave(true, () => {
				this.IsDirty = false;
				this.OnEntityStateChanged();
				base.Form.Close();
			});
		}
	}
}
