using System;
using System.IO;
using System.Linq;
using NLog;
using NLog.Common;
using NLog.Targets;
using Renvaren.Common.Logging;

namespace MobileCrm.Logging
{
    public static class AppLoggingFileHelper
    {
        /// <summary>
        /// ArchivedLogFiles holds every matching file in the directory except the active path; it
        /// is never null when returned by ListLogArchives.
        /// </summary>
        public struct LogFiles
        {
            public string ActiveLogFile;
            public string[] ArchivedLogFiles;
        }

        /// <summary>
        /// Determines if a file is a log file and what type it is
        /// </summary>
        /// <param name="fileAbsolutePath">Path to the file to check</param>
        /// <returns>LogFileType indicating if it's an active log, archived log, or not a log file</returns>
        public static LogFileType GetLogFileType(string fileAbsolutePath)
        {
            // Missing files count as not a log file, so deletions cannot be classified by this
            // method.
            if (string.IsNullOrEmpty(fileAbsolutePath) || !File.Exists(fileAbsolutePath))
                return LogFileType.NotALogFile;

            var directory = Path.GetDirectoryName(fileAbsolutePath);
            if (directory == null) return LogFileType.NotALogFile;

            // check all log target types
            foreach (var targetType in Enum.GetValues(typeof(LogTargetType)))
            {
                var activeFile = GetActiveFile((LogTargetType)targetType);
                if (string.IsNullOrEmpty(activeFile)) continue;

                // Check if it's the exact active file (absolute path match)
                if (fileAbsolutePath == activeFile)
                    return LogFileType.ActiveLogFile;

                // check if it's an archived file for this target
                if (Path.GetDirectoryName(activeFile) != directory) continue;

                // Extract the base name without extension from the active file
                var baseFileName = Path.GetFileNameWithoutExtension(activeFile);
                var extension = Path.GetExtension(activeFile);
                var fileExtension = Path.GetExtension(fileAbsolutePath);

                // Check if the file extension matches
                if (fileExtension != extension) continue;

                var fileName = Path.GetFileNameWithoutExtension(fileAbsolutePath);
                    
                // Must start with the base name followed by something else
                if (!fileName.StartsWith(baseFileName) || fileName.Length <= baseFileName.Length)
                    continue;
                    
                return LogFileType.ArchivedLogFile;
            }
            return LogFileType.NotALogFile;
        }
        
        public static string GetActiveFile(LogTargetType target)
        {
            var nameOfTarget = target.ToString();
            var targets = LogManager.Configuration?.AllTargets
                .OfType<FileTarget>()
                .Where(t => t.Name == nameOfTarget)
                .ToArray();

            // Takes the first FileTarget whose Name equals the enum name, so every LogTargetType
            // value must match the Name of a configured FileTarget.
            var fileTarget = targets != null && targets.Length == 0 ? null : targets?.First();
            if (fileTarget == null)
            {
                InternalLogger.Warn($"NLog target '{target}' not found.");
                return null;
            }

            // A null event is enough because these file names have no per-event parts; a layout
            // that depends on the event would render differently here.
            var logEventInfo = LogEventInfo.CreateNullEvent();
            
            var renderedFilePath = fileTarget.FileName.Render(logEventInfo);

            // path is relative, convert to absolute
            return Path.GetFullPath(renderedFilePath);
        }

        public static LogFiles? ListLogArchives(LogTargetType targetName)
        {
            var absoluteCurrentLogFile = GetActiveFile(targetName);
            // With an unknown target the active path is null, GetDirectoryName returns null, and
            // the method returns null.
            var logDirectory = Path.GetDirectoryName(absoluteCurrentLogFile);
            if (logDirectory is null)
            {
                InternalLogger.Debug("Could not determine directory for log file: " + absoluteCurrentLogFile);
                return null;
            }

            var baseFileName = Path.GetFileNameWithoutExtension(absoluteCurrentLogFile);
            var extension = Path.GetExtension(absoluteCurrentLogFile);
            // The pattern is "base*ext", for example "mdm*.log". It also matches the active file,
            // which is excluded below, and any other file sharing that prefix.
            var pattern = baseFileName + "*" + extension;

            try
            {
                var files = Directory.GetFiles(logDirectory, pattern)
                    .Where(f => Path.GetFullPath(f) != absoluteCurrentLogFile)
                    .ToArray();

                return new LogFiles
                {
                    ActiveLogFile = absoluteCurrentLogFile,
                    ArchivedLogFiles = files
                };
            }
            catch (IOException ex)
            {
                InternalLogger.Error(ex, "Error accessing log directory");
                return null;
            }
        }
    }
}
