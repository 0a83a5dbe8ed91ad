/*
 * Boots the app's configuration in a temporary storage folder and drives real forms through
 * FormManager. The tests check that the built-in entity configuration opens, validates, saves,
 * deletes and charts, and that sign-in starts behave. The constructor boots in a fixed order:
 * platform and style, Configuration.Initialize, the legacy zip, the metadata cache, the database
 * and localization. Last come the controller registrations that FormManager uses to pick a form
 * class by entity name. Some tests run Configuration.Initialize again on the same folder to act as
 * the next start, and reflection reaches the non-public entry points the program calls. Dispose
 * shuts the database and deletes the folder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using MobileCrm.Data;
using MobileCrm.UI;
using Renvaren.UI;
using Xunit;
using WinForms = System.Windows.Forms;

namespace MobileCrm.Tests
{
    /// <summary>
    /// The first-start configuration of the built-in entities (the LegacyV1 resource): the edit forms,
    /// detail forms and charts that the registered controllers open by their type names, read by the
    /// program's own parsers on the WinForms platform, with the English texts; a signed-in user's start finds
    /// the same files beside the program.
    /// </summary>
    [Collection(nameof(DataTests))]
    public class ConfigurationTests : IDisposable
    {
        /// <summary>
        /// A new folder name for each test instance, so one test's settings and database files are
        /// not seen by another.
        /// </summary>
        readonly string m_storage = Path.Combine(Path.GetTempPath(), "MobileCrmConfigTests-" + Guid.NewGuid().ToString("N"));

        public ConfigurationTests()
        {
            Renvaren.UI.WindowsMobile.Platform.Initialize(typeof(AppSettings).Assembly);
            Renvaren.UI.WindowsMobile.FormFactory.Intialize(typeof(AppSettings).Assembly, "Images.MonoTouch", null);
            // The default app style is installed before any form is created.
            var style = Platform.CreateAppStyleDelegate();
            style.SetDefault(true);
            Platform.Instance.AppStyle = style;
            // Configuration.Initialize must come before the calls below, which read
            // Configuration.Instance.
            Configuration.Initialize(typeof(AppSettings).Assembly, null, typeof(AppSettings), null, m_storage);
            var config = Configuration.Instance;
            // The legacy configuration is read from the embedded LegacyV1 zip through a factory
            // that opens its resource stream.
            config.InitializeLegacyConfig(() => typeof(AppSettings).Assembly.GetManifestResourceStream("MobileCrm.LegacyV1.zip"));
            // Drops any entity metadata cached by an earlier test, so this configuration's
            // metadata is the one read.
            Metadata.ClearCache();
            AppDatabase.Initialize();
            Localization.Initialize(config);
            // Platform texts are looked up through the app's Localization, and UI command logging
            // does nothing.
            Platform.GetLocalizedString = Localization.Get;
            Platform.LogUiCommand = (name, target) => { };

            var factory = ControllerFactory.Instance;
            // The factory is shared, so it is emptied before this test's registrations.
            factory.Clear();
            var types = new[]
            {
                typeof(MobileCrm.Controllers.Common.AccountForm), typeof(MobileCrm.Controllers.Common.ContactForm),
                typeof(MobileCrm.Controllers.Common.LeadForm), typeof(MobileCrm.Controllers.Common.NoteForm),
                typeof(MobileCrm.Controllers.Sales.OpportunityForm), typeof(MobileCrm.Controllers.Sales.QuoteForm),
                typeof(MobileCrm.Controllers.Sales.SalesOrderForm), typeof(MobileCrm.Controllers.Sales.InvoiceForm),
                typeof(MobileCrm.Controllers.Sales.ProductForm), typeof(MobileCrm.Controllers.Service.IncidentForm),
            };
            // Each edit form is registered under the entity name EntityOf derives from its type,
            // with 1 as the second argument. The detail forms below use 2 and the charts 3, each
            // with an entity name given directly.
            foreach (var type in types)
                factory.Register(EntityOf(type), 1, type, true);
            factory.Register("account", 2, typeof(MobileCrm.Controllers.Common.AccountDetail), true);
            factory.Register("contact", 2, typeof(MobileCrm.Controllers.Common.ContactDetail), true);
            factory.Register("opportunity", 3, typeof(MobileCrm.Controllers.Sales.OpportunityChart), true);
            factory.Register("salesorder", 3, typeof(MobileCrm.Controllers.Sales.SalesOrderChart), true);
            factory.Register("incident", 3, typeof(MobileCrm.Controllers.Service.IncidentChart), true);
            // Called after every registration is in place.
            factory.InitializeStyles();
        }

        /// <summary>
        /// Walks up from the base type to the first generic ancestor and lowercases the name of its
        /// first type argument. For a form whose first generic ancestor is
        /// DynamicEntityForm&lt;Account&gt;, the result is account. Every type passed in must have
        /// a generic ancestor, since the walk does not stop at a null BaseType.
        /// </summary>
        static string EntityOf(Type formType)
        {
            var entityType = formType.BaseType;
            while (!entityType.IsGenericType)
                entityType = entityType.BaseType;
            return entityType.GetGenericArguments()[0].Name.ToLowerInvariant();
        }

        public void Dispose()
        {
            // The database is shut before the folder that holds it is deleted.
            AppDatabase.Shutdown();
            Metadata.ClearCache();
            // Only IOException is swallowed, so a folder still in use does not fail the test;
            // other errors still surface.
            try { Directory.Delete(m_storage, true); } catch (IOException) { }
        }

        internal static IDetailView General(BaseEntityForm form)
        {
            // Every form these tests open is expected to have a General view that is an
            // IDetailView; the cast throws otherwise.
            return (IDetailView)form.GetView("General");
        }

        [Fact]
        public void NewRecordOfEachHomeEntityOpensItsEditForm()
        {
            foreach (var entity in new[] { "account", "contact", "lead", "opportunity", "quote", "salesorder", "invoice", "product", "incident", "annotation" })
            {
                var form = FormManager.Instance.ShowNewDialog(entity, null);
                Assert.NotNull(form);
                var view = General(form);
                // More than one item shows that the form configuration was applied. A first label
                // that starts with the entity name and a dot looks like a key such as account.name
                // rather than an English text.
                Assert.True(view.Count > 1, entity);
                var label = view[0].Label;
                Assert.False(label.StartsWith(entity + ".", StringComparison.Ordinal), label);
                // Each form is closed before the next entity's form is opened.
                form.Form.Close();
            }
        }

        [Fact]
        public void AccountWithoutANameShowsTheFieldCheck()
        {
            var form = FormManager.Instance.ShowNewDialog("account", null);
            // A new account has an empty name, so the name item carries this error as soon as the
            // form opens.
            Assert.Equal("Account Name must not be empty.", General(form)["name"].ErrorMessage);
            // What the save's validation shows in its message box.
            Assert.Equal("Account Name must not be empty.", form.Controllers[0].Validate(form.EntityInstance));
            form.Form.Close();
        }

        /// <summary>
        /// Inserts an account with only a name and returns it, so a test has a saved record with an
        /// Id. It is internal static so other test classes can call it.
        /// </summary>
        internal static DynamicEntity SavedAccount(string name)
        {
            var account = new DynamicEntity("account");
            account.InitializeNewEntity();
            account.TrySetValue("name", name);
            account.Save();
            return account;
        }

        [Fact]
        public void SavedAccountIsDeletedThroughTheFormsDeleteCommand()
        {
            var account = SavedAccount("Fabrikam");
            var form = (DynamicEntityForm<MobileCrm.Model.Account>)FormManager.Instance.ShowEditDialog(account);
            // ResolveCommandByName returns the form's command of that name; the test requires one
            // to exist, labelled Delete and enabled.
            var delete = form.ResolveCommandByName("Delete");
            Assert.NotNull(delete);
            Assert.Equal("Delete", delete.Label);
            Assert.True(delete.IsEnabled);

            // The confirmation's answer runs the form's delete.
            typeof(DynamicEntityForm<MobileCrm.Model.Account>).GetMethod("DeleteCallback", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)
                .Invoke(form, new object[] { 0 });
            // After the callback, the record must be gone from the local database.
            Assert.Null(DynamicEntity.LoadByPK<DynamicEntity>("account", account.Id));
        }

        [Fact]
        public void AccountDetailShowsItsNotesAndItsEditFormSavesAChange()
        {
            var account = SavedAccount("Contoso");
            // ShowDetailDialog must pick AccountDetail, the type registered for account in the
            // constructor.
            var detail = FormManager.Instance.ShowDetailDialog(account, null, null);
            Assert.IsType<MobileCrm.Controllers.Common.AccountDetail>(detail);
            Assert.NotNull(detail.GetView("General"));
            Assert.NotNull(detail.GetView("Notes"));
            Assert.Equal("Edit", detail.Form.PrimaryCommand.Name);

            // The detail's Edit command opens the edit form on top, which FindTopForm then
            // returns.
            detail.Form.PrimaryCommand.Execute();
            var form = FormManager.Instance.FindTopForm();
            Assert.IsType<MobileCrm.Controllers.Common.AccountForm>(form);
            // Setting the item's Value stands for the user's entry. Save then writes it, and
            // reloading from the database shows the stored value.
            General(form)["telephone1"].Value = "555-0199";
            Assert.Equal("Save", form.Form.SecondaryCommand.Name);
            form.Form.SecondaryCommand.Execute();
            Assert.Equal("555-0199", DynamicEntity.LoadByPK<DynamicEntity>("account", account.Id).TryGetValue<string>("telephone1"));
        }

        [Fact]
        public void SignedInStartWithoutCustomizationFindsItsConfiguration()
        {
            // A signed-in user's start loads no legacy zip: its configuration is the files beside the program.
            Configuration.Initialize(typeof(AppSettings).Assembly, null, typeof(AppSettings), null, m_storage);
            var config = Configuration.Instance;
            // With a system user id and a user name set, InitializeCustomizations is expected to
            // leave CustomizationDirectory null.
            config.Settings.SystemUserId = Guid.NewGuid();
            config.Settings.UserName = "user";
            // InitializeCustomizations is private and static, so it is found by name on the
            // Program type and invoked with no target and no arguments.
            typeof(AppSettings).Assembly.GetType("MobileCrm.Program").GetMethod("InitializeCustomizations", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static).Invoke(null, null);
            Assert.Null(config.CustomizationDirectory);
            // Metadata and texts are reloaded because Configuration.Initialize replaced the
            // configuration.
            Metadata.ClearCache();
            Localization.Initialize(config);

            // Registers controllers the way the program does, in place of the list from the
            // constructor.
            typeof(AppSettings).Assembly.GetType("MobileCrm.ControllerRegister").GetMethod("Initialize").Invoke(null, null);
            var form = FormManager.Instance.ShowNewDialog("account", null);
            // The English label shows that the configuration and texts beside the program were
            // found.
            Assert.Equal("Account Name", General(form)["name"].Label);
            form.Form.Close();
        }

        // Signed in with Save password off; the next start reads the settings back (no password in memory) and runs
        // what the home window's start runs: the login screen.
        Renvaren.UI.WindowsMobile.BaseForm SignedInStartWithoutSavedPassword()
        {
            var settings = Configuration.Instance.Settings;
            settings.Url = "http://127.0.0.1:1/org";
            settings.UserName = "user";
            settings.Password = "secret";
            // The settings are written with a password set; Initialize then reads them back from
            // the same folder.
            Configuration.Instance.SaveSettings();
            Configuration.Initialize(typeof(AppSettings).Assembly, null, typeof(AppSettings), null, m_storage);
            Assert.Null(Configuration.Instance.Settings.Password);
            // Show is picked by its (object, Action) signature and given a new form from
            // FormFactory and no callback.
            typeof(AppSettings).Assembly.GetType("MobileCrm.Controllers.ApplicationLoginForm").GetMethod("Show", new[] { typeof(object), typeof(Action) })
                .Invoke(null, new object[] { FormFactory.Create(), null });
            // Finds the login screen as the BaseForm, among the open windows' controls, whose
            // primary command is Login. Single throws unless exactly one matches.
            return WinForms.Application.OpenForms.Cast<WinForms.Form>().SelectMany(f => f.Controls.OfType<Renvaren.UI.WindowsMobile.BaseForm>())
                .Single(f => f.PrimaryCommand?.Name == "Login");
        }

        [Fact]
        public void SignedInStartWithoutSavedPasswordAsksForItAndTheRightOneUnlocks()
        {
            // The login's message boxes are modal: a timer reads and closes them.
            var shown = new List<string>();
            // A WinForms timer ticks on the UI thread, and a modal box's own message loop keeps it
            // ticking while the command waits on the box.
            var boxes = new WinForms.Timer { Interval = 100 };
            boxes.Tick += (s, e) =>
            {
                foreach (var box in WinForms.Application.OpenForms.OfType<Renvaren.UI.WindowsMobile.ModalMessageBox>().ToList())
                {
                    // Each box's label texts are joined with | into one entry of shown.
                    shown.Add(string.Join("|", box.Controls.OfType<WinForms.Label>().Select(l => l.Text)));
                    box.Close();
                }
            };
            boxes.Start();
            var login = SignedInStartWithoutSavedPassword();
            var view = (IDetailView)login[0];
            view["Password"].Value = "wrong";
            login.PrimaryCommand.Execute();
            // A wrong password leaves the login screen on its form; the right one below closes it,
            // so FindForm then returns null.
            Assert.NotNull(login.FindForm());
            view["Password"].Value = "secret";
            login.PrimaryCommand.Execute();
            // The timer is disposed before the checks, so no later box is closed or recorded.
            boxes.Dispose();
            Assert.Null(login.FindForm());
            // Exactly one box appeared, and it was for the wrong password.
            Assert.Equal(new[] { "The password is not valid." }, shown);
            // The right password ends up in the settings in memory.
            Assert.Equal("secret", Configuration.Instance.Settings.Password);
        }

        [Fact]
        public void AStartLeftAtTheLoginScreenKeepsTheSettingsFileSignedForTheRightPassword()
        {
            // The login screen writes the settings while the password is not known, and is left; the start after it
            // reads them back.
            var login = SignedInStartWithoutSavedPassword();
            // Closing the form leaves the login screen without a password ever being entered.
            login.FindForm().Close();
            Configuration.Initialize(typeof(AppSettings).Assembly, null, typeof(AppSettings), null, m_storage);
            // The file written while the password was unknown must verify against the right
            // password and fail for a wrong one.
            Assert.True(Configuration.Instance.Settings.VerifyFileHash("secret"));
            Assert.False(Configuration.Instance.Settings.VerifyFileHash("wrong"));
        }

        [Fact]
        public void ListsWithAChartCommandHaveTheirChart()
        {
            // Each entity's chart configurations must hold exactly one chart, compared by its
            // title.
            Assert.Equal(new[] { "Revenue by Customer" }, DynamicEntityChart.GetChartsConfigurations("opportunity").Values);
            Assert.Equal(new[] { "Orders by Customer" }, DynamicEntityChart.GetChartsConfigurations("salesorder").Values);
            Assert.Equal(new[] { "Cases by Priority" }, DynamicEntityChart.GetChartsConfigurations("incident").Values);
        }

        [Fact]
        public void AFormLineWithTheOwnerInAGroupShowsTheOwnerAsALookup()
        {
            // What an edit form's configuration line "$;ownerid;$$" gives: a group the desktop has no grid for, and the owner.
            var form = FormManager.Instance.ShowNewDialog("account", null);
            var view = General(form);
            // Applies the three configuration lines to the General view of a new account form.
            DetailViewBuilder.Setup(view, Metadata.Entities["account"], typeof(DynamicEntity), null, null, "$", "ownerid", "$$");
            Assert.IsAssignableFrom<IDetailItemLink>(view["ownerid"]);
            form.Form.Close();
        }
    }
}
