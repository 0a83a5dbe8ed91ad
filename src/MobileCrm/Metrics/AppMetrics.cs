/*
 * Sets up an OpenTelemetry meter pipeline for the "MobileCrm.Sync" meter. It writes each collected
 * batch as an OTLP protobuf file under the app's storage directory and can upload those files over
 * HTTP. InitMetrics builds a resource from configuration and device info, wires an
 * OnDemandMetricReader to a MetricFileExporter, and subscribes FlushMetrics to
 * SyncMetrics.OnRecorded, so each such event forces one collection and at most one file write. The
 * same directory is given to an OtlpHttpUploader as its chunk directory, which UploadMetrics and
 * Shutdown then act on. The static fields are set only by InitMetrics, and the other methods do
 * nothing while they are null.
 */
using OpenTelemetry;
using OpenTelemetry.Proto.Common.V1;
using OpenTelemetry.Proto.Metrics.V1;
using OpenTelemetry.Proto.Resource.V1;
using OpenTelemetry.Resources;
using System;
using System.Collections.Generic;
using System.Diagnostics.Metrics;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using OpenTelemetry.Metrics;
using MobileCrm.Data.Synchronization;
using Renvaren.Common.Features;
using Renvaren.Common.Logging;
using Renvaren.Common.Logging.otel;
using Microsoft.Extensions.Logging;
using IdentityModel;
using Renvaren.UI;
using Google.Protobuf;
using Google.Protobuf.WellKnownTypes;
using Microsoft.Extensions.Logging.Abstractions;
using MobileCrm.Data;
using MobileCrm.Features.KeyConfigs;
using Metric = OpenTelemetry.Metrics.Metric;
using AggregationTemporality = OpenTelemetry.Proto.Metrics.V1.AggregationTemporality;

namespace MobileCrm.Metrics
{
    public static class AppMetrics
    {
        /// <summary>
        /// Stays null if InitMetrics never ran or failed before Build, in which case FlushMetrics
        /// and Shutdown skip it through the null-conditional calls.
        /// </summary>
        private static MeterProvider _meterProvider;
        /// <summary>
        /// Created only when both the endpoint and the key flags are non-blank, so UploadMetrics is
        /// a no-op otherwise, while metric files are still written locally.
        /// </summary>
        private static OtlpHttpUploader _httpUploader;

