/*
 * Describes a GET of one Gmail message for a batch request. The URL is the message path, followed
 * by a fields selector when Fields is set. The request has no body and no content type.
 */
using System.Text;
using Renvaren.Data;

namespace MobileCrm.Data.Google
{
	/// <summary>
	/// Gets one Gmail message; Fields limits the reply to the listed fields.
	/// </summary>
	public class MessageRequest : BaseBatchRequest
	{
		public MessageRequest(string id)
		{
			Id = id;
		}

		public string Id { get; set; }
		public string Fields { get; set; }

		public sealed override string ContentType
		{
			get { return null; }
		}

		public sealed override string Url
		{
			get
			{
				var url = "https://www.googleapis.com/gmail/v1/users/me/messages/" + Id;
				// Spaces are removed before URL-encoding, so Fields "id, threadId" is sent as the
				// encoded form of "id,threadId".
				if (!string.IsNullOrEmpty(Fields))
					url += "?fields=" + HttpUtility.UrlEncode(Fields.Replace(" ", ""));
				return url;
			}
		}

		public sealed override string Method
		{
			get { return "GET"; }
		}

		public sealed override void WriteRequest(StringBuilder sb)
		{
		}
	}
}
