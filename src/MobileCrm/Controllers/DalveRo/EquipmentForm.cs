/*
 * Edits a single equipment record on a mobile detail form, working only on the items of
 * DetailViews[0], which it looks up by name. The constructor reads setup options once into
 * read-only fields. Initialize then adds two read-only sublocation rows to the layout. Load uses
 * those options and the record's state to decide which fields can be edited or seen, and points
 * the associated lists at a freshly loaded copy of the record. Item-change handlers copy values
 * from the related location and sublocation. Saving runs a duplicate-id check and fills in default
 * coordinates; for a new record it then offers to attach the equipment to the current service
 * call.
 */
using MobileCrm.Data;
using MobileCrm.UI;
using MobileCrm.Util;
using Renvaren.UI;
using System;
using System.Collections.Generic;
using System.Linq;
using MobileCrm.Model;

namespace MobileCrm.Controllers.DalveRo
{
    public class EquipmentForm : DynamicEntityForm<equipment>
    {

        /// <summary>
        /// When false, Load leaves existing records read-only unless they are new or their name
        /// still holds the pending text.
        /// </summary>
        private readonly bool _allowModifyEquipmentRecord;
        /// <summary>
        /// Governs gpequipmentid: when false, that field is never editable and new records get the
        /// pending text as their id and name.
        /// </summary>
        private readonly bool _allowModifyNewEquipmentId;
        /// <summary>
        /// The refrigerant tracking list can only become visible when this is true.
        /// </summary>
        private readonly bool _useRefrigerantTracking;
        /// <summary>
        /// The sublocation id, description and barcode rows are shown only when this is true.
        /// </summary>
        private readonly bool _useSublocationValidation;
        /// <summary>
        /// The status given to the default tasks created when new equipment is assigned to the
        /// current service call.
        /// </summary>
        private readonly taskstatus _defaultTaskStatus;

        /// <summary>
        /// Placeholder written as the id and name of new records whose id can't be edited; matching
        /// it marks a record that has no real id yet.
        /// </summary>
        private readonly string _pendingString = Localization.Get("PendingString");

        public EquipmentForm()
        {
            _allowModifyNewEquipmentId = SetupOptionLookup.GetSetupOptionValue("AllowModifyNewEquipmentId", false);
            _allowModifyEquipmentRecord = SetupOptionLookup.GetSetupOptionValue("AllowModifyEquipmentRecord", true);
            _useRefrigerantTracking = SetupOptionLookup.GetSetupOptionValue("UseRefrigerantTracking", true);
            _useSublocationValidation = SetupOptionLookup.GetSetupOptionValue("UseSublocationValidation", true);

            // The option holds a status name, with OPEN as the default, and is resolved to a
            // taskstatus once here.
            var defaultTaskStatusOption = SetupOptionLookup.GetSetupOptionValue("DefaultTaskStatus", "OPEN");

            _defaultTaskStatus = taskstatus.GetTaskStatusByName(defaultTaskStatusOption);
        }

        protected override void Initialize()
        {
            base.Initialize();

            var instDate = (IDetailItemDateTime)DetailViews[0]["installationdate"];
            var warrantyExp = (IDetailItemDateTime)DetailViews[0]["warrantyexpiration"];
            var extWarrExp = (IDetailItemDateTime)DetailViews[0]["extendedwarrantyexpiration"];

            // The three date fields show and edit only the date part.
            warrantyExp.Parts = instDate.Parts = extWarrExp.Parts = ItemDateTimeParts.Date;

            var styleNormal = default(DetailViewItemStyle);
            // Stays -1 when no item is the sublocationid item, and the loop compares item
            // references. In that case both new rows are still created but never inserted.
            var insertPos = -1;
            for (var i = 0; i < DetailViews[0].Count; i++)
            {
                if (DetailViews[0][i] == DetailViews[0]["sublocationid"])
                {
                    insertPos = i;
                    break;
                }
            }
            // If no "Normal" style exists, styleNormal keeps its default value.
            ControllerFactory.Instance.DetailStyles.TryGetValue("Normal", out styleNormal);

            var newItem = DetailViews[0].CreateItem<IDetailItemTextBox>();
            newItem.Name = "sublocation.description";
            newItem.Label = "Subloc Desc";
            newItem.IsEnabled = false;
            if (insertPos != -1)
                DetailViews[0].InsertItem(++insertPos, newItem, styleNormal);

            var newItem1 = DetailViews[0].CreateItem<IDetailItemTextBox>();
            newItem1.Name = "sublocation.barcode";
            newItem1.Label = "Subloc Barcode";
            newItem1.IsEnabled = false;
            if (insertPos != -1)
                DetailViews[0].InsertItem(++insertPos, newItem1, styleNormal);
        }

