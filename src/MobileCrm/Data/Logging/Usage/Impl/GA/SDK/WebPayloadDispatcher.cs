/*
 * Posts a run of buffered payloads to the Google Analytics endpoints through a caller-supplied
 * request factory. A single payload goes to the collect endpoint, and more than one goes to the
 * batch endpoint. Each payload in the range is written to the request body, then the response is
 * fetched and disposed. Any exception is traced and turned into a false return instead of
 * propagating, so the caller decides what to do with payloads that were not sent.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;

namespace MobileCrm.Data.Logging.Usage.Impl.GA.SDK {
	public sealed class WebPayloadDispatcher : IPayloadDispatcher {
		#region Nested types

		/// <summary>
		/// The request shape the factory returns. Only the user agent, the method, the request body
		/// and the response are used.
		/// </summary>
		public interface IHttpWebRequest {
			#region Properties

			string UserAgent { get; set; }
			string Method { get; set; }

			#endregion Properties

			#region Public methods

			Stream GetRequestStream();
			IDisposable GetResponse();

			#endregion Public methods
		}

		#endregion Nested types

		#region Static fields

		private static readonly Uri CollectEndPointUri = new Uri("https://ssl.google-analytics.com/collect");
		private static readonly Uri BatchEndPointUri = new Uri("https://ssl.google-analytics.com/batch");

		#endregion Static fields

		#region Instance fields

		private readonly string _userAgent;
		private readonly Func<Uri, IHttpWebRequest> _webRequestProvider;

		#endregion Instance fields

		#region Constructors

		/// <summary>
		/// Only the user agent is validated. A null factory fails later inside DispatchPayloads,
		/// where the exception is caught and the call returns false.
		/// </summary>
		public WebPayloadDispatcher(string userAgent, Func<Uri, IHttpWebRequest> webRequestProvider) {
			if (string.IsNullOrEmpty(userAgent)) {
				throw new ArgumentException(@"The userAgent argument is null or empty.");
			}

			_userAgent = userAgent;
			_webRequestProvider = webRequestProvider;
		}

		#endregion Constructors

		#region Public methods

		public bool DispatchPayloads(IList<Payload> payloadBuffer, int startIndex, int count) {
			IDisposable response = null;
			var dispatched = true;

			try {
				// A count of 1 or less uses collect. A count of 3 posts the three payloads
				// starting at startIndex to batch.
				var endpointUri = (count > 1) ? BatchEndPointUri : CollectEndPointUri;
				var httpRequest = _webRequestProvider(endpointUri);
				httpRequest.UserAgent = _userAgent;
				httpRequest.Method = "POST";

				using (var stream = httpRequest.GetRequestStream()) {
					// Disposing the writer flushes it and closes the request stream before the
					// response is requested.
					using (var payloadWriter = new StreamWriter(stream)) {
						// Every index from startIndex to startIndex+count-1 must exist. An
						// out-of-range index throws, and the whole dispatch is reported as failed.
						for (var i = startIndex; i < startIndex + count; ++i) {
							Payload.WriteToStream(payloadBuffer[i], payloadWriter, false, true);
						}
					}
				}

				// The response content is not read. Reaching this line without an exception is
				// what counts as success.
				response = httpRequest.GetResponse();


			} catch (Exception e) {
				Trace.WriteLine("Failed to dispatch payload to analytics service. Exception: " + e);
				dispatched = false;
			} finally {
				// The response is set only after GetResponse succeeds, so on earlier failures
				// there is nothing to dispose.
				if (response != null) {
					response.Dispose();
				}
			}

			return dispatched;
		}

		#endregion Public methods
	}
}
