using System;

namespace System {

	/// <summary>
	/// NULL value can't be assigned into non-nullable type
	/// </summary>
	public class NullValueException : Exception {
		/// <summary>
		/// Signals that a NULL value was met where the target type cannot hold null.
		/// </summary>
		public NullValueException() { }
		public NullValueException(string message) : base(message) { }
		public NullValueException(string message, Exception innerException) : base(message, innerException) { }
	}
}
