/*
 * Agreement job form that adds a "SetRecurrence" command. The command looks up the recurrence
 * record related to this job and opens the recurrence editor with the job's validity dates. The
 * looked-up recurrence is cached in m_recurrence until the next Load, so repeated use of the
 * command skips the fetch.
 */
using System.Collections.Generic;
using MobileCrm.Data;
using MobileCrm.Data.FetchXml;
using MobileCrm.UI;

namespace MobileCrm.Controllers.Field
{
	public class AgreementJobForm : DynamicEntityForm<AgreementJob>
	{
        /// <summary>
        /// Null until the first successful lookup; cleared on every Load.
        /// </summary>
        private IReference m_recurrence;

        protected override void InitializeCommand(string configuration)
        {
            // With no configuration given, the form falls back to one naming only the
            // SetRecurrence command.
            if(configuration == null)
                configuration = "SetRecurrence||";
            base.InitializeCommand(configuration);
        }

        protected override bool CanExecuteCommand(FormCommand command)
        {
            // Enabled only for a saved, editable job, because the lookup filters on Entity.Id, and
            // only if job dates and recurrences may both be created.
            if(command.Name == "SetRecurrence")
                return !EntityInstance.IsNew
                       && CanEdit() && Metadata.CanCreateEntity("fs_agreementjobdate") && Metadata.CanCreateEntity("renvaren_recurrence");
            return base.CanExecuteCommand(command);
        }

        protected override void OnExecuteCommand(FormCommand command)
        {
            // The base handler still runs afterwards for every command, including this one.
            if(command.Name == "SetRecurrence")
                SetRecurrence();
            base.OnExecuteCommand(command);
        }

        protected override void Load(Dictionary<string, object> options)
        {
            m_recurrence = null;
            base.Load(options);
        }

        protected virtual void OnExecuteButtonCommand(FormCommand command)
        {
            // Unlike OnExecuteCommand, this path checks CanExecuteCommand before running the
            // recurrence action.
            if(command.Name == "SetRecurrence" && CanExecuteCommand(command))
                SetRecurrence();
            base.OnExecuteCommand(command);
        }

        private void SetRecurrence()
        {
            // Passed unchanged to the recurrence editor on both paths below.
            string jobRecConfig = "fs_agreementjobdate;fs_jobdate;fs_agreementjobid";
            if(m_recurrence == null)
            {
                var recRepo = DynamicRepository.GetInstance("renvaren_recurrence", typeof(Recurrence), false);
                Fetch fetch = recRepo.Fetch.Clone();
                // Matches recurrences whose renvaren_relatedid equals this job's id.
                fetch.Entity.Filter.Where("renvaren_relatedid", Entity.Id);
                recRepo.LoadSingle(
                    Configuration.Instance.IsOnline,
                    fetch,
                    (entity, ex) =>
                    {
                        // On success, caches the result before showing the editor; on failure,
                        // reports the exception on the form and leaves the cache null, so the next
                        // invocation fetches again.
                        if(ex == null)
                        {
                            this.m_recurrence = entity;
                            RecurrenceFormController.Show(m_recurrence, Entity, Entity.ValidFrom, Entity.ValidTo, Form, jobRecConfig);
                        }
                        else
                            this.Form.SayError(ex);
                    },
                    () => this.Form.ShowLocalizedWait("Msg.Loading")
                );
            }
            else
                RecurrenceFormController.Show(m_recurrence, Entity, Entity.ValidFrom, Entity.ValidTo, Form, jobRecConfig);
        }
    }
}
