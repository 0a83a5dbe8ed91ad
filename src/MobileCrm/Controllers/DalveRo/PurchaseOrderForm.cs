/*
 * Edits one purchase order detail line linked to an appointment or a service call. Initialize sets
 * up the field editors. Load reads setup options and whether any site inventory exists, fills
 * defaults for a new line, and then sets which fields are shown and enabled.
 * OnDetailViewItemChanged handles edits: it switches between paired fields (vendor lookup or typed
 * vendor name, inventory item or non-inventory item number, technician site or manual site),
 * copies inventory values, recomputes extended cost and refreshes required-field errors. TrySave
 * finds or creates the parent purchaseorder and assigns a line number before the base save, while
 * GetNextPONumber keeps its per-minute sequence in shared Globals fields.
 */
using System;
using System.Collections.Generic;
using Renvaren.UI;
using System.Linq;
using MobileCrm.Data;
using MobileCrm.Data.FetchXml;
using MobileCrm.Data.Synchronization;
using MobileCrm.Model;
using MobileCrm.UI;
using MobileCrm.Util;

namespace MobileCrm.Controllers.DalveRo
{
    public class PurchaseOrderForm : DynamicEntityForm<purchaseorderdetail>
    {
        /// <summary>
        /// Set by HasSiteInventory at the start of Load; decides whether the technician site lookup
        /// or the plain site id is offered.
        /// </summary>
        private bool _hasSiteInventory;
        /// <summary>
        /// Setup option that shows or hides the non-inventory toggle.
        /// </summary>
        private bool _useNonInventoryItems;
        /// <summary>
        /// True when an unknown vendor id is configured or the line has no appointment; only then
        /// can the unknown-vendor toggle be used.
        /// </summary>
        private bool _useUnknownVendorId;
        /// <summary>
        /// When true the vendor fields stay read-only; set for lines added to an existing order and
        /// for processed lines.
        /// </summary>
        private bool _lockVendor;
        /// <summary>
        /// Set to !Entity.IsNew in Load, so only new lines can flip the unknown-vendor toggle.
        /// </summary>
        private bool _disableUnkownVendor;
        /// <summary>
        /// Written as gpvendorid by CreatePurchaseOrder when the unknown-vendor toggle is on; a
        /// blank value hides that toggle in Load.
        /// </summary>
        private string _unknownVendorId;
        /// <summary>
        /// Read once in Initialize; Load uses it to pick the starting site for a new line.
        /// </summary>
        private string _defaultSite;

        private const string EXTENDED_COST = "extendedcost";
        /// <summary>
        /// Names of the checkbox items that the switch statements below compare against item.Name.
        /// </summary>
        private const string UNKNOWN_VENDOR = "unknownvendor";
        private const string MANUAL_SITE = "manualsite";
        private const string NON_INVENTORY = "noninventory";
        
        /// <summary>
        /// Determines whether purchase order detail
        /// is a new line
        /// </summary>
        public bool IsNewLine { get; set; }
        /// <summary>
        /// Gets or sets the po number for 
        /// a new purchase order detail line
        /// </summary>
        public string PONumberForNewLine { get; set; }

        /// <summary>
        /// Configures the first detail view's editors before any entity is shown. The transaction
        /// date is date-only and cannot be null. Quantity spins from 1 upward in steps of 1. Unit
        /// cost spins from zero in steps of 0.25. The PO number is capped at 17 characters.
        /// Extended cost is read-only because CalculateExtendedCost fills it. Site and cost code
        /// are marked required.
        /// </summary>
        protected override void Initialize()
        {
            base.Initialize();

            IDetailItemDateTime itemDate = DetailViews[0]["transactiondate"] as IDetailItemDateTime;
            itemDate.Parts = ItemDateTimeParts.DatePart;
            itemDate.IsNullable = false;

            IDetailItemNumeric itemQuantity = DetailViews[0]["quantity"] as IDetailItemNumeric;
            itemQuantity.UpDownVisible = true;
            itemQuantity.Increment = 1;
            itemQuantity.Minimum = 1;

            IDetailItemNumeric itemUnitCost = DetailViews[0]["unitcost"] as IDetailItemNumeric;
            itemUnitCost.UpDownVisible = true;
            itemUnitCost.Increment = 0.25M;
            itemUnitCost.Minimum = 0.0M;

            DetailViews[0]["siteid"].MakeFieldRequired();
            DetailViews[0]["costcodeid"].MakeFieldRequired();

            IDetailItemTextBox itemGpPurchaseOrderNumber = DetailViews[0]["gppurchaseordernumber"] as IDetailItemTextBox;
            itemGpPurchaseOrderNumber.MaxLength = 17;

            DetailViews[0]["extendedcost"].IsEnabled = false;
            // Loaded here rather than in Load so the value is ready when Load fills a new line's
            // site.
            _defaultSite = SetupOptionLookup.GetSetupOptionValue("DefaultSite", string.Empty);
        }

