using System;

namespace Renvaren.Data
{
	/// <summary>
	/// Writes rows of one table, looked up by its key columns (the primary key unless given otherwise).
	/// </summary>
	public interface IDataWriter : IDisposable
	{
		int FieldCount { get; }
		string GetName(int ordinal);
		int GetOrdinal(string columnName);
		IWritableDataRecord CreateInsertRecord();
		IWritableDataRecord CreateUpdateRecord(params object[] keys);
		/// <summary>An update record that writes its columns even when the row holds the same values.</summary>
		IWritableDataRecord CreateUpdateRecordAlways(params object[] keys);
		/// <summary>An update record when the row with these keys exists, else an insert record.</summary>
		IWritableDataRecord CreateWriteRecord(params object[] keys);
		bool RecordExists(params object[] keys);
		bool DeleteRecord(params object[] keys);
	}
}
