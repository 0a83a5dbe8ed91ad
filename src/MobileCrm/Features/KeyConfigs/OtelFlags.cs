/*
 * Maps each telemetry configuration key to the name of the feature flag that holds its setting,
 * and also provides a default endpoint.
 */
using System;
using System.Collections.Generic;

namespace MobileCrm.Features.KeyConfigs
{
	public static class OtelFlags
	{
		/// <summary>
		/// Public and not readonly, so any code can reassign this default.
		/// </summary>
		public static string OtelEndpointDefault = "https://pulse.renvaren.net";

		/// <summary>
		/// Unmapped keys throw ArgumentOutOfRangeException instead of returning null; each of the
		/// four current enum members has a mapping.
		/// </summary>
		public static string GetFlagSmithKey(OtelFlags.ConfigKeys key)
		{
			if (FlagSmithKeyMap.TryGetValue(key, out var value)) return value;
			else throw new ArgumentOutOfRangeException(nameof(key), $"Unsupported configuration key: {key}");
		}

		private static readonly Dictionary<ConfigKeys, string> FlagSmithKeyMap = new Dictionary<ConfigKeys, string>
		{
			{ ConfigKeys.OtelExporterOtlpEndpoint, "mcrm_telemetry_otel_endpoint" },
			{ ConfigKeys.OtelExporterApiKey, "mcrm_telemetry_otel_api_key" },
			{ ConfigKeys.OtelLogsSamplingProbability, "mcrm_telemetry_otel_logs_sampling_probability" },
			{ ConfigKeys.OtelLogsUploadIntervalMinutes, "mcrm_telemetry_otel_logs_upload_interval" }
		};

		public enum ConfigKeys
		{
			OtelExporterOtlpEndpoint,
			OtelExporterApiKey,
			OtelLogsSamplingProbability,
			OtelLogsUploadIntervalMinutes
		}
	}
}