        /// <summary>
        /// Runs the sync filter defined for siteinventory, asking only for the id column, just to
        /// learn whether any row exists on the device.
        /// </summary>
        private void HasSiteInventory()
        {
            Fetch fetch = new SyncFilter(Configuration.Instance).GetFilter("siteinventory");
            fetch.Entity.AddAttribute("id", false);
            _hasSiteInventory = DynamicRepository.ExecuteFetch(fetch).Any();
        }

        /// <summary>
        /// Default values are written to Entity before base.Load; item visibility, enabled state
        /// and values are set after it. IsDirty is cleared at the end, because
        /// OnDetailViewItemChanged sets it on any change once IsLoaded is true.
        /// </summary>
        protected override void Load(Dictionary<string, object> options)
        {
            // Must run first: several visibility rules below read _hasSiteInventory.
            HasSiteInventory();
            
            // Processed lines have their vendor, site, item and cost fields locked; unprocessed
            // lines have them marked required instead.
            if (Entity.isprocessed)
            {
                DetailViews[0]["gpvendorname"].IsEnabled = false;
                DetailViews[0]["techniciansiteid"].IsEnabled = false;
                DetailViews[0]["vendorid"].IsEnabled = false;
                DetailViews[0]["siteinventoryid"].IsEnabled = false;
                DetailViews[0]["itemnumber"].IsEnabled = false;
                DetailViews[0]["unitofmeasureid"].IsEnabled = false;
                DetailViews[0]["unitcost"].IsEnabled = false;
                DetailViews[0]["costcodeid"].IsEnabled = false;
            }
            else
            {
                DetailViews[0]["gpvendorname"].MakeFieldRequired();
                DetailViews[0]["techniciansiteid"].MakeFieldRequired();
                DetailViews[0]["vendorid"].MakeFieldRequired();
                DetailViews[0]["itemnumber"].MakeFieldRequired();
                DetailViews[0]["unitofmeasureid"].MakeFieldRequired();
                DetailViews[0]["unitcost"].MakeFieldRequired();
            }

            // An appointment target supplies the appointment and its service call. Any other
            // target is loaded as a servicecall, and Globals.CurrentAppointment fills the
            // appointment fields. If that load returns null, the links are left as they were.
            if (Relationship.Target is appointment)
            {
                Entity.appointmentid = Relationship.Target;
                Entity.gpappointmentid = (Relationship.Target as appointment).gpappointmentid;
                Entity.servicecallid = (Relationship.Target as appointment).servicecallid;
            }
            else
            {
                servicecall servicecall = DynamicEntity.LoadByPK<servicecall>("servicecall", Relationship.Target.Id);
                if (servicecall != null)
                {
                    Entity.appointmentid = Globals.CurrentAppointment;
                    Entity.gpappointmentid = Globals.CurrentAppointment.gpappointmentid;
                    Entity.servicecallid = servicecall;                   
                }
            }

            _useNonInventoryItems = SetupOptionLookup.GetSetupOptionValue("UseNonInventoryItems", true);

            _lockVendor = IsNewLine || Entity.isprocessed;
            _disableUnkownVendor = !Entity.IsNew;
            _unknownVendorId = SetupOptionLookup.GetSetupOptionValue("UnknownVendorId", string.Empty);
            // The unknown-vendor option is usable when an id is configured, or when the line is
            // not tied to an appointment.
            _useUnknownVendorId = !string.IsNullOrEmpty(_unknownVendorId) || Entity.appointmentid == null;

            bool autogen = SetupOptionLookup.GetSetupOptionValue("AutoGeneratePurchaseOrderNumbers", true);

            DetailViews[0]["servicecallid"].IsEnabled = false;
            DetailViews[0][NON_INVENTORY].IsVisible = _useNonInventoryItems;
            DetailViews[0][NON_INVENTORY].IsEnabled = _useNonInventoryItems;
            DetailViews[0]["techniciansiteid"].IsVisible = _hasSiteInventory;
            // With site inventory, the technician site lookup is shown unless manual site is on.
            // Without it, only the plain site id is shown. Of the two techniciansiteid
            // assignments, the later one decides.
            DetailViews[0]["siteid"].IsVisible = Entity.manualsite || !_hasSiteInventory;            
            DetailViews[0]["techniciansiteid"].IsVisible = !Entity.manualsite && _hasSiteInventory;

            if (IsNewLine)
            {
                // A line added to an existing order takes its parent from the PO number passed in.
                Entity.purchaseorderid = purchaseorder.GetPurchaseOrderByNumber(PONumberForNewLine);
            }
            
            if (Entity.IsNew)
            {
                // With autogeneration, the number comes from GetNextPONumber. Otherwise the field
                // starts with the DefaultPONumberPrefix setup value, and it is enabled for typing
                // later in Load.
                if (autogen)
                {
                    Entity["gppurchaseordernumber"] = IsNewLine ? PONumberForNewLine : GetNextPONumber();
                }
                else
                {
                    Entity["gppurchaseordernumber"] = IsNewLine ? PONumberForNewLine : SetupOptionLookup.GetSetupOptionValue("DefaultPONumberPrefix", "");
                    _lockVendor = IsNewLine;
                }
                
                // The cost code defaults to the hardware code; when one is found, the field no
                // longer needs to be marked required.
                Entity["costcodeid"] = costcode.GetCostCodeByCode(ServiceTypeCode.HardWare);
                if (Entity["costcodeid"] != null)
                {
                    DetailViews[0]["costcodeid"].MakeFieldNotRequired();
                }
                // If the technician owns a site with the default site id, the lookup gets it and
                // siteid stays empty. Otherwise siteid gets the default id directly. Example:
                // default "MAIN" with no matching technician site gives techniciansiteid null and
                // siteid "MAIN".
                var site = FetchTechnicianSiteId(_defaultSite);
                Entity["techniciansiteid"] = site;
                Entity["siteid"] = site == null ? _defaultSite : string.Empty;
                Entity["unitofmeasureid"] = unitofmeasure.GetDefaultUnitOfMeasure();
                Entity["transactiondate"] = DateTime.Now.Date;
                Entity["quantity"] = 1;
                Entity["unitcost"] = 0;
                // Mirrors the PO number; TrySave copies it again in case the number was edited.
                Entity["name"] = Entity["gppurchaseordernumber"]; 
            }
            
            base.Load(options);                      
            // The second operand can be true only when the first one is, so the item number shows
            // just for lines that are not new.
            DetailViews[0]["itemnumber"].IsVisible = !Entity.IsNew || (!Entity.IsNew && _useNonInventoryItems);
            DetailViews[0]["gppurchaseordernumber"].IsEnabled = !autogen && !IsNewLine && Entity.IsNew;

            var vendorId = DetailViews[0]["vendorid"] as IDetailItemLink;
            if (vendorId != null)
            {
                vendorId.IsEnabled = !_lockVendor;
                // Replaces the vendor link handler with an ItemReferenceLink limited to the vendor
                // entity; it is required when the item is not nullable.
                vendorId.Handler = new ItemReferenceLink(DetailViews[0], vendorId, !vendorId.IsNullable, new[] { "vendor" });
            }

            // Editable only for a new, unlocked line where unknown vendors are allowed. The
            // visibility set here is replaced further down for the final state.
            DetailViews[0][UNKNOWN_VENDOR].IsEnabled = !_lockVendor && !_disableUnkownVendor && _useUnknownVendorId;
            DetailViews[0][UNKNOWN_VENDOR].IsVisible = !string.IsNullOrWhiteSpace(_unknownVendorId);
            // A new standalone line starts with a known vendor. Existing lines, and lines joining
            // an existing order, count as unknown-vendor when vendorid is null.
            if (Entity.IsNew && !IsNewLine)
            {
                DetailViews[0][UNKNOWN_VENDOR].Value = false;
            }
            else
            {
                DetailViews[0][UNKNOWN_VENDOR].Value = Entity.vendorid == null;
            }
            // The cast relies on the boolean just stored in the toggle's Value.
            DetailViews[0]["gpvendorname"].IsVisible = (bool)DetailViews[0][UNKNOWN_VENDOR].Value;
            DetailViews[0]["gpvendorname"].Value = Entity.gpvendorname;
            // Flags an empty vendor name straight away for unknown-vendor lines.
            if (Entity.unknownvendor)
            {
                UpdateItemErrorMessage(DetailViews[0]["gpvendorname"]);
            }

            DetailViews[0].IsEnabled = !Convert.ToBoolean(Entity["isprocessed"]);
            // Unit of measure stays editable only while no inventory item supplies it and the line
            // is unprocessed.
            DetailViews[0]["unitofmeasureid"].IsEnabled = DetailViews[0]["siteinventoryid"].Value == null && !Entity.isprocessed;
            DetailViews[0][UNKNOWN_VENDOR].IsVisible = !Entity.isprocessed && _useUnknownVendorId;
            DetailViews[0][NON_INVENTORY].IsVisible = !Entity.isprocessed;
            DetailViews[0][MANUAL_SITE].IsVisible = !Entity.isprocessed;
            
            IsDirty = false;
        }

