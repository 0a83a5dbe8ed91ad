using System;

namespace MobileCrm.Data.Customization
{
	/// <summary>
	/// The customization (mobile project) cannot be used, e.g. its license does not allow it.
	/// </summary>
	public class CustomizationException : Exception
	{
		public CustomizationException(string message)
			: base(message)
		{
		}

		public CustomizationException(string message, Exception innerException)
			: base(message, innerException)
		{
		}
	}
}
