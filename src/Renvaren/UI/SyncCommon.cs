using System;

namespace Renvaren.UI
{
	/// <summary>
	/// Contains description of the sync error.
	/// </summary>
	public class ErrorEventArgs : EventArgs
	{
		/// <summary>
		/// Description of the sync error.
		/// </summary>
		public string ErrorDescription;
	}

	/// <summary>
	/// Contains information about current sync connection state.
	/// </summary>
	public class ConnectionStateChangedEventArgs : EventArgs
	{
		/// <summary>
		/// Connection state.
		/// </summary>
		public ConnectionState State;
	}
}