        /// <summary>
        /// Calls the base handler first, then reacts to the changed field. Branches that overwrite
        /// other fields check IsLoaded, so values being loaded are not replaced. Any change made
        /// after loading sets IsDirty.
        /// </summary>
        protected override void OnDetailViewItemChanged(IDetailItem item)
        {
            base.OnDetailViewItemChanged(item);

            if (item == null) return;

            switch (item.Name)
            {
                case "gppurchaseordernumber":
                    if (item.Value == null) break;
                    // PO numbers and item numbers are kept in upper case.
                    item.Value = Convert.ToString(item.Value).ToUpper();
                    break;
                case "siteinventoryid":
                    if (item.Value == null) break;
                    // Choosing an inventory record copies its site, item number, description, unit
                    // of measure and cost. This is skipped during Load or when the record is
                    // missing. Unit of measure is locked when the record provides one.
                    siteinventory si = DynamicEntity.LoadByPK<siteinventory>("siteinventory", ((IReference)item.Value).Id);
                    if (si == null || !IsLoaded) break;
                    DetailViews[0]["techniciansiteid"].Value = FetchTechnicianSiteId(si.gpsiteid);
                    DetailViews[0]["siteid"].Value = si.gpsiteid;
                    DetailViews[0]["itemnumber"].Value = si.itemnumber;
                    DetailViews[0]["itemdescription"].Value = si.description;
                    DetailViews[0]["unitofmeasureid"].Value = si.unitofmeasureid;
                    DetailViews[0]["unitofmeasureid"].IsEnabled = si.unitofmeasureid == null;
                    DetailViews[0]["unitcost"].Value = si.unitcost;
                    break;
                case "unitcost":
                case "quantity":
                    // Both factors feed the extended cost, so a change to either one recomputes
                    // it.
                    CalculateExtendedCost(item);
                    break;
                case "itemnumber":
                    if (item.Value != null)
                    {
                        item.Value = Convert.ToString(item.Value).ToUpper();
                    }
                    UpdateItemErrorMessage(item);
                    break;
                case "vendorid":
                    UpdateItemErrorMessage(item);
                    break;
                case "gpvendorname":
                    UpdateItemErrorMessage(item);
                    break;
                // Turning on unknown vendor shows the typed name field, which is editable only on
                // new, unlocked, unprocessed lines, and hides and clears the vendor lookup.
                // Turning it off does the reverse and clears the name. In both cases the error is
                // refreshed on the field now in use.
                case UNKNOWN_VENDOR:
                    if (Convert.ToBoolean(item.Value))
                    {
                        DetailViews[0]["gpvendorname"].IsVisible = true;                       
                        if (Entity.IsNew && !_lockVendor && !Entity.isprocessed)
                        {
                            DetailViews[0]["gpvendorname"].IsEnabled = true;
                        }
                        else
                        {
                            DetailViews[0]["gpvendorname"].IsEnabled = false;
                        }                        
                        DetailViews[0]["vendorid"].IsVisible = false;
                        DetailViews[0]["vendorid"].IsEnabled = false;
                        DetailViews[0]["vendorid"].Value = null;
                        UpdateItemErrorMessage(DetailViews[0]["gpvendorname"]);
                    }
                    else
                    {
                        DetailViews[0]["vendorid"].IsVisible = true;
                        DetailViews[0]["vendorid"].IsEnabled = Entity.IsNew && !_lockVendor;
                        DetailViews[0]["gpvendorname"].IsVisible = false;
                        DetailViews[0]["gpvendorname"].IsEnabled = false;
                        DetailViews[0]["gpvendorname"].Value = null;
                        UpdateItemErrorMessage(DetailViews[0]["vendorid"]);
                    }
                    break;
                // Turning on non-inventory replaces the inventory lookup with a free item number.
                // After loading, on unprocessed lines, it resets the site to DefaultSite (or
                // clears both site fields if that is blank), seeds the item number with the
                // prefix, and resets description, unit, cost and quantity. Turning it off restores
                // the inventory lookup and resets to defaults. Both paths then recompute extended
                // cost.
                case NON_INVENTORY:
                    if (Convert.ToBoolean(item.Value))
                    {
                        DetailViews[0]["itemnumber"].IsVisible = true;
                        DetailViews[0]["siteinventoryid"].IsVisible = false;
                        DetailViews[0]["unitofmeasureid"].IsEnabled = true;
                        if (IsLoaded && !Entity.isprocessed)
                        {
                            var gpSiteId = SetupOptionLookup.GetSetupOptionValue("DefaultSite", "");
                            if (string.IsNullOrWhiteSpace(gpSiteId))
                            {
                                DetailViews[0]["siteid"].Value = null;
                                DetailViews[0]["techniciansiteid"].Value = null;
                            }
                            else
                            {
                                // Only siteid changes here; any technician site already chosen is
                                // kept.
                                DetailViews[0]["siteid"].Value = gpSiteId;
                            }
                            DetailViews[0]["itemnumber"].Value = SetupOptionLookup.GetSetupOptionValue("DefaultPOItemNumberPrefix", "");
                            DetailViews[0]["siteinventoryid"].Value = null;
                            DetailViews[0]["unitofmeasureid"].Value = unitofmeasure.GetDefaultUnitOfMeasure();
                            DetailViews[0]["itemdescription"].Value = string.Empty;
                            DetailViews[0]["unitcost"].Value = 0;
                            DetailViews[0]["quantity"].Value = 1;
                            UpdateItemErrorMessage(DetailViews[0]["itemnumber"]);
                        }
                    }
                    else
                    {
                        DetailViews[0]["siteinventoryid"].IsVisible = true;
                        DetailViews[0]["itemnumber"].IsVisible = false;
                        DetailViews[0]["unitofmeasureid"].IsEnabled = true;
                        if (IsLoaded)
                        {
                            DetailViews[0]["itemnumber"].Value = null;
                            DetailViews[0]["techniciansiteid"].Value = FetchTechnicianSiteId(SetupOptionLookup.GetSetupOptionValue("DefaultSite", ""));
                            DetailViews[0]["unitofmeasureid"].Value = unitofmeasure.GetDefaultUnitOfMeasure();
                            DetailViews[0]["itemdescription"].Value = string.Empty;
                            DetailViews[0]["unitcost"].Value = 0;
                            DetailViews[0]["quantity"].Value = 1;
                        }
                        UpdateItemErrorMessage(DetailViews[0]["siteinventoryid"]);
                    }
                    CalculateExtendedCost(DetailViews[0]["unitcost"]);
                    break;
                // Ignored during Load, which sets this visibility itself. Afterwards, the toggle
                // shows one site field and clears the other, so only one site value is kept.
                case MANUAL_SITE:
                    if (!IsLoaded)
                    {
                        break;
                    }
                    if (Convert.ToBoolean(item.Value))
                    {
                        DetailViews[0]["siteid"].IsVisible = true;
                        DetailViews[0]["techniciansiteid"].IsVisible = false;
                        DetailViews[0]["techniciansiteid"].Value = null;                        
                        UpdateItemErrorMessage(DetailViews[0]["siteid"]);
                    }
                    else
                    {
                        DetailViews[0]["techniciansiteid"].IsVisible = true;
                        DetailViews[0]["siteid"].IsVisible = false;
                        DetailViews[0]["siteid"].Value = null;
                        UpdateItemErrorMessage(DetailViews[0]["techniciansiteid"]);
                    }
                    break;
                // Copies the chosen technician site's gpsiteid into both Entity.siteid and the
                // siteid item, keeping the two site fields in step. This happens only after
                // loading and only when site inventory exists.
                case "techniciansiteid":
                    if (!_hasSiteInventory || !IsLoaded)
                    {
                        break;
                    }
                    var selectedSite = item.Value as IReference;
                    if (selectedSite == null)
                    {
                        break;
                    }
                    var techniciansite = DynamicEntity.LoadByPK<techniciansite>("techniciansite", selectedSite.Id);
                    if (techniciansite == null)
                    {
                        break;
                    }
                    Entity.siteid = techniciansite.gpsiteid;
                    DetailViews[0]["siteid"].Value = Entity.siteid;
                    break;
                case "siteid":
                    UpdateItemErrorMessage(item);
                    break;
                case "unitofmeasureid":
                    UpdateItemErrorMessage(item);
                    break;
            }
            if (IsLoaded)
            {
                IsDirty = true;
            }
        }

