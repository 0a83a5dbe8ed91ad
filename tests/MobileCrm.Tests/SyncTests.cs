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
    /// Sync against the organization service stand-in (stubs/CrmServer): the local database of the
    /// first-start configuration that DataTests makes, a signed-in user, the program's own SyncEngine.
    /// </summary>
    [Collection(nameof(DataTests))]
    public class SyncTests : IDisposable
    {
        readonly DataTests m_data = new DataTests();
        readonly CrmServer.CrmServer m_server;

        public SyncTests()
        {
            var config = Configuration.Instance;
            // Port 0 lets the system pick a free port; the listener is stopped right away so the
            // server can bind that port.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            m_server = new CrmServer.CrmServer(port, "user", "secret");
            config.Settings.UserMode = UserMode.Standard;
            // The service URL carries the chosen port.
            config.Settings.Url = "http://127.0.0.1:" + port + "/org";
            config.Settings.UserName = "user";
            config.Settings.Password = "secret";
        }

        public void Dispose()
        {
            // The server is stopped before the database is released.
            m_server.Dispose();
            m_data.Dispose();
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

            // The licence check refuses, yet the accounts saved before the sync are already on the
            // server.
            Assert.Contains("LICENSE", message);
            // Sorted, so the order of upload does not matter.
            var names = m_server.Store["account"].Values.Select(r => r["name"].Value).OrderBy(n => n).ToArray();
            Assert.Equal(new[] { "Alpha Ltd", "Beta Inc" }, names);
            Assert.Equal(2, m_server.Log.Count(l => l.StartsWith("Execute Create account")));
            // New local records go up as creates only, never as updates.
            Assert.DoesNotContain(m_server.Log, l => l.StartsWith("Execute Update"));
        }
    }
}
