/*
 * Declares a database contract that runs a parameterized query and returns its rows as data
 * records.
 */
using System.Collections.Generic;
using System.Data;

namespace Renvaren.Data
{
	#region Database Abstraction

	public interface IDatabaseK2A
	{
		IEnumerable<IDataRecord> ExecuteQuery(string query, params object[] parameters);
	}


	#endregion DB Abstraction
}
