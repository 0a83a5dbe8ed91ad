/*
 * Exercises sync and the cloud clients against local HTTP endpoints. Each sync test points the
 * shared configuration at a CrmServer on a free loopback port with matching credentials, saves
 * accounts locally, runs SyncEngine.Execute, then reads the server's Store and Log. The OneDrive
 * tests route every web request through WithLocalOneDrive, where an answer delegate plays both the
 * Graph and the token endpoint. The remaining tests reach internal types by reflection: the batch
 * upload strategy, and the feature-flag provider, whose Context delegates replace storage and
 * HTTP.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Linq.Expressions;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading.Tasks;
using MobileCrm.Data;
using MobileCrm.Data.Integration;
using MobileCrm.Data.Integration.OneDrive;
using MobileCrm.Data.Synchronization;
using MobileCrm.Data.WebService.Salesforce;
using MobileCrm.Data.WebService.Xrm;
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
        /// <summary>
        /// Field initializers run before the constructor body, so DataTests has set up the
        /// configuration and database before the constructor reads Configuration.Instance.
        /// </summary>
        readonly DataTests m_data = new DataTests();
        readonly CrmServer.CrmServer m_server;

        public SyncTests()
        {
            var config = Configuration.Instance;
            // Port 0 lets the operating system pick a free loopback port; the listener is stopped
            // again only so the server can bind that same number.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            // The user name and password handed to the server are the ones written into the
            // settings below, so the sync signs in as that user.
            m_server = new CrmServer.CrmServer(port, "user", "secret");
            config.Settings.UserMode = UserMode.Standard;
            // The service address is the server's port under the path /org.
            config.Settings.Url = "http://127.0.0.1:" + port + "/org";
            config.Settings.UserName = "user";
            config.Settings.Password = "secret";
        }

        public void Dispose()
        {
            // Disposal runs in the reverse order of construction: first the server, then the data
            // set up by DataTests.
            m_server.Dispose();
            m_data.Dispose();
        }

        [Fact]
        public void LocallyCreatedAccountsAreUploadedAsCreatesAndTheLicenceCheckRefuses()
        {
            // The database must be open before the new accounts are saved.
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
            // The progress callback here receives labels and a percent and answers false on every
            // call.
            using (IDatabase db = AppDatabase.OpenConnection())
                message = SyncEngine.Execute(db, Configuration.Instance, out result, (labels, percent) => false, null, true, true);

            // The sync gets as far as the licence check, which refuses; the uploads asserted below
            // have already reached the server by then.
            Assert.Contains("LICENSE", message);
            // Names are sorted so that the order in which the two accounts were uploaded does not
            // matter.
            var names = m_server.Store["account"].Values.Select(r => r["name"].Value).OrderBy(n => n).ToArray();
            Assert.Equal(new[] { "Alpha Ltd", "Beta Inc" }, names);
            // Records created locally go up as creates only, one per account, with no update sent
            // afterwards.
            Assert.Equal(2, m_server.Log.Count(l => l.StartsWith("Execute Create account")));
            Assert.DoesNotContain(m_server.Log, l => l.StartsWith("Execute Update"));
        }

        [Fact]
        public void OneDriveRequestRefusedForAnExpiredTokenIsRetriedWithTheRefreshedToken()
        {
            // Collects the Authorization header of every request that is not a token request, in
            // order.
            var sentTokens = new List<string>();
            WithLocalOneDrive(ctx =>
            {
                // A path ending in /token is the sign-in endpoint, which hands out the token
                // fresh. Any other request gets 204 with that token and 401 otherwise, so the
                // expected trace is: expired gives 401, the token is refreshed, and the retry with
                // fresh gives 204.
                if (ctx.Request.Url.AbsolutePath.EndsWith("/token"))
                    return "{\"access_token\":\"fresh\"}";
                sentTokens.Add(ctx.Request.Headers["Authorization"]);
                ctx.Response.StatusCode = ctx.Request.Headers["Authorization"] == "bearer fresh" ? 204 : 401;
                return "";
            }, service => service.DeleteFile(new FileObject { UniqueId = "item1" }));
            Assert.Equal(new[] { "bearer expired", "bearer fresh" }, sentTokens);
        }

        /// <summary>Runs use with a OneDriveService whose Graph and sign-in addresses are answered by answer on a local listener.</summary>
        static void WithLocalOneDrive(Func<HttpListenerContext, string> answer, Action<OneDriveService> use)
        {
            // Same free-port step as in the constructor, here for the HTTP listener's prefix.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            string local = "http://127.0.0.1:" + ((IPEndPoint)listener.LocalEndpoint).Port + "/";
            listener.Stop();
            using (var http = new HttpListener())
            {
                http.Prefixes.Add(local);
                http.Start();
                // Serves requests one at a time on a background task: answer may set the status
                // and returns the body, which is written as UTF-8 before the response closes.
                Task.Run(() =>
                {
                    while (http.IsListening)
                    {
                        var ctx = http.GetContext();
                        var bytes = Encoding.UTF8.GetBytes(answer(ctx));
                        ctx.Response.OutputStream.Write(bytes, 0, bytes.Length);
                        ctx.Response.Close();
                    }
                });
                System.Net.HttpRequestFactory.SetWebRequestFactory(url => DotNetHttpWebRequest.Create(new Uri(local + new Uri(url).PathAndQuery.TrimStart('/'))),
                    uri => DotNetHttpWebRequest.Create(new Uri(local + uri.PathAndQuery.TrimStart('/'))));
                try
                {
                    // The service starts with the token expired, which each answer treats as
                    // refused.
                    use(new OneDriveService { AccessToken = "expired" });
                }
                finally
                {
                    // Restores the default factory even when use throws, since the factory is
                    // global and later tests expect real requests.
                    System.Net.HttpRequestFactory.SetWebRequestFactory(DotNetHttpWebRequest.Create, DotNetHttpWebRequest.Create);
                }
            }
        }

        [Fact]
        public void OneDriveTokenEndpointRefusingTheClientIsAskedOnceAndItsRefusalThrown()
        {
            // Counts requests to the token endpoint only.
            int tokenRequests = 0;
            Exception error = null;
            WithLocalOneDrive(ctx =>
            {
                // A wrong client secret: the token endpoint refuses; after five refusals it fails
                // with 500 so that a client asking again and again unwinds instead of overflowing.
                ctx.Response.StatusCode = ctx.Request.Url.AbsolutePath.EndsWith("/token") && ++tokenRequests > 5 ? 500 : 401;
                // Every request outside the token endpoint also gets 401.
                return "";
            }, service => error = Record.Exception(() => service.DeleteFile(new FileObject { UniqueId = "item1" })));
            // Trace: the first file request gets 401, one token request follows and also gets 401
            // (the count is 1, not above 5), and that refusal is thrown without another token
            // request.
            Assert.Equal(1, tokenRequests);
            Assert.Equal(401, (error as HttpException)?.StatusCode);
        }

        [Fact]
        public void OneDriveUploadOfAFileInASubfolderPutsItThere()
        {
            // RawUrl keeps the path exactly as it was sent, percent-encoding included.
            string putUrl = null;
            WithLocalOneDrive(ctx =>
            {
                putUrl = ctx.Request.RawUrl;
                return "{\"id\":\"item1\"}";
            }, service => service.UploadFile(new FileObject { Path = "/Docs/Visit notes.txt" }, new MemoryStream(Encoding.UTF8.GetBytes("notes"))));
            // The space is sent as %20, and the folder path sits between root: and :/content.
            Assert.EndsWith("/root:/Docs/Visit%20notes.txt:/content", putUrl);
        }

        [Fact]
        public void OneDriveChangeModifiedAtAUtcTimeKeepsThatTimeOnAMachineOutsideUtc()
        {
            // The machine's local zone is two hours east of UTC while the change is read.
            var cache = typeof(TimeZoneInfo).GetField("s_cachedData", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
            // The cached local zone is replaced with a fixed zone two hours east of UTC, for as
            // long as the cache lives.
            cache.GetType().GetField("_localTimeZone", BindingFlags.NonPublic | BindingFlags.Instance)
                .SetValue(cache, TimeZoneInfo.CreateCustomTimeZone("UTC+02", TimeSpan.FromHours(2), "UTC+02", "UTC+02"));
            var changes = new List<FileObject>();
            try
            {
                // A single delta item whose time carries a Z suffix; if it were read as local time
                // it would come out two hours off.
                WithLocalOneDrive(ctx => "{\"value\":[{\"id\":\"item1\",\"name\":\"a.txt\",\"size\":5,\"lastModifiedDateTime\":\"2024-01-15T10:00:00Z\","
                    + "\"parentReference\":{\"path\":\"/drive/root:/Docs\"}}],\"@delta.token\":\"t1\"}",
                    service => changes.AddRange(service.GetChanges(new FileQuery { RootFolder = "/Docs/" })));
            }
            finally
            {
                // Discarding the cache drops the patched zone, so later reads rebuild the
                // machine's real zone.
                TimeZoneInfo.ClearCachedData();
            }
            Assert.Equal(new DateTime(2024, 1, 15, 10, 0, 0, DateTimeKind.Utc), changes.Single().ModifiedOn);
        }

        [Fact]
        public void LegacyBatchUploadSkipsALocalOnlyRecordThatHasNoServerId()
        {
            var meta = Metadata.FindEntity("account");
            // The status key is a private static field, read by reflection so the record can carry
            // the marker that keeps it local.
            var localKey = (string)typeof(StatusInfo).GetField("LocalRecordKey", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
            var strategy = Activator.CreateInstance(typeof(SalesforceService).Assembly.GetType("MobileCrm.Data.WebService.Salesforce.Upload.BatchApiStrategy"), new SalesforceService());
            foreach (var action in new[] { "Delete", "Update" })
            {
                // Each action is tried on an account that has a fresh primary key but is marked as
                // kept local.
                var entity = new XrmEntity("account") { Action = action, ExtendedStatusInfo = new Dictionary<string, object> { { localKey, StatusInfo.KeptLocalRecord } } };
                entity[meta.PrimaryKeyName] = Guid.NewGuid();
                var built = strategy.GetType().GetMethod("CreateIndividualRequest")
                    .Invoke(strategy, new object[] { new SalesforceEntityMetadata(meta, "account", "Account", meta.PrimaryKeyName), entity, new StringBuilder() });
                // The strategy builds no individual request, for a delete and for an update alike.
                Assert.False((bool)built);
            }
        }

        [Fact]
        public async Task FeatureFlagsCachedTodayForAnotherIdentityAreDownloadedAfterARestart()
        {
            var program = typeof(AppSettings).Assembly;
            var providerType = program.GetType("MobileCrm.Features.FlagsmithFeatureFlagsProvider");
            var configType = program.GetType("MobileCrm.Features.FeatureFlagsConfig");
            // The identity now signed in; the cache below was written today for the one before it.
            var config = Activator.CreateInstance(configType, "env-key", "newuser_org2", null, Enum.ToObject(program.GetType("MobileCrm.Features.FeatureFlagsCachingPolicy"), 1));
            // A cache whose server timestamp is now and whose flag set is empty.
            string cache = "{\"ServerTimestamp\":\"" + DateTime.Now.ToString("s") + "\",\"Flags\":{}}";
            var requested = new List<string>();
            var context = Activator.CreateInstance(providerType.GetNestedType("Context"));
            // Every storage name reads that same cache; writes go to a memory stream and are
            // discarded.
            context.GetType().GetField("GetStorageReader").SetValue(context, (Func<string, StreamReader>)(name => new StreamReader(new MemoryStream(Encoding.UTF8.GetBytes(cache)))));
            context.GetType().GetField("GetStorageWriter").SetValue(context, (Func<string, StreamWriter>)(name => new StreamWriter(new MemoryStream())));
            // The config type is known only at run time, so the Func returning the constant config
            // is built from an expression tree.
            context.GetType().GetField("GetCurrentConfig").SetValue(context, Expression.Lambda(typeof(Func<>).MakeGenericType(configType), Expression.Constant(config, configType)).Compile());
            // Each requested URL is recorded under the lock the assertion also takes, then a
            // WebException stands for being offline.
            context.GetType().GetField("CreateHttpRequest").SetValue(context, (Func<string, HttpWebRequestSync>)(url => { lock (requested) requested.Add(url); throw new WebException("offline"); }));

            var provider = providerType.GetMethod("Create").Invoke(null, new[] { context });
            // The refresh result is awaited but not checked; only the requests it made matter.
            await (Task<bool>)providerType.GetMethod("TryRefreshAsync").Invoke(provider, new object[] { false });

            // The provider asked for identities even though the cache was written today, because
            // that cache was written for another identity.
            lock (requested)
                Assert.Contains(requested, url => url.EndsWith("identities/"));
        }

        [Fact]
        public void SyncWithoutAProgressCallbackCarriesOnAfterUploadingALocallyCreatedAccount()
        {
            AppDatabase.EnsureOpen();
            var account = new DynamicEntity("account");
            account.InitializeNewEntity();
            account.TrySetValue("name", "Gamma plc");
            account.Save();

            string message;
            SyncResult result;
            // The progress callback is null here, where the first sync test passes one.
            using (IDatabase db = AppDatabase.OpenConnection())
                message = SyncEngine.Execute(db, Configuration.Instance, out result, null, null, true, true);

            // The sync runs on past the upload to the licence check, as it does with a callback.
            Assert.Contains("LICENSE", message);
            // Only the one account saved above is on the server.
            Assert.Equal(new object[] { "Gamma plc" }, m_server.Store["account"].Values.Select(r => r["name"].Value).ToArray());
        }
    }
}