        protected override void Load(Dictionary<string, object> options)
        {
            for (var i = 0; i < DetailViews[0].Count; i++)
            {
                // Enables every item first when editing is allowed, the record is new, or its name
                // is still pending. The lines below then override particular items.
                DetailViews[0][i].IsEnabled = _allowModifyEquipmentRecord || Entity.IsNew || Entity.name == _pendingString;
            }

            // gpequipmentid has its own rule: editable only if the option allows it and the record
            // is new or not yet processed.
            DetailViews[0]["gpequipmentid"].IsEnabled = _allowModifyNewEquipmentId && (Entity.IsNew || !Entity.isprocessed);

            // Dates on or before 1 January 1900 are treated as empty and cleared, so the pickers
            // show no value.
            if (Entity["installationdate"] != null)
                if ((DateTime)Entity["installationdate"] <= new DateTime(1900, 1, 1))
                    Entity["installationdate"] = null;

            if (Entity["warrantyexpiration"] != null)
                if ((DateTime)Entity["warrantyexpiration"] <= new DateTime(1900, 1, 1))
                    Entity["warrantyexpiration"] = null;

            // Loads the stored record by id. This copy, not Entity, becomes the target of each
            // associated list's relationship.
            var equipmentEntity = DynamicEntity.LoadByPK<equipment>("equipment", Entity.id);

            var contractEquipmentAssociation =
                AssociatedViews.FirstOrDefault(av => av.EntityName == "contractequipment");
            if (contractEquipmentAssociation != null)
            {
                contractEquipmentAssociation.Relationship.SourceProperty = nameof(contractequipment.equipmentid);
                contractEquipmentAssociation.Relationship.Target = equipmentEntity;
            }

            var meterReadingAssociation = AssociatedViews.FirstOrDefault(av => av.EntityName == "meterreading");
            if (meterReadingAssociation != null)
            {
                meterReadingAssociation.Relationship.SourceProperty = nameof(meterreading.equipmentid);
                meterReadingAssociation.Relationship.Target = equipmentEntity;
            }
            var refrigerantAssociation = AssociatedViews.FirstOrDefault(av => av.EntityName == "refrigeranttracking");
            if (refrigerantAssociation != null)
            {
                refrigerantAssociation.Relationship.SourceProperty = nameof(refrigeranttracking.equipmentid);
                refrigerantAssociation.Relationship.Target = equipmentEntity;
            }
            var serviceCallHistoryAssociation = AssociatedViews.FirstOrDefault(av => av.EntityName == "servicecallhistory");
            if (serviceCallHistoryAssociation != null)
            {
                serviceCallHistoryAssociation.Relationship.SourceProperty = nameof(servicecallhistory.equipmentid);
                serviceCallHistoryAssociation.Relationship.Target = equipmentEntity;
            }
            var notesAssociation = AssociatedViews.FirstOrDefault(av => av.EntityName == "annotation");
            if (notesAssociation != null)
            {
                // Notes link through annotation.objectid, whereas the other four lists use an
                // equipmentid property.
                notesAssociation.Relationship.SourceProperty = nameof(annotation.objectid);
                notesAssociation.Relationship.Target = equipmentEntity;
            }

            base.Load(options);

            var driversVersion = SetupOptionLookup.GetSetupOptionValue<string>("CompanyDatabaseVersion", "13");
            // A version with no dot gets ".0" added so Version can parse it. For example, "13"
            // becomes 13.0, Major 13 is below 15, and the building fields are hidden. A
            // non-numeric value makes the Version constructor throw.
            var currentDriversVersion = new Version(driversVersion.Contains(".") ? driversVersion : driversVersion + ".0");

            if(currentDriversVersion.Major < 15)
            {
                DetailViews[0]["buildingid"].IsVisible = false;
                DetailViews[0]["buildingroom"].IsVisible = false;
            }

            if (Entity.IsNew)
            {
                // A new record starts unprocessed. When its id can't be edited, it gets the
                // placeholder as id and name; a failed set shows a message, but loading continues.
                Entity.isprocessed = false;
                if (!_allowModifyNewEquipmentId)
                {
                    if (!Entity.TrySetValue(nameof(equipment.gpequipmentid), _pendingString))
                    {
                        Form.MessageBox(null, "Error Setting Property: " + nameof(equipment.gpequipmentid), "OK");
                    }

                    if (!Entity.TrySetValue(nameof(equipment.name), _pendingString))
                    {
                        Form.MessageBox(null, "Error Setting Property: " + nameof(equipment.name), "OK");
                    }
                }

                // Clears the dirty flag so these defaults alone don't count as unsaved changes.
                IsDirty = false;
            }

            DetailViews[0]["name"].IsVisible = false;
            DetailViews[0]["gpcustomernumber"].IsVisible = false;
            DetailViews[0]["gplocationnumber"].IsVisible = false;
            DetailViews[0]["locationid"].IsEnabled = false;
            DetailViews[0]["sublocationid"].IsEnabled = false;
            DetailViews[0]["sublocation.description"].IsEnabled = false;

            // The sublocation rows appear only for a saved record that has a sublocation while
            // validation is on.
            DetailViews[0]["sublocationid"].IsVisible = !Entity.IsNew && _useSublocationValidation && Entity.sublocationid != null;
            DetailViews[0]["sublocation.description"].IsVisible = !Entity.IsNew && _useSublocationValidation && Entity.sublocationid != null;

            // Service level is read-only and shown only for saved records where it has a value.
            DetailViews[0]["servicelevel"].IsVisible = !Entity.IsNew && DetailViews[0]["servicelevel"].Value != null;
            DetailViews[0]["servicelevel"].IsEnabled = false;

            DetailViews[0]["sublocation.barcode"].IsEnabled = false;
            DetailViews[0]["sublocation.barcode"].IsVisible = !Entity.IsNew && _useSublocationValidation && Entity.sublocationid != null;

            if (SetupOptionLookup.GetSetupOptionValue("UseBarcoding", false))
            {
                // The barcode is editable and scannable only when it is empty and the record is
                // new or editing is allowed. The option is read here with a default of false,
                // while the constructor's field uses true.
                var modifiableBarcode = (Entity.IsNew || SetupOptionLookup.GetSetupOptionValue("AllowModifyEquipmentRecord", false))
                    && string.IsNullOrEmpty(Convert.ToString(DetailViews[0]["barcode"].Value));
                ((IDetailItemTextBox)DetailViews[0]["barcode"]).Kind = modifiableBarcode ? ItemTextBoxKind.Barcode : ItemTextBoxKind.Normal;
                DetailViews[0]["barcode"].IsEnabled = modifiableBarcode;
            }

            var warrantyExpirationItem = (IDetailItemDateTime)DetailViews[0]["warrantyexpiration"];
            warrantyExpirationItem.Parts = ItemDateTimeParts.Date;

            foreach (var list in AssociatedViews.Where(list => list.EntityName.Equals("refrigeranttracking")))
            {
                // Looks up tasks for this equipment each time a matching list is found. The list
                // is shown only when tracking is on, the record is saved and at least one task
                // exists.
                var serviceCall = equipment.GetTasksForEquipment(Entity.Id).FirstOrDefault();
                if (!_useRefrigerantTracking || serviceCall == null || Entity.IsNew)
                {
                    list.IsVisible = false;
                }
                else
                {
                    list.IsVisible = true;
                }
            }
        }

