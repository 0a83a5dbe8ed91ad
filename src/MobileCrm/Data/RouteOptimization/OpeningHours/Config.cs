/*
 * Models opening-hours configuration as a list of items, each naming an entity, a field holding
 * custom hours, and a list of periods. Period holds its morning and afternoon open and close
 * values as strings. It serializes itself to a JSON object through JsonFactory, using its six
 * property names as the keys.
 */
using System.Collections.Generic;
using System.Text;

namespace MobileCrm.Data.RouteOptimization.OpeningHours
{
	public class Config
    {
        public List<Item> items { get; set; }
    }
    public class Item
    {
        public string entityName { get; set; }
        public string customHoursField { get; set; }
        public List<Period> periods { get; set; }
    }
    public class Period: IJsonSerializable
	{
		public int periodId { get; set; }
		public string periodLabel { get; set; }
		public string morningOpen { get; set; }
		public string morningClose { get; set; }
		public string afternoonOpen { get; set; }
		public string afternoonClose { get; set; }

		public string ToJson()
		{
			var dict = new Dictionary<string, object>
			{
				{ "periodId", periodId},
				{ "periodLabel", periodLabel},
				{ "morningOpen", morningOpen },
				{ "morningClose", morningClose },
				{ "afternoonOpen", afternoonOpen },
				{ "afternoonClose", afternoonClose}
			};
			var str = new StringBuilder();
			JsonFactory.StringifyDictionary(str, dict, new StringifyOptions(false, false, false));
			return str.ToString();
		}
	}
}
