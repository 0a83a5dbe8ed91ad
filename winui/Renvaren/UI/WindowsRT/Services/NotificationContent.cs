/*
 * Defines simple data holders for toast text and image elements, an XML-escaping helper and an
 * exception type for invalid notification content.
 */
using System;
using System.Runtime.InteropServices;
using Windows.Data.Xml.Dom;
using Windows.UI.Notifications;
using Renvaren.UI.WindowsRT.Services.ToastContent;

namespace Renvaren.UI.WindowsRT.Services;

internal sealed class NotificationContentText : INotificationContentText
{
	private string m_Text;

	private string m_Lang;

	public string Text
	{
		get
		{
			return m_Text;
		}
		set
		{
			m_Text = value;
		}
	}

	public string Lang
	{
		get
		{
			return m_Lang;
		}
		set
		{
			m_Lang = value;
		}
	}
}

internal sealed class NotificationContentImage : INotificationContentImage
{
	private string m_Src;

	private string m_Alt;

	/// <summary>
	/// The nullable field keeps "never set" apart from an explicit false.
	/// </summary>
	private bool? m_AddImageQueryNullable;

	public string Src
	{
		get
		{
			return m_Src;
		}
		set
		{
			m_Src = value;
		}
	}

	public string Alt
	{
		get
		{
			return m_Alt;
		}
		set
		{
			m_Alt = value;
		}
	}

	/// <summary>
	/// Reads as false while unset; setting either property writes the same field.
	/// </summary>
	public bool AddImageQuery
	{
		get
		{
			if (m_AddImageQueryNullable.HasValue)
			{
				return m_AddImageQueryNullable.Value;
			}
			return false;
		}
		set
		{
			m_AddImageQueryNullable = value;
		}
	}

	public bool? AddImageQueryNullable
	{
		get
		{
			return m_AddImageQueryNullable;
		}
		set
		{
			m_AddImageQueryNullable = value;
		}
	}
}

internal static class Util
{
	public const int NOTIFICATION_CONTENT_VERSION = 1;

	/// <summary>
	/// "&amp;" is replaced first so the entities added by the later replacements are not escaped
	/// again. For example, "&lt;a&amp;b&gt;" becomes "&amp;lt;a&amp;amp;b&amp;gt;". A null value
	/// throws here, so callers must pass a non-null string.
	/// </summary>
	public static string HttpEncode(string value)
	{
		return value
			.Replace("&", "&amp;")
			.Replace("<", "&lt;")
			.Replace(">", "&gt;")
			.Replace("\"", "&quot;")
			.Replace("'", "&apos;");
	}
}

/// <summary>
/// A COMException that carries the fixed HRESULT given to the base constructor along with the
/// message.
/// </summary>
internal sealed class NotificationContentValidationException : COMException
{
	public NotificationContentValidationException(string message)
		: base(message, -2147024809)
	{
	}
}
