using MobileCrm.Data;
using MobileCrm.UI.Chat;
using MobileCrm.UI.Controllers;
using Renvaren.UI;
using System;

namespace MobileCrm.UI
{
    public class ChatterForm : FormController
    {
        private ChatterController m_chatController;

        private DynamicEntity _regarding;
        public DynamicEntity RegardingObject
        {
            get => _regarding;
            set
            {
                _regarding = value;
                if (m_chatController != null)
                    m_chatController.Entity = _regarding;
            }
        }

        string m_title;
        string m_configuration;

        public ChatterForm(string title = null, string configuration = null)
        {
            m_title = title;
            m_configuration = configuration;
        }

        protected override void Initialize()
        {
            DisposeOnClose = false;
            if (!String.IsNullOrEmpty(m_title))
                m_form.Caption = m_title;
            m_form.CanMaximize = true;
            m_form.Caption = Localization.Get("Chatter");

            m_chatController = new ChatterController(m_form);
            m_chatController.CreateView(m_form, null, null);

            m_form.InsertView(-1, m_chatController.View);
            m_chatController.Initialize(m_configuration);

            base.Initialize();
        }

        protected override void Load()
        {
            base.Load();

            if (_regarding != null)
            {
                m_form.PlacementPolicy = FormPlacementPolicy.CenterOverlap;
                m_chatController.Entity = RegardingObject;
            }
            m_chatController.IsLoaded = true;

        }

        protected override void OnFormClosed(object sender, EventArgs e)
        {
            m_chatController.IsLoaded = false;
            FormManager.Instance.CloseOwnedForms(m_form);
            base.OnFormClosed(sender, e);
        }

        private static int? _unreadMessages;

        public static event Action<int> UnreadCountChanged;
        protected internal static event EventHandler<ChatUpdateEventArgs> ChatUpdate;

        public static string ForcedChannel { get; set; }
        public static Guid? OpenedChannel { get; set; }

        public static bool Update(ChatUpdateType type, string channel = null, int nMessages = 1)
        {
            var handler = ChatUpdate;
            if (handler != null)
            {
                Guid guidChannel;
                if (string.IsNullOrEmpty(channel) || !Guid.TryParse(channel, out guidChannel))
                    guidChannel = Guid.Empty;;
                var e = new ChatUpdateEventArgs { Type = type, Channel = guidChannel };
                handler(null, e);
            }

            if (type == ChatUpdateType.UserMessage && nMessages > 0)
            {
                UnreadMessageCount += nMessages;
                ChatConfig.PushUnreadMessage(nMessages);
            }
            return handler != null;
        }

        public static int UnreadMessageCount
        {
            get
            {
                if (!_unreadMessages.HasValue)
                    _unreadMessages = ChatConfig.GetUnreadMessages();
                return _unreadMessages.Value;
            }
            set
            {
                if (!_unreadMessages.HasValue || _unreadMessages.Value != value)
                {
                    _unreadMessages = value;
                    UnreadCountChanged?.Invoke(value);
                }
            }

        }

    }

    public class ChatUpdateEventArgs : EventArgs
    {
        public ChatUpdateType Type { get; set; }
        public Guid Channel { get; set; }

    }
}
