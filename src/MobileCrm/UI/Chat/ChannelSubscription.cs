using System;
using System.Collections.Generic;
using System.Linq;
using MobileCrm.Data;
using MobileCrm.Data.FetchXml;
using MobileCrm.Data.Online;
using Renvaren.UI;

namespace MobileCrm.UI.Chat
{
	/// <summary>
	/// The channels the chat user follows, for the chat screen's navigation bar: loads them with the users
	/// one can chat with, counts new posts in them as unread (kept in ChatConfig) and changes subscriptions.
	/// </summary>
	class ChannelSubscription : IDisposable
	{
		private readonly ChatConfig _config;
		private readonly HashSet<Guid> _subscribed = new HashSet<Guid>();
		private readonly List<IOnlineRequest> _runningRequests = new List<IOnlineRequest>();
		private DynamicEntity _chatUser;
		private DateTime _lastCheck = DateTime.Now;

		public event EventHandler<string> UsersAppended;
		public event EventHandler UnreadMessagesChanged;

		public ChannelSubscription(ChatConfig config)
		{
			_config = config;
		}

		public bool IsChannelSubscribed(Guid id)
		{
			return _subscribed.Contains(id);
		}

		/// <summary>
		/// Answers with the followed channels (JSON array of ChannelConfig); the users (of userEntity when peer
		/// users are configured, else the chat users' linked users) follow through UsersAppended.
		/// </summary>
		public void LoadChannels(DynamicEntity chatUser, string userEntity, bool peerUsers, Action<string> success)
		{
			_chatUser = chatUser;
			var meta = ChatService.SubscriptionMeta;
			if (meta != null && chatUser != null)
			{
				ChatService.GetSubscriptionColumns(meta, out var userColumn, out var topicColumn);
				using (var reader = Renvaren.Data.Database.Instance.ExecuteReader($"SELECT [{topicColumn}] FROM [{meta.Name}] WHERE [{userColumn}]=?", chatUser.Id))
					while (reader.Read())
						_subscribed.Add(reader.GetGuid(0));
			}
			var fetch = new Fetch("renvaren_chattopic");
			fetch.Entity.AddAttributes();
			fetch.Entity.Filter.In(fetch.Entity.Meta.PrimaryKeyName, _subscribed.ToList());
			if (_subscribed.Count == 0)
				success("[]");
			else Load(fetch, topics => success(Json.Stringify((topics ?? new List<DynamicEntity>()).Where(t => _subscribed.Contains(t.Id)).Select(t =>
			{
				var c = ChannelConfig.FromEntity(t, true);
				c.Unread = _config.UnreadMessages.TryGetValue(t.Id, out var n) ? n : 0;
				c.Selected = t.Id == _config.LastViewedId;
				return c;
			}).ToList())));

			var users = new Fetch(peerUsers ? userEntity : "renvaren_chatuser");
			users.Entity.AddAttributes();
			Load(users, list =>
			{
				if (list == null || list.Count == 0)
					return;
				UsersAppended?.Invoke(this, Json.Stringify(list.Where(u => chatUser == null || u.Id != chatUser.Id).Select(u => new ChannelConfig
				{
					Entity = userEntity,
					Id = peerUsers ? u.Id : new Guid(u.TryGetValue<string>("renvaren_userid")),
					Name = u.PrimaryName
				}).ToList()));
			});
		}

		/// <summary>
		/// Counts the posts of others in the followed channels since the last check as unread.
		/// </summary>
		public void FetchChanges(ChatService service)
		{
			if (_subscribed.Count == 0)
				return;
			var since = _lastCheck;
			_lastCheck = DateTime.Now;
			var fetch = new Fetch("renvaren_chatpost");
			fetch.Entity.AddAttribute("renvaren_chattopicid", false);
			fetch.Entity.AddAttribute("renvaren_chatuserid", false);
			fetch.Entity.Filter.In("renvaren_chattopicid", _subscribed.ToList());
			fetch.Entity.Filter.Where("modifiedon", "gt", since);
			Load(fetch, posts =>
			{
				var changed = false;
				foreach (var post in posts ?? new List<DynamicEntity>())
				{
					var user = post.TryGetValue<IReference>("renvaren_chatuserid");
					var topic = post.TryGetValue<IReference>("renvaren_chattopicid");
					if (topic == null || (user != null && _chatUser != null && user.Id == _chatUser.Id))
						continue;
					_config.UnreadMessages.TryGetValue(topic.Id, out var n);
					_config.UnreadMessages[topic.Id] = n + 1;
					changed = true;
				}
				if (changed)
					UnreadMessagesChanged?.Invoke(this, EventArgs.Empty);
			});
		}

		public void SubscribeToChannel(IReference channel, DynamicEntity chatUser, bool subscribe, Action<Exception> callback, Func<IDisposable> waitWindow)
		{
			ChatService.FollowEntityAsync(channel, chatUser, subscribe, exc =>
			{
				if (exc == null)
				{
					if (subscribe)
						_subscribed.Add(channel.Id);
					else
						_subscribed.Remove(channel.Id);
				}
				callback(exc);
			}, waitWindow);
		}

		private void Load(Fetch fetch, Action<List<DynamicEntity>> callback)
		{
			var req = new LoadRequest { IsOnline = true, Fetch = fetch, Repository = new DynamicRepository(fetch, typeof(DynamicEntity)) };
			req.Callback = r =>
			{
				_runningRequests.Remove(req);
				callback(req.Exception == null ? req.Result : null);
			};
			_runningRequests.Add(req);
			OnlineRepository.AddRequest(req, true);
		}

		public void Dispose()
		{
			foreach (var r in _runningRequests.ToList())
				r.Dispose();
			_runningRequests.Clear();
			UsersAppended = null;
			UnreadMessagesChanged = null;
		}
	}
}
