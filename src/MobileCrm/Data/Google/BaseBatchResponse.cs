using System.IO;

namespace MobileCrm.Data.Google
{
	/// <summary>
	/// The reply to one Gmail API call, alone or as a part of a batch reply: its HTTP status and content type,
	/// then the body read by ReadResponse.
	/// </summary>
	public abstract class BaseBatchResponse
	{
		public int ResponseCode { get; set; }
		public string ContentType { get; set; }

		public abstract void ReadResponse(Stream stream);
		public abstract void ReadResponse(string content);
	}
}
