/*
 * Stores one server record as a string-keyed dictionary whose values sit in an array, indexed by
 * positions that a ServerEntityNameTable hands out. Entities created from another entity share its
 * name table, so a name added through one can get a position past the end of another's array;
 * every lookup therefore checks bounds. Empty slots hold a sentinel object rather than null, which
 * lets a stored null count as present while unset slots read as missing. Read copies the values
 * into an IWritableDataRecord, and EstimateSize gives an approximate memory footprint.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using Renvaren.Data;
using System.Collections;

namespace MobileCrm.Data.WebService
{
	[DebuggerDisplay("Count = {Count}"), DebuggerTypeProxy(typeof(ServerEntityView))]
	public class ServerEntity : IDictionary<string, object>
	{
		/// <summary>
		/// Sentinel for empty slots, compared by reference only; a stored null is a real value and
		/// is distinct from it.
		/// </summary>
		private static object NullValue = "NullValue";
		internal static readonly int RefSize = IntPtr.Size; // 4/8B in 32/64bit OS

		static readonly string[] _emptyArray = new string[0];
		ServerEntityNameTable m_names;
		Boolean m_namesShared;
		/// <summary>
		/// Number of slots holding a value rather than the sentinel; AddOrSet raises it whenever an
		/// empty or new slot is filled.
		/// </summary>
		Int32 m_count;
		Object[] m_values;

		public ServerEntity()
		{
			m_values = _emptyArray;
			m_names = new ServerEntityNameTable();
		}

		public ServerEntity(int capacity)
		{
			m_values = _emptyArray;
			m_names = new ServerEntityNameTable();
			this.Grow(capacity);
		}

		/// <summary>
		/// Shares the source's name table and marks it shared so EstimateSize does not count it
		/// again; the array is presized to the current name count plus ten. A null source gets a
		/// fresh table.
		/// </summary>
		internal ServerEntity(ServerEntity src)
		{
			m_values = _emptyArray;
			if (src != null)
			{
				m_names = src.m_names;
				m_namesShared = true;
				Grow(m_names.Count + 10);
			}
			else
				m_names = new ServerEntityNameTable();
		}

        /// <summary>
        /// Approximates bytes used as one reference per slot plus a per-type amount for each filled
        /// slot. A string of length 5 adds (10 + 16) / 4 * 4 = 24 with integer division; Guid and
        /// Decimal add 24, DateTime 16, anything else 12.
        /// </summary>
        internal int EstimateSize()
        {
            int size = m_values.Length * RefSize;

            for (int i = 0; i < m_values.Length; i++)
            {
                object value = m_values[i];
                if (value != NullValue)
                {
                    String s = value as String;
                    if (s != null)
                        size += (2 * s.Length + 14 + 2) / 4 * 4;
                    else if (value is Guid)
                        size += 24;
                    else if (value is Decimal)
                        size += 24;
                    else if (value is DateTime)
                        size += 16;
                    else
                        size += 12;
                }
            }

            // A shared name table belongs to several entities, so it is counted only by an entity
            // that has its own table.
            if (!m_namesShared)
                size += m_names.EstimateSize();

            return size;
        }

        #region Properties

        public string LogicalName { get; set; }

        /// <summary>
        /// Throws KeyNotFoundException when the column is missing and InvalidCastException when the
        /// value is not a Guid; LastModified behaves the same way for 'modifiedon' and DateTime.
        /// </summary>
        public Guid GetKey(string keyColumnName)
		{
			return (Guid)this[keyColumnName];
		}

		public DateTime LastModified
		{
            get { return (DateTime) this["modifiedon"]; }
		}

        /// <summary>
        /// Returns null when the property is missing or null, or when it is boxed as a type other
        /// than Int32, such as Int64.
        /// </summary>
        public Int32? TryGetInt(string propertyName)
        {
            object value;
            if (TryGetValue(propertyName, out value))
            {
                if (value is Int32)
                    return (Int32)value;
            }
            return null;
        }

        /// <summary>
        /// Returns null when the property is missing, null or not of type TValue.
        /// </summary>
        public TValue TryGetValue<TValue>(string propertyName) where TValue : class
        {
            object value;
            TValue v;
            if (TryGetValue(propertyName, out value))
            {
                v = value as TValue;
                if (v != null)
                    return v;
            }
            return null;
        }

		/// <summary>
		/// Copies this entity's values into the record field by field, matching by field name;
		/// fields the filter rejects are left untouched. A missing or null value sets the field's
		/// default.
		/// </summary>
		public void Read(IWritableDataRecord record, Func<String, Boolean> filter = null, DateTime? syncStart = null)
		{
			int cnt = record.FieldCount;
			for (int i = 0; i < cnt; i++)
			{
				string name = record.GetName(i);
				if (filter == null || filter(name))
				{
                    // For records that are not inserts, the 'renvaren_statuscode' field is skipped
                    // and keeps its current value.
                    if (!record.IsInsertRecord && name == "renvaren_statuscode")
                        continue;

                    // use custom getter to avoid converting values
                    Object value;
					if (this.TryGetValue(name, out value))
					{
						if (value != null)
                        {
                            if (syncStart != null)
                            {
                                // When syncStart is given, creation and modification times later
                                // than it are clamped to it; a modifiedon five minutes after
                                // syncStart is written as syncStart itself.
                                if (name == "createdon" || name == "modifiedon")
                                {
                                    var date = value as DateTime?;
                                    if (date != null && date.Value > syncStart.Value)
                                        value = syncStart.Value;
                                }
                            }
							record.SetValue(i, value);
                        }
						else
							record.SetDefault(i);
					}
					else
						record.SetDefault(i);
				}
			}
		}

		#endregion

		#region IDictionary<string,object> Members

		public bool IsReadOnly
		{
			get { return false; }
		}

		/// <summary>
		/// The getter throws KeyNotFoundException for absent keys; the setter adds or overwrites
		/// without throwing.
		/// </summary>
		public object this[string key]
		{
			get
			{
				object value;
                if (!TryGetValue(key, out value))
					throw new KeyNotFoundException();
				return value;
			}
			set
			{
				AddOrSet(key, value, false);
			}
		}

		/// <summary>
		/// Only ever enlarges; the new tail slots get the sentinel so they read as missing. A
		/// newLen at or below the current length does nothing.
		/// </summary>
		void Grow(int newLen)
		{
			if (m_values.Length < newLen)
			{
				// larger array
				object[] array = new object[newLen];
				if (m_values.Length > 0)
					Array.Copy(m_values, 0, array, 0, m_values.Length);
				for (int i = m_values.Length; i < newLen; i++)
					array[i] = NullValue;
				m_values = array;
			}
		}

		/// <summary>
		/// AddKey yields the key's position, adding the name if needed. A position past the array
		/// grows it with 50 slots of headroom: length 10 and index 12 give a new length of 62.
		/// Count rises only when an empty slot is filled; a filled slot throws when add is set and
		/// is overwritten otherwise.
		/// </summary>
		void AddOrSet(string key, object value, Boolean add)
		{
			if (key == null)
			{
				throw new ArgumentNullException("key");
			}
			int index;
			m_names.AddKey(key, out index);
			if (m_values.Length <= index)
			{
				// larger array
				Grow(index + 50);
				m_count++;
			}
			else if (m_values[index] == NullValue)
			{
				m_count++;
			}
			else if (add)
			{
				throw new Exception("An entry with the same key already exists");
			}
			m_values[index] = value;
		}

		public void Add(string key, object value)
		{
			AddOrSet(key, value, true);
		}

        /// <summary>
        /// Returns false with value null for a name the table lacks, a position past this entity's
        /// array, or a sentinel slot; a stored null returns true.
        /// </summary>
        public bool TryGetValue(String key, out Object value)
		{
			if (key == null)
			{
				throw new ArgumentNullException("key");
			}
			int index = m_names.IndexOf(key);
			if (index != -1 && index < m_values.Length)
			{
				value = m_values[index];
				if (value != NullValue)
					return true;
			}
			value = null;
			return false;
		}

		public bool ContainsKey(string key)
		{
			int index = m_names.IndexOf(key);
			if (index != -1 && index < m_values.Length && m_values[index] != NullValue)
			{	// here we do not need to handle default (missing in DB) values
				// at this level they are dealt with properly and will be written to DB.
				return true;
			}
			return false;
		}

		#endregion

		#region ICollection<KeyValuePair<string,object>> Members

		public int Count
		{
			get { return m_count; }
		}

		#endregion

		#region IEnumerable<KeyValuePair<string,object>> Members

		/// <summary>
		/// Walks the name table's name-to-position pairs and yields only the positions filled in
		/// this entity, so names added by entities sharing the table are skipped.
		/// </summary>
		IEnumerator<KeyValuePair<string, object>> IEnumerable<KeyValuePair<string, object>>.GetEnumerator()
		{
			foreach (var p in this.m_names.GetItems())
			{
				// special handling of columns not defined by metadata that might not have been loaded from DB
                var pos = p.Value;
                if (pos < m_values.Length && m_values[pos] != NullValue)
                    yield return new KeyValuePair<string, object>(p.Key, m_values[pos]);
			}
		}
		IEnumerator IEnumerable.GetEnumerator()
		{
			return ((IEnumerable<KeyValuePair<string, object>>)this).GetEnumerator();
		}

		public override string ToString()
		{
            return this.LogicalName + " - Count: " + this.Count;
		}

		#endregion

		#region  Not Implemented members

        public void Add(KeyValuePair<string, object> item)
        {
            throw new NotYetImplemented();
        }

        public void Clear()
        {
            throw new NotYetImplemented();
        }

        public bool Contains(KeyValuePair<string, object> item)
        {
            throw new NotYetImplemented();
        }

        public void CopyTo(KeyValuePair<string, object>[] array, int arrayIndex)
        {
            throw new NotYetImplemented();
        }

        public bool Remove(KeyValuePair<string, object> item)
        {
            throw new NotYetImplemented();
        }

        public bool Remove(string key)
        {
            throw new NotYetImplemented();
        }

        public ICollection<string> Keys
        {
            get { throw new NotYetImplemented(); }
        }

        public ICollection<object> Values
        {
            get { throw new NotYetImplemented(); }
        }
        class NotYetImplemented : Exception
        {
            public NotYetImplemented() : base() { }
        }
        #endregion
    }

    /// <summary>
    /// Debugger proxy for ServerEntity that lists its filled entries.
    /// </summary>
    sealed class ServerEntityView
    {
        private ServerEntity m_serverEntity;

        public ServerEntityView(ServerEntity serverEntity)
        {
            if (serverEntity == null)
                throw new ArgumentNullException();
            m_serverEntity = serverEntity;
        }

        [DebuggerBrowsable(DebuggerBrowsableState.RootHidden)]
        // this exposes one property Items of type List<KeyValuePair<string, object>> that is visible
        // this is much more readable than the original object
        public List<KeyValuePair<string, object>> Items
        {
            get
            {
                // Items are sorted by key, ignoring case in the current culture, so the debugger
                // list is alphabetical.
                var l = new List<KeyValuePair<string, object>>();
                foreach (KeyValuePair<string, object> p in m_serverEntity)
                    l.Add(p);
                l.Sort((x, y) =>
                {
                    return String.Compare(x.Key, y.Key, StringComparison.CurrentCultureIgnoreCase);
                });
                return l;
            }
        }
    }
}
