using System;
using System.Data;
using System.ComponentModel;
namespace Renvaren.Data
{
	/// <summary>
	/// Provides access to update of the column values and properties of a System.Data.IDataReader.
	/// </summary>
	public interface IWritableDataRecord
	{
		/// <summary>
		/// Gets the column ordinal, given the name of the column.
		/// </summary>
		/// <param name="columnName">The System.String name of the column.</param>
		/// <returns>The zero-based column ordinal.</returns>
		int GetOrdinal(string columnName);
		/// <summary>
		/// Gets the name of the specified column.
		/// </summary>
		/// <param name="ordinal">The zero-based column ordinal.</param>
		/// <returns>The name of the specified column.</returns>
		string GetName(int ordinal);
		/// <summary>
		/// Gets the number of columns in the current row.
		/// </summary>
		int FieldCount{get;}

		/// <summary>
		/// Sets the value of the specified column.
		/// </summary>
		/// <param name="ordinal">The column to be set.</param>
		/// <param name="value">The new value of the column.</param>
		void SetValue(int ordinal, object value);

		/// <summary>
		/// Resets the column at this zero-based ordinal to its default value instead of assigning
		/// an explicit one, so callers need not know the default themselves.
		/// </summary>
		void SetDefault(int ordinal);

		/// <summary>
		/// Given an array of objects, sets the column values of the current row from the array.
		/// </summary>
		/// <param name="values">An array of object to copy the column values from.</param>
		/// <returns>The number of instances of System.Object in the array.</returns>
		int SetValues(object[] values);

		/// <summary>
		/// Saves the current column values of the row; whether this inserts or updates depends on
		/// IsInsertRecord.
		/// </summary>
		void Update();

		/// <summary>
		/// True when the row is new and does not yet exist in the database.
		/// </summary>
		bool IsInsertRecord{get;}

		/// <summary>
		/// The database this row belongs to and is saved against.
		/// </summary>
		IDatabase Database {get;}
	}

}
namespace System.ComponentModel 
{
	/// <summary>
	/// Declared here because the mobile platform does not provide it; lets a list commit or discard
	/// an item added at the given index.
	/// </summary>
	public interface ICancelAddNew 
	{
		void CancelNew(int itemIndex);
		void EndNew(int itemIndex);
	}

    public interface IRaiseItemChangedEvents
    {
        bool RaisesItemChangedEvents { get; }
    }

	public delegate void AddingNewEventHandler(object sender, AddingNewEventArgs e);
}