        protected override void OnDetailViewItemChanged(IDetailItem item)
        {
            base.OnDetailViewItemChanged(item);

            // The base handler still runs for a null item; only this form's handling is skipped.
            if (item == null)
                return;

            switch (item.Name)
            {
                case "locationid":
                    if (item.Value != null)
                    {
                        // Copies the customer and location numbers from the chosen location into
                        // both the entity and the hidden view items, and clears any earlier errors
                        // on those items.
                        var locationInfo = DynamicEntity.LoadByPK<location>("location", Entity.locationid.Id);
                        if (locationInfo != null)
                        {
                            Entity.gpcustomernumber = locationInfo.gpcustomernumber;
                            Entity.gplocationnumber = locationInfo.gplocationnumber;
                            DetailViews[0]["gpcustomernumber"].Value = locationInfo.gpcustomernumber;
                            DetailViews[0]["gpcustomernumber"].ErrorMessage = null;
                            DetailViews[0]["gplocationnumber"].Value = locationInfo.gplocationnumber;
                            DetailViews[0]["gplocationnumber"].ErrorMessage = null;
                        }
                    }
                    break;

                case "gpequipmentid":
                    if (item.Value != null)
                    {
                        // Trailing whitespace is trimmed and a blank result becomes null. For
                        // example, "AB12  " becomes "AB12", and "   " becomes null, which then
                        // makes the field required while it is enabled.
                        var val = Convert.ToString(item.Value).TrimEnd();
                        DetailViews[0]["gpequipmentid"].Value = string.IsNullOrEmpty(val) ? null : val;
                    }
                    if (DetailViews[0]["gpequipmentid"].IsEnabled &&
                        DetailViews[0]["gpequipmentid"].Value == null)
                    {
                        DetailViews[0]["gpequipmentid"].MakeFieldRequired();
                    }
                    else
                    {
                        DetailViews[0]["gpequipmentid"].MakeFieldNotRequired();
                    }
                    break;

                case "sublocationid":
                    if (item.Value != null)
                    {
                        var sublocation = DynamicEntity.LoadByPK<sublocation>("sublocation", Entity.sublocationid.Id);
                        if (sublocation != null)
                        {
                            DetailViews[0]["sublocation.description"].Value = sublocation.description;
                            DetailViews[0]["sublocation.barcode"].Value = sublocation.barcode;
                            // The description and barcode are display copies, so filling them
                            // doesn't mark the form as changed.
                            IsDirty = false;
                        }
                    }
                    break;

                case "longitude":
                case "latitude":
                    // The map is reloaded only after loading has finished, so values set during
                    // Load don't trigger it.
                    if (IsLoaded && item.Value != null)
                        LoadView("Map", true);
                    break;
            }
        }

