using System;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace Renvaren.UI.WindowsMobile
{
    /// <summary>
    /// Mirrors a progress value on the application's taskbar button (the shell's ITaskbarList3).
    /// Where the shell offers no taskbar list, nothing is shown.
    /// </summary>
    internal static class TaskbarItem
    {
        /// <summary>
        /// COM calls these members by slot, so they must keep this order, and none above
        /// SetProgressState may be removed.
        /// </summary>
        [ComImport, Guid("ea1afb91-9e28-4b86-90e9-9e9f8a5eefaf"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        interface ITaskbarList3
        {
            void HrInit();
            void AddTab(IntPtr hwnd);
            void DeleteTab(IntPtr hwnd);
            void ActivateTab(IntPtr hwnd);
            void SetActiveAlt(IntPtr hwnd);
            void MarkFullscreenWindow(IntPtr hwnd, [MarshalAs(UnmanagedType.Bool)] bool fullscreen);
            void SetProgressValue(IntPtr hwnd, ulong completed, ulong total);
            void SetProgressState(IntPtr hwnd, TBPFLAG flags);
        }

        [ComImport, Guid("56FDF344-FD6D-11d0-958A-006097C9A090"), ClassInterface(ClassInterfaceType.None)]
        class TaskbarList
        {
        }

        static ITaskbarList3 s_taskbar;
        static bool s_created;

        static ITaskbarList3 Taskbar
        {
            get
            {
                if (!s_created)
                {
                    // This is set before the object is created, so a failing creation is not
                    // retried and Taskbar then stays null.
                    s_created = true;
                    if (Environment.OSVersion.Platform == PlatformID.Win32NT)
                    {
                        s_taskbar = (ITaskbarList3)new TaskbarList();
                        s_taskbar.HrInit();
                    }
                }
                return s_taskbar;
            }
        }

        /// <summary>
        /// This is zero until the main form has a window, and the shell is not called until then.
        /// </summary>
        static IntPtr Handle => AppForm.Instance.IsHandleCreated ? AppForm.Instance.Handle : IntPtr.Zero;

        public static void ShowProgress(bool show)
        {
            if (Taskbar != null && Handle != IntPtr.Zero)
                Taskbar.SetProgressState(Handle, show ? TBPFLAG.TBPF_NORMAL : TBPFLAG.TBPF_NOPROGRESS);
        }

        /// <summary>
        /// A negative value gives 0 and a maximum under 1 gives 1, since the shell takes unsigned
        /// numbers.
        /// </summary>
        public static void SetProgress(int value, int maximum)
        {
            if (Taskbar != null && Handle != IntPtr.Zero)
                Taskbar.SetProgressValue(Handle, (ulong)Math.Max(0, value), (ulong)Math.Max(1, maximum));
        }
    }
}