        /// <summary>
        /// Sets the item's "field not empty" message when its value is null and clears it
        /// otherwise. For paired fields, it also clears the error on the alternative that is not in
        /// use. The label color and weight are then set from whether an error message is present.
        /// </summary>
        private void UpdateItemErrorMessage(IDetailItem item)
        {
            if (item == null) return;
            switch (item.Name)
            {
                case "siteid":
                    // With manual site on, the technician site is not used, so its error is
                    // dropped.
                    if (Convert.ToBoolean(DetailViews[0][MANUAL_SITE].Value))
                    {
                        DetailViews[0]["techniciansiteid"].ErrorMessage = null;
                    }
                    DetailViews[0][item.Name].ErrorMessage = item.Value == null ? Localization.Format("Alert.FmtFieldNotEmpty", item.Label) : null;
                    break;
                case "techniciansiteid":
                    if (!Convert.ToBoolean(DetailViews[0][MANUAL_SITE].Value))
                    {
                        DetailViews[0]["siteid"].ErrorMessage = null;
                    }                    
                    DetailViews[0][item.Name].ErrorMessage = item.Value == null ? Localization.Format("Alert.FmtFieldNotEmpty", item.Label) : null;
                    break;
                case "vendorid":
                    if (!Convert.ToBoolean(DetailViews[0][UNKNOWN_VENDOR].Value))
                    {
                        DetailViews[0]["gpvendorname"].ErrorMessage = null;
                    }                  
                    DetailViews[0][item.Name].ErrorMessage = item.Value == null ? Localization.Format("Alert.FmtFieldNotEmpty", item.Label) : null;
                    break;
                case "gpvendorname":
                    if (Convert.ToBoolean(DetailViews[0][UNKNOWN_VENDOR].Value))
                    {
                        DetailViews[0]["vendorid"].ErrorMessage = null;
                    }                    
                    DetailViews[0][item.Name].ErrorMessage = item.Value == null ? Localization.Format("Alert.FmtFieldNotEmpty", item.Label) : null;
                    break;
                // The inventory lookup error is cleared only while the item number is the visible
                // field.
                case "itemnumber":
                    DetailViews[0][item.Name].ErrorMessage = item.Value == null ? Localization.Format("Alert.FmtFieldNotEmpty", item.Label) : null;
                    if (!item.IsVisible) break;
                    DetailViews[0]["siteinventoryid"].ErrorMessage = null;
                    break;
                default:
                    DetailViews[0][item.Name].ErrorMessage = item.Value == null ? Localization.Format("Alert.FmtFieldNotEmpty", item.Label) : null;
                    break;
            }
            item.ItemStyle.LabelForegroundColor = DetailViews[0][item.Name].ErrorMessage != null ? 0xFFE80007 : 0xFF000000;
            item.ItemStyle.LabelFontWeight = DetailViews[0][item.Name].ErrorMessage != null ? FontWeight.Bold : FontWeight.Regular;
            // Assigning the style back goes through the ItemStyle setter, which the in-place
            // property edits above do not.
            item.ItemStyle = item.ItemStyle;
        }
        
