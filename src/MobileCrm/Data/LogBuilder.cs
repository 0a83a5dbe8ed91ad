/*
 * Writes a session log through the storage of Configuration.Instance. Each constructor routes
 * through InitLogger, which falls back to "logFile.log" for an empty name and, when autoLogStart
 * is set, calls StartLog at once. StartLog rewrites the file: it keeps the earlier content if
 * AppendLog is set, then adds a separator line and a timestamp. Each LogLine call then opens the
 * file, appends one line and closes it again.
 */
using System;
using System.IO;

namespace MobileCrm.Data
{
	public class LogBuilder
	{
		/// <summary>
		/// Used both as the session header and as the cut point when an old log is trimmed.
		/// </summary>
		public static string NewLogLabel = "---------------------------------------------------------------------------";
		public const int MAX_LOG_SIZE = 30000;
		readonly string _logFile = "logFile.log";

		public LogBuilder(bool appendLog, bool autoLogStart, string logFileName)
		{
			InitLogger(appendLog, autoLogStart, logFileName);
		}
		public LogBuilder(bool autoLogStart, string logFileName)
		{
			InitLogger(true, autoLogStart, logFileName);
		}
		public LogBuilder(string logFileName)
		{
			InitLogger(true, true, logFileName);
		}

		private void InitLogger(bool append, bool autoLogStart, string logFileName)
		{
			AppendLog = append;

			if (string.IsNullOrEmpty(logFileName) == true)
				logFileName = _logFile;

			LogFile = logFileName;

			if (autoLogStart)
				StartLog();
		}

		public string LogFile { get; set; }
		public bool AppendLog { get; set; }
		public void StartLog()
		{
			var config = Configuration.Instance;
			string oldLog = string.Empty;
			if (AppendLog == true)
			{
				// Read the old log and append it to the new log
				oldLog = ExtractOldLog(config);
			}
			// Create the log file and add the old log if needed
			using (StreamWriter w = config.OpenStorageWriter(LogFile, false))
			{
				if (!string.IsNullOrEmpty(oldLog))
				{
					w.WriteLine(oldLog);
				}
				// The timestamp carries the UTC offset, and a blank line follows the header.
				w.WriteLine(string.Format(NewLogLabel + "\n{0:yyyy-MM-dd HH:mm:sszzz}\n", DateTime.Now));
			}
		}

		public void LogLine(string message)
		{
			using (StreamWriter toFile = Configuration.Instance.OpenStorageWriter(LogFile, true))
			{
				toFile.WriteLine(message);
			}
		}


		private string ExtractOldLog(Configuration config)
		{
			try
			{
				if (!config.FileExists(LogFile))
					return null;

				string oldLog = null;
				using (StreamReader sr = config.OpenStorageReader(LogFile))
				{
					oldLog = sr.ReadToEnd();
				}
				// An old log over 30000 chars is cut. For a 40000-char log, the search for a
				// separator starts at 20000; if one is found, the log is kept from there on. If
				// none is found, all old content is dropped.
				if (oldLog.Length > MAX_LOG_SIZE)
				{
					int pos = oldLog.IndexOf(NewLogLabel, oldLog.Length / 2, StringComparison.OrdinalIgnoreCase);
					if (pos >= 0)
						oldLog = oldLog.Substring(pos);
					else
						oldLog = null;
				}
				return oldLog;
			}
			catch
			{
				// Any read failure just starts a fresh log.
				return null;
			}
		}
	}
}
