/*
 * Tests three library pieces: typed reads of feature flags over a provider, the OTLP log uploader,
 * and a merge of sorted sequences. The uploader cuts a log file into protobuf chunk files and
 * posts them to a collector. Its test runs against a local HttpListener on a port found free just
 * before, and checks both the chunk contents and that the chunk files are gone after upload.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using OpenTelemetry.Proto.Logs.V1;
using Renvaren.Common.Features;
using Renvaren.Common.Logging.otel;
using Renvaren.Data;
using Xunit;

namespace MobileCrm.Tests
{
    public class FeatureFlagsTests
    {
        /// <summary>
        /// In-memory provider: a flag counts as enabled only when its value is exactly "on", a
        /// missing flag gives the default, and refreshing does nothing.
        /// </summary>
        class Flags : IFeatureFlagsProvider
        {
            public Dictionary<string, string> Values = new Dictionary<string, string>();
            public bool IsEnabled(string flag, bool defaultValue) => Values.ContainsKey(flag) ? Values[flag] == "on" : defaultValue;
            public string GetValue(string flag, string defaultValue) => Values.TryGetValue(flag, out var v) ? v : defaultValue;
            public Task<bool> TryRefreshAsync(bool force = false) => Task.FromResult(true);
            public void TryRefresh(bool force = false) { }
            public event EventHandler FlagsChanged;
        }

        [Fact]
        public void TypedValuesParseInvariantAndBadOnesFallBackToTheDefault()
        {
            var provider = new Flags();
            provider.Values["interval"] = "30";
            provider.Values["ratio"] = "1.5";
            provider.Values["upload"] = "True";
            provider.Values["broken"] = "yes";
            var errors = new List<Exception>();
            // Parse failures go to the error callback instead of being thrown, so the errors list
            // counts them.
            var flags = new FeatureFlags(provider, errors.Add);

            // "30", "1.5" and "True" all parse to their types, and a missing key returns the
            // default 7 without recording an error.
            Assert.Equal(30, flags.GetValue("interval", 15));
            Assert.Equal(1.5, flags.GetValue("ratio", 0.0));
            Assert.True(flags.GetValue("upload", false));
            Assert.Equal(7, flags.GetValue("missing", 7));
            Assert.Empty(errors);

            // "yes" is not a boolean, so the default false comes back and exactly one error is
            // recorded.
            Assert.False(flags.GetValue("broken", false));
            Assert.Single(errors);
        }
    }

    public class OtlpLogsUploadTests
    {
        [Fact]
        public async Task LogFileIsChunkedAsOtlpAndPostedToTheCollector()
        {
            var dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "otlp-" + Guid.NewGuid().ToString("N"))).FullName;
            var log = Path.Combine(dir, "app.log");
            // Four lines: two with a bracketed timestamp and an INFO or ERROR level, one empty,
            // and one without a timestamp.
            File.WriteAllLines(log, new[] { "[2024-05-01 10:00:00.123] INFO started", "", "[2024-05-01 10:00:01] ERROR failed", "warn only" });
            var chunks = Path.Combine(dir, "chunks");

            // The port is picked before the uploader is built, because its collector URL is fixed
            // at construction; the listener binds to the same port later.
            int port = FreePort();
            using (var uploader = new OtlpLogsUploader(chunks, "http://127.0.0.1:" + port))
            {
                // With 2 passed here, two chunk files come back, named after the log file with a
                // five-digit counter starting at 00001.
                var names = await uploader.PrepareFileChunks(new[] { log }, 2, new ProjectMetadata());
                Assert.Equal(new[] { "app.chunk_00001.pb", "app.chunk_00002.pb" }, names);

                var data = LogsData.Parser.ParseFrom(File.ReadAllBytes(Path.Combine(chunks, names[0])));
                var records = data.ResourceLogs.Single().ScopeLogs.Single().LogRecords;
                Assert.Equal(new[] { SeverityNumber.Info, SeverityNumber.Error }, records.Select(r => r.SeverityNumber).ToArray());
                // The timestamp 10:00:01 has no fraction and is read as UTC; it is stored as Unix
                // milliseconds times 1,000,000 to give nanoseconds.
                Assert.Equal((ulong)new DateTimeOffset(2024, 5, 1, 10, 0, 1, TimeSpan.Zero).ToUnixTimeMilliseconds() * 1000000UL, records[1].TimeUnixNano);
                Assert.Equal(16, records[0].TraceId.Length);
                // The service.name attribute holds the chunk file name without its extension.
                Assert.Contains(data.ResourceLogs[0].Resource.Attributes, a => a.Key == "service.name" && a.Value.StringValue == "app.chunk_00001");

                var received = new List<string>();
                using (var listener = new HttpListener())
                {
                    listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
                    listener.Start();
                    // Serves exactly two requests, one per chunk, answering each with 200; the
                    // await on serve only completes once both have been posted.
                    var serve = Task.Run(async () =>
                    {
                        for (int i = 0; i < 2; i++)
                        {
                            var ctx = await listener.GetContextAsync();
                            received.Add(ctx.Request.Url.AbsolutePath + " " + ctx.Request.ContentType);
                            ctx.Response.StatusCode = 200;
                            ctx.Response.Close();
                        }
                    });
                    await uploader.ProcessFileChunks(1, TimeSpan.Zero);
                    await serve;
                }
                Assert.Equal(2, received.Count);
                Assert.All(received, r => Assert.StartsWith("/v1/logs application/x-protobuf", r));
                // After successful posts no .pb chunk files are left in the folder.
                Assert.Empty(Directory.GetFiles(chunks, "*.pb"));
            }
        }

        /// <summary>
        /// Binding port 0 lets the system choose a free port, which is read and then released for
        /// the listener to take.
        /// </summary>
        static int FreePort()
        {
            var l = new System.Net.Sockets.TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return port;
        }
    }

    public class UnionEnumerableTests
    {
        [Fact]
        public void SortedSourcesMergeInOrderAndAdjacentDuplicatesAreDropped()
        {
            // Four ordinally sorted sources, one of them empty; "d" appears in two sources but
            // must come out only once, because the copies are adjacent in the merged order.
            var union = new UnionEnumerable<string>(
                new List<IEnumerable<string>> { new[] { "a", "d", "f" }, new[] { "b", "d", "e" }, new string[0], new[] { "c" } },
                StringComparer.Ordinal);
            bool completed = false;
            // Checked after ToArray, so the event is expected to have fired once enumeration ran
            // to the end.
            union.QueryCompleted += (s, e) => completed = true;

            Assert.Equal(new[] { "a", "b", "c", "d", "e", "f" }, union.ToArray());
            Assert.True(completed);
        }
    }
}
