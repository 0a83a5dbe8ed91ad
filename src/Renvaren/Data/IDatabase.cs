using System;
using System.Collections.Generic;
using System.Data;

namespace Renvaren.Data
{
	/// <summary>
	/// A local SQL database: parameterized commands ('?' placeholders), transactions and table writers.
	/// </summary>
	public interface IDatabase : IDatabaseK2A, IDisposable
	{
		string ConnectionString { get; set; }
		bool IsConnected { get; }
		IDbConnection Connection { get; }

		IDataReader ExecuteReader(string sql, params object[] parameters);
		IDataReader ExecuteReader(string sql, CommandBehavior behavior, IEnumerable<object> parameters);
		int ExecuteNonQuery(string sql, params object[] parameters);
		int ExecuteNonQuery(string sql, IEnumerable<object> parameters);
		/// <summary>Runs a statement that is not kept prepared for reuse.</summary>
		int ExecuteSingleNonQuery(string sql, params object[] parameters);
		object ExecuteScalar(string sql, params object[] parameters);
		/// <summary>Runs a query that is not kept prepared for reuse; returns the first column of the first row or null.</summary>
		object ExecuteSingleScalar(string sql, params object[] parameters);
		void ExecuteScript(string script);

		ITransaction BeginTransaction();
		void TransactionScope(Action action);

		IDataWriter OpenTable(string tableName, params string[] keyColumns);
		IDataWriter OpenTableOnPrimaryKey(string tableName, IList<string> columns = null);

		bool TableExists(string tableName);
		bool IsTableEmpty(string tableName);
		bool HasWaitingWriter();

		bool DatabaseExists(string path);
		void CreateDatabase(string path);
		IDatabase CreateNew();
		void Delete();
		void Close();
	}
}
