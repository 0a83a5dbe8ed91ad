using System;
using System.IO;
using System.Linq;
using MobileCrm.Data;
using MobileCrm.Data.FetchXml;
using MobileCrm.Data.Online;
using Renvaren.UI;

namespace MobileCrm.UI
{
	/// <summary>
	/// The chat on CRM records: the chat user (renvaren_chatuser, linked to its user by renvaren_userid),
	/// channels (renvaren_chattopic; a record's channel points to it by renvaren_regardingobjectid/-entity),
	/// posts (renvaren_chatpost) with note attachments, and subscriptions (the n-n entity between chat users
	/// and topics, found in the metadata).
	/// </summary>
	public class ChatService : IDisposable
	{
		private static ChatService s_current;

		public DynamicEntity ChatUser { get; private set; }
		public bool DisableEncryption { get; set; }
		public string PeerUserEntity { get; set; }
		private string _ownUserEntity;
		public string UserEntity => !string.IsNullOrEmpty(PeerUserEntity) ? PeerUserEntity : _ownUserEntity;

		public static bool IsConnected => Platform.GetService<INetworkInfo>()?.IsConnected ?? true;

		/// <summary>
		/// Loads (or, with createUser, creates) the chat user of the user (null: the current user).
		/// </summary>
		public static void CreateAsync(IReference user, bool createUser, Action<ChatService, Exception> callback)
		{
			var userRef = user ?? Metadata.SystemUserId;
			var fetch = new Fetch("renvaren_chatuser");
			fetch.Entity.AddAttributes();
			fetch.Entity.Filter.Where("renvaren_userid", userRef.Id.ToString());
			new ChatEntityLoadRequest(fetch, (chatUser, exc) =>
			{
				if (exc != null)
				{
					callback(null, exc);
					return;
				}
				var svc = new ChatService { ChatUser = chatUser, _ownUserEntity = userRef.EntityName };
				if (user == null)
					s_current = svc;
				if (chatUser != null || !createUser)
				{
					callback(svc, null);
					return;
				}
				chatUser = new DynamicEntity("renvaren_chatuser");
				chatUser.InitializeNewEntity();
				chatUser[chatUser.Meta.PrimaryFieldName] = userRef.PrimaryName;
				chatUser["renvaren_userid"] = userRef.Id.ToString();
				svc.ChatUser = chatUser;
				new ChatEntitySaveRequest(chatUser, saveExc => callback(saveExc == null ? svc : null, saveExc)).Execute();
			}).Execute();
		}

		/// <summary>
		/// Called on logout: the current user's chat service is dropped.
		/// </summary>
		public static void StopWatchChanges()
		{
			s_current?.Dispose();
			s_current = null;
		}

		public void Dispose()
		{
			ChatUser = null;
		}

		/// <summary>
		/// The n-n entity linking chat users to the topics they follow.
		/// </summary>
		internal static MetaEntity SubscriptionMeta => Metadata.Entities.Values.FirstOrDefault(m => m.RelationshipName != null
			&& m[0] != null && m[1] != null && m[0].Targets != null && m[1].Targets != null
			&& (m[0].Targets.Contains("renvaren_chatuser") && m[1].Targets.Contains("renvaren_chattopic")
				|| m[1].Targets.Contains("renvaren_chatuser") && m[0].Targets.Contains("renvaren_chattopic")));

		/// <summary>
		/// The intersect columns of the chat user and of the topic.
		/// </summary>
		internal static void GetSubscriptionColumns(MetaEntity meta, out string userColumn, out string topicColumn)
		{
			var userFirst = meta[0].Targets.Contains("renvaren_chatuser");
			userColumn = meta[userFirst ? 0 : 1].Name;
			topicColumn = meta[userFirst ? 1 : 0].Name;
		}

		/// <summary>
		/// Whether the chat user follows the topic (stored subscriptions).
		/// </summary>
		public bool CheckFollow(DynamicEntity topic)
		{
			var meta = SubscriptionMeta;
			if (topic == null || ChatUser == null || meta == null)
				return false;
			GetSubscriptionColumns(meta, out var userColumn, out var topicColumn);
			return Renvaren.Data.Database.Instance.ExecuteScalar($"SELECT 1 FROM [{meta.Name}] WHERE [{userColumn}]=? AND [{topicColumn}]=?", ChatUser.Id, topic.Id) != null;
		}

		public static void FollowEntityAsync(IReference channel, DynamicEntity chatUser, bool subscribe, Action<Exception> callback, Func<IDisposable> waitWindow)
		{
			var meta = SubscriptionMeta;
			if (meta == null)
			{
				callback(new Exception(Localization.Get("Chat.SubscriptionsNotEnabled")));
				return;
			}
			var req = new UpdateUserSubscriptionRequest
			{
				Entity = chatUser,
				IntersectEntity = meta.Name,
				Added = subscribe ? new[] { channel } : null,
				Removed = subscribe ? null : new[] { channel },
				WaitWindow = waitWindow?.Invoke()
			};
			req.Callback = r => callback(req.Exception);
			OnlineRepository.AddRequest(req, true);
		}

