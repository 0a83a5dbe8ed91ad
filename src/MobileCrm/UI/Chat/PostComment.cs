using System;
using Renvaren.UI;
using MobileCrm.Data;

namespace MobileCrm.UI.Chat
{
	/// <summary>
	/// View model for a reaction (comment) on a chat post.
	/// </summary>
	class PostComment
	{
		public PostComment(DynamicEntity comment)
		{
			Id = comment.Id;
			var post = comment.TryGetValue<IReference>("renvaren_chatpostid");
			PostId = post != null ? post.Id : Guid.Empty;
			var user = comment.TryGetValue<IReference>("renvaren_chatuserid");
			UserId = user != null ? user.Id : Guid.Empty;
			Text = PostObject.SafeHtml(comment.TryGetValue<string>("renvaren_text"));
			var createdOn = comment["renvaren_createdon"];
			if (createdOn != null)
				CreatedOn = (DateTime)createdOn;
		}

		[JsonProperty]
		public Guid Id { get; set; }
		[JsonProperty]
		public Guid PostId { get; set; }
		[JsonProperty]
		public Guid UserId { get; set; }
		[JsonProperty]
		public string Text { get; set; }
		[JsonProperty]
		public DateTime CreatedOn { get; set; }
	}
}
