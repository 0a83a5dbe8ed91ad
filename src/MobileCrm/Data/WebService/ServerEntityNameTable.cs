using System;
using System.Collections.Generic;

namespace MobileCrm.Data.WebService
{
	/// <summary>
	/// Maps each key of a ServerEntity to its slot; entities copied from one another share one table.
	/// </summary>
	internal sealed class ServerEntityNameTable
	{
		readonly Dictionary<string, int> m_indexes = new Dictionary<string, int>();
		readonly object m_lock = new object();

		public int Count
		{
			get { return m_indexes.Count; }
		}

		/// <summary>
		/// Gives the slot of key, adding it at the end when it is new.
		/// </summary>
		public void AddKey(string key, out int index)
		{
			lock (m_lock)
			{
				if (!m_indexes.TryGetValue(key, out index))
				{
					index = m_indexes.Count;
					m_indexes.Add(key, index);
				}
			}
		}

		public int IndexOf(string key)
		{
			int index;
			lock (m_lock)
				return m_indexes.TryGetValue(key, out index) ? index : -1;
		}

		public List<KeyValuePair<string, int>> GetItems()
		{
			lock (m_lock)
				return new List<KeyValuePair<string, int>>(m_indexes);
		}

		public int EstimateSize()
		{
			int size = 0;
			lock (m_lock)
			{
				foreach (var key in m_indexes.Keys)
					size += (2 * key.Length + 14 + 2) / 4 * 4 + 3 * ServerEntity.RefSize + 8;
			}
			return size;
		}
	}
}
