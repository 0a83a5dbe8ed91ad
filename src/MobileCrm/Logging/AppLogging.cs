using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Azure.Monitor.OpenTelemetry.Exporter;
using Microsoft.Extensions.Logging;
using NLog;
using NLog.Common;
using NLog.Config;
using NLog.Extensions.Logging;
using NLog.Filters;
using NLog.Layouts;
using NLog.Targets;
using NLog.Targets.Wrappers;
using OpenTelemetry.Logs;
using Renvaren.Common.Features;
using Renvaren.Common.Logging;
using Renvaren.Common.Logging.otel;
using Renvaren.Common.Logging.Targets;
using Renvaren.UI;
using LogLevel = Microsoft.Extensions.Logging.LogLevel;
using NLogLogLevel = NLog.LogLevel;
using MobileCrm.Logging.LayoutRenderers;
using MobileCrm.Features.KeyConfigs;
using Renvaren.Common;

namespace MobileCrm.Logging
{
    /// <summary>
    /// Static entry point that builds the NLog configuration, wires Microsoft.Extensions.Logging to
    /// it and starts watching the logs folder; InitLogging is expected to run once before Shutdown
    /// or UploadLogs.
    /// </summary>
    public static class AppLogging
    {
        /// <summary>
        /// Set only by InitLogging, so Shutdown before InitLogging hits a null here and the catch
        /// just logs it.
        /// </summary>
        private static AppLoggingFileWatcher _fileWatcher;

        // Post-rotation suffix to distinguish transaction targets from regular
        // file targets (e.g. "JsBridge.Transaction")
        private const string TransactionSuffix = ".Transaction";

        // Category name constants for consistent logger usage and configuration
        public const string MdmCategoryName = "MDM";
        /// <summary>
        /// Serves as both the logger-name pattern of the JsBridge rule and the file target Name, so
        /// the two must stay equal.
        /// </summary>
        private const string JsBridgeCategoryName = "JsBridge";

        /// <summary>
        /// Initializes the logging system with all configured log files
        /// </summary>
        public static ILoggerFactory InitLogging(string azureConnectionString = null)
        {
            // Register custom layout renderers for NLog
            LogManager.Setup().SetupExtensions(extBuilder =>
            {
                // Must be registered before any layout that uses the "MCRMConfiguration" renderer
                // is parsed, so this comes before any target is built.
                extBuilder.RegisterLayoutRenderer<ConfigurationLayoutRenderer>("MCRMConfiguration");
            });

            // Create the logging configuration
            LoggingConfiguration config = new LoggingConfiguration();

            // use logs path from Configuration.Instance.GetStoragePath("logs")
            var logsPath = Configuration.Instance.GetStoragePath("logs");
            // Runs before the targets are created so the first write can open its file; a failure
            // is only written to the NLog internal log and setup carries on.
            EnsureDirectoryExists(logsPath);

            // Set up various logging targets
            SetupConsoleTarget(config);
            SetupDebuggerTarget(config);
            // Registers a catch-all rule, so the category rules that must be checked first are
            // inserted at index 0 or rely on not being final.
            SetupJsonFileTarget(config, logsPath);

            // The three category rules below are appended after the catch-all ones and are not
            // final, so events in these categories also reach console and JSON.
            SetupJsBridgeTarget(config, logsPath);
            SetupMdmTarget(config, logsPath);
            // The sync rule is inserted at index 0 and is final, so "SyncLog" events stop there
            // and never reach the console or JSON file.
            SetupSyncLogTarget(config, logsPath);
            SetupSecManTarget(config, logsPath);

             // Apply the configuration
            LogManager.Configuration = config;
            
            // Create and configure the ILogger factory for Microsoft.Extensions.Logging
            var loggerFactory = CreateLoggerFactory(azureConnectionString);
            
            // Set the factory in our resolver for use throughout the app
            LoggerResolver.SetFactory(loggerFactory);
            
            // Start watching for log file changes in real-time
            _fileWatcher = new AppLoggingFileWatcher(logsPath);
            // The watcher starts only after LogManager.Configuration is assigned, because file
            // classification resolves active paths from that configuration.
            _fileWatcher.StartLogFileWatcher();

            // Runs in the background without awaiting, so InitLogging returns before old archives
            // have been processed.
            Task.Run(_fileWatcher.ProcessExistingArchivedLogs);

            // The same factory is also handed to LoggerResolver, and Shutdown disposes it through
            // that resolver.
            return loggerFactory;
        }

