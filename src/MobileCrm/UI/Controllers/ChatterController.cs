/*
 * Hosts a chat page inside a document view and links it to chat data through a JavaScript bridge.
 * Load shows one of two pages: an HTML notice asking the user to synchronize, or the local chat
 * page. When the chat page reports that it has loaded, bridge_DocumentLoaded creates the chat
 * service, resolves the starting topic and calls topic.init. After that, script calls arrive
 * through the methods marked JavascriptCallback, which answer through their success or failure
 * delegates, and the controller pushes changes back with InvokeScript. ClearEntity resets the
 * shared bridge, topic, loader and subscription. A single one-shot timer, set by ScheduleUpdate,
 * polls for new posts on the UI thread.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using MobileCrm.Data;
using MobileCrm.Data.FetchXml;
using MobileCrm.Data.Synchronization;
using MobileCrm.UI.Chat;
using Renvaren.Data;
using Renvaren.UI;
using DynamicEntity = MobileCrm.Data.DynamicEntity;

namespace MobileCrm.UI.Controllers
{
    public class ChatterController : ViewController<IDocumentView>
    {
        /// <summary>
        /// Milliseconds between regular polls, so 60000 is one minute. It is used after the page is
        /// initialized and after each completed fetch.
        /// </summary>
        private const int UpdateInterval = 60000;
        /// <summary>
        /// Bit tested against DocumentReadyEventArgs.ModifierKeys. When it is set, a dropped or
        /// captured file is submitted at once, without the attachment dialog.
        /// </summary>
        private const int ShiftKeyModifier = 0x10000;
        private DynamicEntity _chatUser;
        private DynamicEntity _chatTopic;
        /// <summary>
        /// The only pending poll timer. StartUpdate compares its own timer with this field, so a
        /// timer that has been replaced does nothing when it fires.
        /// </summary>
        private Timer _syncTimer;
        /// <summary>
        /// Environment.TickCount value at which _syncTimer fires. It is compared only by
        /// subtraction, so the ordering still holds when TickCount wraps around.
        /// </summary>
        private int _nextScheduledSync;

        private IForm m_form;
        private IDocumentService m_docService;
        private IJavascriptBridge _bridge;

        private ChatService _chatService;
        private ChannelLoader _channelLoader;
        private ChannelSubscription _channelSubscription;
        private bool _disableEncryption;
        /// <summary>
        /// Ids of chat posts found in the change log at load time, plus posts that were saved
        /// offline after their online save failed.
        /// </summary>
        private List<Guid> _pendingPosts;

        private string _peerUserEntity;
        /// <summary>
        /// Uses the peer override from the configuration when it is non-empty; otherwise it reads
        /// the chat service's entity, which requires _chatService to exist.
        /// </summary>
        public string UserEntity
        {
            get => !string.IsNullOrEmpty(_peerUserEntity) ? _peerUserEntity : _chatService.UserEntity;
            set => _peerUserEntity = value;
        }

        private ChatConfig _config;

        /// <summary>
        /// The ChatConfig loaded here is the one instance that SetTopic and the unread-message
        /// handlers change and save.
        /// </summary>
        public ChatterController(IForm form)
        {
            m_form = form;
            _config = ChatConfig.Load();
        }

        /// <summary>
        /// The configuration has the form "flag#entity". For example, "1#abc" disables encryption
        /// and sets the peer user entity to "abc", while "0" changes neither. A null or empty
        /// string leaves both untouched.
        /// </summary>
        public override void Initialize(string configuration)
        {
            base.Initialize(configuration);

            if (string.IsNullOrEmpty(configuration)) return;
            var parts = configuration.Split('#');

            // Only an exact "1" changes the field, and no value resets it to false.
            if (parts[0] == "1")
                _disableEncryption = true;
            if (parts.Length > 1)
                UserEntity = parts[1];
        }

        private void SayText(string txt)
        {
            m_form.SayText(txt);
        }

        private void ShowErrorToast(string text)
        {
            FormFactory.ShowToastInfo("Chat Error: " + text, "Cmd.Error.png");
        }

        /// <summary>
        /// ClearEntity runs first, so timers and subscriptions stop before the view is stopped and
        /// the document service is detached and disposed.
        /// </summary>
        protected override void Clear()
        {
            ClearEntity();

            View?.ExecuteAction(DocumentAction.DA_STOP);

            if (m_docService != null)
            {
                m_docService.DocumentReady -= M_docService_DocumentReady;
                m_docService.Dispose();
                m_docService = null;
            }

            base.Clear();
        }

        /// <summary>
        /// Releases all state tied to the current topic. Setting _bridge to null makes pending
        /// asynchronous callbacks that compare against _bridge, or check it for null, return
        /// without touching the page.
        /// </summary>
        private void ClearEntity()
        {
            ChatterForm.ChatUpdate -= OnChatUpdateEvent;

            if (_syncTimer != null)
            {
                _syncTimer.Dispose();
                _syncTimer = null;
            }

            if (_channelLoader != null)
            {
                _channelLoader.Dispose();
                _channelLoader = null;
            }

            if (_channelSubscription != null)
            {
                _channelSubscription.UsersAppended -= OnAdditionalUsersLoaded;
                _channelSubscription.UnreadMessagesChanged -= OnUnreadMessagesChanged;
                _channelSubscription.Dispose();
                _channelSubscription = null;
            }

            _chatTopic = null;
            // OpenedChannel is static on ChatterForm, so clearing it here affects every reader of
            // that property.
            ChatterForm.OpenedChannel = null;
            _bridge = null;
        }

        protected override void Load(DynamicEntity entity)
        {
            // Runs before base.Load so that timers, loaders and subscriptions from an earlier
            // entity cannot keep running against the new one.
            ClearEntity();

            base.Load(entity);

            // Anonymous users get a message and no page. The method returns before the update and
            // drop handlers are attached.
            if (Configuration.Instance.Settings.UserMode == UserMode.Anonymous)
            {
                m_form.SayLocalizedText("AnonymousUsersCantChat");
                return;
            }

            // A null entity means the general chat view. Only this path creates
            // _channelSubscription, so when the controller is bound to an entity, getNavBarConfig
            // answers "null" and joinChannel does nothing beyond answering success.
            if (entity == null)
            {
                m_form.Caption = Localization.Get("Chatter");

                _channelSubscription = new ChannelSubscription(_config);
                _channelSubscription.UnreadMessagesChanged += OnUnreadMessagesChanged;

                // ForcedChannel is used once. A parsable GUID becomes the last viewed topic, which
                // bridge_DocumentLoaded then opens. The value is cleared whether or not it parses.
                if (ChatterForm.ForcedChannel != null)
                {
                    Guid guid;
                    if (Guid.TryParse(ChatterForm.ForcedChannel, out guid))
                    {
                        _config.LastViewedEntity = "renvaren_chattopic";
                        _config.LastViewedId = guid;
                    }
                    ChatterForm.ForcedChannel = null;
                }
            }

            _nextScheduledSync = Environment.TickCount;

            // If the chat user table has never been synced, only a static notice is shown and no
            // bridge is created. With _bridge null, script callbacks and polling stay inert.
            if (!Anchor.WasTableSynced(Database.Instance, "renvaren_chatuser"))
            {
                using (var ms = new MemoryStream(Encoding.UTF8.GetBytes(
                    @"<p style='font-family:""Segoe UI"", Arial, sans-serif;font-size:16px;'>Please synchronize before using the chat for the first time</p>"
                )))
                {
                    View.Load("Error.html", "text/html", ms);
                }
            }
            else
            {
                // Pending posts are captured before the page loads, so the list reflects the
                // change log at this moment.
                _pendingPosts = GetPendingRecords("renvaren_chatpost");
                _bridge = View.CreateJavascriptBridge();
                // Registers every JavascriptCallback method on this instance. DocumentLoaded then
                // starts the chat initialization.
                _bridge.RegisterCommandsForObject(this);
                _bridge.DocumentLoaded += bridge_DocumentLoaded;
                var url = WebController.MakeFullLocalOrContentUrl("/Chatter/index.html", _bridge);
                View.Load(url, "text/html-chatter", null);
            }

            // Attached on both the notice path and the chat path.
            ChatterForm.ChatUpdate += OnChatUpdateEvent;
            var dropView = View as IDropTargetView;
            if (dropView != null)
            {
                dropView.IsDropAllowed = true;
                // Removing the handler before adding it avoids a duplicate when Load runs again on
                // the same view. Dropped files go through the same handler as files from the
                // document service.
                dropView.FileDropped -= M_docService_DocumentReady;
                dropView.FileDropped += M_docService_DocumentReady;
            }
        }

        /// <summary>
        /// Returns the ids of change-log rows for the given entity name, in reader order. The list
        /// is empty when no row matches.
        /// </summary>
        private List<Guid> GetPendingRecords(string entityName)
        {
            var list = new List<Guid>();

            using (var reader = Database.Instance.ExecuteReader(
                "SELECT id FROM [rs_changelog] WHERE entityname=?", entityName))
            {
                while (reader.Read())
                {
                    list.Add(reader.GetGuid(0));
                }
            }
            return list;
        }

        /// <summary>
        /// Builds a JSON object of the "Chat." strings with the 5-character prefix removed. For
        /// example, the key "Chat.UserDeleted" becomes "UserDeleted".
        /// </summary>
        private string LoadChatLocalization()
        {
            return Json.Stringify(Localization.StringTable
                .Where(pair => pair.Key.StartsWith("Chat.", StringComparison.Ordinal))
                .ToDictionary(pair => pair.Key.Substring(5), pair => pair.Value));
        }

        /// <summary>
        /// Builds the JSON locale options for the page from the current culture and the localized
        /// date operators.
        /// </summary>
        private string GetChatOptions()
        {
            var dfi = DateTimeFormatInfo.CurrentInfo;

            var options = new Dictionary<string, object>();
            // True when the short time pattern contains "H": "HH:mm" gives true and "h:mm tt"
            // gives false.
            options.Add("time24hours", dfi.ShortTimePattern.Contains("H"));
            options.Add("timeDesignators", new[] { dfi.AMDesignator, dfi.PMDesignator });
            options.Add("monthNames", dfi.MonthNames);
            // Keys lose their 13-character "Operator.Date" prefix, so "Operator.DateX" is sent as
            // "X".
            options.Add("dateOperators", Localization.StringTable
                .Where(pair => pair.Key.StartsWith("Operator.Date", StringComparison.Ordinal))
                .ToDictionary(pair => pair.Key.Substring(13), pair => pair.Value));

            return Json.Stringify(options);
        }

        /// <summary>
        /// One-shot handler that starts the chat. It sends onChatReady with the strings and
        /// options. Once that script returns, it creates the chat service, applies the encryption
        /// and peer settings, and picks the topic: the bound entity, otherwise the last viewed id
        /// from the config when it is not empty, otherwise null. It then resolves the topic, calls
        /// topic.init and starts polling.
        /// </summary>
        void bridge_DocumentLoaded(object sender, EventArgs args)
        {
            var bridge = (IJavascriptBridge)sender;
            bridge.DocumentLoaded -= bridge_DocumentLoaded;
            // A bridge from an earlier Load may still fire. Only the current bridge is allowed to
            // initialize the page.
            if (_bridge != bridge)
                return;

            bridge.InvokeScript("onChatReady(" + LoadChatLocalization() + "," + GetChatOptions() + ")",
                _ => ChatService.CreateAsync(null, true, (svc, exc) =>
                {
                    // Checked again after every asynchronous step, because Load or Clear may have
                    // replaced or dropped the bridge in the meantime.
                    if (_bridge != bridge)
                        return;
                    if (exc != null)
                    {
                        SayText(exc.Message);
                        return;
                    }

                    _chatService = svc;
                    _chatService.DisableEncryption = _disableEncryption;
                    if (!string.IsNullOrEmpty(_peerUserEntity))
                        _chatService.PeerUserEntity = _peerUserEntity;
                    _chatUser = svc.ChatUser;

                    IReference lastTopic = Entity;
                    if (lastTopic == null && _config.LastViewedId != Guid.Empty)
                        lastTopic = new Reference(_config.LastViewedId, _config.LastViewedEntity, null, true);

                    _chatService.GetChatTopicAsync(lastTopic, (chatTopic, e, topicExc) =>
                    {
                        if (_bridge != bridge)
                            return;

                        if (topicExc != null)
                        {
                            SayText(topicExc.Message);
                            return;
                        }

                        SetTopic(chatTopic, e);
                        // CheckFollow is passed _chatTopic, which SetTopic has just assigned.
                        var isFollowed = _chatService.CheckFollow(_chatTopic);

                        var user = _chatUser != null ? Json.Stringify(_chatUser) : "null";
                        var topic = _chatTopic != null ? Json.Stringify(ChannelConfig.FromEntity(_chatTopic, isFollowed)) : "null";
                        bridge.InvokeScript("topic.init({user:" + user + ",topic:" + topic + "})", null);

                        // The first poll happens one full interval after initialization. Earlier
                        // refreshes come only from chat update events.
                        ScheduleUpdate(UpdateInterval);
                    });
                }));
        }

        /// <summary>
        /// Gives the navigation bar its channel list through LoadChannels, which answers with
        /// success. Without a subscription it answers "null".
        /// </summary>
        [JavascriptCallback("getNavBarConfig")]
        private void OnGetNavBarConfig(string data, Action<string> success, Action<string> failure)
        {
            if (_channelSubscription == null)
            {
                success("null");
                return;
            }

            // Removing the handler before adding it keeps a single registration when the page asks
            // more than once.
            _channelSubscription.UsersAppended -= OnAdditionalUsersLoaded;
            _channelSubscription.UsersAppended += OnAdditionalUsersLoaded;
            // The third argument is true only when a peer user entity was set from the
            // configuration.
            _channelSubscription.LoadChannels(_chatUser, UserEntity, (_peerUserEntity != null), success);
            _channelSubscription.FetchChanges(_chatService);
        }

        /// <summary>
        /// The event argument is already JSON and is placed straight into the script call.
        /// </summary>
        private void OnAdditionalUsersLoaded(object sender, string e)
        {
            if (_bridge != null)
                _bridge.InvokeScript("topic.navBar.appendUsers(" + e + ")", null);
        }

        /// <summary>
        /// Asks the page to switch to the given channel. It does nothing once the bridge is gone.
        /// </summary>
        private void SetChannel(string entity, Guid id)
        {
            _bridge?.InvokeScript($"topic.setChannel('{entity}','{id}', false)", null);
        }

        /// <summary>
        /// Expects data of the form "entity:guid". Navigation is refused while the controller is
        /// bound to an entity. A protected channel that the user has not subscribed to is refused
        /// with an invitation message. Otherwise the topic becomes current and its ChannelConfig
        /// JSON is returned.
        /// </summary>
        [JavascriptCallback("setChannel")]
        private void OnSetChannel(string data, Action<string> success, Action<string> failure)
        {
            if (Entity != null)
            {
                var err = Localization.Get("Chat.NavigationUnsupported");
                failure(err);
                ShowErrorToast(err);
                return;
            }

            var tuple = data.Split(':');
            // new Guid throws when the second part is missing or malformed.
            var entityRef = new Reference(new Guid(tuple[1]), tuple[0], null, true);

            _chatService.GetChatTopicAsync(entityRef, (chatTopic, e, exc) =>
            {
                if (_bridge == null)
                    return;

                if (exc != null)
                {
                    SayText(exc.Message);
                    failure(exc.Message);
                    return;
                }

                var isSubscribed = _channelSubscription.IsChannelSubscribed(chatTopic.Id);
                if (!isSubscribed && ChatService.IsProtectedChannel(chatTopic))
                {
                    var error = Localization.Get("Chat.InvitationRequired");
                    SayText(error);
                    failure(error);
                    return;
                }

                SetTopic(chatTopic, e);

                // A topic without a name takes the primary name of the reference it was resolved
                // from.
                if (string.IsNullOrEmpty(chatTopic.PrimaryName))
                    chatTopic[chatTopic.Meta.PrimaryFieldName] = e.PrimaryName;

                var config = ChannelConfig.FromEntity(chatTopic, isSubscribed);
                success(Json.Stringify(config));
            });
        }

        /// <summary>
        /// Makes the topic current. It disposes the old loader so the next getPosts builds one for
        /// this topic, records the reference (or the topic itself) as last viewed, and saves the
        /// config. When OnTopicSelected reports a change, the new unread counts are pushed to the
        /// navigation bar.
        /// </summary>
        private void SetTopic(DynamicEntity topic, IReference entity)
        {
            if (_channelLoader != null)
            {
                _channelLoader.Dispose();
                _channelLoader = null;
            }

            _chatTopic = topic;
            ChatterForm.OpenedChannel = topic.Id;

            if (entity != null)
            {
                _config.SetLastViewed(entity.EntityName, entity.Id);
                if (_config.OnTopicSelected(entity.Id))
                    _bridge?.InvokeScript("topic.navBar.updateUnreadMessages(" + Json.Stringify(_config.UnreadMessages) + ")", null);
            }
            else
            {
                _config.SetLastViewed(topic.EntityName, topic.Id);
            }

            _config.Save();
        }

        [JavascriptCallback("sayError")]
        private void OnSayError(string data, Action<string> success, Action<string> failure)
        {
            m_form?.SayText(data);
        }

        /// <summary>
        /// Expects data of the form "ascending,count". For example, "true,20" requests ascending
        /// pages of 20.
        /// </summary>
        [JavascriptCallback("getPosts")]
        private void OnGetPosts(string data, Action<string> success, Action<string> failure)
        {
            if (_chatTopic == null)
            {
                failure("No channel selected.");
                return;
            }

            var tuple = data.Split(',');
            var ascending = string.Equals(tuple[0], "true", StringComparison.OrdinalIgnoreCase);
            // int.Parse throws on a non-numeric count. The count is used only when a new loader is
            // created; later calls keep that loader's page size.
            var count = int.Parse(tuple[1]);
            if (_channelLoader == null)
                _channelLoader = new ChannelLoader(_chatTopic, count);

            _channelLoader.FetchNextPage(ascending, (posts, exc) =>
            {
                if (exc != null)
                {
                    failure(exc.Message);
                    return;
                }
                // A null or empty page is sent as "[]", so the page always receives an array.
                if (posts == null || posts.Length == 0)
                {
                    success("[]");
                    return;
                }

                success(Json.Stringify(posts));
            });
        }

        /// <summary>
        /// Gets the platform document service once and wires DocumentReady to it. If the platform
        /// returns null, nothing happens and the next call tries again.
        /// </summary>
        private void ShowNewAttachmentDialog(DocumentAction action)
        {
            if (m_docService == null)
            {
                m_docService = Platform.GetService<IDocumentService>();
                if (m_docService != null)
                {
                    m_docService.Form = m_form;
                    m_docService.DocumentReady += M_docService_DocumentReady;
                }
            }

            m_docService?.ExecuteAction(action);
        }

        [JavascriptCallback("showAttachmentMenu")]
        private void OnShowAttachmentMenu(string data, Action<string> success, Action<string> failure)
        {
            // Keeps only the platform actions among photo capture, photo selection, video
            // recording and audio recording.
            var permittedActions = Platform.Instance.QueryDocumentActions & (DocumentAction.CapturePhoto | DocumentAction.SelectPhoto | DocumentAction.RecordVideo | DocumentAction.RecordAudio);
            var queriedActions = new List<DocumentAction>();
            // Splits the combined mask into single flags by testing all 32 bits, one menu entry
            // per set bit.
            for (int i = 0; i < 32; i++)
            {
                int flag = 1 << i;
                if (((int)permittedActions & flag) != 0)
                    queriedActions.Add((DocumentAction)flag);
            }

            // Button order is the media actions, then "add current entity" when an entity is
            // bound, then "add entity" last. With two actions and a bound entity, indexes 0 and 1
            // start the actions, 2 links the entity and 3 opens the lookup. Without an entity,
            // index 2 opens the lookup.
            if (queriedActions.Count > 0)
            {
                var buttons = queriedActions.Select(a => Localization.Get("Cmd", a.ToString()))
                    .ToList();
                if (Entity != null)
                    buttons.Add(Localization.Get("Chat.AddCurrentEntity"));
                buttons.Add(Localization.Get("Chat.AddEntity"));
                m_form.MessageBox(
                    index =>
                    {
                        if (Entity != null && index == queriedActions.Count)
                            InsertEntityLink(Entity);
                        else if (index == buttons.Count - 1)
                            LookupEntity();
                        else
                            ShowNewAttachmentDialog(queriedActions[index]);
                    },
                    Localization.Get("Attachments"),
                    false,
                    Localization.Get("Cmd.Cancel"),
                    buttons.ToArray());
            }
            else
            {
                // With no media action available, the menu is not shown at all, so the entity
                // options are not offered either.
                failure("");
            }
        }

        private const string LookupExcludedEntities = "pricelevel,transactioncurrency";

        /// <summary>
        /// Offers entities that are enabled and readable, are neither activity nor system entities,
        /// are not in the excluded list, and do not start with "renvaren_" or "post". The chosen
        /// reference is passed to InsertEntityLink.
        /// </summary>
        private void LookupEntity()
        {
            var excludeEntities = LookupExcludedEntities.Split(',');
            var include = new List<string>();
            foreach (var metaEntity in Metadata.Entities.Values)
            {
                if (metaEntity.IsEnabled && metaEntity.CanRead())
                {
                    var entity = metaEntity.Name;
                    if ((metaEntity.Attributes & (EntityAttributes.Activity | EntityAttributes.System)) == 0
                        && !excludeEntities.Contains(entity)
                        && !entity.StartsWith("renvaren_", StringComparison.Ordinal)
                        && !entity.StartsWith("post", StringComparison.Ordinal))
                    {
                        include.Add(entity);
                    }
                }
            }
            LookupForm.SelectEntityDialog(null, InsertEntityLink, false, include.ToArray());
        }

        /// <summary>
        /// Appends the serialized reference to the page's composer. Nothing happens for a null
        /// reference or when no bridge exists.
        /// </summary>
        private void InsertEntityLink(IReference reference)
        {
            if (reference == null || _bridge == null)
                return;
            var json = ReferenceJsonSerializer.SerializeToJSON(reference);
            _bridge.InvokeScript($"topic.appendEntity({json})", null);
        }

        /// <summary>
        /// Receives files from both the document service and file drops. An empty path is ignored.
        /// With Shift held, the file is posted at once with the title "Post Attachment" and no
        /// comment.
        /// </summary>
        void M_docService_DocumentReady(object sender, DocumentReadyEventArgs e)
        {
            if (string.IsNullOrEmpty(e.FilePath)) return;
            if (_bridge != null)
            {
                var mimeType = e.MimeType;
                if ((e.ModifierKeys & ShiftKeyModifier) != 0)
                {
                    SubmitAttachment(e.FilePath, mimeType ?? string.Empty, "Post Attachment", string.Empty);
                    return;
                }
                // The array order is path, preview URL, MIME type, file name and title. The
                // preview is the file URL only for "image/" types; other types show the paperclip
                // icon.
                _bridge.InvokeScript("topic.showAttachmentDialog(" + Json.Stringify(new []
                {
                    e.FilePath,
                    mimeType != null && mimeType.StartsWith("image/", StringComparison.OrdinalIgnoreCase)
                        ? e.GetFileURL(_bridge)
                        : "images/paperclip.png",
                    mimeType ?? string.Empty,
                    Path.GetFileName(e.FilePath),
                    "Post Attachment"
                }) + ")", null);
            }
        }

        /// <summary>
        /// Requires a loader, which exists only after getPosts has run for the current topic.
        /// Without one it returns without calling success or failure. Success is sent immediately,
        /// and the stored result arrives later through updateSubmittedPost.
        /// </summary>
        [JavascriptCallback("submitAttachment")]
        private void OnSubmitAttachment(string data, Action<string> success, Action<string> failure)
        {
            if (_channelLoader == null)
                return;
            var parameters = JsonFactory.ParseAsDictionary(data);
            SubmitAttachment(
                (string)parameters["filePath"],
                (string)parameters["mimeType"],
                (string)parameters["subject"],
                (string)parameters["postText"]
            );
            success("null");
        }

        /// <summary>
        /// SubmitAttachment returns the post right away, and onPostSubmitted shows it on the page.
        /// When saving completes, the note is added to the loader and the post is updated with the
        /// attachment. The completion callback reads postObj, which is assigned only after
        /// SubmitAttachment returns.
        /// </summary>
        private void SubmitAttachment(string filePath, string mimeType, string title, string comment)
        {
            PostObject postObj = null;
            var post = _chatService.SubmitAttachment(_chatTopic, filePath, mimeType, title, comment, (note, exc) =>
            {
                if (exc != null)
                {
                    m_form.SayError(exc);
                    return;
                }

                if (_channelLoader != null)
                {
                    _channelLoader.AddNewNote(note);
                    postObj.Attachments = new List<PostAttachment> {new PostAttachment(note, _channelLoader.GetNoteImage(note))};
                }
                _bridge.InvokeScript("topic.updateSubmittedPost(" + Json.Stringify(postObj) + ")", null);
            });
            postObj = new PostObject(post);
            _bridge.InvokeScript("topic.onPostSubmitted(" + Json.Stringify(postObj) + ")", null);
        }

        /// <summary>
        /// Expects data of the form "name:flag" and splits it at the last colon, so the name may
        /// contain colons. For example, "Team: A:True" gives the name "Team: A" with isPublic true.
        /// Data without a colon is taken entirely as the name.
        /// </summary>
        [JavascriptCallback("createChannel")]
        private void onCreateChannel(string data, Action<string> success, Action<string> failure)
        {
            var nameAndEveryone = data.LastIndexOf(':');
            string channelName;
            var isPublic = false;
            if (nameAndEveryone < 0)
            {
                channelName = data;
            }
            else
            {
                channelName = data.Substring(0, nameAndEveryone);
                isPublic = string.Compare(data.Substring(nameAndEveryone + 1), bool.TrueString, StringComparison.OrdinalIgnoreCase) == 0;
            }

            var entity = new DynamicEntity("renvaren_chattopic");
            entity.InitializeNewEntity();
            entity[entity.Meta.PrimaryFieldName] = channelName;
            if (isPublic)
                entity["renvaren_regardingobjectentity"] = "@private:";

            // The topic is saved online. After a successful save, the creator is subscribed, and
            // the page gets a ChannelConfig with zero unread messages.
            var saveAction = new ChatEntitySaveRequest(entity, onlineSaveExc =>
            {
                if (onlineSaveExc == null && _channelSubscription != null)
                {
                    _channelSubscription.SubscribeToChannel(entity, _chatUser, true, subscribeExc =>
                    {
                        if (subscribeExc != null)
                        {
                            ShowErrorToast(subscribeExc.Message);
                            failure(subscribeExc.Message);
                        }
                        else
                        {
                            success(Json.Stringify(new ChannelConfig
                            {
                                Entity = entity.EntityName,
                                Id = entity.Id,
                                Name = entity.PrimaryName,
                                Unread = 0,
                                Selected = false,
                                VisitedRecently = true
                            }));
                        }
                    }, () => m_form.ShowPleaseWait(Localization.Get("Msg.Adding")));
                }
                else
                {
                    failure(onlineSaveExc.Message);
                }
            }, true)
            {
                // The wait window shows during the save. A second one is requested while the
                // subscription is being added.
                WaitWindow = m_form.ShowPleaseWait(Localization.Get("Msg.Saving"))
            };
            saveAction.Execute();
        }

        /// <summary>
        /// Refused when no topic is selected or data is read-only. Otherwise the page first
        /// receives the post, not marked pending, and then the post is saved online.
        /// </summary>
        [JavascriptCallback("submitPost")]
        private void OnSubmitPost(string data, Action<string> success, Action<string> failure)
        {
            if (_chatTopic == null || Configuration.IsDataReadOnly)
            {
                m_form.SayLocalizedText(_chatTopic == null ? "NoChannelSelected" : "CantChatWhileSync");
                failure(string.Empty);
                return;
            }

            var entity = new DynamicEntity("renvaren_chatpost");
            entity.InitializeNewEntity();
            entity["renvaren_text"] = data;
            entity["renvaren_chattopicid"] = _chatTopic;
            entity["renvaren_chatuserid"] = _chatUser;
            entity[entity.Meta.PrimaryFieldName] = _chatTopic.PrimaryName;
            var now = DateTime.Now;
            entity["renvaren_createdon"] = now;
            entity["renvaren_modifiedon"] = now;

            var postObj = new PostObject(entity) {IsPending = false};
            var postObjJson = Json.Stringify(postObj);
            // Success is sent before saving, so the page shows the post at once. The save outcome
            // follows through updateSubmittedPost.
            success(postObjJson);

            // Text is encrypted unless encryption was disabled by configuration and only when
            // ChatService.IsEncryptedChannel accepts the topic's regarding-entity value.
            var encryptText = !_disableEncryption && ChatService.IsEncryptedChannel((string)_chatTopic["renvaren_regardingobjectentity"]);

            var saveAction = new ChatEntitySaveRequest(entity, 
                onlineSaveExc =>
                {
                    // If the online save fails, the post is stored locally as offline, its id is
                    // added to _pendingPosts, and the JSON is rebuilt with IsPending set. The page
                    // is updated in either case.
                    if (onlineSaveExc != null)
                    {
                        entity.IsOnline = false;
                        entity.Save(false);
                        _pendingPosts.Add(entity.Id);
                        postObj.IsPending = true;
                        postObjJson = Json.Stringify(postObj);
                    }

                    _bridge?.InvokeScript("topic.updateSubmittedPost(" + postObjJson + ")", null);
                },
                true)
            {
                EncryptText = encryptText
            };
            saveAction.Execute();
        }

        /// <summary>
        /// Data is a user id in UserEntity. An invite link to the current topic is posted to that
        /// user's channel. If that works, an announcement is posted to the current channel through
        /// OnSubmitPost, using the same success and failure delegates.
        /// </summary>
        [JavascriptCallback("InviteUser")]
        private void OnInviteUser(string data, Action<string> success, Action<string> failure)
        {
            var userRef = new Reference(new Guid(data), UserEntity, null, true);
            var text = String.Format(Localization.Get("Chat.LetsJoinChannel"), PostObject.CreateInviteLink(_chatTopic));

            _chatService.PostMessageToEntityChannel(userRef, text, (post, exc) =>
            {
                if (exc != null)
                {
                    ShowErrorToast(exc.Message);
                    failure(exc.Message);
                }
                else
                {
                    var message = String.Format(Localization.Get("Chat.UserInvited"), PostObject.CreateUserLink(userRef));
                    OnSubmitPost(message, success, failure);
                }
            });
        }

        /// <summary>
        /// Data is a JSON array in which index 0 is the post id and index 2 is the reaction text.
        /// The reacting user is always the current chat user.
        /// </summary>
        [JavascriptCallback("addReaction")]
        private void OnAddReaction(string data, Action<string> success, Action<string> failure)
        {
            if (_chatUser == null)
            {
                failure(string.Empty);
                return;
            }

            var parameters = JsonFactory.ParseAsArray(data);
            var postId = new Guid((string)parameters[0]);
            var userId = _chatUser.Id;
            var character = (string)parameters[2];

            var comment = new DynamicEntity("renvaren_chatcomment");
            comment.InitializeNewEntity();
            comment[comment.Meta.PrimaryFieldName] = string.Empty;
            comment["renvaren_text"] = character;
            comment["renvaren_chatuserid"] = new Reference(userId, "renvaren_chatuser", null);
            comment["renvaren_chatpostid"] = new Reference(postId, "renvaren_chatpost", null);
            comment["renvaren_createdon"] = DateTime.Now;

            var saveRequest = new ChatEntitySaveRequest(comment, onlineSaveExc =>
            {
                if (onlineSaveExc == null)
                {
                    success("null");
                }
                else
                {
                    failure(onlineSaveExc.Message);
                }
            }, true);
            saveRequest.Execute();
        }

        /// <summary>
        /// Loads the chat user by id. Returns an error when loading fails, a localized message when
        /// no record is found, and otherwise the id and name with AvatarData left null.
        /// </summary>
        [JavascriptCallback("getUser")]
        private void OnGetUser(string data, Action<string> success, Action<string> failure)
        {
            var guid = new Guid(data);

            var fetch = new Fetch("renvaren_chatuser");
            var entity = fetch.Entity;
            entity.AddAttributes();
            entity.Filter.Where(entity.Meta.PrimaryKeyName, guid);
            var loadAction = new ChatEntityLoadRequest(fetch, (entity_, exc) =>
            {
                if (exc != null)
                {
                    failure(exc.Message);
                }
                else if (entity_ == null)
                {
                    failure(Localization.Get("Chat.UserDeleted"));
                }
                else
                {
                    string avatarData = null;

                    var chatUser = new ChatUserObject
                    {
                        Id = entity_.Id,
                        Name = entity_.PrimaryName,
                        AvatarData = avatarData
                    };
                    success(Json.Stringify(chatUser));
                }
            });
            loadAction.Execute();
        }

        /// <summary>
        /// Any exception, including a malformed id, is reported through failure instead of
        /// propagating.
        /// </summary>
        [JavascriptCallback("fromClicked")]
        void OnFromClicked(string data, Action<string> success, Action<string> failure)
        {
            try
            {
                OpenUserWall("renvaren_chatuser", new Guid(data));
                success("null");
            }
            catch (Exception ex)
            {
                failure(ex.Message.ToString());
            }
        }

        /// <summary>
        /// The user's own record, matched by chat user id or by linked user id, opens the detail
        /// dialog. Another chat user is loaded so the page can switch to the channel of the linked
        /// user record. An id of UserEntity switches directly. Other entities are ignored.
        /// </summary>
        private void OpenUserWall(string entity, Guid id)
        {
            if ((entity == "renvaren_chatuser" && id.Equals(_chatUser.Id))
                || (entity == _chatService.UserEntity && id.Equals(new Guid((string)_chatUser["renvaren_userid"]))))
            {
                FormManager.Instance.TryShowDetailDialog(_chatUser, m_form);
            }
            else if (entity == "renvaren_chatuser")
            {
                DynamicRepository.GetInstance("renvaren_chatuser").LoadInstanceById(false, id, (user, exc) =>
                {
                    if (user != null)
                        SetChannel(_chatService.UserEntity, new Guid((string) user["renvaren_userid"]));
                }, null);
            }
            else if (entity == UserEntity)
            {
                SetChannel(entity, id);
            }
        }

        /// <summary>
        /// Expects data of the form "guid;flag" or just "flag", where flag '1' follows and anything
        /// else unfollows. "1" alone applies to the current topic. The current topic's id is read
        /// first in both cases.
        /// </summary>
        [JavascriptCallback("followTopic")]
        private void OnFollowTopic(string data, Action<string> success, Action<string> failure)
        {
            var parts = data.Split(';');
            var channel = _chatTopic.Id;
            bool subscribe;
            if (parts.Length == 2)
            {
                subscribe = parts[1][0] == '1';
                channel = new Guid(parts[0]);
            }
            else
            {
                subscribe = data[0] == '1';
            }

            var chatEntity = new Reference(channel, "renvaren_chattopic", null, true);
            Func<IDisposable> waitWindow = () => m_form.ShowPleaseWait(Localization.Get("Msg.Saving"));
            Action<Exception> followChecked = exc =>
            {
                if (exc != null)
                {
                    failure(exc.Message);
                    return;
                }
                success("null");
            };
            // With a subscription, the navigation-bar state is updated as well. Without one, the
            // static follow call is used.
            if (_channelSubscription != null)
                _channelSubscription.SubscribeToChannel(chatEntity, _chatUser, subscribe, followChecked, waitWindow);
            else
                ChatService.FollowEntityAsync(chatEntity, _chatUser, subscribe, followChecked, waitWindow);
        }

        /// <summary>
        /// Opens the attachment's note in an edit dialog limited to email, direct call and
        /// open-external commands. Without a loader, neither success nor failure is called.
        /// </summary>
        [JavascriptCallback("attachmentClick")]
        private void OnAttachmentClick(String data, Action<string> success, Action<string> failure)
        {
            if (_channelLoader != null)
            {
                DynamicEntity note;
                if (!_channelLoader.GetAttachmentEntity(new Guid(data), out note))
                {
                    failure(Localization.Get("Chat.AttachmentNotFound"));
                    return;
                }
                var fp = new Dictionary<string, object>
                {
                    { "CommandsMask", DocumentAction.Email | DocumentAction.DA_DIRECT_CALL | DocumentAction.OpenExternal }
                };
                var form = FormManager.Instance.ShowEditDialog(note, null, fp, m_form).Form;
                // select the document view
                for (int i = 0; i < form.ViewCount; i++)
                {
                    if (form[i] is IDocumentView)
                        form.SelectedViewIndex = i;
                }
            }
        }

        [JavascriptCallback("downloadAttachment")]
        private void OnDownloadAttachment(String data, Action<string> success, Action<string> failure)
        {
            if (_channelLoader != null)
            {
                // The URL is returned as a JSON string literal made by adding quotes. Nothing is
                // returned once the bridge is gone.
                _channelLoader.DownloadAttachment(new Guid(data), m_form, imageUrl =>
                {
                    if (_bridge != null)
                        success("\"" + imageUrl + "\"");
                });
            }
        }

        /// <summary>
        /// Expects data of the form "entity:id". An empty entity whose id matches the topic's
        /// regarding id, compared without case, takes the topic's regarding entity name.
        /// </summary>
        [JavascriptCallback("openLink")]
        void OnOpenLink(string data, Action<string> success, Action<string> failure)
        {
            var tuple = data.Split(':');
            var entityInfo = tuple[0];
            var entityId = tuple[1];

            if (String.IsNullOrEmpty(entityInfo) &&
                entityId.Equals((string)_chatTopic["renvaren_regardingobjectid"], StringComparison.OrdinalIgnoreCase))
                entityInfo = (string) _chatTopic["renvaren_regardingobjectentity"];

            var entityRef = new Reference(new Guid(entityId), entityInfo, null, false);
            FormManager.Instance.ShowDetailDialog(entityRef, m_form);
            success("null");
        }

        /// <summary>
        /// Success is sent at once. The topic is resolved; if it is already subscribed, the page
        /// only switches to it. Otherwise the user is subscribed, a joined message is posted (its
        /// result is ignored), the channel is added to the navigation bar, and the page switches to
        /// it.
        /// </summary>
        [JavascriptCallback("joinChannel")]
        private void OnJoinChannel(string data, Action<string> success, Action<string> failure)
        {
            var topicId = new Guid(data);

            if (_channelSubscription != null)
            {
                var entityRef = new Reference(topicId, "renvaren_chattopic", null, false);
                _chatService.GetChatTopicAsync(entityRef, (topic, reference, exc) =>
                {
                    if (_channelSubscription == null)
                        return;
                    if (exc != null)
                    {
                        ShowErrorToast(exc.Message);
                        failure(exc.Message);
                        return;
                    }
                    // Continues only when the resolved topic is the one requested.
                    if (topic.Id == topicId)
                    {
                        if (_channelSubscription.IsChannelSubscribed(topicId))
                        {
                            SetChannel(topic.EntityName, topic.Id);
                            return;
                        }
                        _channelSubscription.SubscribeToChannel(topic, _chatUser, true, exc2 =>
                        {
                            if (exc2 != null)
                            {
                                ShowErrorToast(exc2.Message);
                                failure(exc2.Message);
                            }
                            else if (_bridge != null)
                            {
                                _chatService.PostMessageToEntityChannel(topic, Localization.Get("Chat.JoinedChannel"), (post, exc3) => { });
                                var config = ChannelConfig.FromEntity(topic, true);
                                _bridge.InvokeScript("topic.navBar.addNewChannel(" + Json.Stringify(config) + ")", null);
                                SetChannel(topic.EntityName, topic.Id);
                            }
                        }, null);
                    }
                });
            }
            success("null");
        }

        [JavascriptCallback("openUrl")]
        private void OnOpenUrl(string address, Action<string> success, Action<string> failure)
        {
            // Uses the bound entity, which may be null, as the context for opening the address.
            Communication.OpenUrl(Entity, address, View.Form);
            success("null");
        }

        /// <summary>
        /// A message for a different channel only refreshes the navigation bar. A message for the
        /// open channel, an empty channel id or no open topic triggers a poll in 100 ms. User info
        /// changes refresh the logged-in user once the page has loaded.
        /// </summary>
        private void OnChatUpdateEvent(object sender, ChatUpdateEventArgs e)
        {
            if (_bridge == null) return;

            if (e.Type == ChatUpdateType.Message)
            {
                if (_bridge == null)
                    return;
                var channel = e.Channel;
                // if we received an update on a channel that we are not viewing at the moment, schedule an update for user navigation bar
                if (channel != Guid.Empty && _chatTopic != null && channel != _chatTopic.Id)
                {
                    if (_channelSubscription != null)
                        _channelSubscription.FetchChanges(_chatService);
                }
                else
                {
                    ScheduleUpdate(100);
                }
            }
            else if (e.Type == ChatUpdateType.UserInfo)
            {
                if (_bridge != null && _bridge.IsDocumentLoaded)
                    _bridge.InvokeScript("topic.updateLoggedUser()", null);
            }
        }

        /// <summary>
        /// Keeps the existing timer when it already fires earlier than the new request. For
        /// example, with tc=1000 and next=1500, a delay of 60000 gives 1500-61000&lt;0, so the
        /// timer is kept. With next=61000, a delay of 100 gives 61000-1100&gt;0, so the timer is
        /// replaced.
        /// </summary>
        private void ScheduleUpdate(int delay)
        {
            var tc = Environment.TickCount;
            if (_syncTimer != null && _nextScheduledSync - tc > 0 && _nextScheduledSync - (tc + delay) < 0)
                return; // Do not update if timer has already been scheduled earlier
            if (_syncTimer != null)
                _syncTimer.Dispose();
            _nextScheduledSync = tc + delay;
            Timer timer = null;
            // The timer is created disabled and started with Change afterwards, so the captured
            // variable is assigned before the callback can run and pass it on as identity.
            timer = new Timer(s => TryStartUpdate(timer), null, Timeout.Infinite, Timeout.Infinite);
            _syncTimer = timer;
            timer.Change(delay, Timeout.Infinite);
        }

        /// <summary>
        /// Runs on a timer thread and moves the work to the UI thread, where the controller state
        /// is read.
        /// </summary>
        private void TryStartUpdate(object state)
        {
            m_form.InvokeOnUIThread(o => StartUpdate(state), null);
        }

        private void StartUpdate(object state)
        {
            // A timer that was replaced or released in the meantime is ignored.
            if (_syncTimer == null || _syncTimer != state)
                return;
            _syncTimer.Dispose();
            _syncTimer = null;

            if (_bridge == null)
                return;

            // Retries in 1 s when the service is connected and 10 s when it is not, while data is
            // read-only or the page is not loaded yet.
            if (Configuration.IsDataReadOnly || !_bridge.IsDocumentLoaded || !ChatService.IsConnected)
            {
                // Try again later
                ScheduleUpdate(ChatService.IsConnected ? 1000 : 10000);
                return;
            }

            // With no open topic, no new timer is set. Polling resumes only when ScheduleUpdate is
            // called again.
            if (_chatTopic != null)
            {
                m_form.InvokeOnUIThread(o => FetchChanges(postsJson =>
                {
                    if (_bridge != null)
                    {
                        if (!string.IsNullOrEmpty(postsJson))
                            _bridge.InvokeScript("topic.updatePosts(" + postsJson + ",0,true)", null);
                        ScheduleUpdate(UpdateInterval);
                    }
                }), null);
            }
        }

        /// <summary>
        /// Reports the loader's new posts as JSON, or null when there are none, and refreshes the
        /// subscription. The callback, and so the next poll, runs only when a loader exists.
        /// </summary>
        private void FetchChanges(Action<string> callback)
        {
            if (_chatTopic != null)
            {
                if (_channelLoader != null)
                {
                    _channelLoader.FetchNewPosts((posts, exc) =>
                    {
                        if (exc != null)
                            ShowErrorToast(exc.Message);
                        callback(posts != null && posts.Length > 0 ? Json.Stringify(posts) : null);
                    });
                }

                if (_channelSubscription != null)
                {
                    _channelSubscription.FetchChanges(_chatService);
                }
            }
        }

        /// <summary>
        /// When the open topic is among the unread topics, OnTopicSelected returns true and a poll
        /// starts in 100 ms. The unread counts are pushed to the navigation bar every time a bridge
        /// exists.
        /// </summary>
        private void OnUnreadMessagesChanged(object sender, EventArgs args)
        {
            if (_bridge != null)
            {
                if (_chatTopic != null && _config.OnTopicSelected(_chatTopic.Id))
                    ScheduleUpdate(100);
                _bridge.InvokeScript("topic.navBar.updateUnreadMessages(" + Json.Stringify(_config.UnreadMessages) + ")", null);
            }
        }
    }
}
