/*
 * Builds one shared OTLP log uploader from feature-flag settings and hands log files to it.
 * PrepareChunks gathers app and device metadata, asks the uploader to turn the files into chunks,
 * and can then start an upload pass right away. The uploader is created on first use and cached in
 * a static field. The pause provider is read through a lambda each time the uploader calls it, so
 * it is the field's current value that counts.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using Renvaren.Common.Features;
using Renvaren.Common.Logging.otel;
using NLog.Common;
using Renvaren.UI; // For Platform.GetService<IDeviceInfo>()
using MobileCrm.Features.KeyConfigs;

namespace MobileCrm.Logging
{
    public static class OtelUploaderHelper
    {
        /// <summary>
        /// Stays null while the endpoint or API key is missing, because CreateDefaultUploader
        /// returns null then. Each GetDefaultUploader call therefore retries creation until both
        /// values are set.
        /// </summary>
        private static OtlpLogsUploader _defaultUploader;
        /// <summary>
        /// When no provider is registered, the lambda given to the uploader yields false, so
        /// uploads are not paused.
        /// </summary>
        private static Func<bool> _uploadPauseProvider;

        /// <summary>
        /// Registers a provider that is called before each upload cycle to determine
        /// whether uploads should be paused. Must be called before the first upload.
        /// </summary>
        public static void RegisterUploadPauseProvider(Func<bool> provider)
        {
            _uploadPauseProvider = provider;
        }

        private static OtlpLogsUploader CreateDefaultUploader()
        {
            var endpoint = FeatureFlags.Instance.GetValue<string>(OtelFlags.GetFlagSmithKey(OtelFlags.ConfigKeys.OtelExporterOtlpEndpoint), OtelFlags.OtelEndpointDefault);
            var apiKey = FeatureFlags.Instance.GetValue<string>(OtelFlags.GetFlagSmithKey(OtelFlags.ConfigKeys.OtelExporterApiKey), "");

            // The API key defaults to an empty string, so an unset key flag always ends up here.
            if (string.IsNullOrWhiteSpace(endpoint) || string.IsNullOrWhiteSpace(apiKey))
            {
                InternalLogger.Warn("Otel endpoint not fully configured, skipping log upload.");
                return null;
            }

            // The uploader gets a cache directory under the storage root, the endpoint, a bearer
            // authorization header, the upload interval in minutes from a flag (15 if unset), and
            // the pause check.
            return new OtlpLogsUploader(
                Path.Combine(Configuration.Instance.StorageDirectory, "otel_cache"),
                endpoint,
                new Dictionary<string, string> { { "Authorization", "Bearer " + apiKey } },
                FeatureFlags.Instance.GetValue<int>(OtelFlags.GetFlagSmithKey(OtelFlags.ConfigKeys.OtelLogsUploadIntervalMinutes), 15),
                () => _uploadPauseProvider?.Invoke() ?? false);
        }

        public static OtlpLogsUploader GetDefaultUploader()
        {
            return _defaultUploader ??= CreateDefaultUploader();
        }

        public static async Task PrepareChunks(string[] logFiles, bool forceUpload = false, bool deleteSource = false)
        {
            // Returns before any uploader is created, so a call with nothing to upload never reads
            // the feature flags.
            if (logFiles is null || logFiles.Length == 0)
            {
                InternalLogger.Debug("No log files to upload");
                return;
            }

            var uploader = GetDefaultUploader();
            if (uploader == null)
            {
                InternalLogger.Debug("No uploader configured, skipping PrepareChunks");
                return;
            }

            try
            {
                InternalLogger.Debug("Preparing {0} log files for upload", logFiles.Length);

                var config = Configuration.Instance;
                var deviceInfo = Platform.GetService<IDeviceInfo>();

                var projectMetadata = new ProjectMetadata
                {
                    OrganizationId = config.Settings.OrganizationId.ToString(),
                    ApplicationVersion = config.ApplicationVersion,
                    AppId = config.Settings.ActiveAppID,
                    Platform = config.GetPlatform(),
                    DeviceId = config.Settings.DeviceIdentifier,
                    DeviceName = deviceInfo?.Name,
                    DeviceModel = deviceInfo?.Model,
                    OsVersion = deviceInfo?.OSVersion,
                    ProjectVersion = config.ProjectVersion
                };

                // Any exception from chunk preparation is logged and swallowed below, so callers
                // never see it.
                await uploader.PrepareFileChunks(logFiles, 1000, projectMetadata, deleteSource);

                InternalLogger.Debug("Successfully prepared chunks for {0} log files", logFiles.Length);
            }
            catch (Exception ex)
            {
                InternalLogger.Error(ex, "Failed to upload log files");
            }

            // Sits outside the try block, so a forced pass of three is still attempted even when
            // chunk preparation threw.
            if (forceUpload)
                await uploader.ProcessFileChunks(3, null, false);
        }
    }
}
