using System;

namespace Renvaren.UI
{
	/// <summary>
	/// Torch state event args for reporting torch state.
	/// </summary>
	public class TorchStateEventArgs : EventArgs
	{
		/// <summary>
		/// Represents Torch state. If true torch is on, false otherwise.
		/// </summary>
		public bool IsTorchOn;
	}
}