        /// <summary>
        /// Adds the post-rotation ".Transaction" suffix to distinguish transaction
        /// targets from regular file targets.
        /// </summary>
        private static string MakeTransactionTargetName(string baseName)
        {
            // For example "JsBridge" becomes "JsBridge.Transaction". The inner FileTarget keeps
            // the bare name, so GetActiveFile still finds it by that name.
            return baseName + TransactionSuffix;
        }

        /// <summary>
        /// Receives every level from every logger, except events already stopped by a final rule
        /// placed ahead of it.
        /// </summary>
        private static void SetupConsoleTarget(LoggingConfiguration config)
        {
            var consoleTarget = new ConsoleTarget("console")
            {
                Layout =  "[${logger:shortName=true}] ${level:uppercase=true:padding=-5} ${message} ${exception:format=ToString}"
            };
            config.AddTarget(consoleTarget);
            config.AddRuleForAllLevels(consoleTarget);
        }

        /// <summary>
        /// Checked once at startup, so attaching a debugger later adds no debugger target.
        /// </summary>
        private static void SetupDebuggerTarget(LoggingConfiguration config)
        {
            // Only enable when actually debugging to reduce overhead
            if (Debugger.IsAttached)
            {
                var debuggerTarget = new DebuggerTarget("debugger")
                {
                    Layout = "${level:uppercase=true:padding=-5} [${logger:shortName=true}] ${message} ${exception:format=ToString}"
                };
                config.AddTarget(debuggerTarget);
                config.AddRuleForAllLevels(debuggerTarget);
            }
        }

        /// <summary>
        /// Sync log: a 2 MB file (2097152 = 2 * 1024 * 1024 bytes) keeping up to 7 archives, behind
        /// a buffer of 100 events and an async queue.
        /// </summary>
        private static void SetupSyncLogTarget(LoggingConfiguration config, string pathBase)
        {
            var fileTarget = new FileTarget("syncLogFile")
            {
                Name = "SyncLog",
                FileName = Path.Combine(pathBase, "syncLog.log"),
                Layout = "${message}",
                MaxArchiveFiles = 7,
                ArchiveAboveSize = 2097152L, // 2MB,
                KeepFileOpen = true,
                AutoFlush = false,
                OpenFileFlushTimeout = 30
            };

            // Writes out every 100 events or after 5000 ms; a full buffer is flushed rather than
            // dropped.
            var bufferingWrapper = new BufferingTargetWrapper(fileTarget)
            {
                Name = "bufferedSyncLogFile",
                BufferSize = 100,
                FlushTimeout = 5000,
                OverflowAction = BufferingTargetWrapperOverflowAction.Flush
            };

            // Grow lets the queue keep growing under load, so producers are never blocked and no
            // event is discarded.
            var asyncWrapper = new AsyncTargetWrapper(bufferingWrapper)
            {
                Name = "asyncBufferedSyncLogFile",
                OverflowAction = AsyncTargetWrapperOverflowAction.Grow
            };

            // Only the outer async wrapper is registered here, but AllTargets still lists the
            // nested FileTarget named "SyncLog" for GetActiveFile.
            config.AddTarget(asyncWrapper);


            // Rule for Microsoft.Extensions.Logging
            var syncLogRule = new LoggingRule("SyncLog", NLogLogLevel.Trace, asyncWrapper)
            {
                Final = true
            };
            // Index 0 makes this rule match before the catch-all console and JSON rules, and Final
            // keeps sync output out of them.
            config.LoggingRules.Insert(0, syncLogRule);
        }