        /// <summary>
        /// Expected to run once before any sync metric is recorded; a second call subscribes
        /// FlushMetrics again and replaces both static fields. Every exception is caught and
        /// logged, so a failure leaves metrics partly or wholly disabled instead of crashing
        /// startup.
        /// </summary>
        public static void InitMetrics()
        {
            var logger = LoggerResolver.GetLogger("AppMetrics");
            
            try
            {
                logger.LogDebug("AppMetrics.InitMetrics starting...");
                
                var configuration = Configuration.Instance;
                var metricsDir = Path.Combine(configuration.StorageDirectory, "otel_metrics");
                logger.LogDebug("Metrics directory: {MetricsDir}", metricsDir);

                // Device info is optional: if the service lookup throws, the model and OS version
                // attributes fall back to "unknown" and initialization continues.
                IDeviceInfo deviceInfo = null;
                try
                {
                    deviceInfo = Platform.GetService<IDeviceInfo>();
                }
                catch (Exception ex)
                {
                    logger.LogWarning(ex, "Failed to get IDeviceInfo service");
                }

                // os.name keeps the raw platform string, while os.type gets a lower-cased value
                // with the three Windows variants folded together, for example "WinUI" gives
                // os.name "WinUI" and os.type "windows".
                var platform = configuration.GetPlatform() ?? "unknown";
                var lower = platform.ToLowerInvariant();
                if (lower == "desktop" || lower == "winui" || lower == "uwp")
                {
                    lower = "windows";
                }

                // The resulting Resource is used twice: its attributes seed the provider's
                // resource, and the object itself goes to the exporter, which copies it into every
                // written file.
                var version = ResourceBuilder.CreateDefault()
                    .AddService(
                        serviceName: "MobileCrm",
                        serviceVersion: configuration.ApplicationVersion ?? "unknown")
                    .AddAttributes(new KeyValuePair<string, object>[]
                    {
                        new KeyValuePair<string, object>("service.version", configuration.ApplicationVersion ?? "unknown"),
                        new KeyValuePair<string, object>("device.model.name", (deviceInfo != null ? deviceInfo.Model :null) ?? "unknown"),
                        new KeyValuePair<string, object>("os.name", platform),
                        new KeyValuePair<string, object>("os.version", (deviceInfo != null ? deviceInfo.OSVersion : null) ?? "unknown"),
                        new KeyValuePair<string, object>("os.type", lower),
                        new KeyValuePair<string, object>("host.name", configuration.Settings?.OrganizationId.ToString() ?? "unknown"),
                        new KeyValuePair<string, object>("renvaren.app.id", configuration.Settings?.ActiveAppID ?? "unknown"),
                    })
                    .Build();

                // The meter name here must match the meter SyncMetrics creates, or its instruments
                // are ignored. The on-demand reader has no timer of its own, so data reaches the
                // exporter only through ForceFlush or provider disposal.
                _meterProvider = Sdk.CreateMeterProviderBuilder()
                    .SetResourceBuilder(ResourceBuilder.CreateEmpty().AddAttributes(version.Attributes))
                    .AddMeter("MobileCrm.Sync")
                    .AddReader(new OnDemandMetricReader(new MetricFileExporter(metricsDir, version)))
                    .Build();

                // Ties flushing to recording: each OnRecorded event collects the delta since the
                // previous flush and writes it as a new file.
                SyncMetrics.OnRecorded += FlushMetrics;

                logger.LogDebug("SyncMetrics initialized with standard Meter API");

                // The endpoint has a non-empty default, but the key defaults to "", so without a
                // configured key the uploader is never created.
                var endpoint = FeatureFlags.Instance.GetValue<string>(OtelFlags.GetFlagSmithKey(OtelFlags.ConfigKeys.OtelExporterOtlpEndpoint), OtelFlags.OtelEndpointDefault);
                var apiKey = FeatureFlags.Instance.GetValue<string>(OtelFlags.GetFlagSmithKey(OtelFlags.ConfigKeys.OtelExporterApiKey), "");
                
                if (!string.IsNullOrWhiteSpace(endpoint) && !string.IsNullOrWhiteSpace(apiKey))
                {
                    // Minutes between uploads, taken from a feature flag and defaulting to 15 when
                    // the flag is missing.
                    var uploadInterval = FeatureFlags.Instance.GetValue<int>(
                        OtelFlags.GetFlagSmithKey(OtelFlags.ConfigKeys.OtelLogsUploadIntervalMinutes), 
                        15);
                        
                    // ChunkDirectory points at the exporter's output folder, so the .pb files
                    // written by Export are the chunks this uploader sends to the "/v1/metrics"
                    // path with the key as a Bearer header.
                    _httpUploader = new OtlpHttpUploader(new OtlpUploaderConfig()
                    {
                        ChunkDirectory = metricsDir,
                        EndpointUrl = endpoint,
                        EndpointPath = "/v1/metrics",
                        Headers = new Dictionary<string, string> { { "Authorization", $"Bearer {apiKey}" } },
                        UploadIntervalMinutes = uploadInterval,
                        ContextName = "metric chunk"
                    }, LoggerResolver.GetLogger<OtlpHttpUploader>());
                    
                    logger.LogDebug("OtlpHttpUploader initialized for metrics with upload interval: {Interval} minutes", uploadInterval);
                }
                else
                {
                    logger.LogWarning("OtlpHttpUploader not initialized: endpoint or apiKey is empty");
                }
                
                logger.LogDebug("AppMetrics.InitMetrics completed successfully");
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "Failed to initialize AppMetrics");
            }
        }

        /// <summary>
        /// Delegates to the uploader's chunk check; callers may invoke it freely, since it returns
        /// at once when no uploader was configured.
        /// </summary>
        public static async Task UploadMetrics()
        {
            if (_httpUploader != null)
            {
                await _httpUploader.CheckChunksForUpload();
            }
        }
        
        /// <summary>
        /// Handler for SyncMetrics.OnRecorded; ForceFlush makes the reader collect and pass the
        /// batch to MetricFileExporter.Export on the calling thread's flush.
        /// </summary>
        private static void FlushMetrics(object sender, EventArgs e)
        {
            _meterProvider?.ForceFlush();
        }

