/*
 * Runs one meter reading edit form. Initialize sets up the editors of the first detail view. Load
 * fills the entity before calling the base load, then decides which items can be edited. Save
 * normalizes values before handing off to the base save. Meter values have two encodings: stored
 * records use 0 or the 1900-01-01 date for an unread meter, while the form shows those as null.
 * Load converts from the stored encoding to the shown one, and Save converts back. Load can also
 * turn a new form into an edit of today's existing reading for the same equipment, which
 * ExecuteSaveCommand then sees through IsNew.
 */
using System;
using System.Linq;
using MobileCrm.UI;
using Renvaren.UI;
using MobileCrm.Data;
using MobileCrm.Data.FetchXml;
using MobileCrm.Model;
using System.Collections.Generic;

namespace MobileCrm.Controllers.DalveRo
{
    /// <summary>
    /// Every item lookup goes through DetailViews[0], so all configured items are expected to sit
    /// on the first detail view.
    /// </summary>
    public class MeterReadingForm : DynamicEntityForm<meterreading>
    {
        /// <summary>
        /// Configures editors by item name after the base setup. Each cast assumes the named item
        /// implements the matching detail interface; a mismatch throws InvalidCastException.
        /// </summary>
        protected override void Initialize()
        {
            base.Initialize();

            // Change time and day name visibility of Date Item. If we want to show the time part, we need UDF fields to show time
            for (int i = 0; i < DetailViews[0].Count; i++)
            {
                // Items whose names are not listed here, including meters 16 to 20, keep their
                // base configuration.
                switch (DetailViews[0][i].Name)
                {
                    case "gpmeterreadingdate":
                    case "equipmentmeter21":
                    case "equipmentmeter22":
                    case "equipmentmeter23":
                        ((Renvaren.UI.IDetailItemDateTime)DetailViews[0][i]).Parts = Renvaren.UI.ItemDateTimeParts.Date;
                        break;
                    case "equipmentmeter1":
                    case "equipmentmeter2":
                    case "equipmentmeter3":
                    case "equipmentmeter4":
                    case "equipmentmeter5":
                        // Meters 1 to 5 are whole counts: no decimals, step 1, range 0 to
                        // 99999999. Load's zero check uses Convert.ToInt32 for these same five.
                        var wholeNumberMeter = (IDetailItemNumeric)DetailViews[0][i];
                        wholeNumberMeter.DecimalPlaces = 0;
                        wholeNumberMeter.Increment = 1;
                        wholeNumberMeter.Maximum = 99999999;
                        wholeNumberMeter.Minimum = 0;
                        wholeNumberMeter.UpDownVisible = true;
                        break;
                    case "equipmentmeter6":
                    case "equipmentmeter7":
                    case "equipmentmeter8":
                    case "equipmentmeter9":
                    case "equipmentmeter10":
                    case "equipmentmeter11":
                    case "equipmentmeter12":
                    case "equipmentmeter13":
                    case "equipmentmeter14":
                    case "equipmentmeter15":
                        // Meters 6 to 15 allow two decimals with a 0.25 step and a range of 0 to
                        // 999999.
                        var decimalMeter = (IDetailItemNumeric)DetailViews[0][i];
                        decimalMeter.DecimalPlaces = 2;
                        decimalMeter.Increment = 0.25m;
                        decimalMeter.Maximum = 999999;
                        decimalMeter.Minimum = 0;
                        decimalMeter.UpDownVisible = true;
                        break;
                    case "equipmentmeter24":
                    case "equipmentmeter25":
                        // Meters 24 and 25 show as currency: {0:c2} formats 12.5 as 12.50 with the
                        // current culture's currency symbol.
                        var currencyMeter = (IDetailItemNumeric)DetailViews[0][i];
                        currencyMeter.DecimalPlaces = 2;
                        currencyMeter.DisplayFormat = "{0:c2}";
                        currencyMeter.Increment = 0.25m;
                        currencyMeter.Maximum = 999999999;
                        currencyMeter.Minimum = 0;
                        currencyMeter.UpDownVisible = true;
                        break;
                }
            }

            // Equipment is not editable
            ((IDetailItemLink)DetailViews[0]["equipmentid"]).IsEnabled = false;
        }

