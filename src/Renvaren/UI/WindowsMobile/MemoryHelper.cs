using System.Runtime.InteropServices;

namespace Renvaren.UI.WindowsMobile
{
	internal static class MemoryHelper
	{
		[StructLayout(LayoutKind.Sequential)]
		class MEMORYSTATUSEX
		{
			/// <summary>
			/// dwLength must hold the structure size before the call, or GlobalMemoryStatusEx
			/// fails.
			/// </summary>
			public uint dwLength = (uint)Marshal.SizeOf(typeof(MEMORYSTATUSEX));
			public uint dwMemoryLoad;
			public ulong ullTotalPhys;
			public ulong ullAvailPhys;
			public ulong ullTotalPageFile;
			public ulong ullAvailPageFile;
			public ulong ullTotalVirtual;
			public ulong ullAvailVirtual;
			public ulong ullAvailExtendedVirtual;
		}

		[DllImport("kernel32.dll", SetLastError = true)]
		static extern bool GlobalMemoryStatusEx([In, Out] MEMORYSTATUSEX buffer);

		/// <summary>
		/// Percentage of physical memory in use (0-100), as reported by the system.
		/// </summary>
		public static int GetMemoryLoadPercentage()
		{
			var status = new MEMORYSTATUSEX();
			// A failed call also gives 0, which cannot be told apart from an idle system.
			return GlobalMemoryStatusEx(status) ? (int)status.dwMemoryLoad : 0;
		}
	}
}
