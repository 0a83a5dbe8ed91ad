/*
 * Runs the sync engine against an in-process CrmServer on a loopback port, and also checks a few
 * local data paths that questionnaires use. Each sync test seeds m_server.Store with rows built by
 * Value and calls RestartedSync. It then reads the local database through DynamicEntity, or
 * inspects m_server.Log and m_server.Store. The constructor points the shared Configuration
 * settings at the server before any test runs. Dispose stops the server before disposing the
 * DataTests instance held in m_data.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Xml.Linq;
using MobileCrm.Data;
using MobileCrm.Data.Offline;
using MobileCrm.Data.Online;
using MobileCrm.Data.Synchronization;
using Renvaren.Data;
using Xunit;

namespace MobileCrm.Tests
{
    /// <summary>
    /// Jobs that begin behind the licence check (which stays refusing): the sync's download, the restarted sync that
    /// follows a licensed foreground sync, against the organization service stand-in; a downloaded customization kept.
    /// </summary>
    [Collection(nameof(DataTests))]
    public class BehindLicenceTests : IDisposable
    {
        /// <summary>
        /// Xsi qualifies the type attribute and Generic is the namespace of every value element
        /// that Value builds, so each stored field carries its XML Schema type.
        /// </summary>
        static readonly XNamespace Xsi = "http://www.w3.org/2001/XMLSchema-instance";
        static readonly XNamespace Generic = "http://schemas.datacontract.org/2004/07/System.Collections.Generic";

        /// <summary>
        /// xUnit builds a new class instance for each test, so each test gets its own instance; it
        /// is disposed last in Dispose.
        /// </summary>
        readonly DataTests m_data = new DataTests();
        readonly CrmServer.CrmServer m_server;

        public BehindLicenceTests()
        {
            // Binding to port 0 lets the operating system pick a free loopback port. The listener
            // is stopped at once so CrmServer can bind that same port number.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            m_server = new CrmServer.CrmServer(port, "user", "secret");
            // The settings object is shared through Configuration.Instance, so these are the
            // values RestartedSync reads. The URL's port, user name and password match the ones
            // the server was built with.
            var settings = Configuration.Instance.Settings;
            settings.UserMode = UserMode.Standard;
            settings.Url = "http://127.0.0.1:" + port + "/org";
            settings.UserName = "user";
            settings.Password = "secret";
        }

        public void Dispose()
        {
            // The server goes first, so it is no longer listening when the data side is torn down.
            m_server.Dispose();
            m_data.Dispose();
        }

        static XElement Value(string type, object value)
        {
            // Builds a value element in the Generic namespace, with the d prefix bound to the XML
            // Schema namespace and xsi:type set to d plus the type. For example, Value("long",
            // 100) gives a value element typed d:long whose text is 100.
            return new XElement(Generic + "value", new XAttribute(XNamespace.Xmlns + "d", "http://www.w3.org/2001/XMLSchema"), new XAttribute(Xsi + "type", "d:" + type), value);
        }

        /// <summary>The sync the program runs after a licensed foreground sync (isRestartSync): it goes on from the licence check.</summary>
        static string RestartedSync()
        {
            // result is only there for the out parameter and is never read. The progress callback
            // ignores its labels and percent and returns false on each call. The tests treat a
            // null return as a sync that went through.
            SyncResult result;
            using (IDatabase db = AppDatabase.OpenConnection())
                return SyncEngine.Execute(db, Configuration.Instance, out result, (labels, percent) => false, null, true, false, true);
        }

        [Fact]
        public void ServerRecordsComeDownAndLocalEditAndDeleteGoUpAsUpdateAndDelete()
        {
            AppDatabase.EnsureOpen();
            // Ids whose order in the local database (their bytes) is the reverse of the server's (SQL Server's).
            var ids = new[] { new Guid("00000001-0000-0000-0000-000000000002"), new Guid("00000002-0000-0000-0000-000000000001") };
            var names = new[] { "Server Alpha", "Server Beta" };
            // Pairs each id with its index, and the index picks the name and the numbered fields.
            // Index 0 gets telephone1 555-0100 and versionnumber 100; index 1 gets 555-0101 and
            // 101.
            m_server.Store["account"] = ids.Select((id, i) => new { id, i }).ToDictionary(r => r.id, r => new Dictionary<string, XElement>
            {
                ["accountid"] = Value("guid", r.id),
                ["name"] = Value("string", names[r.i]),
                ["telephone1"] = Value("string", "555-010" + r.i),
                ["versionnumber"] = Value("long", 100 + r.i),
            });

            // First sync: both server rows must come down into the local database.
            Assert.Null(RestartedSync());

            foreach (var i in new[] { 0, 1 })
            {
                var local = DynamicEntity.LoadByPK<DynamicEntity>("account", ids[i]);
                Assert.NotNull(local);
                Assert.Equal(names[i], local.TryGetValue<string>("name"));
            }
            // The first sync must also leave a last sync start in the local database.
            using (IDatabase db = AppDatabase.OpenConnection())
                Assert.NotNull(Anchor.LastSyncStart(db));

            // A local edit of ids[0] and a local delete of ids[1]; the second sync must send
            // exactly these up.
            var edited = DynamicEntity.LoadByPK<DynamicEntity>("account", ids[0]);
            Assert.True(edited.TrySetValue("telephone1", "555-0199"));
            edited.Save();
            DynamicEntity.LoadByPK<DynamicEntity>("account", ids[1]).Delete();
            // Clearing the log drops the first sync's calls, so the checks below see only the
            // second sync.
            m_server.Log.Clear();

            Assert.Null(RestartedSync());

            // Log lines begin with the operation, entity and id, so StartsWith matches the call
            // whatever follows on the line.
            Assert.Contains(m_server.Log, l => l.StartsWith("Execute Update account " + ids[0]));
            Assert.Contains(m_server.Log, l => l.StartsWith("Execute Delete account " + ids[1]));
            // The server's own store must reflect both changes: the new telephone number kept, and
            // the deleted row gone.
            Assert.Equal("555-0199", m_server.Store["account"][ids[0]]["telephone1"].Value);
            Assert.False(m_server.Store["account"].ContainsKey(ids[1]));
        }

        /// <summary>A server contact linked locally to a new account: the account goes up before the contact's update that refers to it.</summary>
        [Fact]
        public void NewAccountGoesUpBeforeTheContactUpdateThatRefersToIt()
        {
            AppDatabase.EnsureOpen();
            var contactId = new Guid("00000004-0000-0000-0000-000000000004");
            // Only the contact is on the server; the account it will point to is created locally
            // after the first sync.
            m_server.Store["contact"] = new Dictionary<Guid, Dictionary<string, XElement>>
            {
                [contactId] = new Dictionary<string, XElement>
                {
                    ["contactid"] = Value("guid", contactId),
                    ["lastname"] = Value("string", "Lopez"),
                    ["modifiedon"] = Value("dateTime", "2026-01-01T00:00:00Z"),
                },
            };
            Assert.Null(RestartedSync());

            // The account exists only locally and is new. The downloaded contact is then changed
            // to refer to it, so the upload holds a Create that the contact's Update depends on.
            var account = new DynamicEntity("account");
            account.InitializeNewEntity();
            account.TrySetValue("name", "Contoso Test");
            account.Save();
            var contact = DynamicEntity.LoadByPK<DynamicEntity>("contact", contactId);
            Assert.True(contact.TrySetValue("parentcustomerid", new Reference(account.Id, "account", "Contoso Test")));
            contact.Save();
            m_server.Log.Clear();

            Assert.Null(RestartedSync());

            // FindIndex gives -1 when no line matches, so created >= 0 also proves the Create was
            // sent. updated > created then requires the Update to come after it. The joined log is
            // the failure message.
            int created = m_server.Log.FindIndex(l => l.StartsWith("Execute Create account " + account.Id));
            int updated = m_server.Log.FindIndex(l => l.StartsWith("Execute Update contact " + contactId));
            Assert.True(created >= 0 && updated > created, string.Join("\n", m_server.Log));
        }

        /// <summary>A server time with fractional seconds (as the stand-in writes it) comes down as that time, unshifted.</summary>
        [Fact]
        public void ServerTimeWithFractionalSecondsComesDownUnshifted()
        {
            AppDatabase.EnsureOpen();
            var id = new Guid("00000003-0000-0000-0000-000000000003");
            // The stored modifiedon carries seven fractional digits.
            m_server.Store["account"] = new Dictionary<Guid, Dictionary<string, XElement>>
            {
                [id] = new Dictionary<string, XElement>
                {
                    ["accountid"] = Value("guid", id),
                    ["name"] = Value("string", "Server Gamma"),
                    ["modifiedon"] = Value("dateTime", "2026-03-04T05:06:07.1234567Z"),
                },
            };

            Assert.Null(RestartedSync());

            var local = DynamicEntity.LoadByPK<DynamicEntity>("account", id);
            Assert.NotNull(local);
            // Converted to UTC before it is compared with the expected UTC time.
            var modifiedOn = local.TryGetValue<DateTime>("modifiedon").ToUniversalTime();
            // The 0 to 1 second window admits the kept fraction (a difference of 0.1234567 s) or a
            // value cut to whole seconds (0 s). A time-zone shift of whole hours falls outside it.
            Assert.InRange((modifiedOn - new DateTime(2026, 3, 4, 5, 6, 7, DateTimeKind.Utc)).TotalSeconds, 0, 1);
        }

        /// <summary>
        /// How a questionnaire is opened (QuestionController's load request): the record by its id, which the local
        /// database's fetch gets as text, and its children under their relationship "entity.lookup".
        /// </summary>
        [Fact]
        public void LoadRequestFindsTheRecordByItsIdAndItsChildrenByTheirRelationship()
        {
            AppDatabase.EnsureOpen();
            var account = new DynamicEntity("account");
            account.InitializeNewEntity();
            account.TrySetValue("name", "Contoso Test");
            account.Save();
            var contact = new DynamicEntity("contact");
            contact.InitializeNewEntity();
            contact.TrySetValue("lastname", "Lopez");
            contact.TrySetValue("parentcustomerid", new Reference(account.Id, "account", "Contoso Test"));
            contact.Save();

            // MakePrimaryKeyFetch builds the fetch for the saved account's id.
            var repository = new DynamicRepository("account", null);
            var request = new LoadRequest { Repository = repository, Fetch = repository.MakePrimaryKeyFetch(account.Id) };
            // The key names the child entity and its lookup field, so the children are contacts
            // whose parentcustomerid refers to the loaded account.
            request.Children = new Dictionary<string, DynamicRepository> { ["contact.parentcustomerid"] = DynamicRepository.GetInstance("contact") };
            // The service is disposed once Execute returns; the loaded records stay in
            // request.Result.
            using (var service = new DatabaseService())
                request.Execute(service);

            // Assert.Single both requires exactly one record and returns it for the checks below.
            var loaded = Assert.Single(request.Result);
            Assert.Equal("Contoso Test", loaded.TryGetValue<string>("name"));
            Assert.Equal("Lopez", Assert.Single(loaded.GetChildrenCollection("contact.parentcustomerid")).TryGetValue<string>("lastname"));
        }

        /// <summary>A loaded record copied as a new one (a questionnaire from its template): IsDirty writes all its values.</summary>
        [Fact]
        public void CopyMarkedDirtyIsSavedWithAllItsValues()
        {
            AppDatabase.EnsureOpen();
            var account = new DynamicEntity("account");
            account.InitializeNewEntity();
            account.TrySetValue("name", "Contoso Test");
            account.Save();

            var copy = DynamicRepository.GetInstance("account").TryCopy(DynamicEntity.LoadByPK<DynamicEntity>("account", account.Id));
            // A fresh accountid keeps the copy from colliding with the original's primary key when
            // it is inserted.
            copy["accountid"] = Guid.NewGuid();
            copy.IsNew = true;
            // IsNew makes Save insert. IsDirty, set by hand, is what the test relies on to write
            // every copied value and not only the changed accountid.
            copy.IsDirty = true;
            copy.Save();

            // Loading by copy.Id must find the row written under the new accountid, with the name
            // copied from the original.
            Assert.Equal("Contoso Test", DynamicEntity.LoadByPK<DynamicEntity>("account", copy.Id).TryGetValue<string>("name"));
        }

        [Fact]
        public void DownloadedCustomizationIsKeptForTheNextStart()
        {
            // Initializes the WinForms platform and the form factory from the app assembly before
            // the HomeForm code runs.
            Renvaren.UI.WindowsMobile.Platform.Initialize(typeof(AppSettings).Assembly);
            Renvaren.UI.WindowsMobile.FormFactory.Intialize(typeof(AppSettings).Assembly, "Images.MonoTouch", null);
            var config = Configuration.Instance;
            // The settings file path is computed before the call, so the file can be read back
            // afterwards.
            var settingsFile = Path.Combine(config.GetStoragePath(""), "CrmLoginInfo.xml");
            config.CustomizationDirectory = "Customization1";
            config.ProjectVersion = "1.0.0.1";
            config.CustomizationLevel = 1;

            MobileCrm.Controllers.HomeForm.KeepCustomization(config);

            // Each element's text is compared, so CustomizationLevel 1 is checked as the string
            // "1".
            var kept = XElement.Load(settingsFile);
            Assert.Equal("Customization1", (string)kept.Element("CustomizationDirectory"));
            Assert.Equal("1.0.0.1", (string)kept.Element("ProjectVersion"));
            Assert.Equal("1", (string)kept.Element("CustomizationLevel"));
        }

        /// <summary>The questionnaire player's More commands, their questions and the one-player-at-a-time alert have texts.</summary>
        [Fact]
        public void QuestionnairePlayerCommandsHaveTheirTexts()
        {
            // Localization.Get is taken to return the id itself when it has no text, so a result
            // different from the id shows that a text exists.
            Localization.Initialize(Configuration.Instance);
            foreach (var id in new[] { "Cmd.QuestionnaireCompleteAndClose", "Cmd.QuestionnaireCompleteWithReport", "Cmd.QuestionnaireCancel",
                "Alert.QuestionnaireComplete", "Alert.QuestionnaireCancel", "Alert.SaveQuestionnaireFirst" })
                Assert.NotEqual(id, Localization.Get(id));
        }
    }
}
