/*
 * Holds the parameters of a route-optimization request and turns them into one JSON object. The
 * constructor fills every property. ToJson then maps each property to a key of the same name and
 * passes the dictionary to JsonFactory with all three StringifyOptions flags false.
 */
using System;
using System.Collections.Generic;
using System.Text;
using MobileCrm.Data.SharePoint;

namespace MobileCrm.Data.RouteOptimization
{
	class RequestBody : IJsonSerializable
	{
		public Guid OrgId { get; set; }
		public Guid UserId { get; set; }
		public Waypoint [] Waypoints { get; set; }
		public string DeviceId { get; set; }
		public DateTimeOffset DepartureTime { get; set; }
		public int VisitBufferMinutes { get; set; }
		public int VisitRoundUpMinutes { get; set; }
		public bool AllowDepartureTimeChange { get; set; }		

		public RequestBody (
			Guid orgId,
			Guid userId,
			Waypoint [] waypoints,
			string deviceId,
			DateTimeOffset departureTime,
			int visitBufferMinutes,
			int visitRoundUpMinutes,
			bool allowDepartureTimeChange)
		{
			OrgId = orgId;
			UserId = userId;
			Waypoints = waypoints;
			DeviceId = deviceId;
			DepartureTime = departureTime;
			VisitBufferMinutes = visitBufferMinutes;
			VisitRoundUpMinutes = visitRoundUpMinutes;
			AllowDepartureTimeChange = allowDepartureTimeChange;
		}

		public String ToJson ()
		{
			// Guids become strings and DepartureTime becomes a round-trip "O" string. Waypoints
			// goes in as the array itself, so JsonFactory decides how each waypoint is written.
			// The integers and the boolean stay unconverted.
			var dict = new Dictionary<string, object> () {
				{"OrgId", OrgId.ToString()},
				{"UserId", UserId.ToString()},
				{"Waypoints", Waypoints},
				{"DeviceId", DeviceId},
				{"DepartureTime", DepartureTime.ToString("O")},
				{"VisitBufferMinutes",VisitBufferMinutes},
				{"VisitRoundUpMinutes",VisitRoundUpMinutes},
				{"AllowDepartureTimeChange",AllowDepartureTimeChange},
			};

			var builder = new StringBuilder ();
			JsonFactory.StringifyDictionary (builder, dict, new StringifyOptions (false, false, false));
			return builder.ToString ();
		}
	}
}
