using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Renvaren.Common.Features;
using Renvaren.Common.Logging;
using MobileCrm.Features.KeyConfigs;

namespace MobileCrm.Logging
{
    /// <summary>
    /// Collects archived log files seen by the watcher or found at startup and, after a quiet
    /// period, uploads a sampled share of them one batch at a time.
    /// </summary>
    public class AppLoggingFileWatcher
    {
        #region CONSTANTS

        // Debounce: We wait this long after the last file activity before processing.
        private static readonly TimeSpan DebounceDelay = TimeSpan.FromSeconds(2);

        #endregion

        private FileSystemWatcher _logFileWatcher = null;
        private Timer _debounceTimer;
        
        // Thread-safe queue to hold file paths DETECTED by the watcher.
        private readonly ConcurrentQueue<string> _pendingFiles = new ConcurrentQueue<string>();
        
        // Preventing multiple uploads at same time
        private readonly SemaphoreSlim _uploadSemaphore = new SemaphoreSlim(1, 1);
        
        private readonly string _pathBase;

        public AppLoggingFileWatcher(string pathBase)
        {
            _pathBase = pathBase;
            // The timer starts disarmed (infinite due time) and only fires once ResetDebounceTimer
            // arms it; the async callback's task is discarded, so its exceptions are handled
            // inside ProcessPendingWork.
            _debounceTimer = new Timer(_ => ProcessPendingWork(), null, Timeout.InfiniteTimeSpan, Timeout.InfiniteTimeSpan);
        }

        public void StartLogFileWatcher()
        {
            try
            {
                // Only creation events are subscribed, so rotation must produce a new file name in
                // this directory to be noticed; a failure here leaves uploads to
                // ProcessExistingArchivedLogs alone.
                _logFileWatcher = new FileSystemWatcher(_pathBase)
                {
                    NotifyFilter = NotifyFilters.FileName | NotifyFilters.CreationTime,
                    Filter = "*.*",
                    EnableRaisingEvents = true
                };

                _logFileWatcher.Created += OnLogFileCreated;
                _logFileWatcher.Error += OnWatcherError;
                
                NLog.Common.InternalLogger.Debug($"FileSystemWatcher initialized for log directory: {_pathBase}");
            }
            catch (Exception ex)
            {
                NLog.Common.InternalLogger.Error(ex, "Failed to setup FileSystemWatcher for log uploads");
            }
        }

        private static void OnWatcherError(object sender, ErrorEventArgs e)
        {
            NLog.Common.InternalLogger.Error(e.GetException(), "FileSystemWatcher error occurred");
        }

        private void OnLogFileCreated(object sender, FileSystemEventArgs e)
        {
            try
            {
                // Filtering runs on the watcher thread, so it must stay cheap; uploading is
                // deferred to the timer callback.
                var logFileType = AppLoggingFileHelper.GetLogFileType(e.FullPath);

                // We ONLY care about ArchivedLogFiles (rotated) because the Active file is locked by NLog.
                if (logFileType != LogFileType.ArchivedLogFile)
                    return;

                NLog.Common.InternalLogger.Debug($"Archived log file created: {e.FullPath}");

                // 1. Add to queue instead of uploading immediately
                _pendingFiles.Enqueue(e.FullPath);
                
                // 2. Reset the debounce timer
                // If no new file appears in 2 seconds, the timer runs.
                ResetDebounceTimer();
            }
            catch (Exception exception)
            {
                NLog.Common.InternalLogger.Error(exception, "Error handling log file creation event");
            }
        }

        /// <summary>
        /// Each new archive pushes the single-shot deadline back, so a burst of rotations becomes
        /// one batch that runs two seconds after the last file; after ShutDown the timer is null
        /// and this does nothing.
        /// </summary>
        private void ResetDebounceTimer()
        {
            // Change() resets the clock to 0 and counts down from DebounceDelay again.
            _debounceTimer?.Change(DebounceDelay, Timeout.InfiniteTimeSpan);
        }

        /// <summary>
        /// This runs after the debounce silence. It batches the files found in the queue.
        /// </summary>
        private async Task ProcessPendingWork()
        {
            // If an upload is already running, skip this tick.
            if (!await _uploadSemaphore.WaitAsync(0))
            {
                NLog.Common.InternalLogger.Debug("Upload already in progress, skipping this batch");
                return;
            }

            try
            {
                // If queue is empty, nothing to do.
                if (_pendingFiles.IsEmpty)
                    return;
                
                await ProcessPendingFiles();
            }
            catch (Exception ex)
            {
                NLog.Common.InternalLogger.Error(ex, "Error processing pending log files");
            }
            finally
            {
                _uploadSemaphore.Release();
            }
        }
        
