using System;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace Renvaren.UI.WindowsMobile
{
	/// <summary>
	/// The user32 calls the platform's controls paint and redraw with.
	/// </summary>
	internal static class Win32
	{
		[StructLayout(LayoutKind.Sequential)]
		public struct PAINTSTRUCT
		{
			public IntPtr hdc;
			public bool fErase;
			public RECT rcPaint;
			public bool fRestore;
			public bool fIncUpdate;
			[MarshalAs(UnmanagedType.ByValArray, SizeConst = 32)]
			public byte[] rgbReserved;
		}

		[DllImport("user32.dll")]
		public static extern IntPtr BeginPaint(IntPtr hwnd, ref PAINTSTRUCT lpPaint);

		[DllImport("user32.dll")]
		public static extern bool EndPaint(IntPtr hwnd, ref PAINTSTRUCT lpPaint);

		[DllImport("user32.dll")]
		static extern IntPtr SendMessage(IntPtr hWnd, int msg, IntPtr wParam, IntPtr lParam);

		const int WM_SETREDRAW = 0x000B;

		/// <summary>
		/// Stops or resumes the control's repainting; resuming repaints it. Systems without user32
		/// suspend and resume its layout instead.
		/// </summary>
		public static void SetRedraw(Control control, bool redraw)
		{
			if (Environment.OSVersion.Platform == PlatformID.Win32NT)
				SendMessage(control.Handle, WM_SETREDRAW, (IntPtr)(redraw ? 1 : 0), IntPtr.Zero);
			else if (!redraw)
				control.SuspendLayout();
			else
				control.ResumeLayout(true);
			if (redraw)
				control.Invalidate(true);
		}
	}
}