        /// <summary>
        /// Structured JSON Lines log for Info and above from every logger, one object per line,
        /// with the same 2 MB / 7 archive limits.
        /// </summary>
        private static void SetupJsonFileTarget(LoggingConfiguration config, string pathBase)
        {
            var fileTarget = new FileTarget("jsonFile")
            {
                Name = "JsonFile",
                FileName = Path.Combine(pathBase, "logfile.jsonl"),
                Layout = new JsonLayout
                {
                    Attributes = {
                    new JsonAttribute("timestamp", "${longdate}"),
                    new JsonAttribute("level", "${level}"),
                    new JsonAttribute("logger", "${logger}"),
                    new JsonAttribute("message", "${message}"),
                    new JsonAttribute("exception", "${exception:format=ToString}"),
                    new JsonAttribute("properties", new JsonLayout { IncludeEventProperties = true, MaxRecursionLimit = 2 }, false)
                    },
                    IndentJson = false,
                    SuppressSpaces = true
                },
                MaxArchiveFiles = 7,
                ArchiveAboveSize = 2097152L, // 2MB,
                KeepFileOpen = true,
                AutoFlush = false,
                OpenFileFlushTimeout = 30
            };

            var bufferingWrapper = new BufferingTargetWrapper(fileTarget)
            {
                Name = "bufferedJsonFile",
                BufferSize = 100,
                FlushTimeout = 5000,
                OverflowAction = BufferingTargetWrapperOverflowAction.Flush
            };

            // The buffering wrapper is registered, but the rule below points at the inner
            // fileTarget, so events bypass the buffer and are written straight to the file.
            config.AddTarget(bufferingWrapper);
            config.AddRule(NLogLogLevel.Info, NLogLogLevel.Fatal, fileTarget);
        }

        private static ILoggerFactory CreateLoggerFactory(string azureConnectionString)
        {
            return LoggerFactory.Create(builder =>
            {
                builder.ClearProviders();
                // Debug is the floor on the MEL side, so Trace events from ILogger never reach
                // NLog even where an NLog rule accepts Trace.
                builder.SetMinimumLevel(LogLevel.Debug);
                builder.AddNLog();

                // Without a connection string only NLog is wired up, and no OpenTelemetry export
                // takes place.
                if (!string.IsNullOrWhiteSpace(azureConnectionString))
                {
                    builder.AddOpenTelemetry(otel =>
                    {
                        otel.AddAzureMonitorLogExporter(options =>
                        {
                            options.ConnectionString = azureConnectionString;
                        });
                    });
                }
            });
        }

        private static void SetupJsBridgeTarget(LoggingConfiguration config, string pathBase)
        {
            var fileTarget = new FileTarget("jsBridgeFile")
            {
                Name = JsBridgeCategoryName,
                FileName = Path.Combine(pathBase, "JsBridge.log"),
                Layout = "${time} ${level:uppercase=true:padding=-5} ${message} ${exception:format=ToString}",
                MaxArchiveFiles = 7,
                ArchiveAboveSize = 2097152L, // 2MB,
                KeepFileOpen = true,
            };

            var asyncWrapper = new AsyncTargetWrapper(fileTarget)
            {
                Name = "asyncJsBridgeFile",
                OverflowAction = AsyncTargetWrapperOverflowAction.Grow
            };

            // The rule targets this wrapper, so events go through TransactionalLogWrapper before
            // the async queue and the file.
            var transactionalTarget = new TransactionalLogWrapper(asyncWrapper)
            {
                Name = MakeTransactionTargetName(JsBridgeCategoryName)
            };

            var rule = new LoggingRule(JsBridgeCategoryName, NLogLogLevel.Debug, transactionalTarget);
            // The filter applies only to this rule, so the console and JSON rules still receive
            // repeated JsBridge events.
            rule.Filters.Add(new DeduplicationFilter());

            config.LoggingRules.Add(rule);
        }

