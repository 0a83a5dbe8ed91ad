using System;
using Renvaren.UI;

namespace MobileCrm
{
	/// <summary>
	/// Loads the client certificate chosen in the settings from the platform's certificate store.
	/// </summary>
	static class ClientCertificate
	{
		/// <summary>
		/// Returns the platform certificate wrapper for the thumbprint, or null when no thumbprint
		/// is set or the platform has no certificate store.
		/// </summary>
		public static object Load(string thumbprint)
		{
			if (string.IsNullOrEmpty(thumbprint))
				return null;
			ICertificateStore store = Platform.GetService<ICertificateStore>();
			return store != null ? store.Load(thumbprint) : null;
		}
	}
}