        /// <summary>
        /// Finds the employee for the technician id in the app settings, then that employee's first
        /// techniciansite with the given gpsiteid. Returns null if either lookup finds nothing.
        /// </summary>
        private IReference FetchTechnicianSiteId(string gpsiteid)
        {
            employee employee = employee.GetEmployeeByGpTechnicianId(AppSettings.Instance.GPTechnicianId);
            if (employee == null) return null;
            var fetch = new Fetch("techniciansite");
            fetch.Entity.AddAttributes();
            fetch.Entity.Filter.Where("employeeid", employee.id);
            fetch.Entity.Filter.Where("gpsiteid", gpsiteid);
            return DynamicRepository.ExecuteFetch<techniciansite>(fetch).FirstOrDefault();
        }

        /// <summary>
        /// Extended cost is quantity times unit cost, formatted as two-decimal currency in the
        /// current culture. Example: quantity 3 and unit cost 2.25 give 6.75, shown as "$6.75"
        /// under en-US. Convert.ToDecimal turns null into 0. The changed item is marked required
        /// when it is null or zero.
        /// </summary>
        private void CalculateExtendedCost(IDetailItem item)
        {
            if (DetailViews[0]["extendedcost"] != null)
            {
                var total = Convert.ToDecimal(DetailViews[0]["quantity"].Value) * Convert.ToDecimal(DetailViews[0]["unitcost"].Value);
                DetailViews[0]["extendedcost"].Value = total.ToString("C2", System.Globalization.CultureInfo.CurrentCulture);
            }
            if (item.Value == null || Convert.ToDecimal(item.Value) == 0.0M)
            {
                item.MakeFieldRequired();
            }
            else
            {
                item.MakeFieldNotRequired();
            }
        }

