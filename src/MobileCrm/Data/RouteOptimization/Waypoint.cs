/*
 * Describes one stop sent for optimization: its id, coordinates, duration, fixed flag and optional
 * morning and afternoon opening bounds. The constructor sets every property. ToJson writes them
 * under the property names as keys, keeping the afterNoon spelling.
 */
using System.Collections.Generic;
using System.Text;

namespace MobileCrm.Data.RouteOptimization
{
	public class Waypoint: IJsonSerializable
    {
		public int id { get; set; }
		public double lat { get; set; }
		public double lng { get; set; }
		public int duration { get; set; }
		public bool isFixed { get; set; }
		public int? morningOpen { get; set; }
		public int? morningClose { get; set; }
		public int? afterNoonOpen { get; set; }
		public int? afterNoonClose { get; set; }

		public Waypoint(int id, double lat, double lng, int duration, bool isFixed, int? morningOpen, int? morningClose, int? afterNoonOpen, int? afterNoonClose)
		{
			this.id = id;
			this.lat = lat;
			this.lng = lng;
			this.duration = duration;
			this.isFixed = isFixed;
			this.morningOpen = morningOpen;
			this.morningClose = morningClose;
			this.afterNoonOpen = afterNoonOpen;
			this.afterNoonClose = afterNoonClose;
		}
		/// <summary>
		/// Null opening bounds are passed to JsonFactory as null entries and are not dropped from
		/// the dictionary.
		/// </summary>
		public string ToJson()
        {
			var dict = new Dictionary<string, object>
			{
				{ "id", id},
				{ "lat", lat},
				{ "lng", lng },
				{ "duration", duration },
				{ "isFixed", isFixed },
				{ "morningOpen", morningOpen},
				{ "morningClose", morningClose },
				{ "afterNoonOpen", afterNoonOpen },
				{ "afterNoonClose", afterNoonClose }
			};
			var str = new StringBuilder();
			JsonFactory.StringifyDictionary(str, dict, new StringifyOptions(false, false, false));
			return str.ToString();
		}
	}
}
