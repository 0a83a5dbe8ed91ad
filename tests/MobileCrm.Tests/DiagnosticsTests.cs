/*
 * Opens three forms of the desktop build against the embedded first-start configuration: About,
 * the sign-in form and the sync statistics form. The constructor sets things up in order:
 * configuration, localization with Platform.GetLocalizedString routed to it, the form factory and
 * platform, then the registered styles and controllers. Controllers, fields and methods that are
 * not public are reached by reflection on the program assembly, and each test closes its form in
 * finally, so the next test in the shared, non-parallel collection starts without it.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using MobileCrm.Controllers;
using MobileCrm.Data;
using MobileCrm.UI;
using Renvaren.UI;
using Xunit;

namespace MobileCrm.Tests
{
    /// <summary>
    /// About, the sync statistics form and the sign-in form's application-password check from the first start:
    /// the program's own configuration (the LegacyV1 resource) and the desktop platform, under Xvfb.
    /// </summary>
    [Collection(nameof(DataTests))]
    public class DiagnosticsTests : IDisposable
    {
        readonly string m_storage = Path.Combine(Path.GetTempPath(), "MobileCrmDiagTests-" + Guid.NewGuid().ToString("N"));

        public DiagnosticsTests()
        {
            Configuration.Initialize(typeof(AppSettings).Assembly, null, typeof(AppSettings), null, m_storage);
            Configuration.Instance.InitializeLegacyConfig(() => typeof(AppSettings).Assembly.GetManifestResourceStream("MobileCrm.LegacyV1.zip"));
            Localization.Initialize(Configuration.Instance);
            Platform.GetLocalizedString = id => Localization.Get(id);
            // The last argument is a callback that does nothing here.
            Renvaren.UI.WindowsMobile.FormFactory.Intialize(typeof(AppSettings).Assembly, "Images.MonoTouch", _ => { });
            Renvaren.UI.WindowsMobile.Platform.Initialize(typeof(AppSettings).Assembly);
            // The styles and controllers of the first start, as the program registers them.
            typeof(AppSettings).Assembly.GetType("MobileCrm.ControllerRegister").GetMethod("Initialize").Invoke(null, null);
        }

        public void Dispose()
        {
            try { Directory.Delete(m_storage, true); } catch (IOException) { }
        }

        [Fact]
        public void AboutShowsTheVersionWithItsLogAndDiagnosticsCommands()
        {
            IForm about = AboutForm.Show();
            try
            {
                // The version must appear somewhere in the caption; it need not equal the whole
                // caption.
                Assert.Contains(Configuration.Instance.ApplicationVersion, about.Caption);
                Assert.Equal("SendLog", about.PrimaryCommand.Name);
                Assert.Equal("DiagnosticOff", about.SecondaryCommand.Name);
            }
            finally
            {
                about.Close();
            }
        }

        [Fact]
        public void ShortApplicationPasswordTypedTwiceShowsThePasswordCheck()
        {
            const BindingFlags Private = BindingFlags.NonPublic | BindingFlags.Instance;
            var type = typeof(AppSettings).Assembly.GetType("MobileCrm.Controllers.LoginForm");
            // The constructor arguments are passed by position: null, the settings instance, null.
            var login = (FormController)Activator.CreateInstance(type, null, AppSettings.Instance, null);
            login.ShowModal();
            try
            {
                // The legacy sign-in in the OAuth2 mode: organization URL, then the mode, then Password and Retype.
                type.GetMethod("SwitchToLegacy", Private).Invoke(login, null);
                var view = (IDetailView)type.GetField("m_legacyDetailView", Private).GetValue(login);
                view["OrganizationUrl"].Value = "http://127.0.0.1:1/org";
                view["UserMode"].Value = UserMode.OAuth2;
                view["Password"].Value = "abc";
                view["VerifyPassword"].Value = "abc";

                string shown = null;
                // A Windows Forms timer ticks on the thread's message loop, so it fires only while
                // LoginCommand runs such a loop, as a dialog does. Each tick looks for the message
                // box, and the first box found is read and closed so the call can return.
                var timer = new Timer { Interval = 100 };
                timer.Tick += (s, e) =>
                {
                    var box = Application.OpenForms.OfType<Renvaren.UI.WindowsMobile.ModalMessageBox>().FirstOrDefault();
                    if (box == null)
                        return;
                    timer.Stop();
                    // The label texts are joined with "|", so the equality below holds only if the
                    // labels together read as that single message.
                    shown = string.Join("|", box.Controls.OfType<Label>().Select(l => l.Text));
                    box.Close();
                };
                timer.Start();
                type.GetMethod("LoginCommand", Private).Invoke(login, null);
                // If no box ever appears, shown stays null and both assertions fail.
                timer.Dispose();

                Assert.Equal(Localization.Get("Alert.PasswordWeak"), shown);
                // "abc" is three characters, below the six the message names.
                Assert.Contains("6 characters", shown);
            }
            finally
            {
                login.Form.Close();
            }
        }

        [Fact]
        public void SyncStatsWithADaysValueThatIsNoNumberLeavesNoPleaseWaitUp()
        {
            const BindingFlags Private = BindingFlags.NonPublic | BindingFlags.Instance;
            var type = typeof(AppSettings).Assembly.GetType("MobileCrm.Controllers.SyncStatsForm");
            // The argument array holds one null, so the constructor gets a single null argument;
            // passing null alone would mean no arguments.
            var stats = (FormController)Activator.CreateInstance(type, new object[] { null });
            stats.Show();
            try
            {
                ((IDetailItem)type.GetField("m_serverDaysItem", Private).GetValue(stats)).Value = "ten";
                // Invoke wraps the exception thrown in Execute in a TargetInvocationException, so
                // the parse message is on InnerException.
                var error = Assert.Throws<TargetInvocationException>(() => type.GetMethod("Execute", Private).Invoke(stats, null));
                Assert.Contains("Invalid Int value: ten", error.InnerException.Message);
                // The please-wait window: a window that holds the progress form.
                Assert.DoesNotContain(Application.OpenForms.Cast<Form>(), f => f.Controls.Cast<Control>().Any(c => c.GetType().Name == "ProgressForm"));
            }
            finally
            {
                stats.Form.Close();
            }
        }
    }
}
