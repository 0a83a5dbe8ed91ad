using System;
using System.IO;
using System.Text;
using System.Threading;

namespace MobileCrm.Data
{
	/// <summary>
	/// Event capturing (EventLoggerForm): while opened, the form, entity, sync and feature events the logger sees are
	/// also written as text lines to a log file in the storage folder, until it closes by itself after the given time.
	/// </summary>
	public partial class EventLogger
	{
		[Flags]
		public enum Category
		{
			None = 0,
			Form = 1,
			Entity = 2,
			Sync = 4,
			Feature = 8,
		}

		const string CaptureFile = "EventLogger.log";
		static readonly object s_captureLock = new object();
		static StringBuilder s_capture;
		static int s_captureCount, s_maxEvents;
		static Category s_categories;
		static bool s_verbose;
		static Timer s_closeTimer;

		public static bool IsOpened { get { return s_capture != null; } }

		/// <summary>Starts capturing the given categories, at most maxEvents lines, for closeAfterSeconds.</summary>
		public static void Open(int closeAfterSeconds, int maxEvents, Category categories, bool verbose)
		{
			lock (s_captureLock)
			{
				s_capture = new StringBuilder();
				s_captureCount = 0;
				s_maxEvents = maxEvents;
				s_categories = categories;
				s_verbose = verbose;
				s_closeTimer?.Dispose();
				s_closeTimer = new Timer(_ => Close(true), null, closeAfterSeconds * 1000, Timeout.Infinite);
			}
		}

		/// <summary>Stops capturing; with save, appends the captured lines to the log file.</summary>
		public static void Close(bool save)
		{
			string text;
			lock (s_captureLock)
			{
				s_closeTimer?.Dispose();
				s_closeTimer = null;
				text = s_capture?.ToString();
				s_capture = null;
			}
			if (save && !string.IsNullOrEmpty(text))
				File.AppendAllText(Configuration.Instance.GetStoragePath(CaptureFile), text, Encoding.UTF8);
		}

		public static void Clear()
		{
			lock (s_captureLock)
			{
				if (s_capture != null)
				{
					s_capture.Clear();
					s_captureCount = 0;
				}
			}
			Configuration.Instance.DeleteFile(CaptureFile);
		}

		/// <summary>The saved log followed by the lines captured so far; null when both are empty.</summary>
		public static string GetContent()
		{
			string path = Configuration.Instance.GetStoragePath(CaptureFile);
			string content = File.Exists(path) ? File.ReadAllText(path, Encoding.UTF8) : string.Empty;
			lock (s_captureLock)
				content += s_capture?.ToString();
			return content.Length == 0 ? null : content;
		}

		static void Capture(Category category, string message)
		{
			if (s_capture == null || (s_categories & category) == 0)
				return;
			lock (s_captureLock)
			{
				if (s_capture == null || s_captureCount >= s_maxEvents)
					return;
				DateTime now = DateTime.Now;
				if (s_verbose)
					s_capture.AppendFormat("{0:yyyy-MM-dd HH:mm:ss.fff} [{1}] {2}: {3}", now, Thread.CurrentThread.ManagedThreadId, category, message);
				else
					s_capture.AppendFormat("{0:HH:mm:ss} {1}: {2}", now, category, message);
				s_capture.AppendLine();
				s_captureCount++;
			}
		}
	}
}
