using System;
using System.Collections.Generic;
using Renvaren.Data;

namespace MobileCrm.Data
{
	/// <summary>
	/// Runs a query on the local database and reads each row into a new entity.
	/// </summary>
	public static class DatabaseRepository<T> where T : DynamicEntity
	{
		public static IEnumerable<T> Execute(string sql, List<object> args, Func<T> create)
		{
			using (var reader = Database.Instance.ExecuteReader(sql, args.ToArray()))
			{
				while (reader.Read())
				{
					var entity = create();
					entity.LoadFrom(reader);
					yield return entity;
				}
			}
		}
	}
}
