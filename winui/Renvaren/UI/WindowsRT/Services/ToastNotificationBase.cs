/*
 * Builds toast notification XML from a template name and fixed arrays of image and text slots that
 * the constructor creates empty. Callers fill the slots and Launch. GetContent then writes the
 * string, GetXml parses it into an XmlDocument, and CreateNotification wraps that document in a
 * ToastNotification. Slots with no source or text are skipped but keep their position-based id.
 */
using System.Text;
using Windows.Data.Xml.Dom;
using Windows.UI.Notifications;
using Renvaren.UI.WindowsRT.Services.ToastContent;

namespace Renvaren.UI.WindowsRT.Services
{
	/// <summary>
	/// A toast of a named template with a fixed number of image and text fields, written out as the
	/// toast XML (visual/binding with image and text elements, then audio).
	/// </summary>
	internal abstract class ToastNotificationBase : IToastNotificationContent
	{
		private readonly string m_TemplateName;
		private readonly ToastAudio m_Audio = new ToastAudio();

		/// <summary>
		/// Every slot starts as an empty object, so Images[i] and TextFields[i] are non-null after
		/// construction; the counts fix the array lengths.
		/// </summary>
		protected ToastNotificationBase(string templateName, int imageCount, int textCount)
		{
			m_TemplateName = templateName;
			Images = new INotificationContentImage[imageCount];
			for (int i = 0; i < imageCount; i++)
				Images[i] = new NotificationContentImage();
			TextFields = new INotificationContentText[textCount];
			for (int i = 0; i < textCount; i++)
				TextFields[i] = new NotificationContentText();
		}

		public INotificationContentImage[] Images { get; }

		public INotificationContentText[] TextFields { get; }

		public IToastAudio Audio => m_Audio;

		public string Launch { get; set; }

		public string GetContent()
		{
			var sb = new StringBuilder("<toast");
			if (!string.IsNullOrEmpty(Launch))
				sb.AppendFormat(" launch='{0}'", Util.HttpEncode(Launch));
			sb.AppendFormat("><visual version='{0}'><binding template='{1}'>", Util.NOTIFICATION_CONTENT_VERSION, m_TemplateName);
			for (int i = 0; i < Images.Length; i++)
			{
				var image = Images[i];
				if (string.IsNullOrEmpty(image.Src))
					continue;
				// Ids are one-based array positions, so when the first image is empty the second
				// is still written with id 2.
				sb.AppendFormat("<image id='{0}' src='{1}'", i + 1, Util.HttpEncode(image.Src));
				if (!string.IsNullOrEmpty(image.Alt))
					sb.AppendFormat(" alt='{0}'", Util.HttpEncode(image.Alt));
				if (image.AddImageQuery)
					sb.Append(" addImageQuery='true'");
				sb.Append("/>");
			}
			for (int i = 0; i < TextFields.Length; i++)
			{
				var text = TextFields[i];
				if (string.IsNullOrEmpty(text.Text))
					continue;
				sb.AppendFormat("<text id='{0}'", i + 1);
				if (!string.IsNullOrEmpty(text.Lang))
					sb.AppendFormat(" lang='{0}'", Util.HttpEncode(text.Lang));
				sb.AppendFormat(">{0}</text>", Util.HttpEncode(text.Text));
			}
			sb.Append("</binding></visual>");
			// Silent writes only silent='true'. Default without loop writes no audio element, and
			// any other sound, or a looping Default, names the Notification.<enum name> sound
			// event.
			if (m_Audio.Content == ToastAudioContent.Silent)
				sb.Append("<audio silent='true'/>");
			else if (m_Audio.Content != ToastAudioContent.Default || m_Audio.Loop)
				sb.AppendFormat("<audio src='ms-winsoundevent:Notification.{0}'{1}/>", m_Audio.Content, m_Audio.Loop ? " loop='true'" : "");
			sb.Append("</toast>");
			return sb.ToString();
		}

		public XmlDocument GetXml()
		{
			var xml = new XmlDocument();
			xml.LoadXml(GetContent());
			return xml;
		}

		public ToastNotification CreateNotification() => new ToastNotification(GetXml());

		public override string ToString() => GetContent();
	}
}
