/*
 * Drives the edit form for a note or attachment record, choosing one of three detail views from
 * the record's job number and document flag and locking fields per note type from setup options.
 * For a new record, Load stamps defaults and copies customer, location and reference numbers from
 * the parent record named by objectid. It then picks the visible view, sets labels and the Save or
 * Close command, and can jump straight to photo selection. On save, a new non-document note whose
 * subject already exists on the same parent is stopped by a prompt that can append its text to the
 * existing note instead. Closing with unsaved changes asks whether to continue, save or discard.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

using MobileCrm;
using MobileCrm.Data;
using MobileCrm.Model;
using MobileCrm.Data.FetchXml;
using MobileCrm.UI;
using MobileCrm.UI.Controllers;
using MobileCrm.Util;

using Renvaren.UI;

namespace MobileCrm.Controllers.DalveRo
{
    /// <summary>
    /// Works with the three detail views by fixed position: index 0 is the service notes view, 1
    /// the job cost notes view and 2 the attachment view, and Initialize, EnableRelatedView and the
    /// save path all rely on that order.
    /// </summary>
    public class AnnotationForm : AttachmentForm<annotation>
    {
        /// <summary>
        /// Button captions for the unsaved-changes prompt in OnFormClosing, looked up once for the
        /// class.
        /// </summary>
        static readonly string LabelSaveAndClose = Localization.Get("Cmd.SaveClose");
        static readonly string LabelDiscard = Localization.Get("Cmd.Discard");
        static readonly string LabelContinue = Localization.Get("Cmd.ContinueEdit");

        /// <summary>
        /// Per-note-type read-only switches read from setup options in the constructor; each
        /// defaults to false when the option is absent, and both HasPermissionToEditNote and
        /// SetReadOnlyFields consult them.
        /// </summary>
        readonly bool _appointmentNotesReadOnly;
        readonly bool _contractNotesReadOnly;
        readonly bool _customerNotesReadOnly;
        readonly bool _equipmentNotesReadOnly;
        readonly bool _locationNotesReadOnly;
        readonly bool _serviceCallNotesReadOnly;
        /// <summary>
        /// Initial isinternal value written into every new record in Load.
        /// </summary>
        readonly bool _defaultNewNotesAsInternal;

        /// <summary>
        /// Continuation handed to Validate when the user picks the first choice of the closing
        /// prompt: on true it saves and closes the form after the save, on false it does nothing
        /// and the form stays open.
        /// </summary>
        readonly Action<bool> _continueWithSave;

        /// <summary>
        /// Goes straight to the camera when the form is opened for an attachment.
        /// </summary>
        /// <value><c>true</c> to open the camera; otherwise, <c>false</c>.</value>
        public bool GoToCamera { get; set; }

        /// <summary>
        /// Default note text.
        /// </summary>
        /// <value>The defualtNoteText.</value>
        public string DefaultNoteText { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether this instance is attachment form.
        /// This is determined if we are in Document or Attachements' View.
        /// </summary>
        /// <value><c>true</c> if this instance is attachment form; otherwise, <c>false</c>.</value>
        public bool IsAttachmentForm { get; set; }

        /// <summary>
        /// Gets the service notes detail view.
        /// </summary>
        /// <value>The service notes detail view.</value>
        IDetailView ServiceNotesDetailView { get { return DetailViews[0]; } }
        /// <summary>
        /// Gets the job cost notes detail view.
        /// </summary>
        /// <value>The job cost notes detail view.</value>
        IDetailView JobCostNotesDetailView { get { return DetailViews[1]; } }
        /// <summary>
        /// Gets the attachment notes detail view.
        /// </summary>
        /// <value>The attachment notes detail view.</value>
        IDetailView AttachmentNotesDetailView { get { return DetailViews[2]; } }
        
        /// <summary>
        /// Initializes a new instance of the <see cref="MobileCrm.Controllers.DalveRo.AnnotationForm"/> class.
        /// </summary>
        public AnnotationForm()
        {
            GoToCamera = false;
            DefaultNoteText = null;

            // All option values are read once here, so a changed setup option only takes effect
            // for forms created afterwards.
            _appointmentNotesReadOnly = SetupOptionLookup.GetSetupOptionValue("AppointmentNotesReadOnly", false);
			_contractNotesReadOnly = SetupOptionLookup.GetSetupOptionValue("ContractNotesReadOnly", false);
			_customerNotesReadOnly = SetupOptionLookup.GetSetupOptionValue("CustomerNotesReadOnly", false);
			_equipmentNotesReadOnly = SetupOptionLookup.GetSetupOptionValue("EquipmentNotesReadOnly", false);
			_locationNotesReadOnly = SetupOptionLookup.GetSetupOptionValue("LocationNotesReadOnly", false);
			_serviceCallNotesReadOnly = SetupOptionLookup.GetSetupOptionValue("ServiceCallNotesReadOnly", false);
			_defaultNewNotesAsInternal = SetupOptionLookup.GetSetupOptionValue("DefaultNewNotesAsInternal", false);

            // Built once in the constructor so OnFormClosing can pass the same delegate to
            // Validate on every close attempt.
            _continueWithSave = (proceed) =>
            {
                if (proceed)
                {
                    Save(() =>
                    {
            			this.Form.Close();
                    });
                }
            };
        }
        
        /// <summary>
        /// Initialize this form
        /// </summary>
        protected override void Initialize()
        {
            base.Initialize();

            // Note text gets a five-line box and the subject a 25-character limit in both note
            // views; the attachment view gets its own settings further down.
            ServiceNotesDetailView["notetext"].As<IDetailItemTextBox>().NumberOfLines = 5;
			JobCostNotesDetailView["notetext"].As<IDetailItemTextBox>().NumberOfLines = 5;

            ServiceNotesDetailView["subject"].As<IDetailItemTextBox>().MaxLength = 25;
            JobCostNotesDetailView["subject"].As<IDetailItemTextBox>().MaxLength = 25;

            AttachmentNotesDetailView["notetext"].As<IDetailItemTextBox>().NumberOfLines = 5;
        	
            // Note text is made optional in the two note views, so a note can be saved with only a
            // subject.
            ServiceNotesDetailView["notetext"].MakeFieldNotRequired();
            JobCostNotesDetailView["notetext"].MakeFieldNotRequired();

            // If no "Normal" style is registered, TryGetValue leaves detailStyle null and the two
            // items below are inserted with that null style.
            DetailViewItemStyle detailStyle;
            ControllerFactory.Instance.DetailStyles.TryGetValue("Normal", out detailStyle);
            // These two read-only name items go at positions 0 and 1 of the service view; their
            // names are the keys SetCustomerAndLocationName uses to fill them.
            var customersItem = ServiceNotesDetailView.CreateDetailItem(Localization.Get("annotation.customername"), typeof(string));
			customersItem.Name = "annotation.customer.customername";
            var locationsItem = ServiceNotesDetailView.CreateDetailItem(Localization.Get("annotation.locationname"), typeof(string));
			locationsItem.Name = "annotation.location.locationname";
            ServiceNotesDetailView.InsertItem(0, customersItem, detailStyle);
            ServiceNotesDetailView.InsertItem(1, locationsItem, detailStyle);

            // The attachment view shows only the date part of the modified date and relabels note
            // text as a description, falling back to the ordinary note-text label when no such
            // text is localized.
            AttachmentNotesDetailView["modifieddate"].As<IDetailItemDateTime>().Parts = ItemDateTimeParts.DateOnly;
             AttachmentNotesDetailView["notetext"].Label = Localization.GetTextOrDefault("annotation.attachmentdescription", Localization.Get("annotation.notetext"));
            AttachmentNotesDetailView["notetext"].As<IDetailItemTextBox>().MaxLength = 50;
        }

        /// <summary>
        /// Loads this form
        /// </summary>
        /// <param name="options">Form options</param>
        protected override void Load(Dictionary<string, object> options)
        {
            // Defaults for a new record are written before SetNoteReferenceValues, because
            // SetReferenceValues reads isdocument to decide whether gpreferenceid becomes 0.
            if (Entity.IsNew)
            {
                // set the vaules here
                if (!Entity.TrySetValue("isinternal", _defaultNewNotesAsInternal))
                {
                    // Each failed TrySetValue only shows a message; loading goes on with the field
                    // unset.
                    Form.MessageBox(null, "Error Setting Property: isinternal", "OK");
                }

                if (!Entity.TrySetValue("modifieddate", DateTime.Now))
                {
                    Form.MessageBox(null, "Error Setting Property: " + "modifieddate".ToUpper(), string.Empty, "OK");
                }

                if (!Entity.TrySetValue("isdocument", IsAttachmentForm))
                {
                    Form.MessageBox(null, "Error Setting Property: " + "isdocument".ToUpper(), string.Empty, "OK");
                }
                // Copies type letter, customer, location and reference numbers from the parent
                // record; if the parent kind is not handled there, nothing is copied.
                SetNoteReferenceValues(Entity.objectid.EntityName, Entity.objectid.Id);
            }

            // Must run after SetNoteReferenceValues, since the view choice depends on the
            // gpjobnumber and isdocument values just written; the customer and location names are
            // filled only when the service view is the note's view.
            EnableRelatedView();
            if (!JobCostNotesDetailView.IsEnabled && !Entity.isdocument) SetCustomerAndLocationName(Entity.gpcustomernumber, Entity.gplocationnumber);

            // Base loading runs after the views are enabled or disabled, so hidden views are
            // already marked not required.
            base.Load(options);

            if (Entity.isdocument)
            {
                Form.Caption = Localization.Get("attachment");
            }
            else
            {
                Form.Caption = Localization.Get("annotation");
            }

            // At least one view is always visible: a job number shows the job cost view, a
            // document shows the attachment view, and anything else shows the service view. A
            // document with a job number shows two, and First picks the job cost view because it
            // comes earlier.
            IDetailView detailView = DetailViews.First(dv => dv.IsVisible);

            if (Entity.IsNew && !Entity.isdocument)
            {
                // A new note shows the current user's technician id as its modifier; Save
                // overwrites it again from the app settings.
                detailView["modifieduser"].Value = SystemUserUtil.GetCurrentSystemUser().gptechnicianid;
            }

            if (!Entity.isdocument)
            {
                // For notes the modifier field is never required, so an empty value does not block
                // saving.
                detailView["modifieduser"].MakeFieldNotRequired();
            }

            // Labels and report items are set before SetReadOnlyFields, so an item SetObjectLabel
            // inserts is then enabled or disabled along with the rest of the view.
            SetObjectLabel(detailView);

            // DefaultNoteText is only applied to new records, and OnFormClosing resets it so the
            // next use of the form does not inherit it.
            if (Entity.IsNew && !string.IsNullOrEmpty(DefaultNoteText))
            {
                detailView["notetext"].Value = DefaultNoteText;
            }

            // Runs after the default text is filled, so a locked view keeps the text but cannot
            // change it.
            SetReadOnlyFields();

            if (GoToCamera && Entity.isdocument)
            {
				// An index one past the last detail view selects a view beyond the three detail
				// views when the camera is requested for a document.
				Form.SelectedViewIndex = DetailViews.Count;
            }
            else
            {
                Form.SelectedViewIndex = DetailViews.IndexOf(detailView);
            }
            

            // Clears the dirty flag raised by the values set above, so closing an untouched new
            // form does not ask to save.
            IsDirty = false;


            // Both branches run ExecuteSaveCommand; only the button caption differs, showing Close
            // for an existing note the user may not edit or for a read-only record.
            if ((!Entity.IsNew && !HasPermissionToEditNote()) || Entity.isreadonly)
            {
                Form.SecondaryCommand = CommandFactory.Create(Form, "Close", "Close", form =>
				{
					ExecuteSaveCommand();
				});
            }
            else
            {
                Form.SecondaryCommand = CommandFactory.Create(Form, "Save", "Save", form =>
        		{
        			ExecuteSaveCommand();
        		});
            }

            // Looks up the photo command by its "DocAction." name and runs it only if the
            // controller offers it; otherwise the form just opens on the selected view.
            if (GoToCamera && Entity.isdocument)
            {
                /// auto camera
                FormCommand autoCommand = m_controller.DocumentCommands.FirstOrDefault(c => (c.Name == "DocAction." + DocumentAction.SelectPhoto));
                if (autoCommand != null)
                {
                    m_controller.ExecuteCommand(autoCommand);
                }
            }
        }

        /// <summary>
        /// Called when detail view item changed.
        /// </summary>
        /// <param name="item">Item.</param>
        protected override void OnDetailViewItemChanged(IDetailItem item)
        {
            // The base handler runs first, then a subject typed as "resolution" in any letter case
            // is spoken back and the entity's subject is cleared.
            base.OnDetailViewItemChanged(item);
            if (item != null)
            {
                string name = item.Name;
                // Convert.ToString turns a null value into an empty string, so a cleared subject
                // does not throw at ToLower.
                if (name == "subject" && (Convert.ToString(item.Value)).ToLower() == "resolution")
                {
                    Form.SayText("You must enter 'Resolution' notes using the completion process.");
                    Entity.subject = string.Empty;
                }
            }
        }

        /// <summary>
        /// Update editing capability of fields when entering/leaving edit mode
        /// </summary>
        protected override void OnEntityStateChanged()
        {
            // For a read-only record every child controller is told to leave edit mode and the
            // base handler is skipped, so the record never switches into editing.
            if (EntityInstance != null)
            {
                if (Entity.isreadonly)
                {
                    if (Controllers != null)
                        foreach (ViewController item in Controllers)
                            item.OnEntityStateChanged(false);
                    OnSelectedViewChanged();
                }
                else base.OnEntityStateChanged();
            }
        }

        /// <summary>
        /// Save form
        /// </summary>
        protected override void Save(Action continueWith)
        {
            // The enabled view is the one EnableRelatedView matched to this record, so the subject
            // and audit fields are taken from and written to the view the user edited.
            IDetailView detailView = DetailViews.First(dv => dv.IsEnabled);
            // A new note is named after its subject. A document is named "reference - text", for
            // example reference "0" (set for new documents) and text "Roof photo" give "0 - Roof
            // photo". An existing note keeps its current name.
            if (Entity.IsNew && !Entity.isdocument)
            {
                Entity.name = Convert.ToString(detailView["subject"].Value);
            }
            else if (Entity.isdocument)
            {
                Entity.name = string.Format("{0} - {1}", Entity.gpreferenceid, Entity.notetext);
            }

            // The modifier and date are stamped on every save attempt, even one stopped by the
            // objectid check below.
            detailView["modifieduser"].Value = AppSettings.Instance.GPTechnicianId;
            detailView["modifieddate"].Value = DateTime.Now;

            // Without a parent record nothing is saved and continueWith is never called, so a
            // pending close from _continueWithSave does not happen.
            if (Entity.objectid == null)
            {
                Form.SayText(string.Format("Unable to save with no {0} information.", detailView["objectid"].Label));
                return;
            }
            base.Save(continueWith);
        }

        /// <summary>
        /// Called when save completed.
        /// </summary>
        protected override void OnSaveCompleted()
        {
            // A record that is not new after saving closes the form; a record still flagged new
            // leaves the form open with the dirty flag cleared.
            IsDirty = false;
            if (!Entity.IsNew)
            {
                Form.Close();
            }
        }

        /// <summary>
        /// Called when form closing.
        /// </summary>
        /// <param name="sender">Sender.</param>
        /// <param name="args">Arguments.</param>
        protected override void OnFormClosing(object sender, System.ComponentModel.CancelEventArgs args)
        {
            // When there are unsaved changes, the close is cancelled and a three-way prompt
            // decides what follows. Result 0 validates and, if that passes, saves and closes. Any
            // other result drops the changes and closes again.
            if (NeedSave(false))
            {
                Form.MessageBox(r =>
                {
                    switch (r)
                    {
                        case 0:
                            this.Validate(_continueWithSave);
                            break;
                        default:
                            IsDirty = false;
                            Form.Close();
                            break;
                    }
                }, Form.Caption, false, LabelContinue, LabelSaveAndClose, LabelDiscard);
                args.Cancel = true;
            }

            // These resets and the close event are sent on every closing attempt, including one
            // cancelled above while the prompt is shown.
            GoToCamera = false;
            DefaultNoteText = null;

            MobileCrm.Util.Events.EventManager.getInstance().SendAnnotationFormClose();
        }

        /// <summary>
        /// Validate
        /// </summary>
        protected override void Validate(Action<bool> continueWith)
        {
            // The duplicate-subject check only applies to new notes that are not documents; for
            // other records validation goes straight to the base.
            if (Entity.IsNew && !Entity.isdocument)
            {
                // When a duplicate exists, a prompt is shown and continueWith is never called, so
                // a save or close waiting on validation stops here. Users allowed to edit this
                // note type get a dialog with an append choice, handled by MessageBoxResult;
                // others get a shorter dialog handled by MessageBoxResult1.
                if (ValidateSubject())
                {
                    if (HasPermissionToEditNote())
                    {
                        Form.MessageBox(result =>
						{
							MessageBoxResult(result, true);
						}, Localization.Get("Alert.SubjectExists"), Localization.Get("Cmd.Cancel"), Localization.Get("Cmd.AppendText"), Localization.Get("Cmd.ChangeSubject"), Localization.Get("Cmd.Discard"));
                    }
                    else
                    {
                        Form.MessageBox(MessageBoxResult1, Localization.Get("Alert.SubjectExists"), Localization.Get("Cmd.Cancel"), Localization.Get("Cmd.ChangeSubject"), Localization.Get("Cmd.Discard"));
                    }
                    return;
                }
            }
            base.Validate(continueWith);
        }

        #region Methods / Functions

        /// <summary>
        /// Sets the name of the customer and location.
        /// </summary>
        /// <param name="gpcustomerNumber">Gpcustomer number.</param>
        /// <param name="gplocatoinNumber">Gplocatoin number.</param>
        private void SetCustomerAndLocationName(string gpcustomerNumber, string gplocatoinNumber)
        {
            // Customer and location notes hide the parent link, since for those types the customer
            // and location items already name the parent.
            ServiceNotesDetailView["objectid"].IsVisible = !(Entity.gpnotetype == "C" || Entity.gpnotetype == "L");
            var customerfetch = new Fetch("customer");
            customerfetch.Entity.AddAttribute("customername", false);
            customerfetch.Entity.Filter.Where("gpcustomernumber", "eq", gpcustomerNumber);
            var customers = DynamicRepository.ExecuteFetch<customer>(customerfetch, false);
            var customer = customers.FirstOrDefault();
            // If no customer matches, or the job cost view is active, the method returns before
            // the location lookup and both name items keep their current values.
            if (customer != null && !JobCostNotesDetailView.IsEnabled)
            {
                ServiceNotesDetailView["annotation.customer.customername"].Value = customer.customername;
            }
            else return;

            // "x" is the location number SetNoteReferenceValues writes for customer and change
            // order notes; for that value the location item is hidden and made optional instead of
            // looked up.
            if (gplocatoinNumber == "x")
            {
                ServiceNotesDetailView["annotation.location.locationname"].IsVisible = false;
                ServiceNotesDetailView["annotation.location.locationname"].MakeFieldNotRequired();
            }
            else
            {

            	var locationsfetch = new Fetch("location");
            	locationsfetch.Entity.AddAttribute("locationname", false);
                // The location is matched on both the customer number and the location number; if
                // none matches, the item is left as it is.
                locationsfetch.Entity.Filter.Where("gpcustomernumber", "eq", gpcustomerNumber);
                locationsfetch.Entity.Filter.Where("gplocationnumber", "eq", gplocatoinNumber);
                var locations = DynamicRepository.ExecuteFetch<location>(locationsfetch, false);
                var location = locations.FirstOrDefault();
                if (location == null) return;
                ServiceNotesDetailView["annotation.location.locationname"].IsVisible = true;
                ServiceNotesDetailView["annotation.location.locationname"].Value = location.locationname;
            }
        }

        /// <summary>
        /// Determines whether this instance has permission to edit note.
        /// </summary>
        /// <returns><c>true</c> if this instance has permission to edit note, <c>false</c> otherwise.</returns>
        private bool HasPermissionToEditNote()
        {
            // Maps the note-type letter to its read-only option and returns the inverse. A "C"
            // note with a job number falls out of the switch and is editable, and so is any
            // unlisted type.
            switch (Entity.gpnotetype)
            {
				case "C":
				    if (string.IsNullOrEmpty(Entity.gpjobnumber)) return !_customerNotesReadOnly;
				    break;
				case "A":
                    return !_appointmentNotesReadOnly;
                case "M":
                    return !_contractNotesReadOnly;
                case "E":
                    return !_equipmentNotesReadOnly;
                case "L":
                    return !_locationNotesReadOnly;
                case "S":
                    return !_serviceCallNotesReadOnly;
                default:
                    return true;
            }
            return true;
        }

        /// <summary>
        /// Messages the box result.
        /// </summary>
        /// <param name="result">Result.</param>
        /// <param name="hasPermission">If set to <c>true</c> has permission.</param>
        private void MessageBoxResult(int result, bool hasPermission)
        {
            // Handles the dialog that has the append choice. Result 0 appends, result 2 discards,
            // and any other result leaves the form open so the subject can be changed.
            IDetailView detailView = DetailViews.First(dv => dv.IsEnabled);
            switch (result)
            {
                case 0:
                    if (hasPermission)
                    { // append
                        // All notes on the same parent are fetched and the first whose subject
                        // matches the typed subject, ignoring case, receives the new text.
                        var fetch = new Fetch("annotation");
                        fetch.Entity.AddAttributes();
                        fetch.Entity.Filter.Where("objectid", "eq", Entity.objectid.Id);
                        var dup = DynamicRepository.ExecuteFetch<annotation>(fetch, false)
                            .FirstOrDefault(de => string.Compare(de.subject, Convert.ToString(detailView["subject"].Value), StringComparison.OrdinalIgnoreCase) == 0);

                        if (dup != null && Entity.IsNew)
                        {
                            // The new text is added after a newline and a space, for example
                            // "Checked valve" plus "Replaced gasket" becomes "Checked valve\n
                            // Replaced gasket"; the existing note is saved instead of this one.
                            dup.notetext = dup.notetext + "\n " + Convert.ToString(detailView["notetext"].Value);
                            dup.modifieddate = DateTime.Now;
                            dup.modifieduser = AppSettings.Instance.GPTechnicianId;
                            dup.Save();

                            // The dirty flag is cleared before closing so the unsaved-changes
                            // prompt is skipped, then the updated existing note is opened for
                            // editing.
                            IsDirty = false;
                            Form.Close();
                            FormManager.Instance.ShowEditDialog(dup, Relationship, null, null);
                        }
                    }
                    break;
                case 2:
                    // discard
                    detailView["subject"].Value = Convert.ToString(Entity.subject).Trim();
                    IsDirty = false;
                    Form.Close();
                    break;
                default:
                    break;
            }
        }

        /// <summary>
        /// Messages the box result1.
        /// </summary>
        /// <param name="result">Result.</param>
        private void MessageBoxResult1(int result)
        {
            // Handles the dialog without an append choice. Result 0 does nothing, so the user
            // stays in the form to change the subject, and result 1 discards.
            IDetailView detailView = DetailViews.First(dv => dv.IsEnabled);
            switch (result)
            {
                case 0:
                    // change subject
                    break;
                case 1:
                    // discard
                    detailView["subject"].Value = Convert.ToString(Entity.subject).Trim();
                    IsDirty = false;
                    Form.Close();
                    break;
                default:
                    break;
            }
        }

        /// <summary>
        /// Validates the subject.
        /// </summary>
        /// <returns><c>true</c>, if a note with the same subject already exists, <c>false</c> otherwise.</returns>
        private bool ValidateSubject()
        {
            // Only objectid and subject are fetched, which is enough to test for a subject clash
            // among notes on the same parent.
            var fetch = new Fetch("annotation");
            fetch.Entity.AddAttribute("objectid", false);
            fetch.Entity.AddAttribute("subject", false);
            fetch.Entity.Filter.Where("objectid", "eq", Entity.objectid.Id);
            // The comparison ignores case under the current culture, so "Leak" and "leak" count as
            // the same subject.
            return DynamicRepository.ExecuteFetch<annotation>(fetch, false)
                .Any(de => string.Equals(Convert.ToString(de["subject"]), Entity.subject, StringComparison.CurrentCultureIgnoreCase));
        }

        /// <summary>
        /// Enables the related view.
        /// </summary>
        private void EnableRelatedView()
        {
            // The three views exclude one another for every case except a document with a job
            // number. No job number and not a document uses the service view, a job number uses
            // the job cost view, and a document uses the attachment view.
            ServiceNotesDetailView.IsEnabled = string.IsNullOrEmpty(Entity.gpjobnumber) && !Entity.isdocument;
            ServiceNotesDetailView.IsVisible = ServiceNotesDetailView.IsEnabled;

			JobCostNotesDetailView.IsEnabled = !string.IsNullOrEmpty(Entity.gpjobnumber);
            JobCostNotesDetailView.IsVisible = JobCostNotesDetailView.IsEnabled;

            AttachmentNotesDetailView.IsEnabled = Entity.isdocument;
            AttachmentNotesDetailView.IsVisible = AttachmentNotesDetailView.IsEnabled;

            // Every hidden view has all its items made optional, so fields the user cannot see
            // never fail validation.
            DetailViews
                .Where(dv => !dv.IsVisible)
                .ForEach(DisableForm);
        }

        /// <summary>
        /// Makes all fields of a hidden detail view not required.
        /// </summary>
        /// <param name="dview">Detail view.</param>
        private void DisableForm(IDetailView dview)
        {
            // Set the fileds as not required for the detailsViews that are not visible so that we do not get an extened error messages on save
            for (int i = 0; i < dview.Count; i++)
                dview[i].MakeFieldNotRequired();
        }

        /// <summary>
        /// Sets the note reference values.
        /// </summary>
        /// <param name="entityName">Entity name.</param>
        /// <param name="id">Id.</param>
        private void SetNoteReferenceValues(string entityName, Guid id)
        {
            // Each parent kind maps to a note-type letter and to the customer, location, service
            // call and reference numbers copied onto the note. Parent kinds not listed here leave
            // all of these unset.
            switch (entityName)
            {
                case "servicecall":
                    var servicecall = DynamicEntity.LoadByPK<servicecall>(entityName, id);
                    if (servicecall != null)
                        SetReferenceValues("S", servicecall.gpcustomernumber, servicecall.gplocationnumber, servicecall.gpservicecallid, servicecall.gpservicecallid, "", "", 3);
                    break;
                case "location":
                    var location = DynamicEntity.LoadByPK<location>(entityName, id);
                    if (location != null)
                        SetReferenceValues("L", location.gpcustomernumber, location.gplocationnumber, "x", "x", "", "", 3);
                    break;
                case "appointment":
                    var appointment = DynamicEntity.LoadByPK<appointment>(entityName, id);
                    if (appointment != null)
                    {
                        // An appointment has no customer or location of its own here, so both are
                        // taken from its service call.
                        var serCall = DynamicEntity.LoadByPK<servicecall>("servicecall", appointment.servicecallid.Id);
                        if (serCall != null)
                            SetReferenceValues("A", serCall.gpcustomernumber, serCall.gplocationnumber, appointment.gpservicecallid, appointment.gpappointmentid, "", "", 3);
                    }
                    break;
                case "contract":
                    var contract = DynamicEntity.LoadByPK<contract>(entityName, id);
                    if (contract != null)
                    {
                        // The contract number is cut to at most 17 characters for the service call
                        // field, while the full number goes into the reference. For example, a
                        // 20-character number gives its first 17 characters and the whole 20.
                        var len = contract.gpcontractnumber.Length < 17 ? contract.gpcontractnumber.Length : 17;

                        SetReferenceValues("M", contract.gpcustomernumber, contract.gplocationnumber, contract.gpcontractnumber.Substring(0, len), contract.gpcontractnumber, "", "", 3);
                    }
                    break;
                case "equipment":
                    var equipment = DynamicEntity.LoadByPK<equipment>(entityName, id);
                    if (equipment != null)
                        SetReferenceValues("E", equipment.gpcustomernumber, equipment.gplocationnumber, equipment.gpequipmentid, equipment.gpequipmentid, "", "", 3);
                    break;
                case "customer":
                    var customer = DynamicEntity.LoadByPK<customer>(entityName, id);
                    SetReferenceValues("C", customer.gpcustomernumber, "x", "x", "x", "", "", 3);
                    break;
                case "changeorder":
                    var changeorder = DynamicEntity.LoadByPK<changeorder>(entityName, id);
                    // A change order is stored as a customer-type "C" note with no customer
                    // number, and its job number is the value that later selects the job cost
                    // view.
                    SetReferenceValues("C", string.Empty, "x", "x", changeorder.gpchangeordernumber, changeorder.gpjobnumber, changeorder.gpchangeordernumber, 3);
                    break;
                case "task":
                    var task = DynamicEntity.LoadByPK<task>(entityName, id);
                    var taskServiceCall = DynamicEntity.LoadByPK<servicecall>("servicecall", task.servicecallid.Id);
                    // Task and additional-work notes take their customer and location from the
                    // linked service call, leave reference, job and transaction numbers empty, and
                    // use document types 22 and 23 instead of the default 3.
                    SetReferenceValues("T", taskServiceCall.gpcustomernumber, taskServiceCall.gplocationnumber, task.gpservicecallid, string.Empty, string.Empty, string.Empty, 22);
                    break;
                case "additionalwork":
                    var additionalwork = DynamicEntity.LoadByPK<additionalwork>(entityName, id);
                    var additionalWorkServiceCall = DynamicEntity.LoadByPK<servicecall>("servicecall", additionalwork.servicecallid.Id);
                    SetReferenceValues("W", additionalWorkServiceCall.gpcustomernumber, additionalWorkServiceCall.gplocationnumber, additionalwork.gpservicecallid, string.Empty, string.Empty, string.Empty, 23);
                    break;
            }
        } // End SetNoteReferenceValues

        /// <summary>
        /// Sets the reference values.
        /// </summary>
        /// <param name="gpnotetype">Gpnotetype.</param>
        /// <param name="gpcustomernumber">Gpcustomernumber.</param>
        /// <param name="gplocationnumber">Gplocationnumber.</param>
        /// <param name="gpservicecallid">Gpservicecallid.</param>
        /// <param name="gpreferenceid">Gpreferenceid.</param>
        /// <param name="gpjobnumber">Gpjobnumber.</param>
        /// <param name="gptransactionnumber">Gptransactionnumber.</param>
        /// <param name="gpdocumenttype">Gpdocumenttype.</param>
		private void SetReferenceValues(string gpnotetype, string gpcustomernumber, string gplocationnumber = "x", string gpservicecallid = "x", string gpreferenceid = "x", string gpjobnumber = "", string gptransactionnumber = "", int gpdocumenttype = 3)
        {
            // set the values
            if (!Entity.TrySetValue("gpnotetype", gpnotetype)) Form.MessageBox(null, "Error Setting Property", string.Empty, "OK");
            // Every field is attempted even after an earlier failure; each failure only shows a
            // message box.
            if (!Entity.TrySetValue("documenttype", gpdocumenttype))
            {
                Form.MessageBox(null, "Error Setting Property: " + "documenttype".ToUpper(), string.Empty, "OK");
            }

            // The note type is copied into Note_Type only when a job number is given, which among
            // the callers above happens only for change orders.
            if (!string.IsNullOrEmpty(gpjobnumber))
            {
                Entity.Note_Type = gpnotetype;
            }

            if (!Entity.TrySetValue("gpservicecallid", gpservicecallid)) Form.MessageBox(null, "Error Setting Property", string.Empty, "OK");
            // A new document gets 0 as its reference id instead of the given value; this depends
            // on Load having set isdocument before calling here.
            if (Entity.isdocument && Entity.IsNew)
            {
                if (!Entity.TrySetValue("gpreferenceid", 0)) Form.MessageBox(null, "Error Setting Property", string.Empty, "OK");
            }
            else if (!Entity.TrySetValue("gpreferenceid", gpreferenceid)) Form.MessageBox(null, "Error Setting Property", string.Empty, "OK");
            if (!Entity.TrySetValue("gpcustomernumber", gpcustomernumber)) Form.MessageBox(null, "Error Setting Property", string.Empty, "OK");
            if (!Entity.TrySetValue("gplocationnumber", gplocationnumber)) Form.MessageBox(null, "Error Setting Property", string.Empty, "OK");
            if (!Entity.TrySetValue("gpjobnumber", gpjobnumber)) Form.MessageBox(null, "Error Setting Property", string.Empty, "OK");
            if (!Entity.TrySetValue("gptransactionnumber", gptransactionnumber)) Form.MessageBox(null, "Error Setting Property", string.Empty, "OK");
        }

        /// <summary>
        /// Sets the read only fields.
        /// </summary>
        private void SetReadOnlyFields()
        {
            // Picks the view and read-only option for the note type. "S" documents use the
            // attachment view and are never locked, "C" notes with a job number use the job cost
            // view unlocked, and other types such as "T" and "W" leave the fields as they are.
            switch (Entity.gpnotetype)
            {
                case "S":
                    if (Entity.isdocument || Entity.isdocument)
                    {
                        SetReadOnlyFields(false, AttachmentNotesDetailView);
                    }
                    else
                    {
                        SetReadOnlyFields(_serviceCallNotesReadOnly, ServiceNotesDetailView);
                    }
                    break;
                case "L":
                    SetReadOnlyFields(_locationNotesReadOnly, ServiceNotesDetailView);
                    break;
                case "A":
                    SetReadOnlyFields(_appointmentNotesReadOnly, ServiceNotesDetailView);
                    break;
                case "M":
                    SetReadOnlyFields(_contractNotesReadOnly, ServiceNotesDetailView);
                    break;
                case "E":
                    SetReadOnlyFields(_equipmentNotesReadOnly, ServiceNotesDetailView);
                    break;
                case "C":
                    if (string.IsNullOrEmpty(Entity.gpjobnumber))
                        SetReadOnlyFields(_customerNotesReadOnly, ServiceNotesDetailView);
                    else
                        SetReadOnlyFields(false, JobCostNotesDetailView);
                    break;
                default:
            		break;
            }
        }

        /// <summary>
        /// Sets the read only fields.
        /// </summary>
        /// <param name="areReadyOnly">If set to <c>true</c> area ready only.</param>
        /// <param name="detailView">Detail view.</param>
        private void SetReadOnlyFields(bool areReadyOnly, IDetailView detailView)
        {
            // Three cases are checked in order. A locked option locks every field only on existing
            // records. A new note that is not a document gets subject, note text and internal
            // flag. Every other case, including new or existing documents and unlocked existing
            // notes, gets note text and the internal flag.
            if (areReadyOnly && !Entity.IsNew)
            {
                for (int i = 0; i < detailView.Count; i++)
                    detailView[i].IsEnabled = false;
            }
            else if (Entity.IsNew && !Entity.isdocument)
            {
                for (int i = 0; i < detailView.Count; i++)
                {
                    // Only the subject, note text and internal flag stay editable on a new note;
                    // the subject and internal flag are also made required, while note text stays
                    // optional.
                    if (detailView[i].Name != "notetext" && detailView[i].Name != "isinternal" && detailView[i].Name != "subject")
                        detailView[i].IsEnabled = false;
                    else
                    {
                        detailView[i].IsEnabled = true;
                        if (detailView[i].Name != "notetext")
                            detailView[i].MakeFieldRequired();
                    }
                }
            }
            else
            {//Adding for Documents and Attachments
                // Without the subject in this list, an existing note's subject cannot be changed,
                // so the subject that ValidateSubject checked at creation stays fixed.
                for (int i = 0; i < detailView.Count; i++)
                {
                    if (detailView[i].Name != "notetext" && detailView[i].Name != "isinternal")
                        detailView[i].IsEnabled = false;
                    else
                    {
                        detailView[i].IsEnabled = true;
                        if (detailView[i].Name != "notetext")
                            detailView[i].MakeFieldRequired();
                    }
                }
            }
        }


        /// <summary>
        /// Sets the object label.
        /// </summary>
        /// <param name="detailView">Detail view.</param>
        private void SetObjectLabel(IDetailView detailView)
        {
            // A note named after one of these four reports shows a "Report" item holding that name
            // in place of the parent link and skips the per-type label below.
            if (Entity.name != null && (Entity.name == "Field Invoice Report" || Entity.name == "Inspection Report" ||
                Entity.name == "Appointment Summary Report" || Entity.name == "Call Summary Report"))
            {
                detailView["objectid"].IsVisible = false;
                DetailViewItemStyle detailStyle;
                ControllerFactory.Instance.DetailStyles.TryGetValue("Normal", out detailStyle);
                var reportItem = detailView.CreateItem<IDetailItemTextBox>();
                reportItem.Name = "reportName";
                reportItem.Label = "Report";
                reportItem.IsEnabled = true;
                reportItem.IsVisible = true;
                reportItem.Value = Entity.name;
                // The report item is inserted at position 1 of the chosen view and stays enabled,
                // unless SetReadOnlyFields later disables it with the rest of the view.
                detailView.InsertItem(1, reportItem, detailStyle);
                return;
            }

            switch (Entity.gpnotetype)
            {
                case "S":
                    detailView["objectid"].Label = Localization.Get("servicecall");
                    break;
                case "A":
                    detailView["objectid"].Label = Localization.Get("appointment");
                    break;
                case "M":
                    detailView["objectid"].Label = Localization.Get("contract");
                    break;
                case "E":
                    detailView["objectid"].Label = Localization.Get("equipment");
                    break;
                case "W":
                    // For additional-work notes the parent link is hidden and its name is shown in
                    // a disabled item at position 1. The item is created only if the view does not
                    // have it yet, so a later load just refreshes its value.
                    detailView["objectid"].IsVisible = false;
                    if (detailView.IndexOf("additionalworkname") < 0)
                    {
                        DetailViewItemStyle detailStyle;
                        ControllerFactory.Instance.DetailStyles.TryGetValue("Normal", out detailStyle);
                        var attachmentItem = detailView.CreateItem<IDetailItemTextBox>();
                        attachmentItem.Name = "additionalworkname";
                        attachmentItem.Label = Localization.Get("additionalwork");
                        attachmentItem.IsEnabled = false;
                        attachmentItem.IsVisible = true;
                        attachmentItem.Value = Entity.objectid.PrimaryName;
                        detailView.InsertItem(1, attachmentItem, detailStyle);
                    }
                    else
                    {
                        detailView["additionalworkname"].Value = Entity.objectid.PrimaryName;
                    }
                    break;
				case "C":
				{
				    // Only change-order notes, which carry a job number, get the change order
				    // label; plain customer notes keep the default label.
				    if (!string.IsNullOrEmpty(Entity.gpjobnumber))
                        detailView["objectid"].Label = Localization.Get("changeorder.gpchangeordernumber");
				}
				break;
				case "T":
				{
				    // Task notes show the parent as a disabled item with its link handler removed,
				    // so it cannot be used to navigate.
				    detailView["objectid"].Label = Localization.Get("task");
				    detailView["objectid"].IsEnabled = false;
				    (detailView["objectid"] as IDetailItemLink).Handler = null;
				}
				break;
            }
        }

        #endregion
    }
}
