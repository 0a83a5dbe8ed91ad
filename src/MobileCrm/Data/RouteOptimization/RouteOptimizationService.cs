/*
 * Sends route optimization requests either to a configured optimization service or to the Google
 * Directions API. OptimizeRoute chooses an endpoint from the configured environment name and
 * writes a RequestBody, built from settings and the waypoints, as UTF-8 JSON. It then deserializes
 * the reply into a Result. OptimizeRouteGoogle encodes a coordinate array into a Directions query
 * with optimize:true, reads back the waypoint order and the duration of each leg, and checks that
 * their counts agree. GetResponse turns a parseable HTTP 400 reply into a RenvarenSoapException.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using MobileCrm.Data.Logging.Usage;
using MobileCrm.Data.RouteOptimization.OpeningHours;
using MobileCrm.Data.WebService;
using Renvaren.Data;

namespace MobileCrm.Data.RouteOptimization
{
	public class RouteOptimizationService : WebServiceBase
	{
		private const string GoogleApiUrl = "https://maps.googleapis.com/maps/api/directions/json?";
		/// <summary>
		/// Keys must match the RouteOptimizationServiceEnvironment setting exactly, because the
		/// dictionary uses the default case-sensitive comparer.
		/// </summary>
		private static readonly Dictionary<string, string> EnvironmentUrls = new Dictionary<string, string>
		{
			{ "LocalDev", "https://localhost:5001/api/v1/routeoptimization/optimizeroute" },
			{ "Dev", "https://route-optimization-dev.example/api/v1/routeoptimization/optimizeroute" },
			{ "Beta", "https://route-optimization-beta.example/api/v1/routeoptimization/optimizeroute" },
			{ "Prod", "https://route-optimization.example/api/v1/routeoptimization/optimizeroute" }
		};

		/// <summary>
		/// Any environment name that is not in the table falls back to the Prod endpoint instead of
		/// failing.
		/// </summary>
		private static string GetApiUrl()
		{
			string configName = Configuration.Instance.Settings.RouteOptimizationServiceEnvironment;
			if (!EnvironmentUrls.TryGetValue(configName, out string apiUrl))
			{
				apiUrl = EnvironmentUrls["Prod"];
			}
			return apiUrl;
		}
		public Result OptimizeRoute(Waypoint[] waypoints, DateTimeOffset departureTime, int visitBufferMinutes, int visitRoundUpMinutes, bool allowDepartureTimeChange)
		{
			// Both optimization paths log the same feature name and differ only by the Smart or
			// Classic tag.
			UsageLogger.LogFeature("RoutePlanner.OptimizeRoute", null, "Smart");

			var req = CreateRequestForUri(new Uri(GetApiUrl()));
			req.ContentType = "application/json";

			// Organization, user and device identifiers come from the current settings rather than
			// from the caller.
			var requestBody = new RequestBody(
				Configuration.Instance.Settings.OrganizationId,
				Configuration.Instance.Settings.SystemUserId,
				waypoints,
				Configuration.Instance.Settings.DeviceIdentifier,
				departureTime,
				visitBufferMinutes,
				visitRoundUpMinutes,
				allowDepartureTimeChange
			);

			// The body must be written and the request stream closed before GetResponse is called.
			using (Stream stm = req.GetRequestStream())
			{
				byte[] data = Encoding.UTF8.GetBytes(requestBody.ToJson());
				stm.Write(data, 0, data.Length);
			}

			// The whole reply is read as text, and the as cast yields null if deserialization
			// returns anything other than a Result.
			using (var resp = req.GetResponse())
			using (var stm = resp.GetResponseStream())
			using (var tr = new StreamReader(stm))
				return JsonFactory.Deserialize(typeof(Result), null, tr.ReadToEnd()) as Result;
		}

		/// <summary>
		/// Old version using Google API
		/// </summary>
		public int[] OptimizeRouteGoogle(string apiKey, double[,] waypoints, out int[] durationsOut)
		{
			UsageLogger.LogFeature("RoutePlanner.OptimizeRoute", null, "Classic");

			durationsOut = null;
			int[] indexList = null;
			
			// The route text and the key are joined and passed through UrlPathEncode before being
			// appended to the Directions base address.
			HttpWebRequestSync req = CreateRequestForUri(new Uri(GoogleApiUrl + HttpUtility.UrlPathEncode(StringifyRouteGoogle(waypoints) + "&key=" + apiKey)));
			req.Method = "GET";
			req.ContentType = "application/x-www-form-urlencoded";
			// Goes through the local GetResponse wrapper, so a 400 reply surfaces as
			// RenvarenSoapException.
			using (var resp = GetResponse(req))
			using (Stream stream = resp.GetResponseStream())
			{
				var result = JsonFactory.ParseAsDictionary(new StreamReader(stream).ReadToEnd());

				// Only the first route is read; a reply with no routes leaves both outputs null,
				// which the size check after the using block rejects.
				if (result.TryGetValue("routes", out var routes) && routes is object[] routesArray && routesArray.Length > 0)
				{
					if (routesArray[0] is Dictionary<string, object> route && route.TryGetValue("waypoint_order", out var waypointOrder) && route.TryGetValue("legs", out var travelTimes))
					{
						List<int> durations = new List<int>();
						if (waypointOrder is object[] waypointObjs)
						{
							// The order values are cast to string before parsing, so the parser is
							// expected to yield these numbers as strings.
							indexList = waypointObjs.Select(x => Int32.Parse((string)x)).ToArray();
						}
						if (travelTimes is object[] travelTimeObjs)
						{
							foreach (var leg in travelTimeObjs)
							{
								// A leg without a duration object is skipped, which makes the
								// count check fail.
								if (((Dictionary<string, object>)leg)["duration"] is Dictionary<string, object> duration)
								{
									int seconds = int.Parse((string)duration["value"]);
									durations.Add(seconds);
								}
							}
						}
						// Worked example: four coordinate rows give two intermediate stops, so a
						// valid reply has two order entries and three leg durations.
						durationsOut = durations.ToArray();
					}
				}
				// The error message is checked after the routes are parsed, so it throws even when
				// routes were present.
				if (result.TryGetValue("error_message", out var msg))
				{
					string err = msg as string;
					if (!String.IsNullOrEmpty(err))
						throw new Exception("Google Maps API: " + err);
				}
			}

			// verify whether the output arrays have right size
			if (durationsOut == null || indexList == null || durationsOut.Length != indexList.Length + 1)
				throw new Exception("Received travel times do not correspond with ordered waypoints.");

			return indexList;
		}

		/// <summary>
		/// Reads an n-by-2 array of latitude and longitude rows into origin, destination and
		/// pipe-separated intermediate stops, and returns null for a null or empty array.
		/// </summary>
		private static string StringifyRouteGoogle(double[,] waypoints)
		{
			string result = null;
			if (waypoints != null && waypoints.Length > 0)
			{
				// Length counts every element, so halving it gives the row count: 4 rows give
				// Length 8 and lastIndex 3, so rows 1 and 2 are the intermediate stops.
				int lastIndex = waypoints.Length / 2 - 1;
				StringBuilder bld = new StringBuilder("origin=");
				// The invariant culture keeps a decimal point in each number, so the comma in the
				// query separates latitude from longitude.
				bld.Append(waypoints[0, 0].ToString(CultureInfo.InvariantCulture).Replace(',', '.')).Append(',').Append(waypoints[0, 1].ToString(CultureInfo.InvariantCulture).Replace(',', '.'));
				bld.Append("&destination=").Append(waypoints[lastIndex, 0].ToString(CultureInfo.InvariantCulture).Replace(',', '.')).Append(',').Append(waypoints[lastIndex, 1].ToString(CultureInfo.InvariantCulture));
				bld.Append("&waypoints=optimize:true|");

				// With only two rows the loop does not run, and the text ends right after
				// optimize:true|.
				for (int i = 1; i < lastIndex; ++i)
				{
					bld.Append(waypoints[i, 0].ToString(CultureInfo.InvariantCulture).Replace(',', '.')).Append(',').Append(waypoints[i, 1].ToString(CultureInfo.InvariantCulture).Replace(',', '.')).Append('|');
				}
				result = bld.ToString();
			}
			return result;
		}

		/// <summary>
		/// When a 400 reply's body parses as JSON, builds the message from its error_description
		/// and error fields, falling back to the exception message and status code.
		/// </summary>
		private WebResponse GetResponse(HttpWebRequestSync req)
		{
			try
			{
				return req.GetResponse();
			}
			catch (HttpException ex)
			{
				if (ex.StatusCode == 400)
				{
					if (JsonFactory.TryParseAsDictionary(ex.ResponseText, out var responseData))
					{
						responseData.TryGetValue("error", out var err);
						responseData.TryGetValue("error_description", out var errDesc);
						throw new RenvarenSoapException(string.Format("Google Directions API: {0} ({1})", errDesc ?? ex.Message, err ?? ex.StatusCode.ToString()), ex);
					}
				}
				// Other status codes and unparseable 400 bodies rethrow the original HttpException
				// with its stack trace.
				throw;
			}
		}
	}
}
