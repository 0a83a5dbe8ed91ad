using System;

namespace Renvaren.Data
{
	/// <summary>
	/// A database transaction; disposing it without Commit rolls it back.
	/// </summary>
	public interface ITransaction : IDisposable
	{
		IDatabase Database { get; }
		void Commit();
		void Rollback();
	}
}