        /// <summary>
        /// MDM log uses small 32 KB files (32768 bytes) with 10 archives, and KeepFileOpen is
        /// false, so the file is opened for each write.
        /// </summary>
        private static void SetupMdmTarget(LoggingConfiguration config, string pathBase)
        {
            var fileTarget = new FileTarget("mdmFile")
            {
                Name = "Mdm",
                FileName = Path.Combine(pathBase, "mdm.log"),
                Layout = "${time} ${level:uppercase=true:padding=-5} ${message} ${exception:format=ToString}",
                MaxArchiveFiles = 10,
                ArchiveAboveSize = 32768L, // 32KB
                KeepFileOpen = false,
            };

            var asyncWrapper = new AsyncTargetWrapper(fileTarget)
            {
                Name = "asyncMdmFile",
                OverflowAction = AsyncTargetWrapperOverflowAction.Grow
            };

            var transactionalTarget = new TransactionalLogWrapper(asyncWrapper)
            {
                Name = MakeTransactionTargetName(MdmCategoryName)
            };

            var rule = new LoggingRule(MdmCategoryName, NLogLogLevel.Debug, transactionalTarget);

            config.LoggingRules.Add(rule);
        }

        private static void SetupSecManTarget(LoggingConfiguration config, string pathBase)
        {
            var loggerName = "SecMan";
            // The target is named "SecMan" to match the LogTargetType lookup in GetActiveFile; it
            // has no async wrapper and AutoFlush is on, so every write blocks until it is flushed.
            var fileTarget = new FileTarget("secManFile")
            {
                Name = loggerName,
                FileName = Path.Combine(pathBase, "secman.log"),
                Layout = "${date} ${level:uppercase=true:padding=-5} ${message} ${exception:format=ToString}",
                MaxArchiveFiles = 10,
                ArchiveAboveSize = 32768L, // 32KB                
                KeepFileOpen = true,
                AutoFlush = true, // Secman logs should be flushed immediately for debugging purposes.
                OpenFileFlushTimeout = 10
            };

            var rule = new LoggingRule(loggerName, NLogLogLevel.Debug, fileTarget);

            config.LoggingRules.Add(rule);
        }

        private static void EnsureDirectoryExists(string path)
        {
            // A blank path is skipped quietly, and the targets then use a file name built from
            // that path.
            if (string.IsNullOrWhiteSpace(path)) return;
            try
            {
                if (!Directory.Exists(path))
                {
                    Directory.CreateDirectory(path);
                }
            }
            catch (Exception ex)
            {
                InternalLogger.Error(ex, "Failed to create log directory: " + path);
            }
        }

