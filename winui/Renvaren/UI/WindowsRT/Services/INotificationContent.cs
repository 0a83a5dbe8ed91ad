/*
 * Base contracts for notification content: string and XML forms, plus text parts with a language
 * and image parts with alt text and a query flag.
 */
using Windows.Data.Xml.Dom;

namespace Renvaren.UI.WindowsRT.Services
{
	public interface INotificationContent
	{
		string GetContent();

		XmlDocument GetXml();
	}
	public interface INotificationContentText
	{
		string Text { get; set; }

		string Lang { get; set; }
	}

	public interface INotificationContentImage
	{
		string Src { get; set; }

		string Alt { get; set; }

		bool AddImageQuery { get; set; }
	}
}