        /// <summary>
        /// Disposes the provider before the uploader; both calls tolerate a null field, so Shutdown
        /// is harmless even if InitMetrics failed.
        /// </summary>
        public static void Shutdown()
        {
            _meterProvider?.Dispose();
            _httpUploader?.Dispose();
        }
    }

    /// <summary>
    /// On-demand metric reader that collects and exports metrics only when explicitly requested.
    /// This reader does not collect metrics automatically - it waits for ForceFlush() calls.
    /// </summary>
    public sealed class OnDemandMetricReader : BaseExportingMetricReader
    {
        /// <summary>
        /// Delta temporality means each flush reports only what changed since the previous
        /// collection, which is why MapMetric labels every sum and histogram as Delta.
        /// </summary>
        public OnDemandMetricReader(BaseExporter<Metric> exporter)
            : base(exporter)
        {
            // Set temporality preference - Delta is suitable for counting increments
            TemporalityPreference = MetricReaderTemporalityPreference.Delta;
        }
    }

    /// <summary>
    /// Exports metrics to local files in Protocol Buffer format compatible with OTLP.
    /// </summary>
    public class MetricFileExporter : BaseExporter<Metric>
    {
        /// <summary>
        /// Folder for the .pb files; the constructor creates it if absent, so Export can call
        /// File.Create without checking.
        /// </summary>
        private readonly string _outputDirectory;
        /// <summary>
        /// SDK resource converted into the OTLP resource of every file; a null value yields a
        /// resource with no attributes.
        /// </summary>
        private readonly OpenTelemetry.Resources.Resource _resource;
        private readonly ILogger _logger = LoggerResolver.GetLogger("MetricFileExporter");

        /// <summary>
        /// Initializes a new instance of the <see cref="MetricFileExporter"/> class.
        /// </summary>
        /// <param name="outputDirectory">Directory where metric files will be written.</param>
        /// <param name="resource">Resource attributes to include with metrics.</param>
        public MetricFileExporter(string outputDirectory, OpenTelemetry.Resources.Resource resource)
        {
            _outputDirectory = outputDirectory;
            _resource = resource;
            
            _logger.LogDebug("MetricFileExporter initialized with output directory: {Directory}", _outputDirectory);
            
            // Ensure output directory exists
            if (!Directory.Exists(_outputDirectory))
            {
                // Creating the folder here also prepares the chunk directory that OtlpHttpUploader
                // reads, since InitMetrics builds the exporter before the uploader.
                Directory.CreateDirectory(_outputDirectory);
                _logger.LogDebug("Created metrics output directory: {Directory}", _outputDirectory);
            }
        }

        /// <summary>
        /// Exports the batch of metrics to a file.
        /// </summary>
        /// <param name="batch">The batch of metrics to export.</param>
        /// <returns>The result of the export operation.</returns>
        public override ExportResult Export(in Batch<Metric> batch)
        {
            _logger.LogDebug("MetricFileExporter.Export called with batch count: {Count}", batch.Count);
            
            // An empty batch writes no file, so flushes with nothing recorded leave the folder
            // unchanged.
            if (batch.Count == 0)
            {
                return ExportResult.Success;
            }

            try
            {
                // Create ResourceMetrics
                var resourceMetrics = new ResourceMetrics
                {
                    Resource = MapResource(_resource)
                };

                var scopeMetrics = new ScopeMetrics
                {
                    Scope = new InstrumentationScope
                    {
                        Name = "MobileCrm",
                        Version = "1.0.0"
                    }
                };

                // Metrics whose type MapMetric does not handle are dropped; if all are dropped, a
                // file is still written with an empty metric list.
                foreach (var metric in batch)
                {
                    var protoMetric = MapMetric(metric);
                    if (protoMetric != null)
                    {
                        scopeMetrics.Metrics.Add(protoMetric);
                    }
                }
                
                resourceMetrics.ScopeMetrics.Add(scopeMetrics);
                
                var metricsData = new MetricsData();
                metricsData.ResourceMetrics.Add(resourceMetrics);
                
                // Write to file
                var fileName = $"metrics.{DateTime.UtcNow.ToEpochTime()}.{Guid.NewGuid():N}.pb";
                // The name joins the current epoch time with a GUID without dashes, so two exports
                // in the same time unit still get distinct files, and File.Create never overwrites
                // an earlier one.
                var filePath = Path.Combine(_outputDirectory, fileName);
                
                using (var fileStream = File.Create(filePath))
                {
                    metricsData.WriteTo(fileStream);
                }
                
                _logger.LogDebug("Successfully wrote {MetricCount} metrics to {FilePath}", scopeMetrics.Metrics.Count, filePath);
                return ExportResult.Success;
            }
            catch (Exception ex)
            {
                // Errors from mapping or file I/O are logged and reported as Failure instead of
                // escaping into the flush.
                _logger.LogError(ex, "Failed to export metrics to file");
                return ExportResult.Failure;
            }
        }

        /// <summary>
        /// Maps SDK Resource to Protocol Buffer Resource.
        /// </summary>
        private OpenTelemetry.Proto.Resource.V1.Resource MapResource(OpenTelemetry.Resources.Resource sdkResource)
        {
            // Every resource attribute passes through MapValue, so its type decides which AnyValue
            // field is set.
            var resource = new OpenTelemetry.Proto.Resource.V1.Resource();

            if (sdkResource != null)
            {
                foreach (var attribute in sdkResource.Attributes)
                {
                    resource.Attributes.Add(new KeyValue
                    {
                        Key = attribute.Key,
                        Value = MapValue(attribute.Value)
                    });
                }
            }

            return resource;
        }

        /// <summary>
        /// Maps a generic value to Protocol Buffer AnyValue.
        /// </summary>
        private AnyValue MapValue(object value)
        {
            var anyValue = new AnyValue();

            // Pattern order matters only for the default branch: types not listed, such as float
            // or decimal, become their ToString text, and a null value becomes the literal string
            // "null".
            switch (value)
            {
                case string s:
                    anyValue.StringValue = s;
                    break;
                case bool b:
                    anyValue.BoolValue = b;
                    break;
                case int i:
                    anyValue.IntValue = i;
                    break;
                // long and int both land in IntValue, which holds 64 bits, so no value is
                // truncated.
                case long l:
                    anyValue.IntValue = l;
                    break;
                case double d:
                    anyValue.DoubleValue = d;
                    break;
                default:
                    anyValue.StringValue = value?.ToString() ?? "null";
                    break;
            }

            return anyValue;
        }

        /// <summary>
        /// Maps SDK Metric to Protocol Buffer Metric.
        /// </summary>
        private OpenTelemetry.Proto.Metrics.V1.Metric MapMetric(Metric metric)
        {
            // Name, description and unit are copied as they are; the switch then sets exactly one
            // data field, Sum, Gauge or Histogram.
            var protoMetric = new OpenTelemetry.Proto.Metrics.V1.Metric
            {
                Name = metric.Name,
                Description = metric.Description,
                Unit = metric.Unit
            };

            switch (metric.MetricType)
            {
                // Both sum cases mark the data monotonic and Delta, matching the reader's
                // temporality; each metric point becomes one data point carrying its tags.
                case MetricType.LongSum:
                    var sum = new Sum
                    {
                        AggregationTemporality = AggregationTemporality.Delta,
                        IsMonotonic = true
                    };

                    foreach (var metricPoint in metric.GetMetricPoints())
                    {
                        var dataPoint = new NumberDataPoint
                        {
                            AsInt = metricPoint.GetSumLong(),
                            StartTimeUnixNano = (ulong)metricPoint.StartTime.ToUnixTimeNanoseconds(),
                            TimeUnixNano = (ulong)metricPoint.EndTime.ToUnixTimeNanoseconds()
                        };

                        MapAttributes(metricPoint.Tags, dataPoint.Attributes);
                        sum.DataPoints.Add(dataPoint);
                    }

                    protoMetric.Sum = sum;
                    break;

                // Same shape as the long sum, but the value goes into AsDouble.
                case MetricType.DoubleSum:
                    var doubleSum = new Sum
                    {
                        AggregationTemporality = AggregationTemporality.Delta,
                        IsMonotonic = true
                    };

                    foreach (var metricPoint in metric.GetMetricPoints())
                    {
                        var dataPoint = new NumberDataPoint
                        {
                            AsDouble = metricPoint.GetSumDouble(),
                            StartTimeUnixNano = (ulong)metricPoint.StartTime.ToUnixTimeNanoseconds(),
                            TimeUnixNano = (ulong)metricPoint.EndTime.ToUnixTimeNanoseconds()
                        };

                        MapAttributes(metricPoint.Tags, dataPoint.Attributes);
                        doubleSum.DataPoints.Add(dataPoint);
                    }

                    protoMetric.Sum = doubleSum;
                    break;

                // Gauges carry the last recorded value for each tag set and have no temporality
                // field.
                case MetricType.LongGauge:
                    var gauge = new Gauge();

                    foreach (var metricPoint in metric.GetMetricPoints())
                    {
                        var dataPoint = new NumberDataPoint
                        {
                            AsInt = metricPoint.GetGaugeLastValueLong(),
                            StartTimeUnixNano = (ulong)metricPoint.StartTime.ToUnixTimeNanoseconds(),
                            TimeUnixNano = (ulong)metricPoint.EndTime.ToUnixTimeNanoseconds()
                        };

                        MapAttributes(metricPoint.Tags, dataPoint.Attributes);
                        gauge.DataPoints.Add(dataPoint);
                    }

                    protoMetric.Gauge = gauge;
                    break;

                case MetricType.DoubleGauge:
                    var doubleGauge = new Gauge();

                    foreach (var metricPoint in metric.GetMetricPoints())
                    {
                        var dataPoint = new NumberDataPoint
                        {
                            AsDouble = metricPoint.GetGaugeLastValueDouble(),
                            StartTimeUnixNano = (ulong)metricPoint.StartTime.ToUnixTimeNanoseconds(),
                            TimeUnixNano = (ulong)metricPoint.EndTime.ToUnixTimeNanoseconds()
                        };

                        MapAttributes(metricPoint.Tags, dataPoint.Attributes);
                        doubleGauge.DataPoints.Add(dataPoint);
                    }

                    protoMetric.Gauge = doubleGauge;
                    break;

                // Count and Sum come from the point as a whole; the bucket loop below fills the
                // per-bucket counts and bounds.
                case MetricType.Histogram:
                    var histogram = new Histogram
                    {
                        AggregationTemporality = AggregationTemporality.Delta
                    };

                    foreach (var metricPoint in metric.GetMetricPoints())
                    {
                        var dataPoint = new HistogramDataPoint
                        {
                            Count = (ulong)metricPoint.GetHistogramCount(),
                            Sum = metricPoint.GetHistogramSum(),
                            StartTimeUnixNano = (ulong)metricPoint.StartTime.ToUnixTimeNanoseconds(),
                            TimeUnixNano = (ulong)metricPoint.EndTime.ToUnixTimeNanoseconds()
                        };

                        // Add bucket counts
                        foreach (var bucket in metricPoint.GetHistogramBuckets())
                        {
                            // Every bucket adds a count, but the last bucket's bound is +Infinity
                            // and is skipped, so BucketCounts ends one longer than ExplicitBounds
                            // as OTLP expects: bounds 0, 5, 10 give four counts and three bounds.
                            dataPoint.BucketCounts.Add((ulong)bucket.BucketCount);
                            if (!double.IsPositiveInfinity(bucket.ExplicitBound))
                            {
                                dataPoint.ExplicitBounds.Add(bucket.ExplicitBound);
                            }
                        }

                        MapAttributes(metricPoint.Tags, dataPoint.Attributes);
                        histogram.DataPoints.Add(dataPoint);
                    }

                    protoMetric.Histogram = histogram;
                    break;

                // Any other MetricType returns null, which Export treats as "skip this metric".
                default:
                    return null;
            }

            return protoMetric;
        }

        /// <summary>
        /// Maps tag attributes to Protocol Buffer format.
        /// </summary>
        private void MapAttributes(ReadOnlyTagCollection tags, Google.Protobuf.Collections.RepeatedField<KeyValue> attributes)
        {
            // Tags map one to one onto KeyValue entries, in the same order, with each value typed
            // by MapValue.
            foreach (var tag in tags)
            {
                attributes.Add(new KeyValue
                {
                    Key = tag.Key,
                    Value = MapValue(tag.Value)
                });
            }
        }
    }

    internal static class DateTimeExtensions
    {
        /// <summary>
        /// Tick count of midnight, 1 January 1970, UTC, the zero point for the OTLP timestamps.
        /// </summary>
        private static readonly long UnixEpochTicks = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc).Ticks;

        public static long ToUnixTimeNanoseconds(this DateTimeOffset dto)
        {
            // A tick is 100 ns, so one second after the epoch is 10,000,000 ticks, which gives
            // 1,000,000,000 ns. The caller casts the result to ulong for the proto fields.
            return (dto.Ticks - UnixEpochTicks) * 100L; // 100 nanoseconds per tick
        }

    }
}