        protected override void OnEntityStateChanged()
        {
            base.OnEntityStateChanged();

            if (Entity != null)
            {
                // Applies to records that are new, still pending or unprocessed. Every associated
                // list is hidden, and the placeholder id is shown when neither option allows
                // editing.
                if (Entity.IsNew || Convert.ToString(DetailViews[0]["gpequipmentid"].Value) == _pendingString || !Entity.isprocessed)
                {
                    if (!_allowModifyEquipmentRecord && !_allowModifyNewEquipmentId)
                        DetailViews[0]["gpequipmentid"].Value = _pendingString;

                    foreach (var list in AssociatedViews)
                        list.IsVisible = false;
                }
            }
        }

        /// <summary>
        /// Returns true and speaks an alert when a new record's customer, location and equipment
        /// numbers, read from the view, match existing equipment. The placeholder id is skipped
        /// because new records can share it.
        /// </summary>
        private bool CheckDupeEquipmentId()
        {
            var didFail = false;
            if (Entity.IsNew)
            {
                var custNum = Convert.ToString(DetailViews[0]["gpcustomernumber"].Value);
                var locNum = Convert.ToString(DetailViews[0]["gplocationnumber"].Value);
                var equipNum = Convert.ToString(DetailViews[0]["gpequipmentid"].Value);
                if(equipNum != _pendingString && equipment.EquipmentExist(custNum, locNum, equipNum))
                {
                    didFail = true;
                    Form.SayText(Localization.Get("Alert.EquipmentExists"));
                }
            }
            return didFail;
        }

        protected override void TrySave(bool willClose, Action continueWith)
        {
            // A duplicate stops the save here, and continueWith is never called.
            if (CheckDupeEquipmentId())
            {
                return;
            }
            // Missing coordinates are saved as 0.0; for example, a null latitude is stored as 0.0.
            if (!Entity.latitude.HasValue)
            {
                Entity.latitude = 0.0;
            }
            if (!Entity.longitude.HasValue)
            {
                Entity.longitude = 0.0;
            }
            base.TrySave(willClose, continueWith);
        }

        protected override void ExecuteSaveCommand()
        {
            var barcodeItem = (IDetailItemTextBox)DetailViews[0]["sublocation.barcode"];
            // The sublocation barcode is written to its own record before the equipment is saved,
            // but only when that row is visible and enabled.
            if (Entity.sublocationid != null && barcodeItem != null && barcodeItem.IsVisible && barcodeItem.IsEnabled)
            {
                var subloc = DynamicEntity.LoadByPK<sublocation>("sublocation", Entity.sublocationid.Id);
                if (subloc != null)
                {
                    subloc.barcode = barcodeItem.Value.ToString();
                    subloc.Save();
                }
            }
            if (EntityInstance.IsNew)
            {
                // A new record is saved and the form closes. After that, if a service call is
                // current, the user is asked whether to assign the equipment to it.
                TrySave(true, () =>
                {
                    if (Globals.CurrentServiceCall != null)
                    {
                        Form.MessageBox(AssignToServiceCall, Localization.Get("equipment.assigntoservicecall"), true, null, new List<string> { "Yes", "No" }.ToArray());
                    }
                });
            }
            else
            {
                SaveAndClose(NeedSave(true));
            }
        }

        private void AssignToServiceCall(int action)
        {
            // The action is the index of the chosen button, so 0 is "Yes" from the list passed in
            // ExecuteSaveCommand.
            if (action == 0)
            {
                EquipmentList.CreateDefaultTasks(Globals.CurrentServiceCall, Entity, _defaultTaskStatus);
                EquipmentList.RefreshEquipmentList();
            }
            // Whatever the answer, the form is marked clean, the state rules are reapplied, and
            // the form closes.
            IsDirty = false;

            OnEntityStateChanged();
            Form.Close();
        }
    }
}