        /// <summary>
        /// Dequeues every pending path and keeps each with the flag's probability; an unset flag
        /// defaults to 0.0, which drops the whole queue without uploading.
        /// </summary>
        private async Task ProcessPendingFiles()
        {
            double samplingProbability = FeatureFlags.Instance.GetValue(
                OtelFlags.GetFlagSmithKey(OtelFlags.ConfigKeys.OtelLogsSamplingProbability), 0.0);

            // 2. Check if disabled (0.0 or invalid key)
            if (samplingProbability <= 0.0)
            {
                NLog.Common.InternalLogger.Debug("Log upload disabled via sampling probability.");
                // Drain the queue without uploading to prevent memory buildup
                while (_pendingFiles.TryDequeue(out _)) { }
                return;
            }
            var filesToProcess = new List<string>();
            // Each file is dequeued before the accessibility check, so a file still locked after
            // the wait is dropped for good rather than retried.
            var random = new Random();
            while (_pendingFiles.TryDequeue(out var filePath))
            {
                // Backup: Ensure the file is actually closed/readable.
                await Task.Delay(500); 
                if (!IsFileAccessible(filePath))
                {
                    NLog.Common.InternalLogger.Debug($"File not accessible, skipping: {filePath}");
                    continue;
                }
                // Sampling Check
                // If p=1.0 (100%), we process. If NextDouble() <= p, we process.
                // Example: p=0.05 (5%). Random generates 0.01 (5%). 0.01 <= 0.05 -> YES.
                // Example: p=0.05 (5%). Random generates 0.90 (90%). 0.90 <= 0.05 -> NO (Skip).
                
                if (samplingProbability >= 1.0 || random.NextDouble() <= samplingProbability)
                {
                    filesToProcess.Add(filePath);
                    NLog.Common.InternalLogger.Debug($"File selected for upload (p={samplingProbability}): {filePath}");
                }
                else
                {
                    NLog.Common.InternalLogger.Debug($"File skipped due to sampling (p={samplingProbability}): {filePath}");
                }
            }

            // Files are handed over as one batch; the meaning of the two flags is defined by
            // PrepareChunks.
            if (filesToProcess.Count > 0)
                await OtelUploaderHelper.PrepareChunks(filesToProcess.ToArray(), false, true);
        }
        
        /// <summary>
        /// Picks up archives left from earlier runs, which the watcher never reports because they
        /// already existed; it bypasses the debounce but still respects the upload semaphore.
        /// </summary>
        public async Task ProcessExistingArchivedLogs()
        {
            try
            {
                var archivedFiles = new List<string>();

                // Get all archived logs from all log target types
                var logTypes = Enum.GetValues(typeof(LogTargetType)).Cast<LogTargetType>();
                foreach (var logType in logTypes)
                {
                    var logFiles = AppLoggingFileHelper.ListLogArchives(logType);
                    if (logFiles?.ArchivedLogFiles?.Length > 0)
                        archivedFiles.AddRange(logFiles.Value.ArchivedLogFiles);
                }

                if (archivedFiles.Count == 0)
                {
                    NLog.Common.InternalLogger.Debug("No existing archived logs found on startup.");
                    return;
                }

                NLog.Common.InternalLogger.Debug($"Found {archivedFiles.Count} existing archived log files on startup");

                // Queue them up
                foreach (var file in archivedFiles)
                {
                    _pendingFiles.Enqueue(file);
                }

                // Process them immediately (no debounce needed)
                await ProcessPendingWork();
            }
            catch (Exception ex)
            {
                NLog.Common.InternalLogger.Error(ex, "Error processing existing archived logs");
            }
        }
        
        private bool IsFileAccessible(string filePath)
        {
            try
            {
                if (!File.Exists(filePath)) return false;
                // Opening with FileShare.ReadWrite tolerates a writer still holding the file; any
                // open failure counts as not accessible.
                using var stream = File.Open(filePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
                return true;
            }
            catch
            {
                return false;
            }
        }
        
        /// <summary>
        /// The timer is disposed before the semaphore so no new callback starts, but a callback
        /// already running may still touch the disposed semaphore.
        /// </summary>
        public void ShutDown()
        {
            _debounceTimer?.Dispose();
            _debounceTimer = null;
            _logFileWatcher?.Dispose();
            _logFileWatcher = null;
            _uploadSemaphore.Dispose();
        }
    }
} 
