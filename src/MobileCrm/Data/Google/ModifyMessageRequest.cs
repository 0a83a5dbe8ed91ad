/*
 * Builds a Gmail request that adds labels to, or removes labels from, one message by POSTing JSON
 * to a URL built from Id.
 */
using System.Text;
using System.Collections.Generic;

namespace MobileCrm.Data.Google
{
	public class ModifyMessageRequest : BaseBatchRequest
	{
		public ModifyMessageRequest(string id)
		{
			this.Id = id;
		}

		public sealed override string ContentType
		{
			get { return "application/json; charset=utf-8"; }
		}

		public sealed override string Url
		{
			get { return "https://www.googleapis.com/gmail/v1/users/me/messages/" + Id + "/modify"; }
		}

		public sealed override string Method
		{
			get { return "POST"; }
		}

		public string Id { get; set; }
		public object[] AddLabelIds { get; set; }
		public object[] RemoveLabelIds { get; set; }

		/// <summary>
		/// Only the label arrays that were set are written, so a null array leaves out its key;
		/// with both arrays null, the dictionary is empty.
		/// </summary>
		public sealed override void WriteRequest(StringBuilder sb)
		{
			var d = new Dictionary<string, object>();
			if (AddLabelIds != null)
				d["addLabelIds"] = AddLabelIds;
			if (RemoveLabelIds != null)
				d["removeLabelIds"] = RemoveLabelIds;

			JsonFactory.StringifyDictionary(sb, d, true);
		}

		/**** Helper properties ****/

		public object Tag { get; set; }
	}
}
