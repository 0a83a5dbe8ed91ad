/*
 * Uploads OTLP protobuf chunk files from a directory to a configured HTTP endpoint. Each file is
 * deleted once the endpoint accepts it or rejects its content for good. A repeating timer calls
 * CheckChunksForUpload, which skips the tick when a batch is running or the pause callback returns
 * true, and otherwise runs ProcessFileChunks in pause-aware mode; callers may also run
 * ProcessFileChunks directly. A one-slot semaphore keeps batches from overlapping, each file is
 * posted up to maxRetries times with a doubling delay between attempts, and every step is reported
 * through ProgressChanged.
 */
using System;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using System.Timers;
using System.IO;
using System.Net;

namespace Renvaren.Common.Logging.otel
{
	public class OtlpHttpUploader : IDisposable
	{
		private readonly HttpClient _httpClient;
		private readonly OtlpUploaderConfig _config;
		private readonly ILogger<OtlpHttpUploader> _logger;
		private readonly System.Timers.Timer _uploadTimer;
		/// <summary>
		/// This single slot is shared by the timer path and direct callers. ProcessFileChunks holds
		/// it for the whole batch, including retry waits, while CheckChunksForUpload only peeks at
		/// its count.
		/// </summary>
		private readonly SemaphoreSlim _uploadLock = new SemaphoreSlim(1, 1);
		public event EventHandler<UploadProgressEventArgs>? ProgressChanged;

		protected virtual void OnProgressChanged(UploadProgressEventArgs e)
		{
			ProgressChanged?.Invoke(this, e);
		}

		public OtlpHttpUploader(OtlpUploaderConfig config, ILogger<OtlpHttpUploader> logger)
		{
			_config = config ?? throw new ArgumentNullException(nameof(config));
			_logger = logger ?? throw new ArgumentNullException(nameof(logger));
			_httpClient = new HttpClient();

			// Creates the chunk directory up front, so listing it later finds an existing
			// directory.
			if (_config.ChunkDirectory != null && !Directory.Exists(_config.ChunkDirectory))
			{
				Directory.CreateDirectory(_config.ChunkDirectory);
			}

			// Headers added to DefaultRequestHeaders go out with every POST this client makes.
			if (_config.Headers != null)
			{
				foreach (var header in _config.Headers)
				{
					_httpClient.DefaultRequestHeaders.Add(header.Key, header.Value);
				}
			}

			// The interval is in milliseconds, so 15 minutes gives 900000. The first tick comes
			// one full interval after construction, not at once.
			_uploadTimer = new System.Timers.Timer(TimeSpan.FromMinutes(_config.UploadIntervalMinutes).TotalMilliseconds);
			// The handler discards the returned Task, so CheckChunksForUpload catches and logs
			// batch errors itself rather than letting them reach the timer.
			_uploadTimer.Elapsed += (sender, e) => CheckChunksForUpload();
			_uploadTimer.AutoReset = true;
			_uploadTimer.Start();
		}

		public async Task CheckChunksForUpload()
		{
			// A taken slot means a batch, timer-driven or manual, is already running, and this
			// tick is dropped rather than queued behind it.
			if (_uploadLock.CurrentCount == 0)
			{
				_logger.LogDebug("{Context} upload already in progress, skipping timer tick.", _config.ContextName);
				return;
			}
			if (_config.IsUploadPaused?.Invoke() == true)
			{
				_logger.LogDebug("{Context} upload paused (e.g. sync active), skipping timer tick.", _config.ContextName);
				return;
			}

			try
			{
				// Uses 3 attempts with the default 5 second base delay. pauseAware lets the batch
				// stop between files once the pause callback turns true.
				await ProcessFileChunks(3, null, pauseAware: true);
			}
			catch (Exception ex)
			{
				_logger.LogError(ex, "Error while uploading {Context}s", _config.ContextName);
			}
		}


		// Helper to list files with error handling
		private string[] ListPendingChunks(string path, string searchPattern = "*.pb")
		{
			// Only IOException is turned into an empty list; other exception types from GetFiles
			// propagate to the caller.
			try
			{
				return Directory.GetFiles(path, searchPattern);
			}
			catch (IOException ex)
			{
				_logger.LogError(ex, "Error accessing {Context} directory", _config.ContextName);
				return Array.Empty<string>();
			}
		}

		// HTTP status codes that indicate the payload itself will never be accepted
		// (malformed protobuf / oversized / unsupported media type) - retrying the same
		// chunk is futile. The file is deleted instead of being retried forever.
		//   400 Bad Request · 413 Payload Too Large · 415 Unsupported Media Type ·
		//   422 Unprocessable Entity
		private static bool IsUnrecoverableError(int statusCode)
		{
			switch (statusCode)
			{
				case 400: // Bad Request
				case 413: // Payload Too Large
				case 415: // Unsupported Media Type
				case 422: // Unprocessable Entity
					return true;
				// Any other status, including 5xx and 429, counts as transient and is retried.
				default:
					return false;
			}
		}

