// Stands in for SimpleJSON's JSONNode/JSONClass/JSONArray/JSONData: a JSON tree built by indexers,
// where a missing key or index is created on assignment; ToString gives the JSON text (Newtonsoft.Json).
using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace SimpleJSON
{
	public abstract class JSONNode
	{
		public virtual JSONNode this[string key] { get { return new JSONLazyCreator(this, key); } set { } }
		public virtual JSONNode this[int index] { get { return new JSONLazyCreator(this, null); } set { } }

		internal abstract JToken ToToken();

		public override string ToString()
		{
			return ToToken().ToString(Formatting.None);
		}

		public static implicit operator JSONNode(string value)
		{
			return new JSONData(value);
		}
	}

	public class JSONClass : JSONNode
	{
		readonly Dictionary<string, JSONNode> m_items = new Dictionary<string, JSONNode>();
		readonly List<string> m_order = new List<string>();

		public override JSONNode this[string key]
		{
			// In SimpleJSON a missing key or index compares equal to null. This stub defines no
			// such equality, so node[key] == null is false even when the key is absent.
			get { JSONNode n; return m_items.TryGetValue(key, out n) ? n : new JSONLazyCreator(this, key); }
			set { if (!m_items.ContainsKey(key)) m_order.Add(key); m_items[key] = value; }
		}

		internal override JToken ToToken()
		{
			var o = new JObject();
			foreach (var key in m_order)
				o[key] = m_items[key] == null ? JValue.CreateNull() : m_items[key].ToToken();
			return o;
		}
	}

	public class JSONArray : JSONNode
	{
		readonly List<JSONNode> m_items = new List<JSONNode>();

		public override JSONNode this[int index]
		{
			get { return index >= 0 && index < m_items.Count ? m_items[index] : new JSONLazyCreator(this, null); }
			set { if (index < 0 || index >= m_items.Count) m_items.Add(value); else m_items[index] = value; }
		}

		internal override JToken ToToken()
		{
			var a = new JArray();
			foreach (var n in m_items)
				a.Add(n == null ? JValue.CreateNull() : n.ToToken());
			return a;
		}
	}

	public class JSONData : JSONNode
	{
		readonly string m_value;

		public JSONData(string value)
		{
			m_value = value;
		}

		internal override JToken ToToken()
		{
			return new JValue(m_value);
		}
	}

	/// <summary>
	/// A node not there yet: assigning into it creates an object or array and puts it into its parent.
	/// </summary>
	class JSONLazyCreator : JSONNode
	{
		readonly JSONNode m_parent;
		readonly string m_key;

		public JSONLazyCreator(JSONNode parent, string key)
		{
			m_parent = parent;
			m_key = key;
		}

		void Set(JSONNode value)
		{
			if (m_key == null)
				m_parent[-1] = value;
			else
				m_parent[m_key] = value;
		}

		public override JSONNode this[string key]
		{
			get { return new JSONLazyCreator(this, key); }
			set { var c = new JSONClass(); c[key] = value; Set(c); }
		}

		public override JSONNode this[int index]
		{
			get { return new JSONLazyCreator(this, null); }
			set { var a = new JSONArray(); a[index] = value; Set(a); }
		}

		internal override JToken ToToken()
		{
			return JValue.CreateNull();
		}
	}
}
