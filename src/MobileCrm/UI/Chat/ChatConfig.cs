using System;
using System.Collections.Generic;
using System.IO;
using MobileCrm.Data;

namespace MobileCrm.UI.Chat
{
	/// <summary>
	/// The user's chat state kept between sessions in a JSON file of the app storage: the last viewed
	/// channel, unread message counts per channel and the count of unread messages announced by
	/// notifications.
	/// </summary>
	public class ChatConfig
	{
		private const string FileName = "ChatConfig.json";

		public string LastViewedEntity { get; set; }
		public Guid LastViewedId { get; set; }
		public Dictionary<Guid, int> UnreadMessages { get; set; } = new Dictionary<Guid, int>();
		public int UnreadCount { get; set; }

		public static ChatConfig Load()
		{
			var path = Configuration.Instance.GetStoragePath(FileName);
			if (!File.Exists(path))
				return new ChatConfig();
			return Newtonsoft.Json.JsonConvert.DeserializeObject<ChatConfig>(File.ReadAllText(path)) ?? new ChatConfig();
		}

		public void Save()
		{
			File.WriteAllText(Configuration.Instance.GetStoragePath(FileName), Newtonsoft.Json.JsonConvert.SerializeObject(this));
		}

		public void SetLastViewed(string entityName, Guid id)
		{
			LastViewedEntity = entityName;
			LastViewedId = id;
		}

		/// <summary>
		/// Clears the unread marks of the selected channel; true if it had any.
		/// </summary>
		public bool OnTopicSelected(Guid id)
		{
			return UnreadMessages.Remove(id);
		}

		public static void PushUnreadMessage(int count)
		{
			var config = Load();
			config.UnreadCount += count;
			config.Save();
		}

		public static int GetUnreadMessages()
		{
			return Load().UnreadCount;
		}
	}
}
