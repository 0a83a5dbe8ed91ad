/*
 * Checks e-mail handling on the first-start data set that a fresh DataTests builds for each test.
 * A static helper makes an unsaved e-mail addressed to one contact and one account with fixed ids,
 * and the storage and upload tests look those ids up after saving. The upload test reserves a free
 * loopback port and starts the CrmServer listener on it. It then points the configuration there,
 * runs one synchronization and reads the server's request log. The remaining tests drive the
 * WinForms detail view and the e-mail form directly, or call the text-to-HTML conversion on its
 * own.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using MobileCrm.Data;
using MobileCrm.Data.Synchronization;
using Renvaren.Data;
using Renvaren.UI;
using Xunit;

namespace MobileCrm.Tests
{
    /// <summary>
    /// E-mail on the first-start configuration: the form's To field is edited first, an e-mail's to
    /// parties are read back from the local database, and a sent e-mail goes to the organization service
    /// stand-in as a SendEmail request naming its recipients.
    /// </summary>
    [Collection(nameof(DataTests))]
    public class EmailTests : IDisposable
    {
        /// <summary>
        /// xUnit creates a new class instance for each test, so each test gets its own data
        /// fixture, and Dispose releases it.
        /// </summary>
        readonly DataTests m_data = new DataTests();
        /// <summary>
        /// These are static, so every test in a run uses the same two ids; the asserts match
        /// recipients only by these values.
        /// </summary>
        static readonly Guid ContactId = Guid.NewGuid(), AccountId = Guid.NewGuid();

        public void Dispose()
        {
            m_data.Dispose();
        }

        /// <summary>
        /// Builds an unsaved e-mail with a subject and two to parties, added through the list that
        /// TryGetValue returns for the to attribute.
        /// </summary>
        static DynamicEntity NewEmailToContactAndAccount()
        {
            var email = DynamicRepository.GetInstance("email", null, true).CreateNewInstance();
            email["subject"] = "Offer";
            var to = email.TryGetValue<IList<IReference>>("to");
            to.Add(new Reference(ContactId, "contact", "James Wilson"));
            to.Add(new Reference(AccountId, "account", "Contoso Ltd"));
            return email;
        }

        [Fact]
        public void AnItemToBeEditedBeforeItsViewIsInAWindowIsSelectedOnceTheWindowIsShown()
        {
            // As the new e-mail form's Load asks for its To field, while the view is not yet in a window.
            Renvaren.UI.WindowsMobile.Platform.Initialize(typeof(AppSettings).Assembly);
            // Installs a default app style on the platform instance, as the other UI tests do
            // before they create detail items.
            Platform.Instance.AppStyle = Platform.CreateAppStyleDelegate();
            Platform.Instance.AppStyle.SetDefault(true);
            using (var form = new System.Windows.Forms.Form())
            using (var view = new Renvaren.UI.WindowsMobile.DetailViewEx { Dock = System.Windows.Forms.DockStyle.Fill })
            {
                var subject = view.CreateItem(typeof(IDetailItemLink));
                var to = view.CreateItem(typeof(IDetailItemLink));
                view.InsertItem(-1, subject, null);
                view.InsertItem(-1, to, null);
                // Index 1 is the to item, inserted after subject; editing starts before the view
                // has any parent window.
                view.StartEditItem(1);

                form.Controls.Add(view);
                form.Show();
                // Pumps pending window messages so work posted while the form was shown runs
                // before the selection is checked.
                System.Windows.Forms.Application.DoEvents();
                Assert.Same(to, view.SelectedItem);
            }
        }

        [Fact]
        public void SavedEmailReadsItsToPartiesBack()
        {
            // Save writes the e-mail and its parties; LoadByPK then reads a separate instance by
            // primary key.
            var email = NewEmailToContactAndAccount();
            email.Save();

            var loaded = DynamicEntity.LoadByPK<DynamicEntity>("email", email.Id);
            var to = loaded.TryGetValue<IList<IReference>>("to");
            // Both id lists are sorted first, so the order of the stored parties doesn't matter,
            // only which ids come back.
            Assert.Equal(new[] { ContactId, AccountId }.OrderBy(i => i), to.Select(r => r.Id).OrderBy(i => i));
            // Assert.Empty throws on null, so cc has to come back as an empty list, not null.
            Assert.Empty(loaded.TryGetValue<IList<IReference>>("cc"));
        }

        [Fact]
        public void SentEmailIsUploadedAsSendEmailWithItsRecipients()
        {
            // Port 0 lets the OS pick a free port; the listener is stopped at once so the server
            // below can bind that port.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            // The server takes the same user name and password as the settings below; disposing it
            // at the end of the block stops it.
            using (var server = new CrmServer.CrmServer(port, "user", "secret"))
            {
                var settings = Configuration.Instance.Settings;
                settings.UserMode = UserMode.Standard;
                settings.Url = "http://127.0.0.1:" + port + "/org";
                settings.UserName = "user";
                settings.Password = "secret";
                AppDatabase.EnsureOpen();
                // As the form's Send does it: the saved e-mail gets the sent status with SendCrm.
                var email = NewEmailToContactAndAccount();
                email.Save();
                email["statuscode"] = 3;
                email.ExtendedStatusInfo = new Dictionary<string, object> { { "SendCrm", 1 } };
                // The second save stores the status and the extended info on the record already
                // created by the first save.
                email.Save();

                SyncResult result;
                // Runs one synchronization on its own connection; the progress callback answers
                // false to every report.
                using (IDatabase db = AppDatabase.OpenConnection())
                    SyncEngine.Execute(db, Configuration.Instance, out result, (labels, percent) => false, null, true, true);

                // The log needs a create line for this e-mail and exactly one SendEmail line, and
                // that line must name each recipient as entity name followed by id.
                Assert.Contains(server.Log, l => l.StartsWith("Execute Create email " + email.Id));
                string send = server.Log.Single(l => l.StartsWith("Execute SendEmail email " + email.Id));
                Assert.Contains("contact " + ContactId, send);
                Assert.Contains("account " + AccountId, send);
            }
        }

        [Fact]
        public void AFailedAttachmentDownloadGivesItsErrorToTheRequester()
        {
            // No organization service answers at this address, so the download fails.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            // The free port is reserved and then released, so nothing is listening when the
            // download connects.
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            Configuration.Instance.Settings.Url = "http://127.0.0.1:" + port + "/org";
            AppDatabase.EnsureOpen();
            Renvaren.UI.WindowsMobile.Platform.Initialize(typeof(AppSettings).Assembly);
            // The form factory is set up with the application assembly before the controller below
            // builds its form.
            Renvaren.UI.WindowsMobile.FormFactory.Intialize(typeof(AppSettings).Assembly, "Images.MonoTouch", null);
            var controller = new MobileCrm.Controllers.Activity.EmailForm();
            using (var form = (System.Windows.Forms.Control)controller.Form)
            {
                // CreateControl gives the form its window handle without showing it.
                form.CreateControl();
                var attachment = new DynamicEntity("annotation");
                attachment.InitializeNewEntity();

                // As reply, forward and templates ask for the attachments they copy.
                string error = null;
                // The callback only records the error text; if error is still null after the wait,
                // no error was reported.
                Action<DynamicEntity, string> completed = (a, e) => error = e;
                // DownloadAttachment is private, so it is called through reflection with the
                // attachment and the callback.
                typeof(MobileCrm.Controllers.Activity.EmailForm).GetMethod("DownloadAttachment", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)
                    .Invoke(controller, new object[] { attachment, completed });
                // Pumps messages every 20 ms for up to 30 seconds and stops as soon as an error
                // arrives; if time runs out, the assert below fails.
                for (var end = DateTime.Now.AddSeconds(30); error == null && DateTime.Now < end; System.Threading.Thread.Sleep(20))
                    System.Windows.Forms.Application.DoEvents();

                Assert.NotNull(error);
            }
        }

        [Fact]
        public void APlainTextLinkWithAQuoteKeepsItsWholeAddress()
        {
            // The quote inside the query must stay part of the link: the whole address goes into
            // href, with each quote written as &quot;.
            string html = MobileCrm.Controllers.Activity.EmailForm.ConvertTextToHtml("See http://shop.example/find?q=\"red\" today", null);
            Assert.Contains("href=\"http://shop.example/find?q=&quot;red&quot;\"", html);
        }
    }
}
