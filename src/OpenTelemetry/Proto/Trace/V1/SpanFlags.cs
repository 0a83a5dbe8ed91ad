using Google.Protobuf;
using Google.Protobuf.Collections;
using Google.Protobuf.Reflection;
using pb = global::Google.Protobuf;
using pbc = global::Google.Protobuf.Collections;
using pbr = global::Google.Protobuf.Reflection;
using scg = global::System.Collections.Generic;
namespace OpenTelemetry.Proto.Trace.V1 {
  #region Enums
  /// <summary>
  /// Masks for SpanFlags flags. As per OTLP 1.8.0 (https://github.com/open-telemetry/opentelemetry-proto/blob/v1.8.0/opentelemetry/proto/trace/v1/trace.proto#L409)
  /// </summary>
  public enum SpanFlags {
    /// <summary>
    /// The zero value for the enum. Should not be used for comparisons.
    /// Instead use bitwise "and" with the appropriate mask as shown above.
    /// </summary>
    [pbr::OriginalName("SPAN_FLAGS_DO_NOT_USE")] DoNotUse = 0,
    /// <summary>
    /// Bits 0-7 are used for trace flags.
    /// </summary>
    [pbr::OriginalName("SPAN_FLAGS_TRACE_FLAGS_MASK")] TraceFlagsMask = 255,
    /// <summary>
    /// Bits 8 and 9 are used to indicate that the parent span or link span is remote.
    /// Bit 8 (`HAS_IS_REMOTE`) indicates whether the value is known.
    /// Bit 9 (`IS_REMOTE`) indicates whether the span or link is remote.
    /// </summary>
    [pbr::OriginalName("SPAN_FLAGS_CONTEXT_HAS_IS_REMOTE_MASK")] ContextHasIsRemoteMask = 256,
    /// <summary>
    /// [Optional].
    /// </summary>
    [pbr::OriginalName("SPAN_FLAGS_CONTEXT_IS_REMOTE_MASK")] ContextIsRemoteMask = 512,
  }

  #endregion
}