		// Centralised delete + log for unrecoverable upload errors.
		private void TryDeleteFile(string file)
		{
			// A failed delete is only logged, so the chunk stays in the directory and is listed
			// again in the next batch.
			try
			{
				File.Delete(file);
			}
			catch (Exception exDel)
			{
				_logger.LogError(exDel, "Failed to delete {Context} file {File} after unrecoverable upload error", _config.ContextName, file);
			}
		}

		/// <summary>
		/// maxRetries counts total attempts per file, not extra ones, so with 0 or less no attempt
		/// runs and every file is reported Failed. The method returns after all listed files are
		/// handled or after a pause break.
		/// </summary>
		public async Task ProcessFileChunks(
			int maxRetries = 3,
			TimeSpan? retryDelay = null,
		   bool pauseAware = false)  // default false -> manual / foreground calls are not interruptible
		{
			// Waits instead of skipping, so a manual call made during a timer batch runs as soon
			// as that batch releases the slot.
			await _uploadLock.WaitAsync();
			try
			{
				// The file list is a snapshot, and chunks written after this point wait for the
				// next batch.
				var chunkFiles = ListPendingChunks(_config.ChunkDirectory, "*.pb");

				if (chunkFiles == null || chunkFiles.Length == 0)
				{
					_logger.LogDebug("No {Context} files found for upload in directory: {Directory}", _config.ContextName, _config.ChunkDirectory);
					OnProgressChanged(new UploadProgressEventArgs
					{
						TotalFiles = 0,
						ProcessedFiles = 0,
						Status = UploadStatus.CompletedFile,
						Message = $"No {_config.ContextName} files to upload"
					});
					return;
				}

				// delay is set once per batch and doubled after every wait, so with the default
				// the first two waits in a batch are 5 s and 10 s.
				var delay = retryDelay ?? TimeSpan.FromSeconds(5);

				int totalFiles = chunkFiles.Length;
				int processedFiles = 0;

				_logger.LogDebug("Processing {ChunkFilesLength} {Context} files for upload.", chunkFiles.Length, _config.ContextName);

				OnProgressChanged(new UploadProgressEventArgs
				{
					TotalFiles = totalFiles,
					ProcessedFiles = 0,
					Status = UploadStatus.Started,
					Message = $"Starting upload of {totalFiles} files"
				});

				foreach (var file in chunkFiles)
				{
					// Checked between files, never mid-retry; the remaining chunks are picked up on the next timer tick.
					if (pauseAware && _config.IsUploadPaused?.Invoke() == true)
					{
						_logger.LogDebug("{Context} upload paused mid-batch (e.g. sync started). Remaining files will be retried on the next timer tick.", _config.ContextName);
						break;
					}
					// Set true both on a 2xx response and for an empty file, so both cases reach
					// the delete below.
					bool uploadSucceeded = false;

					for (int attempt = 1; attempt <= maxRetries; attempt++)
					{
						try
						{
							_logger.LogDebug("Attempt {Attempt}/{MaxRetries}: Uploading {Context} file {File}", attempt, maxRetries, _config.ContextName, file);

							OnProgressChanged(new UploadProgressEventArgs
							{
								FileName = Path.GetFileName(file),
								TotalFiles = totalFiles,
								ProcessedFiles = processedFiles,
								Status = attempt == 1
									? UploadStatus.Processing
									: UploadStatus.Retrying,
								Message = $"Attempt {attempt}/{maxRetries}: Uploading {Path.GetFileName(file)}"
							});

							// Opened per attempt and disposed when the try block is left, so the
							// file is closed again before any wait, retry or delete.
							using var fileStream = File.OpenRead(file);

							// Zero-byte chunks contain no protobuf records - server has nothing
							// to ingest. Delete them rather than re-trying forever.
							if (fileStream.Length == 0)
							{
								_logger.LogWarning("{Context} file {File} is empty, deleting.", _config.ContextName, file);
								uploadSucceeded = true;
								// Breaking out of the try block disposes the stream before the
								// delete below runs.
								break;
							}

							var content = new StreamContent(fileStream);
							content.Headers.ContentType = new MediaTypeHeaderValue("application/x-protobuf");

							// The URL is a plain concatenation of EndpointUrl and EndpointPath, so
							// any separating slash must come from one of them.
							HttpResponseMessage response = await _httpClient.PostAsync($"{_config.EndpointUrl}{_config.EndpointPath}", content).ConfigureAwait(false);

							if (response.IsSuccessStatusCode)
							{
								_logger.LogDebug("Successfully uploaded {Context} {File}", _config.ContextName, file);
								uploadSucceeded = true;

								// ProcessedFiles still holds the count from before this file; it
								// is incremented only after the delete below.
								OnProgressChanged(new UploadProgressEventArgs
								{
									FileName = Path.GetFileName(file),
									TotalFiles = totalFiles,
									ProcessedFiles = processedFiles,
									BytesUploaded = fileStream.Length,
									Status = UploadStatus.CompletedFile,
									Message = $"Successfully uploaded {Path.GetFileName(file)}"
								});

								break;
							}

							// Unrecoverable status code -> payload itself is wrong (bad request,
							// oversized, unsupported media type). Retrying would never succeed.
							if (IsUnrecoverableError((int)response.StatusCode))
							{
								_logger.LogError("Unrecoverable HTTP error uploading {Context} {File}. Status: {StatusCode}.", _config.ContextName, file, response.StatusCode);
								// Closed here because the using declaration would otherwise keep
								// the read handle open until the try block ends, after
								// TryDeleteFile has run.
								fileStream.Dispose();
								TryDeleteFile(file);
								break;
							}

							// Recoverable status code - log warning and continue to retry.
							_logger.LogWarning("Failed to upload {Context} {File}. Status: {StatusCode}. Attempt {Attempt}/{MaxRetries}", _config.ContextName, file, response.StatusCode, attempt, maxRetries);
						}
						catch (Exception ex)
						{
							// Exceptions here, such as network failures or file access errors,
							// fall through to the wait and the next attempt, unless a wrapped
							// response carries an unrecoverable status.
							_logger.LogError(ex, "Error uploading {Context} {File} on attempt {Attempt}/{MaxRetries}", _config.ContextName, file, attempt, maxRetries);

							// Inspect inner exception: a wrapped WebException may carry the
							// HttpWebResponse we need to read the StatusCode.
							if (ex.InnerException is System.Net.WebException we && we.Response is System.Net.HttpWebResponse httpWebResp)
							{
								if (IsUnrecoverableError((int)httpWebResp.StatusCode))
								{
									// The stream was already disposed when the try block was left,
									// so the file is not held open here.
									TryDeleteFile(file);
									break;
								}
							}
						}

						// No wait follows the last attempt, so a file that fails every time costs
						// maxRetries minus one waits.
						if (attempt < maxRetries)
						{
							_logger.LogDebug("Waiting {Delay} before next retry for {File}", delay, file);

							OnProgressChanged(new UploadProgressEventArgs
							{
								FileName = Path.GetFileName(file),
								TotalFiles = totalFiles,
								ProcessedFiles = processedFiles,
								Status = UploadStatus.WaitingForRetry,
								Message = $"Waiting {delay.TotalSeconds} seconds before retrying {Path.GetFileName(file)}"
							});

							await Task.Delay(delay).ConfigureAwait(false);
							delay = TimeSpan.FromTicks(delay.Ticks * 2); // Exponential backoff
						}
					}

					// Only successes reach this delete. Files that failed every attempt stay on
					// disk for the next batch.
					if (uploadSucceeded)
					{
						try
						{
							File.Delete(file);
							_logger.LogDebug("Deleted processed {Context} file {File}", _config.ContextName, file);
						}
						catch (Exception ex)
						{
							_logger.LogError(ex, "Failed to delete successfully uploaded {Context} file {File}", _config.ContextName, file);
						}
						// Counts files that were accepted or empty, whether or not the delete
						// itself worked.
						processedFiles++;
					}
					else
					{
						_logger.LogError("Failed to upload {Context} {File} after {MaxRetries} attempts. The file will be retried on the next run.", _config.ContextName, file, maxRetries);

						OnProgressChanged(new UploadProgressEventArgs
						{
							FileName = Path.GetFileName(file),
							TotalFiles = totalFiles,
							ProcessedFiles = processedFiles,
							Status = UploadStatus.Failed,
							Message = $"Failed to upload {Path.GetFileName(file)} after {maxRetries} attempts"
						});
					}
				}

				// Finished is raised even when the loop stopped early for a pause, in which case
				// ProcessedFiles is lower than TotalFiles.
				OnProgressChanged(new UploadProgressEventArgs
				{
					TotalFiles = totalFiles,
					ProcessedFiles = processedFiles,
					Status = UploadStatus.Finished,
					Message = $"Finished processing {totalFiles} files"
				});
			}
			finally
			{
				_uploadLock.Release();
			}
		}

		/// <summary>
		/// Stops future timer ticks and releases the HTTP client and the semaphore.
		/// </summary>
		public void Dispose()
		{
			_httpClient?.Dispose();
			_uploadTimer?.Dispose();
			_uploadLock?.Dispose();
		}
	}

	/// <summary>
	/// A progress snapshot. ProcessedFiles counts files completed so far, and BytesUploaded is set
	/// only on the CompletedFile event of an uploaded file.
	/// </summary>
	public class UploadProgressEventArgs
	{
		public string? FileName { get; set; }
		public int TotalFiles { get; set; }
		public int ProcessedFiles { get; set; }
		public long BytesUploaded { get; set; }
		public UploadStatus Status { get; set; }
		public string? Message { get; set; }
	}
}
