/*
 * Turns plain, JSON-lines or gzip-compressed log files into OTLP LogsData protobuf chunk files in
 * a chunk directory, and hands their upload to an OtlpHttpUploader built with the /v1/logs path.
 * PrepareFileChunks reads each file line by line and derives a timestamp and a severity for every
 * non-blank line. It flushes every chunkSize records, plus each file's remainder, through
 * WriteChunkAsync, which wraps them with resource attributes from ProjectMetadata. All records
 * from one source file share one random trace ID. Progress events from the inner uploader are
 * re-raised from this class, and ProcessFileChunks forwards to it.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Threading;
using Google.Protobuf;
using Microsoft.Extensions.Logging;
using OpenTelemetry.Proto.Common.V1;
using OpenTelemetry.Proto.Logs.V1;
using OpenTelemetry.Proto.Resource.V1;
using System.Linq;
using System.Buffers;
using System.Collections.Concurrent;

namespace Renvaren.Common.Logging.otel
{
	/// <summary>
	/// OTLP log uploader. Converts application log files written to disk into
	/// OTLP protobuf chunks and uploads them.
	/// </summary>
	public class OtlpLogsUploader : IDisposable
	{
		/// <summary>
		/// Matches a bracketed "yyyy-MM-dd HH:mm:ss" time with an optional 1 to 3 fraction digits;
		/// group 1 is the text inside the brackets.
		/// </summary>
		private static readonly Regex TimestampRegex = new Regex(@"\[(\d{4}-\d{2}-\d{2} \d{2}:\d{2}:\d{2}(\.\d{1,3})?)\]", RegexOptions.Compiled);
		/// <summary>
		/// Captures the string value of a "timestamp" JSON property found anywhere in the line.
		/// </summary>
		private static readonly Regex JsonlTimestampRegex = new Regex(@"""timestamp""\s*:\s*""([^""]+)""", RegexOptions.Compiled);
		/// <summary>
		/// Matches an ISO 8601 date-time with a T separator, up to 7 fraction digits and an
		/// optional Z or ±hh:mm offset.
		/// </summary>
		private static readonly Regex Iso8601TimestampRegex = new Regex(@"\d{4}-\d{2}-\d{2}T\d{2}:\d{2}:\d{2}(\.\d{1,7})?(Z|[+-]\d{2}:\d{2})?", RegexOptions.Compiled);

		private readonly OtlpHttpUploader _httpUploader;
		private readonly ILogger<OtlpLogsUploader> _logger = LoggerResolver.GetLogger<OtlpLogsUploader>();
		private readonly string _chunkDir;

		public event EventHandler<UploadProgressEventArgs>? ProgressChanged;

		public OtlpLogsUploader(string chunkDir, string endpointUrl, 
			Dictionary<string, string>? headers = null, int uploadIntervalMinutes = 15,
			Func<bool>? isUploadPaused = null)
		{
			// This is the same directory the inner uploader scans, so chunks written by
			// PrepareFileChunks are picked up by its batches.
			_chunkDir = chunkDir;
			
			var config = new OtlpUploaderConfig
			{
				ChunkDirectory = chunkDir,
				EndpointUrl = endpointUrl,
				EndpointPath = "/v1/logs",
				Headers = headers,
				UploadIntervalMinutes = uploadIntervalMinutes,
				ContextName = "log chunk",
				IsUploadPaused = isUploadPaused
			};
			// Constructing the inner uploader starts its upload timer immediately.
			_httpUploader = new OtlpHttpUploader(config, LoggerResolver.GetLogger<OtlpHttpUploader>());
			// Re-raised with this object as sender, so subscribers see the logs uploader rather
			// than the HTTP one.
			_httpUploader.ProgressChanged += (s, e) => ProgressChanged?.Invoke(this, e);
		}

		// Write a chunk of log records to disk as an OTLP protobuf file
		private async Task WriteChunkAsync(
			List<LogRecord> records,
			string basePath,
			string fileName,
			ProjectMetadata metadata)
		{
			// An empty list writes no file, so no empty chunk reaches the directory.
			if (records.Count == 0) return;

			var resource = new Resource();

			// Null metadata values are sent as the literal string "null" rather than left out.
			void AddResourceAttr(string key, string? value) =>
				resource.Attributes.Add(new KeyValue
				{
					Key = key,
					Value = new AnyValue { StringValue = value ?? "null" }
				});

			// https://opentelemetry.io/docs/zero-code/dotnet/logs/
			// service.name is set via a resource attribute instead of the
			// OTEL_SERVICE_NAME / OTEL_RESOURCE_ATTRIBUTES environment variables.
			AddResourceAttr("service.name", Path.GetFileNameWithoutExtension(fileName));
			AddResourceAttr("service.version", metadata.ApplicationVersion);
			AddResourceAttr("os.name", metadata.Platform);
			AddResourceAttr("os.description", metadata.OsVersion);
			AddResourceAttr("device.id", metadata.DeviceId);
			AddResourceAttr("device.model.name", metadata.DeviceModel);
			AddResourceAttr("device.manufacturer", metadata.Platform); 
			AddResourceAttr("host.name", metadata.OrganizationId);

			AddResourceAttr("renvaren.app.id", metadata.AppId);
			AddResourceAttr("renvaren.app.store_version", metadata.AppStoreVersion);
			AddResourceAttr("renvaren.project.version", metadata.ProjectVersion);
			AddResourceAttr("renvaren.product.title", metadata.ProductTitle);
			AddResourceAttr("renvaren.product.subtitle", metadata.ProductSubTitle);

			// One ResourceLogs with one ScopeLogs holds every record, so a chunk carries a single
			// resource and a single scope.
			var logsData = new LogsData
			{
				ResourceLogs =
				{
					new ResourceLogs
					{
						Resource = resource,
						ScopeLogs =
						{
							new ScopeLogs
							{
								// The scope name, like service.name, is the chunk file name
								// without .pb; app.chunk_00001.pb gives app.chunk_00001.
								Scope = new InstrumentationScope
								{
									Name = Path.GetFileNameWithoutExtension(fileName),
									Version = "1.0.0",
									Attributes =
									{
										new KeyValue
										{
											Key = "telemetry.sdk.language",
											Value = new AnyValue { StringValue = "dotnet" }
										}
									}
								},
								LogRecords = { records }
							}
						}
					}
				}
			};

			byte[] buf = logsData.ToByteArray();

			string chunkFile = Path.Combine(basePath, fileName);

			try
			{
				// FileMode.Create overwrites a chunk of the same name, and FileShare.None keeps
				// other opens out while the chunk is being written.
				using (var fs = new FileStream(
					chunkFile,
					FileMode.Create,
					FileAccess.Write,
					FileShare.None,
					bufferSize: 64 * 1024,
					options: FileOptions.Asynchronous | FileOptions.SequentialScan))
				{
					await fs.WriteAsync(buf, 0, buf.Length).ConfigureAwait(false);
				}
				_logger.LogDebug($"Wrote chunk {records.Count} records to {chunkFile}");
			}
			catch (Exception ex)
			{
				_logger.LogWarning(ex, "Failed writing chunk to " + chunkFile);
				// Rethrown so the per-file handler in PrepareFileChunks logs it and clears the
				// buffer.
				throw;
			}
		}

		private string GenerateTraceId()
		{
			// Produces 16 random bytes rendered as 32 lowercase hex characters; a first byte of
			// 0x0A, for example, starts the string with "0a".
			var trace = ActivityTraceId.CreateRandom();
			Span<byte> traceIdSpan = stackalloc byte[16];
			trace.CopyTo(traceIdSpan);
			return BitConverter.ToString(traceIdSpan.ToArray()).Replace("-", "").ToLowerInvariant();
		}

		/// <summary>
		/// Takes two hex characters per byte, so "0a1b" gives 0x0A, 0x1B. An odd length throws
		/// ArgumentException, and non-hex characters make Convert.ToByte throw FormatException.
		/// </summary>
		private static Google.Protobuf.ByteString HexToByteString(string hex)
		{
			if (hex.Length % 2 != 0)
			{
				throw new ArgumentException("Hex length must be even.");
			}

			byte[] bytes = new byte[hex.Length / 2];
			for (int i = 0; i < bytes.Length; i++)
			{
				bytes[i] = Convert.ToByte(hex.Substring(i * 2, 2), 16);
			}

			return ByteString.CopyFrom(bytes);
		}

		/// <summary>
		/// Returns null when no supported format matches, and the caller then stamps the record
		/// with the current UTC time.
		/// </summary>
		private static DateTimeOffset? ExtractTimestamp(string line)
		{
			if (string.IsNullOrWhiteSpace(line))
			{
				return null;
			}

			var currentLine = line.Trim();

			// Bracketed format: [2018-10-13 14:28:11.586]
			if (line.StartsWith("["))
			{
				// Matches against the trimmed line. If the match fails or does not parse, the JSON
				// and ISO checks below still run.
				var tsMatch = TimestampRegex.Match(currentLine);
				if (tsMatch.Success && tsMatch.Groups.Count > 1)
				{
					if (DateTime.TryParse(tsMatch.Groups[1].Value, out var ts))
					{
						// The bracketed time carries no offset and is taken as UTC.
						return new DateTimeOffset(ts, TimeSpan.Zero);
					}
				}
			}

			// JSONL / JSON object format: {"timestamp": "..."}
      if(line.StartsWith("{"))
			{
				var jsonMatch = JsonlTimestampRegex.Match(currentLine);
				if (jsonMatch.Success && jsonMatch.Groups.Count > 1)
				{
					if (DateTime.TryParse(jsonMatch.Groups[1].Value, out var jsonTs))
					{
						// The offset comes from the parsed DateTime's Kind, so a value without a
						// zone is treated as local time, unlike the bracketed case.
						return new DateTimeOffset(jsonTs);
					}
				}
			}

			// ISO 8601 timestamp as the first token: 2025-07-09T18:37:58.9892203+02:00 ...
			int firstSpaceIndex = currentLine.IndexOf(' ');
			// Only the first space-separated token is checked, so a line with no space never
			// matches here.
			if (firstSpaceIndex >= 0)
			{
				var timestampText = currentLine.Substring(0, firstSpaceIndex);

				var isoMatch = Iso8601TimestampRegex.Match(timestampText);
				if (isoMatch.Success && isoMatch.Groups.Count > 1)
				{
					// Groups[0] is the whole match, which the unanchored pattern may find inside a
					// longer first token.
					if (DateTimeOffset.TryParse(isoMatch.Groups[0].Value, out var isoTs))
					{
						return isoTs;
					}
				}
			}

			return null;
		}

		/// <summary>
		/// Checks run from most to least severe and the first hit wins, so a line containing both
		/// "info" and "error" is Error. These are plain substring tests, so words such as "errors"
		/// also match.
		/// </summary>
		private static SeverityNumber ExtractSeverityNumber(string line)
		{
			var currentLine = line.ToLowerInvariant();

			if (currentLine.Contains("fatal") || currentLine.Contains("critical"))
				return SeverityNumber.Fatal;
			if (currentLine.Contains("error"))
				return SeverityNumber.Error;
			if (currentLine.Contains("warn") || currentLine.Contains("warning"))
				return SeverityNumber.Warn;
			if (currentLine.Contains("info") || currentLine.Contains("information"))
				return SeverityNumber.Info;
			if (currentLine.Contains("debug"))
				return SeverityNumber.Debug;
			if (currentLine.Contains("trace"))
				return SeverityNumber.Trace;

			return SeverityNumber.Unspecified;
		}

		/// <summary>
		/// Returns the file names, without directory, of the chunks written in this call. An error
		/// in one file is logged and the remaining files continue, and an outer error still returns
		/// the names gathered so far.
		/// </summary>
		public async Task<string[]> PrepareFileChunks(string[] files, int chunkSize, ProjectMetadata metadata, bool deleteAfterProcessing = false)
		{
			if (files == null || files.Length == 0)
			{
				_logger.LogWarning("No log files provided for chunk preparation.");
				return Array.Empty<string>();
			}

			if (chunkSize <= 0)
			{
				// A size of zero or less falls back to 1000 records per chunk.
				chunkSize = 1000;
			}

			var uploadChunks = new List<string>();

			try
			{
				// Numbering starts at 1 and runs across all files in the call, e.g.
				// app.chunk_00001.pb and app.chunk_00002.pb, then other.chunk_00003.pb.
				var globalChunkIndex = 0;

				// One buffer is reused for all files. It is flushed at the end of each file, so no
				// chunk mixes records from two sources.
				var lineBuffer = new List<LogRecord>(chunkSize);

				foreach (var file in files)
				{
					try
					{
						var fileNamePrefix = Path.GetFileNameWithoutExtension(file);
						// Drawn once per source file and shared by all its records; its first 16
						// hex characters also become the span ID.
						var traceId = GenerateTraceId();

						if (!File.Exists(file))
						{
							// Log file does not exist, could have been deleted in the meantime, no action needed.
							_logger.LogDebug("Skipping non-existing file {File}", file);
							continue;
						}

						_logger.LogDebug("Processing file {File}", file);

						var baseStream = File.Open(
							file,
							FileMode.Open,
							FileAccess.Read,
							FileShare.Read);
						Stream effectiveStream = baseStream;

						try
						{
							if (file.EndsWith(".gz", StringComparison.OrdinalIgnoreCase))
							{
								// Files ending in .gz are decompressed as they are read, and
								// disposing the GZipStream also closes baseStream.
								effectiveStream = new GZipStream(baseStream, CompressionMode.Decompress, leaveOpen: false);
							}

							using var reader = new StreamReader(effectiveStream);
							{
								string? line;
								while ((line = await reader.ReadLineAsync().ConfigureAwait(false)) != null)
								{
									if (!string.IsNullOrWhiteSpace(line))
									{
										// The nanosecond fields are built from milliseconds, so
										// 1539440891586 ms becomes 1539440891586000000 and any
										// sub-millisecond digits are dropped.
										var ts = ExtractTimestamp(line) ?? DateTimeOffset.UtcNow;
										var severityNumber = ExtractSeverityNumber(line);
										lineBuffer.Add(new LogRecord
										{
											TimeUnixNano = (ulong)(ts.ToUnixTimeMilliseconds() * 1_000_000L),
											ObservedTimeUnixNano = (ulong)(ts.ToUnixTimeMilliseconds() * 1_000_000L),
											Body = new AnyValue { StringValue = line },
											SeverityNumber = severityNumber,                  // from log
											TraceId = HexToByteString(traceId),
											SpanId = HexToByteString(traceId.Substring(0, 16)),
										});

										// With chunkSize 1000, a 2500-line file yields two chunks
										// here and a third chunk of 500 records after the read
										// loop.
										if (lineBuffer.Count >= chunkSize)
										{
											var idx = Interlocked.Increment(ref globalChunkIndex);
											var fileName = $"{fileNamePrefix}.chunk_{idx:D5}.pb";
											await WriteChunkAsync(lineBuffer, _chunkDir, fileName, metadata).ConfigureAwait(false);
											lineBuffer.Clear();

											uploadChunks.Add(fileName);
										}
									}
								}
							}
						}
						finally
						{
							// Disposes the decompressing wrapper first and then the file stream,
							// whether reading succeeded or not.
							if (!ReferenceEquals(effectiveStream, baseStream))
							{
								effectiveStream.Dispose();
							}
							baseStream.Dispose();
						}

						if (lineBuffer.Count > 0)
						{
							var idx = Interlocked.Increment(ref globalChunkIndex);
							var fileName = $"{fileNamePrefix}.chunk_{idx:D5}.pb";
							await WriteChunkAsync(lineBuffer, _chunkDir, fileName, metadata).ConfigureAwait(false);
							lineBuffer.Clear();

							uploadChunks.Add(fileName);
						}

						// Optionally delete only this file
						if (deleteAfterProcessing)
						{
							try
							{
								// Runs only after all of the file's chunks are written, so a file
								// whose processing throws part-way is kept.
								File.Delete(file);
								_logger.LogDebug("Deleted processed file {File}", file);
							}
							catch (Exception ex)
							{
								_logger.LogWarning(ex, "Failed to delete file {File}", file);
							}
						}
					}
					catch (Exception exFile)
					{
						// Dont fail the whole process if one file fails, continue with the rest
						_logger.LogWarning(exFile, "Error processing file {File}", file);
						// The kept source file is read again next run, so its unwritten records
						// must not go into the next file's chunk.
						lineBuffer.Clear();
					}
				}

				_logger.LogDebug("Chunk preparation completed. Total chunks: {Count}", globalChunkIndex);

			}
			catch (Exception ex)
			{
				_logger.LogError(ex, "Unhandled error in PrepareFileChunks");
			}

			return uploadChunks.ToArray();
		}

		/// <summary>
		/// Waits for the inner uploader's semaphore if a timer batch is already running.
		/// </summary>
		public async Task ProcessFileChunks(int maxRetries = 3, TimeSpan? retryDelay = null, bool pauseAware = false)
		{
			await _httpUploader.ProcessFileChunks(maxRetries, retryDelay, pauseAware);
		}

		public void Dispose()
		{
			// Disposing the inner uploader also stops its timer.
			_httpUploader?.Dispose();
		}
	}

	/// <summary>
	/// A value type, so each call receives its own copy. WriteChunkAsync reads only some of these
	/// fields and sends null ones as "null".
	/// </summary>
	public struct ProjectMetadata
	{
		public string? ProductTitle { get; set; }
		public string? ProductSubTitle { get; set; }
		public string? ApplicationVersion { get; set; }
		public string? AppStoreVersion { get; set; }
		public string? AppId { get; set; }
		public string? Platform { get; set; }
		public string? DeviceId { get; set; }
		public string? DeviceName { get; set; }
		public string? DeviceModel { get; set; }
		public string? OsVersion { get; set; }
		public string? ProjectVersion { get; set; }
		public string? OrganizationId { get; set; }
		public string? GenDateContents { get; set; }
		public string? WwwVersionContents { get; set; }
		public string? PackageVersionContents { get; set; }
	}
}
