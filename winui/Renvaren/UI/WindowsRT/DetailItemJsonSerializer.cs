using System.Reflection;
using Newtonsoft.Json.Linq;

namespace Renvaren.UI.WindowsRT
{
	/// <summary>
	/// Writes the properties that a detail item's interfaces mark with [JsonProperty] into a JSON object.
	/// </summary>
	internal class DetailItemJsonSerializer
	{
		public virtual JObject Serialize(IDetailItem item)
		{
			var json = new JObject();
			foreach (var iface in item.GetType().GetInterfaces())
			{
				foreach (var prop in iface.GetProperties())
				{
					var attr = prop.GetCustomAttribute<JsonPropertyAttribute>();
					if (attr == null || !prop.CanRead || prop.GetIndexParameters().Length > 0)
						continue;
					var value = prop.GetValue(item);
					if (value == null && attr.IgnoreNull)
						continue;
					json[attr.PropertyName ?? prop.Name] = value != null ? JToken.FromObject(value) : JValue.CreateNull();
				}
			}
			return json;
		}
	}
}