        /// <summary>
        /// Entity values, enabled states and labels are all settled first, and base.Load runs last
        /// with the options passed through unchanged.
        /// </summary>
        protected override void Load(Dictionary<string, object> options)
        {
            // What special should show when user create a new Meter Reading?
            if (Entity.IsNew)
            {
                // Load the equipment to pre-load meter reading values
                if (Entity.equipmentid != null)
                {
                    // Load the equipment
                    var equipment = DynamicEntity.LoadByPK<equipment>("equipment", Entity.equipmentid.Id);
                    
                    // If no equipment is found, the new entity keeps whatever values it had; the
                    // null conversions below still run.
                    if (equipment != null)
                    {
                        // Check whether we have a meter reading from today in the database
                        var fetch = new Fetch("meterreading");
                        fetch.Entity.AddAttributes();
                        fetch.Entity.Filter.Where("equipmentid", equipment.Id);
                        // Restricts the query to readings of this equipment that the today
                        // operator matches; that operator is given an empty value.
                        fetch.Entity.Filter.Where("gpmeterreadingdate", "today", string.Empty);

                        // Only the first match is used, so if several readings exist for today,
                        // the fetch order decides which one is copied.
                        var existingReading = DynamicRepository.ExecuteFetch<meterreading>(fetch).FirstOrDefault();

                        // Today's reading already exists, so the new form takes over that record's
                        // id and values instead of starting a second one for the same day.
                        if (existingReading != null)
                        {
                            // Prepopulate from the existing meter reading
                            Entity.equipmentid = existingReading.equipmentid;
                            // The link item's shown text is set to the equipment name separately
                            // from the entity reference.
                            DetailViews[0]["equipmentid"].Value = equipment.name;

                            Entity["equipmentmeter1"] = existingReading.equipmentmeter1;
                            Entity["equipmentmeter2"] = existingReading.equipmentmeter2;
                            Entity["equipmentmeter3"] = existingReading.equipmentmeter3;
                            Entity["equipmentmeter4"] = existingReading.equipmentmeter4;
                            Entity["equipmentmeter5"] = existingReading.equipmentmeter5;
                            Entity["equipmentmeter6"] = existingReading.equipmentmeter6;
                            Entity["equipmentmeter7"] = existingReading.equipmentmeter7;
                            Entity["equipmentmeter8"] = existingReading.equipmentmeter8;
                            Entity["equipmentmeter9"] = existingReading.equipmentmeter9;
                            Entity["equipmentmeter10"] = existingReading.equipmentmeter10;
                            Entity["equipmentmeter11"] = existingReading.equipmentmeter11;
                            Entity["equipmentmeter12"] = existingReading.equipmentmeter12;
                            Entity["equipmentmeter13"] = existingReading.equipmentmeter13;
                            Entity["equipmentmeter14"] = existingReading.equipmentmeter14;
                            Entity["equipmentmeter15"] = existingReading.equipmentmeter15;
                            Entity["equipmentmeter16"] = existingReading.equipmentmeter16;
                            Entity["equipmentmeter17"] = existingReading.equipmentmeter17;
                            Entity["equipmentmeter18"] = existingReading.equipmentmeter18;
                            Entity["equipmentmeter19"] = existingReading.equipmentmeter19;
                            Entity["equipmentmeter20"] = existingReading.equipmentmeter20;
                            Entity["equipmentmeter21"] = existingReading.equipmentmeter21;
                            Entity["equipmentmeter22"] = existingReading.equipmentmeter22;
                            Entity["equipmentmeter23"] = existingReading.equipmentmeter23;
                            Entity["equipmentmeter24"] = existingReading.equipmentmeter24;
                            Entity["equipmentmeter25"] = existingReading.equipmentmeter25;
                            Entity["gpcustomernumber"] = existingReading.gpcustomernumber;
                            Entity["gpequipmentid"] = existingReading.gpequipmentid;
                            Entity["gplocationnumber"] = existingReading.gplocationnumber;

                            // Only the date part is kept. A null stored date leaves the field as
                            // it was on the new entity.
                            if (existingReading.gpmeterreadingdate.HasValue)
                                Entity["gpmeterreadingdate"] = existingReading.gpmeterreadingdate.Value.Date;

                            // Copying the id ties the form to the existing record.
                            Entity["id"] = existingReading.id;
                            Entity["name"] = existingReading.name;

                            // Clearing IsNew sends ExecuteSaveCommand down its SaveAndClose path.
                            // IsDirty false means nothing counts as changed until the user edits.
                            Entity.IsDirty = false;
                            Entity.IsLoaded = true;
                            Entity.IsNew = false;

                        }
                        else
                        {
                            // Prepopulate with empty values
                            Entity.equipmentid = equipment;
                            // Fresh reading: the equipment fields come from the equipment record,
                            // and the meters start at their unread encoding (0, empty text,
                            // 1900-01-01). The date is today, which also makes the form editable
                            // below.
                            DetailViews[0]["equipmentid"].Value = equipment.name;

                            Entity["equipmentmeter1"] = 0;
                            Entity["equipmentmeter2"] = 0;
                            Entity["equipmentmeter3"] = 0;
                            Entity["equipmentmeter4"] = 0;
                            Entity["equipmentmeter5"] = 0;
                            Entity["equipmentmeter6"] = 0;
                            Entity["equipmentmeter7"] = 0;
                            Entity["equipmentmeter8"] = 0;
                            Entity["equipmentmeter9"] = 0;
                            Entity["equipmentmeter10"] = 0;
                            Entity["equipmentmeter11"] = 0;
                            Entity["equipmentmeter12"] = 0;
                            Entity["equipmentmeter13"] = 0;
                            Entity["equipmentmeter14"] = 0;
                            Entity["equipmentmeter15"] = 0;
                            Entity["equipmentmeter16"] = string.Empty;
                            Entity["equipmentmeter17"] = string.Empty;
                            Entity["equipmentmeter18"] = string.Empty;
                            Entity["equipmentmeter19"] = string.Empty;
                            Entity["equipmentmeter20"] = string.Empty;
                            Entity["equipmentmeter21"] = new DateTime(1900, 1, 1);
                            Entity["equipmentmeter22"] = new DateTime(1900, 1, 1);
                            Entity["equipmentmeter23"] = new DateTime(1900, 1, 1);
                            Entity["equipmentmeter24"] = 0;
                            Entity["equipmentmeter25"] = 0;
                            Entity["gpcustomernumber"] = equipment.gpcustomernumber;
                            Entity["gpequipmentid"] = equipment.gpequipmentid;
                            Entity["gplocationnumber"] = equipment.gplocationnumber;
                            Entity["gpmeterreadingdate"] = DateTime.Today.Date;

                            // Marked dirty because the defaults above are changes that have not
                            // been saved.
                            Entity.IsDirty = true;
                        }
                    }
                }
            }

            // Show the form values as nullable meters and not 0  
            if (Convert.ToInt32(Entity["equipmentmeter1"]) == 0)
            {
                // Convert.ToInt32 returns 0 for null, so an already empty meter passes the check
                // and stays null, while a stored 0 becomes an empty editor.
                Entity["equipmentmeter1"] = null;
            }
            if (Convert.ToInt32(Entity["equipmentmeter2"]) == 0)
            {
                Entity["equipmentmeter2"] = null;
            }
            if (Convert.ToInt32(Entity["equipmentmeter3"]) == 0)
            {
                Entity["equipmentmeter3"] = null;
            }
            if (Convert.ToInt32(Entity["equipmentmeter4"]) == 0)
            {
                Entity["equipmentmeter4"] = null;
            }
            if (Convert.ToInt32(Entity["equipmentmeter5"]) == 0)
            {
                Entity["equipmentmeter5"] = null;
            }
            // Meters 6 to 15, 24 and 25 are compared as decimals, so 0.25 is kept while 0.00 is
            // cleared. Text meters 16 to 20 are never cleared here.
            if (Convert.ToDecimal(Entity["equipmentmeter6"]) == 0)
            {
                Entity["equipmentmeter6"] = null;
            }
            if (Convert.ToDecimal(Entity["equipmentmeter7"]) == 0)
            {
                Entity["equipmentmeter7"] = null;
            }
            if (Convert.ToDecimal(Entity["equipmentmeter8"]) == 0)
            {
                Entity["equipmentmeter8"] = null;
            }
            if (Convert.ToDecimal(Entity["equipmentmeter9"]) == 0)
            {
                Entity["equipmentmeter9"] = null;
            }
            if (Convert.ToDecimal(Entity["equipmentmeter10"]) == 0)
            {
                Entity["equipmentmeter10"] = null;
            }
            if (Convert.ToDecimal(Entity["equipmentmeter11"]) == 0)
            {
                Entity["equipmentmeter11"] = null;
            }
            if (Convert.ToDecimal(Entity["equipmentmeter12"]) == 0)
            {
                Entity["equipmentmeter12"] = null;
            }
            if (Convert.ToDecimal(Entity["equipmentmeter13"]) == 0)
            {
                Entity["equipmentmeter13"] = null;
            }
            if (Convert.ToDecimal(Entity["equipmentmeter14"]) == 0)
            {
                Entity["equipmentmeter14"] = null;
            }
            if (Convert.ToDecimal(Entity["equipmentmeter15"]) == 0)
            {
                Entity["equipmentmeter15"] = null;
            }
            // Convert.ToDateTime(null) gives DateTime.MinValue, not the 1900-01-01 marker, so an
            // empty date meter is left as null. Only the marker written by Save or by the
            // new-record branch is cleared.
            if (Convert.ToDateTime(Entity["equipmentmeter21"]) == new DateTime(1900, 1, 1))
            {
                Entity["equipmentmeter21"] = null;
            }
            if (Convert.ToDateTime(Entity["equipmentmeter22"]) == new DateTime(1900, 1, 1))
            {
                Entity["equipmentmeter22"] = null;
            }
            if (Convert.ToDateTime(Entity["equipmentmeter23"]) == new DateTime(1900, 1, 1))
            {
                Entity["equipmentmeter23"] = null;
            }
            if (Convert.ToDecimal(Entity["equipmentmeter24"]) == 0)
            {
                Entity["equipmentmeter24"] = null;
            }
            if (Convert.ToDecimal(Entity["equipmentmeter25"]) == 0)
            {
                Entity["equipmentmeter25"] = null;
            }


            // We can edit Meter Readings only for today's readings
            var enabled = Entity.gpmeterreadingdate != null && Entity.gpmeterreadingdate.Value.Date == DateTime.Today.Date;

            // Every item gets the same enabled state and loses any earlier error text. A reading
            // with no date, or a date other than today, becomes fully read-only.
            for (int i = 0; i < DetailViews[0].Count; i++)
            {
                DetailViews[0][i].IsEnabled = enabled;
                DetailViews[0][i].ErrorMessage = null;
            }

            // Make equipmentid and date readonly
            DetailViews[0]["equipmentid"].IsEnabled = false;
            // These run after the loop, which would otherwise re-enable both items on today's
            // readings.
            DetailViews[0]["gpmeterreadingdate"].IsEnabled = false;

            // Load the UDF field names
            var udfFetch = new Fetch("meterreadingudflabel");
            udfFetch.Entity.AddAttributes();
            // Only the first label record is read. If there is none, the items keep their
            // configured labels.
            var udflabel = DynamicRepository.ExecuteFetch<meterreadingudflabel>(udfFetch).FirstOrDefault();
            if (udflabel != null)
            {
                // A label left null in that record shows as an empty label rather than the
                // configured one.
                DetailViews[0]["equipmentmeter1"].Label = udflabel.userdefine1 ?? string.Empty;
                DetailViews[0]["equipmentmeter2"].Label = udflabel.userdefine2 ?? string.Empty;
                DetailViews[0]["equipmentmeter3"].Label = udflabel.userdefine3 ?? string.Empty;
                DetailViews[0]["equipmentmeter4"].Label = udflabel.userdefine4 ?? string.Empty;
                DetailViews[0]["equipmentmeter5"].Label = udflabel.userdefine5 ?? string.Empty;
                DetailViews[0]["equipmentmeter6"].Label = udflabel.userdefine6 ?? string.Empty;
                DetailViews[0]["equipmentmeter7"].Label = udflabel.userdefine7 ?? string.Empty;
                DetailViews[0]["equipmentmeter8"].Label = udflabel.userdefine8 ?? string.Empty;
                DetailViews[0]["equipmentmeter9"].Label = udflabel.userdefine9 ?? string.Empty;
                DetailViews[0]["equipmentmeter10"].Label = udflabel.userdefine10 ?? string.Empty;
                DetailViews[0]["equipmentmeter11"].Label = udflabel.userdefine11 ?? string.Empty;
                DetailViews[0]["equipmentmeter12"].Label = udflabel.userdefine12 ?? string.Empty;
                DetailViews[0]["equipmentmeter13"].Label = udflabel.userdefine13 ?? string.Empty;
                DetailViews[0]["equipmentmeter14"].Label = udflabel.userdefine14 ?? string.Empty;
                DetailViews[0]["equipmentmeter15"].Label = udflabel.userdefine15 ?? string.Empty;
                DetailViews[0]["equipmentmeter16"].Label = udflabel.userdefine16 ?? string.Empty;
                DetailViews[0]["equipmentmeter17"].Label = udflabel.userdefine17 ?? string.Empty;
                DetailViews[0]["equipmentmeter18"].Label = udflabel.userdefine18 ?? string.Empty;
                DetailViews[0]["equipmentmeter19"].Label = udflabel.userdefine19 ?? string.Empty;
                DetailViews[0]["equipmentmeter20"].Label = udflabel.userdefine20 ?? string.Empty;
                DetailViews[0]["equipmentmeter21"].Label = udflabel.userdefine21 ?? string.Empty;
                DetailViews[0]["equipmentmeter22"].Label = udflabel.userdefine22 ?? string.Empty;
                DetailViews[0]["equipmentmeter23"].Label = udflabel.userdefine23 ?? string.Empty;
                DetailViews[0]["equipmentmeter24"].Label = udflabel.userdefine24 ?? string.Empty;
                DetailViews[0]["equipmentmeter25"].Label = udflabel.userdefine25 ?? string.Empty;
            }

            // Hands off to the base load only after this form's values, states and labels are in
            // place.
            base.Load(options);
        }