        /// <summary>
        /// Blocks saving during a background sync. It turns a whitespace-only item number into
        /// null. For a typed PO number with no parent yet, it checks for an existing order with
        /// that number. It then attaches a parent, assigns a line number if none exists, and sets
        /// name and product indicator before the base save.
        /// </summary>
        protected override void TrySave(bool willClose, Action continueWith)
        {
            if (!CheckBackgroundSync("CantSaveWhileSync"))
                return;

            if (DetailViews[0]["itemnumber"].IsVisible && DetailViews[0]["itemnumber"].Value != null &&
                string.IsNullOrWhiteSpace(Convert.ToString(DetailViews[0]["itemnumber"].Value)))
            {
                DetailViews[0]["itemnumber"].Value = null;
            }
            if (DetailViews[0]["gppurchaseordernumber"].IsEnabled && Entity["purchaseorderid"] == null)
            {
                purchaseorder purchaseOrder = purchaseorder.GetPurchaseOrderByNumber(Convert.ToString(DetailViews[0]["gppurchaseordernumber"].Value));
                if (purchaseOrder != null)
                {
                    if (purchaseorder.HasProcessedPurchaseOrderLines(purchaseOrder.id))
                    {
                        Form.SayText(Localization.Get("Alert.PONumberExist1"));
                    }
                    else
                    {
                        Form.MessageBox(result => MessageBoxResponse(result == 0, purchaseOrder, Form), Localization.Get("Alert.PONumberExist"),
                                                    true, null, Localization.Get("Cmd.Yes"), Localization.Get("Cmd.No"));
                    }
                    // The save stops in both cases. If the user answers Yes, MessageBoxResponse
                    // saves again with the parent set, so this check is not reached a second time.
                    return;
                }                
            }
            if (Entity["purchaseorderid"] == null)
            {
                // Returns null when the vendor field in use is empty, which leaves purchaseorderid
                // unset.
                var purchaseOrder = CreatePurchaseOrder();
                Entity["purchaseorderid"] = purchaseOrder;
            }
            // Zero also covers a null value, since Convert.ToInt32 returns 0 for null.
            if (Convert.ToInt32(Entity["gplinenumber"]) == 0)
            {
                Entity["gplinenumber"] = GetNextPOLineNumber();
            }
            Entity["name"] = Entity["gppurchaseordernumber"];
            Entity["productindicator"] = gp_productsource.PurchaseOrderUnprocessed;
            base.TrySave(willClose, continueWith);
        }


