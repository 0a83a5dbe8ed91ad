using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using MobileCrm.Data;
using MobileCrm.Data.Synchronization;
using Renvaren.Data;
using Xunit;

namespace MobileCrm.Tests
{
    /// <summary>
    /// The sync job against the organization service stand-in (stubs/CrmServer): the local database of the
    /// first-start configuration, a signed-in user, the program's own SyncEngine.
    /// </summary>
    [Collection(nameof(DataTests))]
    public class SyncTests : IDisposable
    {
        readonly string m_storage = Path.Combine(Path.GetTempPath(), "MobileCrmSync-" + Guid.NewGuid().ToString("N"));
        readonly CrmServer.CrmServer m_server;

        public SyncTests()
        {
            Configuration.Initialize(typeof(AppSettings).Assembly, null, typeof(AppSettings), null, m_storage);
            var config = Configuration.Instance;
            config.InitializeLegacyConfig(() => typeof(AppSettings).Assembly.GetManifestResourceStream("MobileCrm.LegacyV1.zip"));
            string customization = Path.Combine(m_storage, "Customization");
            Directory.CreateDirectory(customization);
            foreach (var name in new[] { "Database.sqlite", Metadata.FileName })
                using (var reader = config.OpenDataConfig(name))
                    File.WriteAllText(Path.Combine(customization, name), reader.ReadToEnd());
            config.CustomizationDirectory = customization;
            Metadata.ClearCache();
            AppDatabase.Initialize();

            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            m_server = new CrmServer.CrmServer(port, "user", "secret");
            config.Settings.UserMode = UserMode.Standard;
            config.Settings.Url = "http://127.0.0.1:" + port + "/org";
            config.Settings.UserName = "user";
            config.Settings.Password = "secret";
        }

        public void Dispose()
        {
            m_server.Dispose();
            AppDatabase.Shutdown();
            Metadata.ClearCache();
            try { Directory.Delete(m_storage, true); } catch (IOException) { }
        }

        [Fact]
        public void LocallyCreatedAccountsAreUploadedAsCreatesAndTheLicenceCheckRefuses()
        {
            AppDatabase.EnsureOpen();
            foreach (var name in new[] { "Alpha Ltd", "Beta Inc" })
            {
                var account = new DynamicEntity("account");
                account.InitializeNewEntity();
                account.TrySetValue("name", name);
                account.Save();
            }

            string message;
            SyncResult result;
            using (IDatabase db = AppDatabase.OpenConnection())
                message = SyncEngine.Execute(db, Configuration.Instance, out result, (labels, percent) => false, null, true, true);

            Assert.Contains("LICENSE", message);
            var names = m_server.Store["account"].Values.Select(r => r["name"].Value).OrderBy(n => n).ToArray();
            Assert.Equal(new[] { "Alpha Ltd", "Beta Inc" }, names);
            Assert.Equal(2, m_server.Log.Count(l => l.StartsWith("Execute Create account")));
            Assert.DoesNotContain(m_server.Log, l => l.StartsWith("Execute Update"));
        }
    }
}
