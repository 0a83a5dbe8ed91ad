/*
 * Each test gets a fresh DataTests fixture and disposes it afterwards, and builds tasks through
 * the shared NewTask helper. The collection attribute puts these tests in the same xUnit
 * collection as DataTests, so they never run in parallel with it. The reminder and form tests also
 * initialise the platform and reach program types by name through reflection. The reminder test
 * undoes its event hookup and storage path in a finally block, and the form test closes its form
 * in one.
 */
using System;
using System.IO;
using System.Reflection;
using MobileCrm.Data;
using Renvaren.UI;
using Xunit;

namespace MobileCrm.Tests
{
    /// <summary>
    /// Activities on the program's first-start configuration (the LegacyV1 resource): saved activities
    /// keep their status (a scheduled appointment stays editable), and with task reminders on, saving a task
    /// schedules its reminder in the platform's reminder service.
    /// </summary>
    [Collection(nameof(DataTests))]
    public class ActivityTests : IDisposable
    {
        // The local database of the first-start configuration, set up as the data tests do.
        readonly DataTests m_data = new DataTests();

        public void Dispose()
        {
            m_data.Dispose();
        }

        /// <summary>
        /// Builds an unsaved task whose start and end are both the given due time; the subject may
        /// be null, which the form test relies on to trigger the subject check.
        /// </summary>
        static DynamicEntity NewTask(string subject, DateTime due)
        {
            var task = DynamicRepository.GetInstance("task", typeof(MobileCrm.Model.Task), true).CreateNewInstance();
            task["subject"] = subject;
            task["scheduledstart"] = due;
            task["scheduledend"] = due;
            return task;
        }

        [Fact]
        public void SavedActivitiesKeepTheirStatusAndStayEditable()
        {
            var task = NewTask("Call back", DateTime.Now.AddHours(1));
            task.Save();
            var appointment = DynamicRepository.GetInstance("appointment", typeof(MobileCrm.Model.Appointment), true).CreateNewInstance();
            appointment["subject"] = "Meeting";
            appointment.Save();

            var loaded = DynamicEntity.LoadByPK<DynamicEntity>("task", task.Id);
            // Neither entity sets a status before saving, so these expected values come from what
            // saving and reloading assign.
            Assert.Equal(2, loaded["statuscode"]);
            Assert.Equal(0, loaded.StateValue);
            loaded = DynamicEntity.LoadByPK<DynamicEntity>("appointment", appointment.Id);
            Assert.Equal(3, loaded.StateValue);
            Assert.True(loaded.IsEditable);
        }

        [Fact]
        public void SavedTaskDueSoonSchedulesItsReminder()
        {
            // The platform must be initialised before GetService can return the reminder service;
            // its StoragePath is then set through reflection to a file under the configuration's
            // storage folder, so the test can read what was scheduled.
            Renvaren.UI.WindowsMobile.Platform.Initialize(typeof(AppSettings).Assembly);
            var service = Platform.GetService<IReminderService>();
            string store = Configuration.Instance.GetStoragePath("ReminderService.config");
            service.GetType().GetProperty("StoragePath").SetValue(service, store);
            var scheduler = typeof(AppSettings).Assembly.GetType("MobileCrm.Controllers.ReminderScheduler");
            // Runs the program's CheckAndSchedule, found by name through reflection, on every
            // entity change; the handler is detached in finally so later tests do not schedule
            // reminders.
            EventHandler<EntityModifiedEventArgs> join = (s, e) => scheduler.GetMethod("CheckAndSchedule").Invoke(null, new object[] { e });
            DynamicEntity.Modified += join;
            var task = NewTask("Reminder check", DateTime.Now.AddMinutes(1));
            try
            {
                // Reminders are switched on and refreshed before the save, so saving a task due in
                // one minute passes through CheckAndSchedule with reminders enabled.
                AppSettings.Instance.HasTaskReminder = true;
                scheduler.GetMethod("RefreshAndScheduleReminders").Invoke(null, null);
                task.Save();
                Assert.Contains("Reminder check", File.ReadAllText(store));
            }
            finally
            {
                DynamicEntity.Modified -= join;
                // Removes the reminder by the task id string and resets StoragePath to null, so
                // the stored file is not reused by other tests.
                service.Remove(task.Id.ToString());
                service.GetType().GetProperty("StoragePath").SetValue(service, null);
            }
        }

        [Fact]
        public void TaskFormFromItsConfigurationChecksTheSubjectBeforeSaving()
        {
            var program = typeof(AppSettings).Assembly;
            Renvaren.UI.WindowsMobile.Platform.Initialize(program);
            // The platform, the form factory, localized strings and the program's controller
            // registration must all be set up before ControllerFactory can build a task form.
            Renvaren.UI.WindowsMobile.FormFactory.Intialize(program, "Images.MonoTouch", null);
            Platform.GetLocalizedString = Localization.Get;
            program.GetType("MobileCrm.ControllerRegister").GetMethod("Initialize").Invoke(null, null);

            var form = MobileCrm.UI.ControllerFactory.Instance.CreateEntityForm("task", false);
            Assert.IsType<MobileCrm.Controllers.Activity.TaskForm>(form);
            // The task has no subject, so the subject item must show an error, and Validate on the
            // entity must return that same message.
            var task = NewTask(null, DateTime.Now.AddHours(1));
            form.ShowEditDialog(task, null, null);
            try
            {
                var details = (MobileCrm.UI.Controllers.DetailViewController)form.Controllers[0];
                string error = details.DetailViews[0]["subject"].ErrorMessage;
                Assert.False(string.IsNullOrEmpty(error));
                Assert.Equal(error, details.Validate(form.EntityInstance));
            }
            finally
            {
                // Closed in finally so a failed assertion does not leave the form open.
                form.Form.Close();
            }
        }
    }
}