        /// <summary>
        /// A new line saves through TrySave with a continuation that clears IsDirty, raises the
        /// state change and closes the form. An existing line goes through SaveAndClose.
        /// </summary>
        protected override void ExecuteSaveCommand()
        {
            if (this.EntityInstance.IsNew)
            {
                TrySave(true, () =>
                                  {
                                      IsDirty = false;
                                      OnEntityStateChanged();
                                      Form.Close();
                                  });
            }
            else
            {
                SaveAndClose(NeedSave(true));
            }
            return;
        }

        /// <summary>
        /// Forwards to the base only after an entity instance exists.
        /// </summary>
        protected override void OnSelectedViewChanged()
        {
            if (EntityInstance != null)
            {
                base.OnSelectedViewChanged();
            }
        }

        /// <summary>
        /// Runs when the user answers Yes (button index 0) to adding the line to an existing order.
        /// It attaches that order, copies its vendor or typed vendor name, locks the PO number and
        /// vendor fields, and matches the unknown-vendor toggle to whether a vendor record exists.
        /// It then saves, and the continuation closes both this form and the parent form.
        /// </summary>
        private void MessageBoxResponse(bool createNewLine, purchaseorder purchaseOrder, IForm parentForm)
        {
            if (createNewLine)
            {
                Entity["purchaseorderid"] = purchaseOrder;
                DetailViews[0]["gppurchaseordernumber"].IsEnabled = false;
                
                DetailViews[0]["vendorid"].Value = purchaseOrder.vendorid == null ? null : DynamicEntity.LoadByPK<vendor>("vendor", purchaseOrder.vendorid.Id);
                DetailViews[0]["vendorid"].IsEnabled = false;

                DetailViews[0]["gpvendorname"].Value = purchaseOrder.gpvendorname;
                DetailViews[0]["gpvendorname"].IsEnabled = false;

                DetailViews[0][UNKNOWN_VENDOR].Value = DetailViews[0]["vendorid"].Value == null;
                DetailViews[0]["vendorid"].IsEnabled = false;

                DetailViews[0].IsDirty = true;

                base.ExecuteSaveCommand();
                TrySave(true,() => 
                    {
                        OnEntityStateChanged();
                        Form.Close();
                        parentForm.Close();
                    });
                
            }
        }
        
        /// <summary>
        /// Creates and saves the parent purchaseorder from the form. It returns null without saving
        /// when the active vendor field is empty. The PO number becomes both name and number, and
        /// the service call's gpservicecallid becomes the job number. The vendor comes from the
        /// typed name with the configured unknown id, or from the vendor record.
        /// </summary>
        private IReference CreatePurchaseOrder()
        {
            var unknownVendor = DetailViews[0][UNKNOWN_VENDOR];

            if (Convert.ToBoolean(unknownVendor.Value))
            {
                if (DetailViews[0]["gpvendorname"].Value == null)
                {
                    return null;
                }
            }
            else
            {
                if (DetailViews[0]["vendorid"].Value == null)
                {
                    return null;
                }
            }

            purchaseorder purchaseOrder = DynamicEntity.CreateNew<purchaseorder>();
            purchaseOrder.name = Convert.ToString(DetailViews[0]["gppurchaseordernumber"].Value);
            purchaseOrder.gppurchaseordernumber = Convert.ToString(DetailViews[0]["gppurchaseordernumber"].Value);
            if (Entity.servicecallid != null)
            {
                var servicecall = DynamicEntity.LoadByPK<servicecall>("servicecall", Entity.servicecallid.Id);
                purchaseOrder.gpjobnumber = servicecall.gpservicecallid;
                
            }
            if ( Convert.ToBoolean(unknownVendor.Value))
            {
                purchaseOrder.gpvendorid = _unknownVendorId;
                purchaseOrder.gpvendorname = Convert.ToString(DetailViews[0]["gpvendorname"].Value);
            }
            else
            {
                purchaseOrder.vendorid = DetailViews[0]["vendorid"].Value as IReference;
                var vendor = DynamicEntity.LoadByPK<vendor>("vendor", purchaseOrder.vendorid.Id);
                purchaseOrder.gpvendorid = vendor.gpvendorid;
                purchaseOrder.gpvendorname = vendor.name;
            }
            purchaseOrder.isprocessed = false;
            purchaseOrder.modifiedon = DateTime.Now;
            purchaseOrder.transactiondate = Convert.ToDateTime(DetailViews[0]["transactiondate"].Value);
            purchaseOrder.Save();
            return purchaseOrder;
        }


