using System;
using Renvaren.UI;

namespace MobileCrm.UI.Chat
{
	/// <summary>
	/// A chat user as the chat page shows it.
	/// </summary>
	class ChatUserObject
	{
		[JsonProperty]
		public Guid Id { get; set; }
		[JsonProperty]
		public string Name { get; set; }
		[JsonProperty]
		public string AvatarData { get; set; }
	}
}
