using System;
using Renvaren.UI;
using MobileCrm.Data;

namespace MobileCrm.UI.Chat
{
	/// <summary>
	/// View model for a note attached to a chat post, with its preview image (data URI or icon).
	/// </summary>
	class PostAttachment
	{
		public PostAttachment(DynamicEntity note, string image)
		{
			Id = note.Id;
			var post = note.TryGetValue<IReference>("objectid");
			PostId = post != null ? post.Id : Guid.Empty;
			Subject = note.TryGetValue<string>("subject");
			FileName = note.TryGetValue<string>("filename");
			MimeType = note.TryGetValue<string>("mimetype");
			var size = note["filesize"];
			if (size != null)
				FileSize = Convert.ToInt32(size);
			Image = image;
		}

		[JsonProperty]
		public Guid Id { get; set; }
		[JsonProperty]
		public Guid PostId { get; set; }
		[JsonProperty]
		public string Subject { get; set; }
		[JsonProperty]
		public string FileName { get; set; }
		[JsonProperty]
		public string MimeType { get; set; }
		[JsonProperty]
		public int FileSize { get; set; }
		[JsonProperty]
		public string Image { get; set; }
	}
}
