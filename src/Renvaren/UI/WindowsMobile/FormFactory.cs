/*
 * Connects the platform-neutral Renvaren.UI.FormFactory delegates to the Windows Forms
 * implementation built on AppForm and BaseForm. It also exposes layout settings that forward to
 * AppForm.Instance or DetailViewEx. Intialize must run before any of those delegates is called,
 * and most of them go through AppForm.Instance, so that form must exist by then. SetupDPI stores
 * the screen DPI in BaseForm.ScreenDpi.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using Renvaren.Common;

namespace Renvaren.UI.WindowsMobile
{
	public static class FormFactory
	{
        [DllImport("user32.dll")] static extern bool SetProcessDPIAware();

		public static void Intialize(Assembly imageAssembly, string imageResourcePath, Action<bool> appActivated)
		{
			// prepare screen
			AppForm.ApplicationActivated = appActivated;

			BaseForm.ImageProvider = new ImageFactory(imageAssembly, imageResourcePath);
			Renvaren.UI.FormFactory.Create = () => new BaseForm();
			Renvaren.UI.FormFactory.SetupStatusBar = (text) => AppForm.Instance.ShowStatusBar(text);
            Renvaren.UI.FormFactory.ShowToastInfo2 = (label, imageName, callback) => AppForm.Instance.ShowToast(label, imageName, callback);
            Renvaren.UI.FormFactory.ShowToastInfo = ShowToast;
            Renvaren.UI.FormFactory.HasModalOpenFn = () => BaseForm.HasModal();
            // Runs the action at once when already on the UI thread. Otherwise it is queued with
            // BeginInvoke, so the caller does not wait for it.
            Renvaren.UI.FormFactory.InvokeOnUIThreadFn = a => { var f = AppForm.Instance; if (f.InvokeRequired) f.BeginInvoke(a); else a(); };

			ShowEvalMsg();

            // Contains compares whole arguments, so only an exact "--round" turns rounded corners
            // on.
            UseRoundedCorners = System.Environment.GetCommandLineArgs().Contains("--round");
		}

        /// <summary>
        /// Works like the ShowToastInfo2 delegate, but with no callback.
        /// </summary>
        [JSBridgeInvoke(LicenseProduct.CommonControls)]
        private static bool ShowToast(string label, string imageName)
        {
            return AppForm.Instance.ShowToast(label, imageName, null);
        }

        [DllImport("gdi32.dll", SetLastError = true)]
        static extern int GetDeviceCaps(IntPtr hDC, int nIndex);

        public static void SetupDPI()
        {
            // Marking the process DPI aware on these versions stops the system from scaling the
            // app, so the DPI read below is the screen's own setting.
            if (System.Environment.OSVersion.Platform == PlatformID.Win32NT && System.Environment.OSVersion.Version.Major >= 6)
            {
                SetProcessDPIAware();
            }

            using (Graphics g = Graphics.FromHwnd(IntPtr.Zero))
            {
                // Other systems have no gdi32; their screen DC reports its DPI directly.
                if (System.Environment.OSVersion.Platform != PlatformID.Win32NT)
                {
                    BaseForm.ScreenDpi = (int)g.DpiX;
                    return;
                }
                // GetHdc locks the Graphics until ReleaseHdc is called, so the handle is released
                // before the using block disposes it.
                IntPtr desktop = g.GetHdc();
                BaseForm.ScreenDpi = GetDeviceCaps(desktop, 88);
                g.ReleaseHdc(desktop);
            }
        }

		public static bool CheckSingleInstance()
		{
			return AppForm.HandleSingleLaunch();
		}

		public static void ApplicationExit()
		{
			Application.Exit();
		}

        public static int ScrollbarWidth = 7;

        public static bool UseRoundedCorners { get; set; }
        public static int DetailViewGroupPadding
        {
            get { return DetailViewEx.GroupPadding; }
            set 
            { 
                DetailViewEx.GroupPadding = value; 
            }
        }

		public static bool IsFullScreen
		{
			get { return AppForm.Instance.IsFullScreen; }
			set { AppForm.Instance.IsFullScreen = value; }
		}

		/// <summary>
		/// Reads and writes the AppForm.Instance field directly. Nothing here triggers a new
		/// layout.
		/// </summary>
		public static int Panel0Width
		{
			get { return AppForm.Instance.m_width0; }
			set { AppForm.Instance.m_width0 = value; }
		}

		public static int Panel1Width
		{
			get { return AppForm.Instance.m_width1; }
			set { AppForm.Instance.m_width1 = value; }
		}

        public static bool IsCameraFullScreen { get; set; }

		private static void ShowEvalMsg()
		{
		}
	}
}
