using System;
using Renvaren.UI;
using MobileCrm.Data;

namespace MobileCrm.UI.Chat
{
	/// <summary>
	/// A channel (chat topic, user or record) as the chat page's navigation bar and topic view show it.
	/// </summary>
	class ChannelConfig
	{
		[JsonProperty]
		public string Entity { get; set; }
		[JsonProperty]
		public Guid Id { get; set; }
		[JsonProperty]
		public string Name { get; set; }
		[JsonProperty]
		public int Unread { get; set; }
		[JsonProperty]
		public bool Selected { get; set; }
		[JsonProperty]
		public bool VisitedRecently { get; set; }
		[JsonProperty]
		public bool Followed { get; set; }

		public static ChannelConfig FromEntity(DynamicEntity topic, bool isFollowed)
		{
			return new ChannelConfig { Entity = topic.EntityName, Id = topic.Id, Name = topic.PrimaryName, Followed = isFollowed };
		}
	}
}
