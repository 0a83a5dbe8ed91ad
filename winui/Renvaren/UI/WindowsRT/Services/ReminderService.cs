/*
 * Schedules and cancels toast reminders by name. Add fills a two-line ToastText02 template,
 * schedules it for the start time and tags it with an id hashed from the name. Remove hashes the
 * same name again to find and unschedule that toast. Both methods swallow every exception
 * silently.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Windows.Data.Xml.Dom;
using Windows.UI.Notifications;

namespace Renvaren.UI.WindowsRT.Services;

public class ReminderService : IReminderService
{
	private const string ToastFmt = "<toast launch='{0}'>\r\n\t<visual version='1'>\r\n\t\t<binding template='ToastText02'>\r\n\t\t\t<text id='1'>{1}</text>\r\n\t\t\t<text id='2'>{2}</text>\r\n\t\t</binding>\r\n\t</visual>\r\n</toast>";

	public void Add(string name, string context, string title, string message, DateTime start, DateTime end)
	{
		try
		{
			// A start time already in the past is moved 15 seconds ahead, so the reminder still
			// fires shortly.
			if (start < DateTime.Now)
			{
				start = DateTime.Now.AddSeconds(15.0);
			}
			// Each value is escaped first, so quotes or angle brackets in context, title or
			// message cannot break the launch attribute or the text elements.
			string xml = string.Format(CultureInfo.InvariantCulture, ToastFmt, new object[3]
			{
				XmlEncode(context),
				XmlEncode(title),
				XmlEncode(message)
			});
			XmlDocument xmlDocument = new XmlDocument();
			xmlDocument.LoadXml(xml);
			ToastNotifier toastNotifier = ToastNotificationManager.CreateToastNotifier();
			ScheduledToastNotification notification = new ScheduledToastNotification(xmlDocument, start)
			{
				Id = GetId(name)
			};
			toastNotifier.AddToSchedule(notification);
		}
		catch
		{
		}
	}

	private static string XmlEncode(string value)
	{
		if (value == null)
		{
			return string.Empty;
		}
		return value
			.Replace("&", "&amp;")
			.Replace("<", "&lt;")
			.Replace(">", "&gt;")
			.Replace("\"", "&quot;")
			.Replace("'", "&apos;");
	}

	public void Remove(string name)
	{
		try
		{
			string id = GetId(name);
			ToastNotifier toastNotifier = ToastNotificationManager.CreateToastNotifier();
			IReadOnlyList<ScheduledToastNotification> scheduledToastNotifications = toastNotifier.GetScheduledToastNotifications();
			foreach (ScheduledToastNotification item in scheduledToastNotifications)
			{
				// Stops at the first match, so if several scheduled toasts share the id, only one
				// is removed per call.
				if ((item).Id == id)
				{
					toastNotifier.RemoveFromSchedule(item);
					break;
				}
			}
		}
		catch
		{
		}
	}

	private static string GetId(string name)
	{
		unchecked
		{
			// This is 32-bit FNV-1a, with its standard offset basis and prime. The unchecked block
			// lets the multiply wrap modulo 2^32. An empty name returns "2166136261". The id is
			// stable across runs, so Remove finds what Add scheduled, but two different names can
			// collide.
			uint hash = 2166136261;
			foreach (char c in name)
			{
				hash = (hash ^ c) * 16777619;
			}
			return hash.ToString(CultureInfo.InvariantCulture);
		}
	}
}
