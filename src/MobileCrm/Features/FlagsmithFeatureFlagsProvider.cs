/*
 * Supplies feature flags downloaded from Flagsmith and kept in a local FlagsStorage cache, and
 * lets callers override them. Create loads the cached flags, builds the provider and starts a
 * background refresh. IsEnabled, GetValue and GetAllFlags read whatever storage is current at the
 * time of the call. TryRefreshInternal, serialized by _refreshLock, skips the download when the
 * once-per-day cache still matches the config; otherwise it calls DownloadFlags, saves the result,
 * swaps in the new storage and config, and raises FlagsChanged. OverrideFlags edits existing
 * entries under the same lock.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using System.Net;

namespace MobileCrm.Features
{
	/// <summary>
	/// Renvaren Mobile CRM Flags provider that fetches flags from the Flagsmith SaaS on-demand, 
	/// and caches them locally for the rest of the day.
	/// </summary>
	internal class FlagsmithFeatureFlagsProvider : Renvaren.Common.Features.IFeatureFlagsProvider, Renvaren.Common.Features.IFeatureFlagsManager
	{
		/// <summary>
		/// Each member is a delegate called when needed, so GetCurrentConfig is read again on every
		/// refresh and picks up settings changed since startup.
		/// </summary>
		public class Context
		{
			public Func<string, StreamReader> GetStorageReader;
			public Func<string, StreamWriter> GetStorageWriter;
			public Func<FeatureFlagsConfig> GetCurrentConfig;
			public Action<Exception> LogException;
			public Func<string, HttpWebRequestSync> CreateHttpRequest;
		}

		private const string FlagsmithApiBaseUrl = "https://edge.api.flagsmith.com/api/v1/";

		private readonly Context _context;
		/// <summary>
		/// A refresh replaces this reference wholesale, whereas OverrideFlags changes entries of
		/// its dictionary in place.
		/// </summary>
		private FlagsStorage _storage;
		/// <summary>
		/// Holds the config the current storage was downloaded with; a refresh compares it with a
		/// freshly read config to detect changes.
		/// </summary>
		private FeatureFlagsConfig _config;
		private readonly object _refreshLock = new object();

		public event EventHandler FlagsChanged;

		private FlagsmithFeatureFlagsProvider(Context context, FlagsStorage storage)
		{
			_config = context.GetCurrentConfig();
			_storage = storage;
			_context = context;
		}

		public static FlagsmithFeatureFlagsProvider Create(Context context = null)
		{
			context = context ?? GetAppSettingsContext();
			var cache = new FlagsStorage(context.GetStorageReader, context.GetStorageWriter);
			var cacheLoaded = false;
			try { cache.LoadFlags(); }
			catch (Exception ex) // should NOT fail - just ignore the exception and overwrite the cache with new flags
			{
				// When loading throws, this variable becomes true, which forces the first refresh
				// past the same-day check and rewrites the cache.
				cacheLoaded = true;
				context.LogException?.Invoke(ex);
			}

			var provider = new FlagsmithFeatureFlagsProvider(context, cache);
			// The refresh runs on a background task, so flags read right after Create come from
			// the loaded cache until the download finishes and FlagsChanged fires.
			provider.TryRefresh(cacheLoaded);
			return provider;
		}

		public bool IsEnabled(string flag, bool defaultValue)
		{
			// A known flag returns its stored state even when that is false; only unknown names
			// fall back to defaultValue.
			if (_storage.Flags.TryGetValue(flag, out var flagValue))
				return flagValue.Enabled;
			return defaultValue;
		}

		public string GetValue(string flag, string defaultValue)
		{
			// A known flag with a null value returns null, not defaultValue.
			if (_storage.Flags.TryGetValue(flag, out var flagValue))
				return flagValue.Value;
			return defaultValue;
		}

		public void TryRefresh(bool force = false)
		{
			// No need to access the flags in a non-blocking call -- we'll fire an event when changed.
			Task.Run(() => TryRefreshInternal(force));
		}

		public async Task<bool> TryRefreshAsync(bool force = false)
		{
			// The result is true only when a download succeeded and replaced the storage.
			return await Task.Run(() => TryRefreshInternal(force));
		}

		// We have a refresh logic that's safe to call multiple times (always syncs to the latest flags)
		// And most calls should be short-circuited (based on config and cache), 
		// so in case multiple callers arrive at the same time, just ensure one finishes after another.
		private bool TryRefreshInternal(bool force)
		{
			lock (_refreshLock) try
			{
				var newConfig = _context.GetCurrentConfig();

				// early-exit for common cases (this change should not result in new flags)

				var currentStorage = _storage;
				// A forced refresh skips this check entirely, so it downloads whenever an
				// environment key is present.
				if (!force && newConfig.CachingPolicy == FeatureFlagsCachingPolicy.OncePerDay)
				{
					// The cached flags count as current only if the server timestamp is from today
					// in local time, they were downloaded for this identity and the config hasn't
					// changed. A new identity (also one since an earlier run) or trait set therefore
					// forces a download even on the same day.
					if (currentStorage.ServerTimestamp.HasValue
						&& currentStorage.ServerTimestamp.Value.Date == DateTime.Now.Date
						&& currentStorage.IdentityKey == newConfig.IdentityKey
						&& _config.IsIdenticalTo(newConfig))
					{
						return false; // nothing to do
					}
				}

				// any noticeable change to config-> refresh cache

				if (newConfig.CachingPolicy != FeatureFlagsCachingPolicy.AlwaysServer &&
					newConfig.CachingPolicy != FeatureFlagsCachingPolicy.OncePerDay)
				{
					throw new NotSupportedException($"Unsupported feature flags caching policy: {newConfig.CachingPolicy}");
				}

				// Without a key, a normal refresh quietly does nothing, while a forced one throws
				// and the catch below logs it.
				if (string.IsNullOrEmpty(newConfig.EnvironmentKey))
				{
					if (force) throw new InvalidOperationException("Flagsmith environment key is missing, cannot refresh flags.");
					return false;
				}

				// Saving happens before the swap, so if the download or the save throws, the
				// previous storage and config stay in place.
				var newStorage = DownloadFlags(newConfig);
				newStorage.SaveFlags();

				// confirm the new storage/config
				_storage = newStorage;
				_config = newConfig;
				// Raised while still holding the lock, on the refresh's worker thread.
				FlagsChanged?.Invoke(this, EventArgs.Empty);

				return true;
			}
			catch (Exception ex)
			{
				_context.LogException?.Invoke(ex);
				// Errors never escape a refresh; they are logged and reported as false.
				return false;
			}
		}

		public bool OverrideFlags(IEnumerable<(string key, bool value, string stringValue)> flags, bool cacheOverrides = false)
		{
			if (flags == null) throw new ArgumentNullException(nameof(flags), "Flags cannot be null.");

			var allSucceeded = true;
			var anyChanged = false;

			lock (_refreshLock)
			{
				foreach (var (name, enabled, value) in flags)
				{
					// Only names already present can be overridden. Blank or unknown names are
					// skipped and make the result false, but the other entries are still applied.
					if (!string.IsNullOrWhiteSpace(name) && _storage.Flags.ContainsKey(name))
					{
						var existingFlag = _storage.Flags[name];
						if (existingFlag.Enabled != enabled || existingFlag.Value != value)
						{
							_storage.Flags[name] = new FeatureFlagValue(enabled, value);
							anyChanged = true;
						}
					}
					else allSucceeded = false;
				}

				// Without cacheOverrides the changes exist only in memory. In either case, the
				// next successful download replaces them.
				if (cacheOverrides) _storage.SaveFlags();
			}
			// Raised outside the lock, and only when at least one value actually changed.
			if (anyChanged) FlagsChanged?.Invoke(this, EventArgs.Empty);

			return allSucceeded;
		}

		public (string key, bool value, string stringValue)[] GetAllFlags()
		{
			return _storage.Flags.Select(x => (x.Key, x.Value.Enabled, x.Value.Value)).ToArray();
		}

		// ------------- Flagsmith HTTP get  -------------

		private FlagsStorage DownloadFlags(FeatureFlagsConfig config)
		{
			JsonElement next;
			HttpWebRequestSync httpRequest = null;
			string body = null;

			try
			{
				// Without an identity, the environment-wide flags come back as a bare array. With
				// an identity, a POST to identities/ returns an object whose "flags" property
				// holds that array, so both branches leave next pointing at the same array shape.
				if (string.IsNullOrEmpty(config.IdentityKey))
				{
					httpRequest = _context.CreateHttpRequest(FlagsmithApiBaseUrl + "flags/");
					httpRequest.Accept = "application/json";
					httpRequest.Method = "GET";
					httpRequest.Headers.Add("x-environment-key", config.EnvironmentKey);
					next = ExecuteJsonRequest(httpRequest).RootElement;
				}
				else
				{
					httpRequest = _context.CreateHttpRequest(FlagsmithApiBaseUrl + "identities/");
					httpRequest.Headers.Add("x-environment-key", config.EnvironmentKey);
					httpRequest.Accept = "application/json";
					httpRequest.Method = "POST";
					httpRequest.ContentType = "application/json; charset=utf-8";

					var bodyBuilder = new StringBuilder("{");

					// Serializing the strings produces quoted and escaped JSON literals, so
					// special characters in the identifier or traits cannot break the body.
					var identitier = JsonSerializer.Serialize(config.IdentityKey);
					bodyBuilder.Append("\"identifier\":" + identitier);

					if (config.IdentityTraits.Count > 0)
					{
						bodyBuilder.Append(",\"traits\":[");
						config.IdentityTraits.ForEach(t =>
						{
							var key = JsonSerializer.Serialize(t.Item1);
							var value = JsonSerializer.Serialize(t.Item2);
							bodyBuilder.Append("{\"trait_key\":" + key + ",\"trait_value\":" + value + "},");
						});
						// Drops the comma after the last trait. Example: identifier "u_7" with
						// trait (org_id, 7) gives
						// {"identifier":"u_7","traits":[{"trait_key":"org_id","trait_value":"7"}]}.
						bodyBuilder.Remove(bodyBuilder.Length - 1, 1);
						bodyBuilder.Append("]}");
					}

					body = bodyBuilder.ToString();

					var bodyBytes = Encoding.UTF8.GetBytes(body);
					httpRequest.SetBody(bodyBytes);

					var response = ExecuteJsonRequest(httpRequest).RootElement;

					next = response.GetProperty("flags");
				}
			}
			catch (Exception ex) when (httpRequest != null)
			{
				if (ex.IsNetworkError())
					ex.ExcludeFromTelemetry();
				else
				{
					ex.AddDataForTelemetry("HttpRequest Detail", new KeyValuePair<string, object>("Url", httpRequest.RequestUri));
					if (!string.IsNullOrEmpty(body))
						ex.AddDataForTelemetry("HttpRequest Detail", new KeyValuePair<string, object>("Body", body));
				}
				throw;
			}

			var loadedFlags = new Dictionary<string, FeatureFlagValue>(next.GetArrayLength());
			foreach (var flag in next.EnumerateArray())
			{
				next = flag.GetProperty("feature");
				next = next.GetProperty("name");
				string name = next.GetString();

				// Entries without a name are skipped, and a later entry with the same name
				// overwrites an earlier one.
				if (string.IsNullOrEmpty(name)) continue;

				next = flag.GetProperty("enabled");
				bool enabled = next.GetBoolean();

				var valueNode = flag.GetProperty("feature_state_value");
				// Every value is stored as a string: numbers in invariant culture (0.25 stays
				// "0.25"), booleans as "True" or "False", JSON null as null, and objects or arrays
				// as their raw JSON text.
				switch (valueNode.ValueKind)
				{
					case JsonValueKind.String:
						loadedFlags[name] = new FeatureFlagValue(enabled, valueNode.GetString());
						break;
					case JsonValueKind.Number:
						loadedFlags[name] = new FeatureFlagValue(enabled, valueNode.GetDecimal().ToString(CultureInfo.InvariantCulture));
						break;
					case JsonValueKind.True:
					case JsonValueKind.False:
						loadedFlags[name] = new FeatureFlagValue(enabled, valueNode.GetBoolean().ToString(CultureInfo.InvariantCulture));
						break;
					case JsonValueKind.Null:
						loadedFlags[name] = new FeatureFlagValue(enabled, null);
						break;
					default:
						loadedFlags[name] = new FeatureFlagValue(enabled, valueNode.GetRawText());
						break;
				}
			}

			// Stamped with the local download time, which the once-per-day check compares against
			// today's date.
			return new FlagsStorage(_context.GetStorageReader, _context.GetStorageWriter, 
				loadedFlags, DateTime.Now) { IdentityKey = config.IdentityKey };
		}

		private static JsonDocument ExecuteJsonRequest(HttpWebRequestSync request)
		{
			using (var response = request.GetResponse())
			using (var responseStream = response.GetResponseStream())
			{
				if (responseStream == null) throw new InvalidOperationException("Flagsmith response stream is null.");
				// Deserializing into a JsonDocument reads the whole stream before the response is
				// disposed, so the returned document stays usable afterwards.
				return JsonSerializer.Deserialize<JsonDocument>(responseStream);
			}
		}

		// ------------- Program integration context  -------------

		private static FlagsmithFeatureFlagsProvider.Context GetAppSettingsContext()
		{
			void logException(Exception ex) => Program.OnUnhandledException(ex, false); // just log to telemetry, don't allow cancel on debugger
			// A missing environment key yields a config with no identity or traits, and a refresh
			// then does nothing unless it is forced.
			FeatureFlagsConfig GetFeatureFlagsConfig()
			{
				var config = Configuration.Instance;
				var settings = config.Settings;

				var environmentKey = SafeGetFlagsmithEnvironmentKey(settings);
				string identityKey = null;
				List<Tuple<string, string>> identityTraits = null;

				if (!string.IsNullOrEmpty(environmentKey))
				{
					string orgId = settings.OrganizationId.ToString(); // will only change when adding a new org
					string user = settings.UserLogin;
					// Example: with no login on a non-demo account, the identity key becomes
					// "Unknown_" followed by the organization id.
					if (string.IsNullOrEmpty(user)) user = settings.IsDemoUser ? "DemoUser" : "Unknown";

					identityKey = user + "_" + orgId;
					identityTraits = new List<Tuple<string, string>>
					{
						new Tuple<string, string>("org_id", orgId),
						new Tuple<string, string>("client_edition", GetClientEdition()),
						new Tuple<string, string>("client_version", Get3ComponentApplicationVersion(config.ApplicationVersion)),
						new Tuple<string, string>("backend_type", GetBackendPlatform()),
					};
				}

				return new FeatureFlagsConfig(environmentKey, identityKey, identityTraits, FeatureFlagsCachingPolicy.OncePerDay);
			}

			string GetBackendPlatform()
			{
				var settings = Configuration.Instance.Settings;

				// The checks run in order, so an online or Dynamics OAuth connection is reported
				// as dynamics_online before the server version is looked at.
				if (settings.IsOnlineCrm || (OAuthMode)settings.OAuthMode == OAuthMode.Dynamics) return "dynamics_online";
				if (settings.ServerVersion == (int)MobileCrm.Data.WebService.CrmWebServiceType.Crm2011) return "dynamics_2011_plus";
				if (settings.IsConnectedToSalesforce) return "salesforce";
				if (settings.ServerVersion == (int)MobileCrm.Data.WebService.CrmWebServiceType.RenvarenXrm)
				{
					// The suffixes are custom phrases used only by Renvaren to refer to their cloud solutions
					if (settings.Url?.EndsWith("renvaren.net") == true || settings.Url?.EndsWith("dalveto.com") == true)
						return "renvaren_cloud";
					else
						return "renvaren_server";
				}
				return "Other";
			}

			string GetClientEdition()
			{
				return "win_desktop"; // fortunately, all EXE versions are very similiar
			}

			string SafeGetFlagsmithEnvironmentKey(LoginInfo config)
			{
				// Any failure while reading the secret is logged and treated as no key, which
				// turns downloads off; an InvalidOperationException is also kept out of telemetry.
				try
				{
					return config.ProtectedSettings.Secrets.Flagsmith;
				}
				catch (Exception ex) // should never happen after manual setup
				{
					if (ex is InvalidOperationException) ex.ExcludeFromTelemetry();
					logException(ex);
					return null;
				}
			}

			string Get3ComponentApplicationVersion(string longVersion)
			{
				// Example: " 5.12..3.4401 " becomes "5.12.3", and null becomes an empty string.
				return string.Join(".", (longVersion ?? string.Empty).Trim().Split(new[] { '.' }, StringSplitOptions.RemoveEmptyEntries).Take(3));
			}

			return new FlagsmithFeatureFlagsProvider.Context()
			{
				GetStorageReader = filename =>
				{
					// A missing cache file yields a null reader rather than an exception.
					if (!Configuration.Instance.FileExists(filename)) return null;
					return Configuration.Instance.OpenStorageReader(filename);
				},
				GetStorageWriter = filename => Configuration.Instance.OpenStorageWriter(filename, false),
				GetCurrentConfig = GetFeatureFlagsConfig,
				LogException = logException,
				CreateHttpRequest = System.Net.HttpRequestFactory.Create
			};
		}
	}
}
