using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace Renvaren.Data
{
	/// <summary>
	/// Writes rows of one table through parameterized INSERT/UPDATE/DELETE statements. The columns and key
	/// columns are given, or read from the table's schema (PRAGMA table_info) with the primary key as key.
	/// </summary>
	public class DataWriter : IDataWriter
	{
		readonly IDatabase m_db;
		readonly string m_table;
		List<string> m_columns;
		List<string> m_keys;
		Dictionary<string, string> m_defaults;

		public DataWriter(IDatabase db, string table, IList<string> columns, IList<string> keyColumns)
		{
			m_db = db;
			m_table = table;
			if (columns == null || keyColumns == null)
				ReadSchema();
			if (columns != null)
				m_columns = columns.ToList();
			if (keyColumns != null)
				m_keys = keyColumns.ToList();
		}

		public static IWritableDataRecord CreateUpdateRecord(IDatabase db, string table, IList<string> columns, IList<string> keyColumns, params object[] keys)
		{
			return new DataWriter(db, table, columns, keyColumns).CreateUpdateRecord(keys);
		}

		public static IWritableDataRecord CreateInsertRecord(IDatabase db, string table, IList<string> columns)
		{
			return new DataWriter(db, table, columns, new string[0]).CreateInsertRecord();
		}

		void ReadSchema()
		{
			m_columns = new List<string>();
			m_keys = new List<string>();
			m_defaults = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
			var pk = new SortedList<int, string>();
			using (var rdr = m_db.ExecuteReader("PRAGMA table_info([" + m_table + "])"))
			{
				while (rdr.Read())
				{
					string name = rdr.GetString(1);
					m_columns.Add(name);
					if (!rdr.IsDBNull(4))
						m_defaults[name] = rdr.GetString(4);
					int pkIndex = Convert.ToInt32(rdr.GetValue(5));
					if (pkIndex > 0)
						pk.Add(pkIndex, name);
				}
			}
			m_keys.AddRange(pk.Values);
		}

		internal string Table { get { return m_table; } }
		internal List<string> Columns { get { return m_columns; } }
		internal IDatabase Database { get { return m_db; } }

		internal string DefaultOf(string column)
		{
			if (m_defaults == null)
			{
				var schema = new DataWriter(m_db, m_table, null, null);
				m_defaults = schema.m_defaults;
			}
			string d;
			return m_defaults.TryGetValue(column, out d) ? d : "NULL";
		}

		public int FieldCount { get { return m_columns.Count; } }
		public string GetName(int ordinal) { return m_columns[ordinal]; }
		public int GetOrdinal(string columnName) { return m_columns.FindIndex(c => string.Equals(c, columnName, StringComparison.OrdinalIgnoreCase)); }

		public IWritableDataRecord CreateInsertRecord()
		{
			return new Record(this, null);
		}

		public IWritableDataRecord CreateUpdateRecord(params object[] keys)
		{
			return new Record(this, keys);
		}

		public IWritableDataRecord CreateUpdateRecordAlways(params object[] keys)
		{
			return new Record(this, keys);
		}

		public IWritableDataRecord CreateWriteRecord(params object[] keys)
		{
			return RecordExists(keys) ? new Record(this, keys) : new Record(this, null);
		}

		internal string KeyCondition()
		{
			return string.Join(" AND ", m_keys.Select(k => "[" + k + "]=?"));
		}

		public bool RecordExists(params object[] keys)
		{
			return m_db.ExecuteScalar("SELECT 1 FROM [" + m_table + "] WHERE " + KeyCondition(), keys) != null;
		}

		public bool DeleteRecord(params object[] keys)
		{
			return m_db.ExecuteNonQuery("DELETE FROM [" + m_table + "] WHERE " + KeyCondition(), keys) > 0;
		}

		public void Dispose()
		{
		}

		/// <summary>One row to insert (keys null) or to update by its keys; only the columns set are written.</summary>
		internal class Record : IWritableDataRecord
		{
			readonly DataWriter m_writer;
			readonly object[] m_keys;
			readonly object[] m_values;
			readonly int[] m_state;	// 0 unset, 1 value, 2 default

			public Record(DataWriter writer, object[] keys)
			{
				m_writer = writer;
				m_keys = keys;
				m_values = new object[writer.FieldCount];
				m_state = new int[writer.FieldCount];
			}

			public int GetOrdinal(string columnName) { return m_writer.GetOrdinal(columnName); }
			public string GetName(int ordinal) { return m_writer.GetName(ordinal); }
			public int FieldCount { get { return m_values.Length; } }
			public bool IsInsertRecord { get { return m_keys == null; } }
			public IDatabase Database { get { return m_writer.Database; } }

			public void SetValue(int ordinal, object value)
			{
				m_values[ordinal] = value;
				m_state[ordinal] = 1;
			}

			public void SetDefault(int ordinal)
			{
				m_values[ordinal] = null;
				m_state[ordinal] = 2;
			}

			public int SetValues(object[] values)
			{
				int n = Math.Min(values.Length, m_values.Length);
				for (int i = 0; i < n; i++)
					SetValue(i, values[i]);
				return n;
			}

			public void Update()
			{
				var names = new List<string>();
				var args = new List<object>();
				var sql = new StringBuilder();
				if (IsInsertRecord)
				{
					for (int i = 0; i < m_values.Length; i++)
						if (m_state[i] == 1)
						{
							names.Add("[" + m_writer.GetName(i) + "]");
							args.Add(m_values[i]);
						}
					sql.Append("INSERT INTO [").Append(m_writer.Table).Append("] ");
					if (names.Count == 0)
						sql.Append("DEFAULT VALUES");
					else
						sql.Append("(").Append(string.Join(",", names)).Append(") VALUES (")
							.Append(string.Join(",", Enumerable.Repeat("?", names.Count))).Append(")");
				}
				else
				{
					for (int i = 0; i < m_values.Length; i++)
					{
						if (m_state[i] == 1)
						{
							names.Add("[" + m_writer.GetName(i) + "]=?");
							args.Add(m_values[i]);
						}
						else if (m_state[i] == 2)
							names.Add("[" + m_writer.GetName(i) + "]=" + m_writer.DefaultOf(m_writer.GetName(i)));
					}
					if (names.Count == 0)
						return;
					sql.Append("UPDATE [").Append(m_writer.Table).Append("] SET ").Append(string.Join(",", names))
						.Append(" WHERE ").Append(m_writer.KeyCondition());
					args.AddRange(m_keys);
				}
				m_writer.Database.ExecuteNonQuery(sql.ToString(), args.ToArray());
			}
		}
	}
}
