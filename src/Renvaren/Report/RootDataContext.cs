using System.Collections.Generic;

namespace Renvaren.Report
{
	/// <summary>
	/// The report's top data context: named values (variables, record contexts under their
	/// repeater alias, row indexes) set and removed while the report runs.
	/// </summary>
	public class RootDataContext : DataContext
	{
		readonly Dictionary<string, object> m_values = new Dictionary<string, object>();

		public object this[string name]
		{
			get
			{
				object value;
				return m_values.TryGetValue(name, out value) ? value : null;
			}
			set { m_values[name] = value; }
		}

		public bool Remove(string name)
		{
			return m_values.Remove(name);
		}

		public bool Contains(string name)
		{
			return m_values.ContainsKey(name);
		}

		public override object GetValue(string binding, bool asText, string format, out object rawValue)
		{
			object value = rawValue = this[binding];
			if (!string.IsNullOrEmpty(format))
			{
				var provider = ParseFormat(ref format, out var emptyString);
				value = value != null ? string.Format(provider, format, value) : emptyString;
			}
			return value;
		}
	}
}
