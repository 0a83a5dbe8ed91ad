using System;
using System.ComponentModel;
using System.IO;
using System.Runtime.InteropServices;

namespace Renvaren.UI.WindowsMobile.Services
{
	/// <summary>
	/// Sends a file's bytes unchanged to a printer through the Windows spooler, as one RAW document.
	/// </summary>
	internal static class RawPrinterHelper
	{
		[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
		class DOCINFO
		{
			public string pDocName;
			public string pOutputFile;
			public string pDataType;
		}

		[DllImport("winspool.drv", CharSet = CharSet.Unicode, SetLastError = true)]
		static extern bool OpenPrinter(string pPrinterName, out IntPtr phPrinter, IntPtr pDefault);
		[DllImport("winspool.drv", SetLastError = true)]
		static extern bool ClosePrinter(IntPtr hPrinter);
		[DllImport("winspool.drv", CharSet = CharSet.Unicode, SetLastError = true)]
		static extern bool StartDocPrinter(IntPtr hPrinter, int level, [In] DOCINFO di);
		[DllImport("winspool.drv", SetLastError = true)]
		static extern bool EndDocPrinter(IntPtr hPrinter);
		[DllImport("winspool.drv", SetLastError = true)]
		static extern bool StartPagePrinter(IntPtr hPrinter);
		[DllImport("winspool.drv", SetLastError = true)]
		static extern bool EndPagePrinter(IntPtr hPrinter);
		[DllImport("winspool.drv", SetLastError = true)]
		static extern bool WritePrinter(IntPtr hPrinter, byte[] pBytes, int dwCount, out int dwWritten);

		public static void SendFileToPrinter(string printerName, string filePath)
		{
			// The file is read before the printer is opened, so a missing file starts no job.
			byte[] bytes = File.ReadAllBytes(filePath);
			if (!OpenPrinter(printerName, out IntPtr printer, IntPtr.Zero))
				throw new Win32Exception(Marshal.GetLastWin32Error());
			try
			{
				// RAW asks the spooler to pass the bytes on to the printer without rendering them.
				var di = new DOCINFO { pDocName = Path.GetFileName(filePath), pDataType = "RAW" };
				if (!StartDocPrinter(printer, 1, di))
					throw new Win32Exception(Marshal.GetLastWin32Error());
				try
				{
					if (!StartPagePrinter(printer))
						throw new Win32Exception(Marshal.GetLastWin32Error());
					// A partial write, where written is below the length, also counts as a
					// failure.
					bool ok = WritePrinter(printer, bytes, bytes.Length, out int written) && written == bytes.Length;
					// The error code is taken before EndPagePrinter, because that call would
					// overwrite the last error.
					int error = Marshal.GetLastWin32Error();
					EndPagePrinter(printer);
					if (!ok)
						throw new Win32Exception(error);
				}
				finally
				{
					// This runs even when a step above throws, so a failed page still ends the
					// document.
					EndDocPrinter(printer);
				}
			}
			finally
			{
				ClosePrinter(printer);
			}
		}
	}
}
