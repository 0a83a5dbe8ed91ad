/*
 * List of job safety tasks for the related record, ordered by task list and line number, with a
 * "Report" command. Each load first calls jobsafetytask.LoadTasks for the relationship target and
 * then runs the base query. A row click closes any cached task form before opening one. The report
 * command stamps the appointment's job safety date, and it refuses while background sync is
 * running.
 */
using System;
using MobileCrm.Data;
using MobileCrm.Data.FetchXml;
using MobileCrm.Model;
using MobileCrm.UI;
using MobileCrm.Util;
using Renvaren.UI;

namespace MobileCrm.Controllers.DalveRo
{
	public class JobSafetyTaskList : DynamicEntityList
	{
		public override void Initialize(string entityName)
		{
			base.Initialize(entityName);
            Command = CommandFactory.Create(this, "Report", Localization.Get("Cmd.Report"), f => f.LoadReport());
		}

	    protected override object LoadDataSource(IFilterListView view)
	    {
	        // Resetting IsLoaded before LoadTasks makes the base load run again each time.
	        IsLoaded = false;
			jobsafetytask.LoadTasks(Relationship.Target);
	        return base.LoadDataSource(view);
	    }

	    protected override void SetupCommand()
	    {
	        Command = CommandFactory.Create(this, "Report", Localization.Get("Cmd.Report"),f => f.LoadReport());
	    }

        protected override void CustomizeQuery(string filterText, Fetch fetch)
        {
            // This ordering matches the order used by JobSafetyTaskForm's next-task search.
            fetch.Entity.OrderBy("tasklistid");
            fetch.Entity.OrderBy("gptasklinenumber");
            base.CustomizeQuery(filterText, fetch);
        }

        protected override void OnRowClick(object sender, EventArgs args)
        {
            var task = DynamicEntity.LoadByPK<jobsafetytask>(jobsafetytask.EntityName, Selected.Id);
            // A row whose task list id, as text, equals its task code opens no form.
            if (Convert.ToString(task.tasklistid) == task.gptaskcode)
                return;

            BaseEntityForm form;
            if (FormManager.Instance.TryGetCachedForm(jobsafetytask.EntityName, false, out form))
                FormManager.Instance.CloseForm(true, form);

            base.OnRowClick(sender, args);
        }

        private void LoadReport()
        {
            // Nothing is saved during background sync; the user is told instead.
            if (!Configuration.Instance.IsBackgroundSync)
            {
                var appointment = DynamicEntity.LoadByPK<appointment>("appointment", Relationship.Target.Id);
                if (appointment != null)
                {
                    // The report is recorded only by stamping the appointment's jobsafetydate with
                    // the current time; with no appointment, the message is still shown.
                    appointment.jobsafetydate = DateTime.Now;
                     appointment.Save();
                }
               
                SayText(false, Localization.Get("Alert.ReportGenerated"));
            }
            else
            {
                ListView.Form.SayLocalizedText("CantSaveWhileSync");
            }
        }
    }
}
