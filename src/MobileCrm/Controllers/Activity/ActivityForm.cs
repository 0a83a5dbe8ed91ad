/*
 * Sets up the form for activity records. When a new activity opens, it fills in a default
 * schedule. It also decides which status choices the user sees, based on whether the record is
 * editable. Two commands turn the activity into an opportunity or a case and then close it.
 * Changes to the date fields are passed to the shared ActivityScheduledDateController. On save, a
 * closed activity gets an end time stamped on it if it has none. Load must run UpdateStatusCombo
 * before the base load, and Save stamps the end time before the base save.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Diagnostics;
using MobileCrm;
using MobileCrm.Data;
using Renvaren.UI;
using MobileCrm.UI;
using MobileCrm.Controllers.Sales;

namespace MobileCrm.Controllers.Activity
{
    /// <summary>
    /// Non-generic form, bound to a plain DynamicEntity, for activities that have no typed entity
    /// class.
    /// </summary>
    public class ActivityForm : ActivityForm<DynamicEntity>
    {
    }

    /// <summary>
    /// Generic form, so typed activity entities can reuse the same defaults, status filtering and
    /// convert commands.
    /// </summary>
    public class ActivityForm<T> : DynamicEntityForm<T>
        where T : DynamicEntity
    {
        /// <summary>
        /// When false, this turns off all three date features: the defaults set in Load, the
        /// syncing in OnDetailViewItemChanged and the end-time stamp in Save.
        /// </summary>
        protected bool AutoUpdateDateFields = true;

        protected const string CmdConvertOpportunity = "ConvertOpportunity";
        protected const string CmdConvertCase = "ConvertCase";

        // ReSharper disable InconsistentNaming
        internal const string ScheduledStartField = "scheduledstart";
        internal const string ScheduledEndField = "scheduledend";
        internal const string ScheduledDurationMinutesField = "scheduleddurationminutes";
        internal const string IsAllEventField = "isalldayevent";
        private const string ActualEndField = "actualend";
        // ReSharper restore InconsistentNaming

        private object m_editableStatusComboSource = null;
        private object m_statusComboSource = null;

        /// <summary>
        /// Defaults are written only for a new entity that has no start yet, so an entity that
        /// arrives already scheduled keeps its values.
        /// </summary>
        protected override void Load(Dictionary<string, object> options)
        {
            if (Entity.IsNew && AutoUpdateDateFields)
            {
                if (!Entity.TryGetValue<DateTime?>(ScheduledStartField).HasValue)
                {
                    // Options can supply the start and end. Otherwise the start is the next whole
                    // hour. At 14:37, NowHour is 14:00, so the start is 15:00, the end is 16:00
                    // and the duration is 60.
                    var startTime = GetOption<DateTime>(options, ScheduledStartField, NowHour.AddHours(1));
                    var endTime = GetOption<DateTime>(options, ScheduledEndField, startTime.AddHours(1));

                    Entity.TrySetValue(ScheduledStartField, startTime);
                    Entity.TrySetValue(ScheduledEndField, endTime);
                    Entity.TrySetValue(ScheduledDurationMinutesField, (int)((endTime - startTime).TotalMinutes));

                    // It does not have to be an entire day in case the time has not been passed in function parameters
                    if (startTime.TimeOfDay.TotalSeconds == 0 && endTime.TimeOfDay.TotalSeconds == 0)
                        Entity.TrySetValue(IsAllEventField, true);
                }
            }

            // The status list is swapped here, before base.Load, which is the step that shows the
            // form.
            UpdateStatusCombo();
            base.Load(options);
        }

        /// <summary>
        /// The first combo found saves both lists, the full one and the editable subset. Later
        /// detail views and later calls reuse that saved pair without building it again.
        /// </summary>
        private void UpdateStatusCombo()
        {
            foreach (var view in DetailViews)
            {
                var combo = (IDetailItemComboBox)view["statuscode"];
                if (combo != null)
                {
                    if (m_statusComboSource == null)
                    {
                        // save original source and filter to create editable & not editable source
                        var source = (List<KeyValuePair<string, object>>)combo.ListDataSource;
                        m_statusComboSource = source;

                        // The editable subset keeps only the status codes whose state counts as
                        // editable in IsEditableStatus.
                        source = source.Where(x => IsEditableStatus((int)x.Value)).ToList();
                        m_editableStatusComboSource = source;
                    }

                    // set appropriate combo source
                    combo.ListDataSource = Entity.IsEditable ? m_editableStatusComboSource : m_statusComboSource;
                }
            }
        }

        /// <summary>
        /// Asks the metadata which state a status code belongs to. Only states 0 and 3 count as
        /// editable.
        /// </summary>
        protected virtual bool IsEditableStatus(int statusCode)
        {
            const int stateOpened = 0;
            const int stateScheduled = 3;
            var state = Metadata.GetState(EntityName, statusCode);
            return state == stateOpened || state == stateScheduled;
        }

        /// <summary>
        /// A null configuration falls back to a default that lists both convert commands and
        /// ChangeState.
        /// </summary>
        protected override void InitializeCommand(string configuration)
        {
            // default config
            configuration = configuration ?? "ConvertOpportunity|||ConvertCase|||ChangeState||1;2";

            base.InitializeCommand(configuration);
        }

        /// <summary>
        /// The convert commands are handled entirely here. The early return keeps them from
        /// reaching the base handler.
        /// </summary>
        protected override void OnExecuteCommand(FormCommand command)
        {
            string cmd = command.Name;
            if (cmd == CmdConvertOpportunity || cmd == CmdConvertCase)
            {
                Validate(() =>
                {
                    // The status code is read before the dialog opens, and the close callback uses
                    // that saved value.
                    int status = ConvertStatusCode;
                    // The last argument is true for an opportunity and false for a case. After a
                    // successful conversion, the callback validates the record and closes the
                    // activity with that status.
                    ConvertActivity.ShowDialog(this, () =>
                    {
                        ValidateStatusAndClose(status);
                    }, cmd == CmdConvertOpportunity);
                });
                return;
            }

            base.OnExecuteCommand(command);
        }

        /// <summary>
        /// Returns the first status of state 1 (closed). If the metadata lists no such status,
        /// FirstOrDefault returns 0.
        /// </summary>
        protected virtual int ConvertStatusCode
        {
            get
            {
                const int stateClosed = 1;
                return Metadata.GetStatusList(EntityName, stateClosed).FirstOrDefault();
            }
        }

        /// <summary>
        /// Can only narrow what the base allows. Each convert command also needs create permission
        /// on the entity it produces.
        /// </summary>
        protected override bool CanExecuteCommand(FormCommand command)
        {
            var canExcute = base.CanExecuteCommand(command);
            if (canExcute)
            {
                string cmd = command.Name;
                if (cmd == CmdConvertOpportunity)
                {
                    canExcute = Metadata.CanCreateEntity("opportunity");
                }
                else if (cmd == CmdConvertCase)
                {
                    canExcute = Metadata.CanCreateEntity("incident");
                }
            }
            return canExcute;
        }

        protected override void OnDetailViewItemChanged(IDetailItem item)
        {
            base.OnDetailViewItemChanged(item);

            if (AutoUpdateDateFields)
            {
                // Passes in IsLoaded so that changes made while the form is still loading only
                // adjust formatting and do not rewrite dates. Also passes in the first detail
                // view, which holds the date items.
                ActivityScheduledDateController.CrmXrmInstance.UpdateDateFields(item, Entity, IsLoaded, DetailViews[0]);
            }
        }

        /// <summary>
        /// For state 1 (closed), sets actualend to the current time if it is empty, and then saves.
        /// </summary>
        protected override void Save(Action continueWith)
        {
            if (AutoUpdateDateFields)
            {
                var state = Entity.StateValue;
                if (state == 1) // closed
                {
                    // crm stores this field in all kinds of activities, but with different name
                    // thus we don't need a special controller for it
                    if (!Entity.TryGetValue<DateTime?>(ActualEndField).HasValue)
                    {
                        Entity.TrySetValue(ActualEndField, DateTime.Now);
                    }
                }
            }
            base.Save(continueWith);
        }

        /// <summary>
        /// The current local time with minutes and seconds dropped, so 14:37:12 becomes 14:00:00.
        /// </summary>
        public static DateTime NowHour
        {
            get
            {
                var time = DateTime.Now;
                return new DateTime(time.Year, time.Month, time.Day, time.Hour, 0, 0, DateTimeKind.Local);
            }
        }
    }
}
