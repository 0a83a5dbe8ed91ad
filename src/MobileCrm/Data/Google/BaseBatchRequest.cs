using System.Text;

namespace MobileCrm.Data.Google
{
	/// <summary>
	/// One Gmail API call that can also be sent as a part of a batch request.
	/// </summary>
	public abstract class BaseBatchRequest
	{
		public abstract string ContentType { get; }
		public abstract string Url { get; }
		public abstract string Method { get; }

		/// <summary>
		/// Writes the request body (nothing for a GET).
		/// </summary>
		public abstract void WriteRequest(StringBuilder sb);
	}
}
