using System;
using System.Collections.Generic;

namespace Renvaren.Data
{
	/// <summary>
	/// Collects new rows of one table (insert records, or value arrays in table column order) and writes them
	/// together on Flush, inside the caller's transaction.
	/// </summary>
	public class MultiInsertDataRecord
	{
		readonly IDatabase m_db;
		readonly string m_table;
		readonly bool m_logErrors;
		readonly Action<string, string> m_log;
		readonly List<IWritableDataRecord> m_records = new List<IWritableDataRecord>();
		DataWriter m_writer;

		/// <param name="logErrors">when set, a row that fails to insert is reported to <paramref name="log"/> and skipped; otherwise the error is thrown.</param>
		public MultiInsertDataRecord(IDatabase db, string table, bool logErrors, Action<string, string> log = null)
		{
			m_db = db;
			m_table = table;
			m_logErrors = logErrors;
			m_log = log;
		}

		public void Add(IWritableDataRecord record)
		{
			m_records.Add(record);
		}

		/// <summary>Adds a row from values in table column order; the values are copied.</summary>
		public void AddRow(object[] values)
		{
			if (m_writer == null)
				m_writer = new DataWriter(m_db, m_table, null, null);
			var rec = m_writer.CreateInsertRecord();
			rec.SetValues((object[])values.Clone());
			m_records.Add(rec);
		}

		public void Flush()
		{
			try
			{
				foreach (var rec in m_records)
				{
					try
					{
						rec.Update();
					}
					catch (Exception ex)
					{
						if (!m_logErrors)
							throw;
						if (m_log != null)
							m_log("{0}", m_table + ": insert failed: " + ex.Message);
					}
				}
			}
			finally
			{
				m_records.Clear();
			}
		}
	}
}
