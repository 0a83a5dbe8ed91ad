/*
 * Creates the Chromium-based web view and initializes CEF on first use. If initialization fails it
 * returns null, so callers must be ready for a null control.
 */
using CefSharp;
using CefSharp.WinForms;
using System;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Windows.Forms;
using Renvaren.Controls.OutlookControls;
using Renvaren.Controls.AdvancedList;

namespace Renvaren.UI.WindowsMobile
{
    internal static class ChromiumFactory
	{
        /// <summary>
        /// The relative path is resolved against the process's current directory.
        /// </summary>
        internal static bool IsInstalled { get { return File.Exists("libcef.dll"); } }

		internal static Control CreateWebView()
		{
			var initialized = Cef.IsInitialized;
			// IsInitialized may be null, so it is compared with != true rather than negated;
			// Initialize is only attempted while it is not true.
			if (initialized != true)
			{
				// Adding the CefSharp assembly version to the cache folder name keeps caches of
				// different versions apart.
				var cefVersion = typeof(Cef).Assembly.GetName().Version?.ToString() ?? string.Empty;
				var settings = new CefSettings()
				{
					Locale = CultureInfo.CurrentCulture.ToString(),
					CachePath = Path.Combine(Path.GetTempPath(), "MCRMCEFCache_" + cefVersion),
				};
				settings.CefCommandLineArgs.Add("--allow-universal-access-from-files");
				CefSharpSettings.RuntimeStyle = CefRuntimeStyle.Alloy;
				initialized = Cef.Initialize(settings);
				// Synchronous JavaScript object binding, which ReusableCefBrowser uses when
				// registering its bound object, depends on WCF being enabled.
				CefSharpSettings.WcfEnabled = true;
			}
			if (initialized != true)
				return null;
			return new ChromiumWebView();
		}
	}
}