		public void SubscribeToEntityChannel(IReference entity, bool subscribe, Action<Exception> callback)
		{
			GetChatTopicAsync(entity, (topic, e, exc) =>
			{
				if (exc != null)
					callback(exc);
				else
					FollowEntityAsync(topic, ChatUser, subscribe, callback, null);
			});
		}

		/// <summary>
		/// The topic itself for a topic reference (regarding null), else the record's channel, created when
		/// missing; null entity means the current user's own channel.
		/// </summary>
		public void GetChatTopicAsync(IReference entity, Action<DynamicEntity, IReference, Exception> callback)
		{
			if (entity == null)
				entity = new Reference(new Guid((string)ChatUser["renvaren_userid"]), UserEntity, ChatUser.PrimaryName);
			var isTopic = entity.EntityName == "renvaren_chattopic";
			var fetch = new Fetch("renvaren_chattopic");
			fetch.Entity.AddAttributes();
			if (isTopic)
			{
				fetch.Entity.Filter.Where(fetch.Entity.Meta.PrimaryKeyName, entity.Id);
			}
			else
			{
				fetch.Entity.Filter.Where("renvaren_regardingobjectid", entity.Id.ToString());
				fetch.Entity.Filter.Where("renvaren_regardingobjectentity", entity.EntityName);
			}
			new ChatEntityLoadRequest(fetch, (topic, exc) =>
			{
				if (exc != null || topic != null || isTopic)
				{
					callback(topic, isTopic ? null : entity, exc ?? (topic == null ? new Exception(Localization.Get("Chat.ChannelNotFound")) : null));
					return;
				}
				topic = new DynamicEntity("renvaren_chattopic");
				topic.InitializeNewEntity();
				topic[topic.Meta.PrimaryFieldName] = entity.PrimaryName;
				topic["renvaren_regardingobjectid"] = entity.Id.ToString();
				topic["renvaren_regardingobjectentity"] = entity.EntityName;
				new ChatEntitySaveRequest(topic, saveExc => callback(topic, entity, saveExc)).Execute();
			}).Execute();
		}

		/// <summary>
		/// Created channels without a regarding record, except those marked "@private:" (see the chat's
		/// channel creation), can be opened by their subscribers only.
		/// </summary>
		public static bool IsProtectedChannel(DynamicEntity topic)
		{
			return string.IsNullOrEmpty(topic.TryGetValue<string>("renvaren_regardingobjectentity"));
		}

		/// <summary>
		/// The post encryption scheme is not part of these sources: no channel is treated as encrypted and
		/// post texts are stored and read as they are.
		/// </summary>
		public static bool IsEncryptedChannel(string regardingEntity)
		{
			return false;
		}

		public static void EncryptPost(DynamicEntity post)
		{
		}

		public static string DecryptPostText(DynamicEntity post)
		{
			return post.TryGetValue<string>("renvaren_text");
		}

		private DynamicEntity CreatePost(DynamicEntity topic, string text)
		{
			var post = new DynamicEntity("renvaren_chatpost");
			post.InitializeNewEntity();
			post["renvaren_text"] = text;
			post["renvaren_chattopicid"] = topic;
			post["renvaren_chatuserid"] = ChatUser;
			post[post.Meta.PrimaryFieldName] = topic.PrimaryName;
			var now = DateTime.Now;
			post["renvaren_createdon"] = now;
			post["renvaren_modifiedon"] = now;
			return post;
		}

		public void PostMessageToEntityChannel(IReference entity, string text, Action<DynamicEntity, Exception> callback)
		{
			GetChatTopicAsync(entity, (topic, e, exc) =>
			{
				if (exc != null)
				{
					callback(null, exc);
					return;
				}
				var post = CreatePost(topic, text);
				new ChatEntitySaveRequest(post, saveExc => callback(post, saveExc))
				{
					EncryptText = !DisableEncryption && IsEncryptedChannel(topic.TryGetValue<string>("renvaren_regardingobjectentity"))
				}.Execute();
			});
		}

		/// <summary>
		/// Posts the comment and then attaches the file to it as a note; the callback gets the note.
		/// </summary>
		public DynamicEntity SubmitAttachment(DynamicEntity topic, string filePath, string mimeType, string title, string comment, Action<DynamicEntity, Exception> callback)
		{
			var post = CreatePost(topic, comment);
			new ChatEntitySaveRequest(post, exc =>
			{
				if (exc != null)
				{
					callback(null, exc);
					return;
				}
				var note = new DynamicEntity("annotation");
				note.InitializeNewEntity();
				note["subject"] = title;
				note["filename"] = Path.GetFileName(filePath);
				note["mimetype"] = mimeType;
				note["objectid"] = post;
				new ChatEntitySaveRequest(note, noteExc => callback(note, noteExc)) { AttachmentFile = filePath }.Execute();
			}).Execute();
			return post;
		}
	}
}
