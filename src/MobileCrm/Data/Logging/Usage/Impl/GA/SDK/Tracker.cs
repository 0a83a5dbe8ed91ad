/*
 * Builds analytics hits as URL-encoded key=value strings and hands each one to an IPayloadManager.
 * Each Payload pairs a settings string with a per-hit string. The settings string is built once
 * per tracker from the protocol version, tracking id, client id, app name and version, IP
 * anonymization, screen resolution and language. The per-hit string starts with the hit type and
 * adds the screen name, interaction flag, session control, custom dimensions and metrics, then the
 * view, event or timing fields. CreateView also stores the screen name, which later events and
 * timings carry. IsConfiguredForSettings compares the cached settings string with one rebuilt from
 * new values.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Threading;

namespace MobileCrm.Data.Logging.Usage.Impl.GA.SDK {
	public sealed class Tracker {
		#region Static fields

		private const string KeyEventCategory = "ec";
		private const string KeyEventAction = "ea";
		private const string KeyEventLabel = "el";
		private const string KeyEventValue = "ev";

		private const string KeyTimingCategory = "utc";
		private const string KeyTimingVariable = "utv";
		private const string KeyTimingTime = "utt";
		private const string KeyTimingLabel = "utl";
		private const string KeyTimingLoadTime = "ptl";
		private const string KeyTimingDnsTime = "dns";
		private const string KeyTimingDownloadTime = "pdt";
		private const string KeyTimingRedirectResponseTime = "rrt";
		private const string KeyTimingTcpConnectTime = "tcp";
		private const string KeyTimingServerResponseTime = "srt";

		private const string KeySettingProtocolVersion = "v";
		private const string KeySettingTrackingId = "tid";
		private const string KeySettingAnonymousClientId = "cid";
		private const string KeySettingApplicationName = "an";
		private const string KeySettingApplicationVersion = "av";
		private const string KeySettingAnonymizeIp = "aip";
		private const string KeySettingScreenResolution = "sr";
		private const string KeySettingUserLanguage = "ul";

		private const string KeyHitSettingHitType = "t";
		/// <summary>
		/// This key and the custom dimension prefix are both "cd". The screen name is written as a
		/// bare cd, while dimensions append their index, as in cd2.
		/// </summary>
		private const string KeyHitSettingCurrentScreenName = "cd";
		private const string KeyHitSettingIsNonInteractive = "ni";
		private const string KeyHitSettingSessionControl = "sc";
		private const string KeyHitSettingCustomDimensionPrefix = "cd";
		private const string KeyHitSettingCustomMetricPrefix = "cm";

        /// <summary>
        /// StringBuilderExtensions also uses this value for bool fields, so every set flag is
        /// written as 1.
        /// </summary>
        internal const string ValueBoolTrue = "1";
		internal const string ValueProtocolVersion = "1";
		private const string ValueSessionControlStart = "start";
		private const string ValueSessionControlEnd = "end";
		private const string ValueHitTypePageview = "appview";
		private const string ValueHitTypeEvent = "event";
		private const string ValueHitTypeUserTiming = "timing";

		#endregion Static fields

        #region Instance fields

        /// <summary>
        /// Receives every payload the public Create methods build. The constructor rejects null.
        /// </summary>
        private readonly IPayloadManager _payloadManager;

        #endregion Instance fields

		#region Instance fields

		/// <summary>
		/// The settings string is built on first use. With PublicationOnly, concurrent first calls
		/// may each run the builder, but they all see the single published value.
		/// </summary>
		private readonly Lazy<string> _staticPayloadData;
		/// <summary>
		/// The screen name from the last view. It is null before the first view, and while it is
		/// null or empty, event and timing hits leave it out.
		/// </summary>
		private string _currentScreenName;

		#endregion Instance fields

		#region Constructors

		/// <summary>
		/// Only payloadManager is checked here. The lazy builder captures the other arguments and
		/// first reads them when a payload is created or IsConfiguredForSettings runs.
		/// </summary>
		public Tracker(IPayloadManager payloadManager, string propertyId, string appName, string appVersion, bool isIpAnonymizationEnabled, string anonymousClientId, Dimensions screenResolution, string userLanguage) {
			if (payloadManager == null) {
				throw new ArgumentNullException(nameof(payloadManager));
			}

            _payloadManager = payloadManager;

			//build the static part of each payload only once, as it is not supposed to change anyway
			_staticPayloadData = new Lazy<string>(() => CreateStaticPayloadData(propertyId, anonymousClientId, appName, appVersion, isIpAnonymizationEnabled, screenResolution, userLanguage), LazyThreadSafetyMode.PublicationOnly);
        }

		/// <summary>
		/// Takes the client id, screen resolution and language from the platform provider and
		/// leaves IP anonymization off.
		/// </summary>
		public Tracker(IPayloadManager payloadManager, IPlatformInfoProvider platformInfoProvider, string propertyId, string appName, string appVersion) 
			: this(payloadManager, propertyId, appName, appVersion, false, platformInfoProvider.AnonymousClientId, platformInfoProvider.ScreenResolution, platformInfoProvider.UserLanguage) {
		}

		#endregion Constructors

		#region Internal methods

		Payload CreateViewPayload(string screenName, SessionControl sessionControl = SessionControl.None, bool isNonInteractive = false, IEnumerable<KeyValuePair<int, string>> customDimensions = null, IEnumerable<KeyValuePair<int, int>> customMetrics = null) {
			// The name is stored before the hit is built, so this hit and every later event or
			// timing carry it until the next view.
			_currentScreenName = screenName;

            var builder = new StringBuilder();
			AppendStandardPayloadData(builder, ValueHitTypePageview, isNonInteractive, _currentScreenName, sessionControl, customDimensions, customMetrics);

            return new Payload(_staticPayloadData.Value, builder.ToString());
		}

		Payload CreateEventPayload(string category, string action, string label, long value, SessionControl sessionControl = SessionControl.None, bool isNonInteractive = false, IEnumerable<KeyValuePair<int, string>> customDimensions = null, IEnumerable<KeyValuePair<int, int>> customMetrics = null) {
			var builder = new StringBuilder();
			AppendStandardPayloadData(builder, ValueHitTypeEvent, isNonInteractive, _currentScreenName, sessionControl, customDimensions, customMetrics);

			//Event Category (required)
			builder.Add(KeyEventCategory, category);

			//Event Action (required)
			builder.Add(KeyEventAction, action);

			//Event Label (optional)
			builder.Add(KeyEventLabel, label);

			//Event Value (optional)
			if (value != 0) {
				// Zero counts as no value and is left out. Any other value, negative ones
				// included, goes through the nullable long overload as invariant text.
				builder.Add(KeyEventValue, value);
			}

			return new Payload(_staticPayloadData.Value, builder.ToString());
		}

		/// <summary>
		/// Required and optional fields go through the same helpers. A null or empty category,
		/// variable or label, or a null time, is left out rather than rejected.
		/// </summary>
		Payload CreateUserTimingPayload(string category, string variable, long? time, string label, long? loadTime, long? dnsTime, long? downloadTime, long? redirectResponseTime, long? tcpConnectTime, long? serverResponseTime, SessionControl sessionControl = SessionControl.None, bool isNonInteractive = false, IEnumerable<KeyValuePair<int, string>> customDimensions = null, IEnumerable<KeyValuePair<int, int>> customMetrics = null) {
			var builder = new StringBuilder();
			AppendStandardPayloadData(builder, ValueHitTypeUserTiming, isNonInteractive, _currentScreenName, sessionControl, customDimensions, customMetrics);

			//User timing category (required)
			builder.Add(KeyTimingCategory, category);

			//User timing variable name (required)
			builder.Add(KeyTimingVariable, variable);

			//User timing time (required)
			builder.Add(KeyTimingTime, time);

			//User timing label (optional)
			builder.Add(KeyTimingLabel, label);

			//Page load time (ms) (optional)
			builder.Add(KeyTimingLoadTime, loadTime);

			//DNS time (ms) (optional)
			builder.Add(KeyTimingDnsTime, dnsTime);

			//URL download time (ms) (optional)
			builder.Add(KeyTimingDownloadTime, downloadTime);

			//Redirect response time (ms) (optional)
			builder.Add(KeyTimingRedirectResponseTime, redirectResponseTime);

			//TCP connect time (ms) (optional)
			builder.Add(KeyTimingTcpConnectTime, tcpConnectTime);

			//Server response time (ms) (optional)
			builder.Add(KeyTimingServerResponseTime, serverResponseTime);

			return new Payload(_staticPayloadData.Value, builder.ToString());
		}

		/// <summary>
		/// The first pair is not flagged as first, so the result starts with '&amp;'. For example,
		/// property P, client c, app A version 2, no anonymization, 800x600 and language EN-US give
		/// "&amp;v=1&amp;tid=P&amp;cid=c&amp;an=A&amp;av=2&amp;sr=800x600&amp;ul=en-us".
		/// </summary>
		static string CreateStaticPayloadData(string propertyId, string anonymousClientId, string appName, string appVersion, bool anonymizeIp, Dimensions screenResolution, string userLanguage) {
            var builder = new StringBuilder();

			//Protocol Version (required)
			builder.Add(KeySettingProtocolVersion, ValueProtocolVersion);

			//Tracking ID (required)
			builder.Add(KeySettingTrackingId, propertyId);

			//Client ID (required)
			builder.Add(KeySettingAnonymousClientId, anonymousClientId);

			//Application Name (required)
			builder.Add(KeySettingApplicationName, appName);

			//Application Version (required)
			builder.Add(KeySettingApplicationVersion, appVersion);

			//Anonymize IP (optional)
			if (anonymizeIp) {
				builder.Add(KeySettingAnonymizeIp, ValueBoolTrue);
			}

			//Screen Resolution (optional)
			builder.Add(KeySettingScreenResolution, screenResolution, false);

			//User Language (optional)
			if (userLanguage != null) {
				// The language is lower-cased invariantly, so EN-US and en-us produce the same
				// settings string.
				builder.Add(KeySettingUserLanguage, userLanguage.ToLowerInvariant());
			}

			return builder.ToString();
		}

		/// <summary>
		/// The hit type is written with isFirst set, so each per-hit string starts without a
		/// separator, as in "t=event&amp;cd=Home&amp;sc=start&amp;cd1=x&amp;cm2=5". The ni flag is
		/// written only when true, and the public Create methods always pass false.
		/// </summary>
		static void AppendStandardPayloadData(StringBuilder builder, string hitType, bool isNonInteractive, string currentScreenName, SessionControl sessionControl, IEnumerable<KeyValuePair<int, string>> customDimensions, IEnumerable<KeyValuePair<int, int>> customMetrics) {
			//Hit Type (required)
			builder.Add(KeyHitSettingHitType, hitType, true, true);
			//Current Screen Name (optional)
			builder.Add(KeyHitSettingCurrentScreenName, currentScreenName);
			//Non-Interactive Hit (optional)
			builder.Add(KeyHitSettingIsNonInteractive, isNonInteractive);
			//Session Control (optional)
			if (sessionControl != SessionControl.None) {
				// Any value other than None and Start is written as end.
				builder.Add(KeyHitSettingSessionControl, sessionControl == SessionControl.Start ? ValueSessionControlStart : ValueSessionControlEnd);
			}
			if (customDimensions != null) {
				foreach (var customDimension in customDimensions) {
					// Dimension key 1 becomes cd1. Null or empty values are skipped, and the
					// others are escaped.
					builder.Add(KeyHitSettingCustomDimensionPrefix + customDimension.Key, customDimension.Value);
				}
			}
			if (customMetrics != null) {
				foreach (var customMetric in customMetrics) {
					// Metric key 2 becomes cm2. Metrics go through the nullable long overload and
					// are never skipped, so a zero metric is still sent as cm2=0.
					builder.Add(KeyHitSettingCustomMetricPrefix + customMetric.Key.ToString(System.Globalization.CultureInfo.InvariantCulture), customMetric.Value);
				}
			}
		}

        #endregion Internal methods

        #region Public methods

		/// <summary>
		/// Registers a view hit, and the screen name it stores is used by later events and timings.
		/// </summary>
		public void CreateView(string screenName, SessionControl sessionControl = SessionControl.None, IEnumerable<KeyValuePair<int, string>> customDimensions = null, IEnumerable<KeyValuePair<int, int>> customMetrics = null) {
			var payload = CreateViewPayload(screenName, sessionControl, false, customDimensions, customMetrics);
            _payloadManager.RegisterPayload(payload);
        }

		public void CreateTiming(long time, string category, string variable, string label, SessionControl sessionControl = SessionControl.None, IEnumerable<KeyValuePair<int, string>> customDimensions = null, IEnumerable<KeyValuePair<int, int>> customMetrics = null) {
			// Only the time field is set. The six page timing values are passed as null, so those
			// fields are never written.
			var payload = CreateUserTimingPayload(category, variable, time, label, null, null, null, null, null, null, sessionControl, false, customDimensions, customMetrics);
			_payloadManager.RegisterPayload(payload);
		}

		public void CreateEvent(string category, string action, string label, long value, SessionControl sessionControl = SessionControl.None, IEnumerable<KeyValuePair<int, string>> customDimensions = null, IEnumerable<KeyValuePair<int, int>> customMetrics = null) {
			var payload = CreateEventPayload(category, action, label, value, sessionControl, false, customDimensions, customMetrics);
			_payloadManager.RegisterPayload(payload);
		}

		public bool IsConfiguredForSettings(string propertyId, string appName, string appVersion, bool isIpAnonymizationEnabled, string anonymousClientId, Dimensions screenResolution, string userLanguage) {
			// Rebuilds the settings string from the new values and compares it ordinally with the
			// cached one, building the cache if needed. The comparison is on the built text, so a
			// null and an empty value match, and languages that differ only in case match.
			return string.Equals(_staticPayloadData.Value, CreateStaticPayloadData(propertyId, anonymousClientId, appName, appVersion, isIpAnonymizationEnabled, screenResolution, userLanguage));
		}

		#endregion Public methods
	}
}