        /// <summary>
        /// Returns the archive paths for one target. With includeActive set, the active file is
        /// renamed first so the uploader never reads a file that is still being written.
        /// </summary>
        private static string[] PrepareLogFilesForUpload(LogTargetType targetName, bool includeActive = true)
        {
            // Flushes buffered and async writes so the files on disk are complete before they are
            // listed or renamed.
            LogManager.Flush(); // flush logs

            var logFilesInfo = AppLoggingFileHelper.ListLogArchives(targetName);
            // Returns an empty array when the target's directory cannot be resolved or listed.
            if (!logFilesInfo.HasValue) return Array.Empty<string>();

            // Archived-only: return existing archives without rotating the active file
            if (!includeActive) return logFilesInfo?.ArchivedLogFiles;           

            // Include active file: force rotation by renaming active file BEFORE reading from it
            // This ensures we only compress archived files, not the active one that's still being appended to
            var activeFilePath = logFilesInfo?.ActiveLogFile;
            // Nothing to rotate; the existing archives are returned unchanged.
            if (string.IsNullOrEmpty(activeFilePath) || !File.Exists(activeFilePath))
            {
                InternalLogger.Debug("Active log file does not exist for target {0}, skipping rotation", targetName);
                return logFilesInfo.Value.ArchivedLogFiles;
            }

            // Generate archive file name as base name, UTC timestamp and extension
            var directory = Path.GetDirectoryName(activeFilePath);
            var fileNameWithoutExt = Path.GetFileNameWithoutExtension(activeFilePath);
            var extension = Path.GetExtension(activeFilePath);
            // For example "syncLog.log" at 2024-01-02 03:04:05 UTC becomes
            // "syncLog.20240102030405.log". Two rotations within the same second would produce the
            // same name, the Move fails, and the catch then returns only the existing archives.
            var timestamp = DateTime.UtcNow.ToString("yyyyMMddHHmmss");
            var archiveFileName = $"{fileNameWithoutExt}.{timestamp}{extension}";
            var archivePath = Path.Combine(directory, archiveFileName);

            try
            {
                // With KeepFileOpen, the writer may still hold the old handle. Where the platform
                // allows renaming an open file, later writes can go to the renamed file until NLog
                // reopens.
                File.Move(activeFilePath, archivePath);
                InternalLogger.Debug("Forced log rotation by renaming '{ActiveFile}' to '{ArchiveFile}'", activeFilePath, archivePath);

                // Append the newly moved file to the existing archives
                return logFilesInfo.Value.ArchivedLogFiles.Append(archivePath).ToArray();
            }
            catch (Exception ex)
            {
                // If we can't rename, continue processing existing archives
                InternalLogger.Error(ex, "Failed to rename active log file to force rotation. Processing will continue with existing files.");
                return logFilesInfo.Value.ArchivedLogFiles;
            }
        }

        /// <summary>
        /// Uploads log files for specified targets or all predefined log targets to OpenTelemetry endpoint.
        /// Flushes current logs, compresses log files, and queues them for upload via OtlpLogsUploader.
        /// If targetName is not specified, all log targets from LogTargetType enum are processed.
        /// </summary>
        /// <param name="targetName">Array of log target types to upload. If null or empty, uploads all predefined log targets.</param>
        /// <param name="includeActive">
        /// When <c>true</c> (default), forces log rotation to include the current active log in the upload.
        /// When <c>false</c>, uploads only the already-archived log files without rotating the active log.
        /// </param>
        /// <returns>Task representing the asynchronous upload operation</returns>
        public static async Task UploadLogs(LogTargetType[] targetName = null, bool includeActive = true)
        {
            // A null or empty array means every LogTargetType value; the names are parsed back
            // into enum values below.
            var allTargetNames = targetName is { Length: > 0 }
                ? targetName.Select(name => name.ToString()).ToArray()
                : Enum.GetNames(typeof(LogTargetType));

            var filePathsToUpload = allTargetNames
                .SelectMany(tn => PrepareLogFilesForUpload(
                    (LogTargetType)Enum.Parse(typeof(LogTargetType), tn),
                    includeActive) ?? Array.Empty<string>())
                .ToArray();

            // deleteSource removes the source files once they are chunked, including any file just
            // rotated from active.
            await OtelUploaderHelper.PrepareChunks(filePathsToUpload, forceUpload: true, deleteSource: true);
        }

        /// <summary>
        /// Shuts down the logging system
        /// </summary>
        public static void Shutdown()
        {
            try
            {
                LoggerResolver.Shutdown();
                LogManager.Shutdown();
                // Runs after LogManager.Shutdown; if LoggerResolver or NLog throws first, the
                // watcher is never stopped.
                _fileWatcher.ShutDown();
            }
            catch (Exception ex)
            {
                InternalLogger.Error(ex, "Error during logging shutdown");
            }
        }
    }
}