        /// <summary>
        /// Builds the number as technician id, then one character each for year, month, day and
        /// hour, then a two-digit minute and a sequence character. Example: month 3, day 7, hour
        /// 14, minute 5, first number in that minute, gives id + year char + "37E05" + "0".
        /// </summary>
        private string GetNextPONumber()
        {
            DateTime now = DateTime.Now;

            #region YYMMDDHHQMNN

            // years
            int years = now.Year - 2008;

            if (years < 0)
            {
                years = 0;
            }

            // Clamps the year offset to 0..35 so it stays inside the table. Index 0 gives '8',
            // index 2 gives '0' and index 10 gives 'A'.
            if (years >= "8901234567ABCDEFGHIJKLMNOPQRSTUVWXYZ".Length)
            {
                years = "8901234567ABCDEFGHIJKLMNOPQRSTUVWXYZ".Length - 1;
            }

            char yearChar = "8901234567ABCDEFGHIJKLMNOPQRSTUVWXYZ"[years];

            // month
            char monthChar = "0123456789ABCDEFGHIJKLMNOPQRSTUVWXYZ"[now.Month];

            // day
            char dayChar = "0123456789ABCDEFGHIJKLMNOPQRSTUVWXYZ"[now.Day];

            // hour
            char hourChar = "0123456789ABCDEFGHIJKLMNOPQRSTUVWXYZ"[now.Hour];

            // minutes
            string minutesStr = now.Minute.ToString("00");

            #endregion

            // seq
            if(now.Minute == MobileCrm.Util.Globals.PO_LastMinute)
            {
                // Numbers made in the same minute get increasing sequence characters. The counter
                // lives in Globals, so it is shared by every form instance.
                MobileCrm.Util.Globals.PO_SequenceCounter++;

                // Capped at 35, so a minute with more than 36 numbers keeps using 'Z'.
                if(MobileCrm.Util.Globals.PO_SequenceCounter >= "0123456789ABCDEFGHIJKLMNOPQRSTUVWXYZ".Length)
                {
                    MobileCrm.Util.Globals.PO_SequenceCounter = "0123456789ABCDEFGHIJKLMNOPQRSTUVWXYZ".Length - 1;
                }
            }
            else
                {
                // A new minute restarts the sequence at '0' and records that minute.
                MobileCrm.Util.Globals.PO_LastMinute = now.Minute;
                MobileCrm.Util.Globals.PO_SequenceCounter = 0;
            }

            char seqChar = "0123456789ABCDEFGHIJKLMNOPQRSTUVWXYZ"[MobileCrm.Util.Globals.PO_SequenceCounter];            

            // Caches the technician id in Globals the first time, taking it from the app settings.
            if (string.IsNullOrEmpty(Globals.GPTechnicianId))
            {
                Globals.GPTechnicianId = AppSettings.Instance.GPTechnicianId;               
            }
            return string.Format("{0}{1}{2}{3}{4}{5}{6}", Globals.GPTechnicianId, yearChar, monthChar, dayChar, hourChar, minutesStr, seqChar);
        }

        private int GetNextPOLineNumber()
        {
            var servicecallId = ((IReference)Entity["servicecallid"]).Id;
            var fetch = new Fetch("purchaseorderdetail");
            fetch.Entity.AddAttribute("id", false);
            fetch.Entity.AddAttribute("gplinenumber", false);
            fetch.Entity.AddAttribute("servicecallid", false);
            fetch.Entity.AddAttribute("gppurchaseordernumber", false);
            fetch.Entity.Filter.Where("servicecallid", servicecallId);
            fetch.Entity.Filter.Where("gppurchaseordernumber", DetailViews[0]["gppurchaseordernumber"].Value);
            fetch.Entity.OrderBy("gplinenumber", true);

            var lastLine = DynamicRepository.ExecuteFetch<purchaseorderdetail>(fetch).FirstOrDefault();

            int intLastLine = 0;

            if (lastLine != null)
            {
                intLastLine = lastLine.gplinenumber.HasValue ? Convert.ToInt32(lastLine.gplinenumber.Value) : 0;
            }

            if (intLastLine != 0)
            {
                return intLastLine + 16384;
            }
            return 16384;
        }
    }
}
