/*
 * Holds one chart data point: a key label, a value array indexed by position, a raw label value
 * that XML serialization skips, and a date group label, with an empty constructor for serializers.
 */
using System.Xml.Serialization;
using MobileCrm.Data;

namespace MobileCrm.UI
{
	public class SeriesDataPoint
	{
		[XmlArray("Values")]		// must force data contract serializer to use original elements names
		[XmlArrayItem(typeof(object), ElementName = "Values")]
		public object[] Values { get; set; }
		public string Key { get; set; }
		public object this[int index] { get { return Values[index]; } }

		[XmlIgnore]
		public object LabelValue { get; private set; }
		public string LabelDateGroup { get; set; }

		public SeriesDataPoint(string label, object[] values, object labelValue, string labelDateGroup)
		{
			Key = label;
			Values = values;
			LabelValue = labelValue;
			LabelDateGroup = labelDateGroup;
		}

		public SeriesDataPoint()
		{
		}
	}
}
