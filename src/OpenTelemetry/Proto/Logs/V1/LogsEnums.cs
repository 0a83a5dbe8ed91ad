using Google.Protobuf;
using Google.Protobuf.Collections;
using Google.Protobuf.Reflection;
using pb = global::Google.Protobuf;
using pbc = global::Google.Protobuf.Collections;
using pbr = global::Google.Protobuf.Reflection;
using scg = global::System.Collections.Generic;
namespace OpenTelemetry.Proto.Logs.V1 {
  #region Enums
  /// <summary>
  /// Defines the severity of a log record.
  /// </summary>
  public enum SeverityNumber {
    /// <summary>
    /// The numbers rise with severity in groups of four: Trace 1-4, Debug 5-8, Info 9-12, Warn
    /// 13-16, Error 17-20, Fatal 21-24. For example Warn3 is 15. Comparing numbers therefore orders
    /// severities, and Unspecified 0 ranks below all of them.
    /// </summary>
    [pbr::OriginalName("SEVERITY_NUMBER_UNSPECIFIED")] Unspecified = 0,
    [pbr::OriginalName("SEVERITY_NUMBER_TRACE")] Trace = 1,
    [pbr::OriginalName("SEVERITY_NUMBER_TRACE2")] Trace2 = 2,
    [pbr::OriginalName("SEVERITY_NUMBER_TRACE3")] Trace3 = 3,
    [pbr::OriginalName("SEVERITY_NUMBER_TRACE4")] Trace4 = 4,
    [pbr::OriginalName("SEVERITY_NUMBER_DEBUG")] Debug = 5,
    [pbr::OriginalName("SEVERITY_NUMBER_DEBUG2")] Debug2 = 6,
    [pbr::OriginalName("SEVERITY_NUMBER_DEBUG3")] Debug3 = 7,
    [pbr::OriginalName("SEVERITY_NUMBER_DEBUG4")] Debug4 = 8,
    [pbr::OriginalName("SEVERITY_NUMBER_INFO")] Info = 9,
    [pbr::OriginalName("SEVERITY_NUMBER_INFO2")] Info2 = 10,
    [pbr::OriginalName("SEVERITY_NUMBER_INFO3")] Info3 = 11,
    [pbr::OriginalName("SEVERITY_NUMBER_INFO4")] Info4 = 12,
    [pbr::OriginalName("SEVERITY_NUMBER_WARN")] Warn = 13,
    [pbr::OriginalName("SEVERITY_NUMBER_WARN2")] Warn2 = 14,
    [pbr::OriginalName("SEVERITY_NUMBER_WARN3")] Warn3 = 15,
    [pbr::OriginalName("SEVERITY_NUMBER_WARN4")] Warn4 = 16,
    [pbr::OriginalName("SEVERITY_NUMBER_ERROR")] Error = 17,
    [pbr::OriginalName("SEVERITY_NUMBER_ERROR2")] Error2 = 18,
    [pbr::OriginalName("SEVERITY_NUMBER_ERROR3")] Error3 = 19,
    [pbr::OriginalName("SEVERITY_NUMBER_ERROR4")] Error4 = 20,
    [pbr::OriginalName("SEVERITY_NUMBER_FATAL")] Fatal = 21,
    [pbr::OriginalName("SEVERITY_NUMBER_FATAL2")] Fatal2 = 22,
    [pbr::OriginalName("SEVERITY_NUMBER_FATAL3")] Fatal3 = 23,
    [pbr::OriginalName("SEVERITY_NUMBER_FATAL4")] Fatal4 = 24,
  }

  /// <summary>
  /// Masks for LogRecord flags. As per OTLP 1.8.0 (https://github.com/open-telemetry/opentelemetry-proto/blob/v1.8.0/opentelemetry/proto/logs/v1/logs.proto#L188)
  /// </summary>
  public enum LogRecordFlags {
    /// <summary>
    /// The zero value for the enum. Should not be used for comparisons.
    /// Instead use bitwise "and" with the appropriate mask as shown above.
    /// </summary>
    [pbr::OriginalName("LOG_RECORD_FLAGS_DO_NOT_USE")] DoNotUse = 0,
    /// <summary>
    /// Bits 0-7 are used for trace flags.
    /// </summary>
    [pbr::OriginalName("LOG_RECORD_FLAGS_TRACE_FLAGS_MASK")] TraceFlagsMask = 255,
  }

  #endregion
}