        /// <summary>
        /// Skips the base handling entirely while there is no entity instance.
        /// </summary>
        protected override void OnSelectedViewChanged()
        {
            if (EntityInstance == null)
                return;

            base.OnSelectedViewChanged();
        }

        /// <summary>
        /// Reverses Load's null mapping before the base save: an untouched numeric meter is written
        /// as 0 so these columns hold values rather than nulls.
        /// </summary>
        protected override void Save(Action continueWith)
        {
            // Make sure no gaps in DB if user doesn't touch one of the fields

            if (Entity["equipmentmeter1"] == null)
                Entity["equipmentmeter1"] = 0;
            if (Entity["equipmentmeter2"] == null)
                Entity["equipmentmeter2"] = 0;
            if (Entity["equipmentmeter3"] == null)
                Entity["equipmentmeter3"] = 0;
            if (Entity["equipmentmeter4"] == null)
                Entity["equipmentmeter4"] = 0;
            if (Entity["equipmentmeter5"] == null)
                Entity["equipmentmeter5"] = 0;

            if (Entity["equipmentmeter6"] == null)
                Entity["equipmentmeter6"] = 0;
            if (Entity["equipmentmeter7"] == null)
                Entity["equipmentmeter7"] = 0;
            if (Entity["equipmentmeter8"] == null)
                Entity["equipmentmeter8"] = 0;
            if (Entity["equipmentmeter9"] == null)
                Entity["equipmentmeter9"] = 0;
            if (Entity["equipmentmeter10"] == null)
                Entity["equipmentmeter10"] = 0;
            if (Entity["equipmentmeter11"] == null)
                Entity["equipmentmeter11"] = 0;
            if (Entity["equipmentmeter12"] == null)
                Entity["equipmentmeter12"] = 0;
            if (Entity["equipmentmeter13"] == null)
                Entity["equipmentmeter13"] = 0;
            if (Entity["equipmentmeter14"] == null)
                Entity["equipmentmeter14"] = 0;
            if (Entity["equipmentmeter15"] == null)
                Entity["equipmentmeter15"] = 0;

            // Date meters get the 1900-01-01 marker, which Load recognizes and clears on the next
            // open. Text meters 16 to 20 get no default and are saved as the form holds them.
            if (Entity["equipmentmeter21"] == null)
                Entity["equipmentmeter21"] = new DateTime(1900, 1, 1);
            if (Entity["equipmentmeter22"] == null)
                Entity["equipmentmeter22"] = new DateTime(1900, 1, 1);
            if (Entity["equipmentmeter23"] == null)
                Entity["equipmentmeter23"] = new DateTime(1900, 1, 1);

            if (Entity["equipmentmeter24"] == null)
                Entity["equipmentmeter24"] = 0;
            if (Entity["equipmentmeter25"] == null)
                Entity["equipmentmeter25"] = 0;

            // Create a name based on meter date & equipment id
            if (Entity["equipmentid"] != null && Entity["gpmeterreadingdate"] != null)
            {
                // Load the equipment
                var equipment = DynamicEntity.LoadByPK<equipment>("equipment", Entity.equipmentid.Id);

                // If the equipment cannot be loaded, the name keeps its previous value.
                if (equipment != null)
                {
                    // Example: gpequipmentid EQ7 gives the name "EQ7 - " followed by the reading
                    // date in the current culture's short date format.
                    Entity["name"] = string.Format("{0} - {1}", equipment.gpequipmentid, ((DateTime)Entity["gpmeterreadingdate"]).ToShortDateString());
                }
            }

            // Stamps every save with the technician id from app settings, overwriting any earlier
            // value.
            Entity["gptechnicianid"] = AppSettings.Instance.GPTechnicianId;

            // The continuation is passed to the base save unchanged.
            base.Save(continueWith);
        }

        /// <summary>
        /// New records go through TrySave, whose callback refreshes entity state and then closes
        /// the form. Existing ones, including a new form that Load switched to today's reading, use
        /// SaveAndClose with the result of NeedSave(true).
        /// </summary>
        protected override void ExecuteSaveCommand()
        {
            if (EntityInstance.IsNew)
            {
                TrySave(true,
                    () => { OnEntityStateChanged(); Form.Close(); });
            }
            else
            {
                SaveAndClose(NeedSave(true));
            }
        }
    }
}
