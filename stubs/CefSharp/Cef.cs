// Stand-in for CefSharp (embedded Chromium, a renderer not served here): the engine entry points.
// Initialize succeeds as on a machine that has Chromium; the browsers it makes load no page (ChromiumWebBrowser).
using System.Collections.Generic;

namespace CefSharp
{
	public static class Cef
	{
		public static bool IsInitialized { get; private set; }

		public static bool Initialize(CefSettingsBase settings)
		{
			return IsInitialized = true;
		}
	}

	public enum CefRuntimeStyle { Default, Chrome, Alloy }

	public static class CefSharpSettings
	{
		public static CefRuntimeStyle RuntimeStyle { get; set; }
		public static bool WcfEnabled { get; set; }
	}

	public class CommandLineArgDictionary : Dictionary<string, string>
	{
		public void Add(string arg)
		{
			Add(arg, string.Empty);
		}
	}

	public abstract class CefSettingsBase
	{
		public string Locale { get; set; }
		public string CachePath { get; set; }
		public CommandLineArgDictionary CefCommandLineArgs { get; } = new CommandLineArgDictionary();
	}
}

namespace CefSharp.WinForms
{
	public class CefSettings : CefSettingsBase
	{
	}
}

namespace CefSharp.Web
{
	public class HtmlString
	{
		public HtmlString(string html) { Html = html; }
		public string Html { get; }
	}
}

namespace CefSharp.WinForms.Host
{
	public class ChromiumHostControl : System.Windows.Forms.Control
	{
	}
}
