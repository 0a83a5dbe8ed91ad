using System;
using System.Collections;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using MobileCrm.Data;
using MobileCrm.UI;
using Xunit;

namespace MobileCrm.Tests
{
    /// <summary>
    /// Forms and lists follow the record they show (the first-start configuration on the WinForms platform, set
    /// up as the configuration tests do): a reused form's Notes list takes the new record as its parent, a saved
    /// or deleted record reaches its detail form and the open list, and a form's tabs follow its visible views.
    /// </summary>
    [Collection(nameof(DataTests))]
    public class FormFollowTests : IDisposable
    {
        readonly ConfigurationTests m_config = new ConfigurationTests();
        readonly EventHandler<EntityModifiedEventArgs> m_join;

        public FormFollowTests()
        {
            // What the home window does with a saved or deleted record (HomeForm.OnEntityModified).
            m_join = (s, e) => FormManager.Instance.OnApplicationEvent(new ApplicationEvent { Kind = ApplicationEventKind.EntityModified, Arguments = e });
            DynamicEntity.Modified += m_join;
        }

        public void Dispose()
        {
            DynamicEntity.Modified -= m_join;
            m_config.Dispose();
        }

        static int TabCount(BaseEntityForm form)
        {
            var tabs = form.Form.GetType().GetField("m_tabs", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(form.Form);
            return ((IList)tabs.GetType().GetProperty("Items").GetValue(tabs)).Count;
        }

        [Fact]
        public void NotesOfTheSecondAccountOpenedHaveThatAccountAsParent()
        {
            var alpha = ConfigurationTests.SavedAccount("Alpha");
            var beta = ConfigurationTests.SavedAccount("Beta");
            var detail = FormManager.Instance.ShowDetailDialog(alpha, null, null);
            detail.Form.Close();
            var again = FormManager.Instance.ShowDetailDialog(beta, null, null);
            Assert.Same(detail, again);
            Assert.Equal(beta.Id, again.AssociatedViews[0].Relationship.Target.Id);
            again.Form.Close();
        }

        [Fact]
        public void DetailShowsEachChangeSavedFromItsEditForm()
        {
            var account = ConfigurationTests.SavedAccount("Contoso");
            var detail = FormManager.Instance.ShowDetailDialog(account, null, null);
            foreach (var name in new[] { "Contoso One", "Contoso Two" })
            {
                detail.Form.PrimaryCommand.Execute();
                var form = FormManager.Instance.FindTopForm();
                Assert.Equal(name == "Contoso One" ? "Contoso" : "Contoso One", ConfigurationTests.General(form)["name"].Value);
                ConfigurationTests.General(form)["name"].Value = name;
                form.Form.SecondaryCommand.Execute();
                form.Form.Close();
                Assert.Equal(name, detail.Form.Caption);
            }
            detail.Form.Close();
        }

        [Fact]
        public void DeletedAccountLeavesTheOpenListAndItsDetailCloses()
        {
            var account = ConfigurationTests.SavedAccount("Fabrikam");
            var list = new EntityListForm("account", "account", null);
            list.Show();
            var rows = (IList)((Renvaren.UI.IListView)list.Form[0]).DataSource;
            Assert.Contains(account, rows.Cast<object>());
            var detail = FormManager.Instance.ShowDetailDialog(account, null, null);
            // On screen the detail has its window, so its close comes after the event (BeginInvoke).
            Assert.NotEqual(IntPtr.Zero, ((Control)detail.Form).Handle);
            // The home window also tells the list it opened.
            EventHandler<EntityModifiedEventArgs> toList = (s, e) => list.OnApplicationEvent(new ApplicationEvent { Kind = ApplicationEventKind.EntityModified, Arguments = e });
            DynamicEntity.Modified += toList;
            try
            {
                account.Delete();
                Application.DoEvents();
            }
            finally
            {
                DynamicEntity.Modified -= toList;
            }
            Assert.DoesNotContain(account, rows.Cast<object>());
            Assert.False(detail.Form.Visible);
            list.Form.Close();
        }

        [Fact]
        public void TabsFollowTheViewsTheRecordLeavesVisible()
        {
            // A new record's Notes list stays hidden until it is saved: its form has one tab, General.
            var form = FormManager.Instance.ShowNewDialog("account", null);
            Assert.Equal(1, TabCount(form));
            form.Form.Close();
            var again = FormManager.Instance.ShowEditDialog(ConfigurationTests.SavedAccount("Tailspin"));
            Assert.Same(form, again);
            Assert.Equal(2, TabCount(again));
            again.Form.Close();
            Assert.Same(form, FormManager.Instance.ShowNewDialog("account", null));
            Assert.Equal(1, TabCount(form));
            form.Form.Close();
        }

        [Fact]
        public void AStoredRecordWhoseEmptyFieldsWereOnlyVisitedHasNothingToSave()
        {
            // A stored account without city, phone and the rest: each empty field opened and left, as a click through them does.
            var form = (DynamicEntityForm<MobileCrm.Model.Account>)FormManager.Instance.ShowEditDialog(ConfigurationTests.SavedAccount("Litware"));
            var app = Renvaren.UI.WindowsMobile.AppForm.Instance;
            app.Show();
            var view = (Renvaren.Controls.DetailView.DetailView)ConfigurationTests.General(form);
            foreach (var item in view.Items.Where(i => i.Value == null && i is Renvaren.Controls.DetailView.ItemTextBox).ToList())
                view.SelectedItem = item;
            view.SelectedItem = null;
            Assert.False((bool)typeof(DynamicEntityForm<MobileCrm.Model.Account>).GetMethod("NeedSave", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(form, new object[] { true }));
            form.Form.Close();
            app.Hide();
        }
    }

    /// <summary>
    /// The demo activities are the demo user's own, with statuses of their status maps, so the reminder fetch
    /// (ownerid eq-userid, appointments scheduled and tasks open) finds them on the demo database.
    /// </summary>
    [Collection(nameof(DataTests))]
    public class DemoActivityTests : IDisposable
    {
        // The first start on the demo database, set up as the sales tests do.
        readonly SalesTests m_demo = new SalesTests();

        public void Dispose()
        {
            m_demo.Dispose();
        }

        [Fact]
        public void DemoAppointmentsAndTasksAreReminded()
        {
            Renvaren.UI.WindowsMobile.Platform.Initialize(typeof(AppSettings).Assembly);
            var service = Renvaren.UI.Platform.GetService<Renvaren.UI.IReminderService>();
            string store = Configuration.Instance.GetStoragePath("ReminderService.config");
            service.GetType().GetProperty("StoragePath").SetValue(service, store);
            var scheduler = typeof(AppSettings).Assembly.GetType("MobileCrm.Controllers.ReminderScheduler");
            try
            {
                AppSettings.Instance.HasTaskReminder = true;
                scheduler.GetMethod("RefreshAndScheduleReminders").Invoke(null, null);
                var reminders = System.IO.File.ReadAllText(store);
                Assert.Contains("Quote review with Contoso", reminders);
                Assert.Contains("Prepare support plan offer", reminders);
            }
            finally
            {
                AppSettings.Instance.HasTaskReminder = false;
                service.GetType().GetProperty("StoragePath").SetValue(service, null);
            }
        }
    }
}
