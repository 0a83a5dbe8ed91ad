/*
 * Builds the protobuf file descriptor for the logs collector service once and exposes it through a
 * static property. The static constructor decodes an embedded serialized descriptor and links it
 * to the logs data descriptor it depends on. It also binds three message classes to their parsers
 * and property names, so reflection over those messages works. Any read of Descriptor runs the
 * constructor first.
 */
#pragma warning disable 1591, 0612, 3021, 8981
#region Designer generated code

using pb = global::Google.Protobuf;
using pbc = global::Google.Protobuf.Collections;
using pbr = global::Google.Protobuf.Reflection;
using scg = global::System.Collections.Generic;
namespace OpenTelemetry.Proto.Collector.Logs.V1 {

  /// <summary>Holder for reflection information generated from opentelemetry/proto/collector/logs/v1/logs_service.proto</summary>
  public static class LogsServiceReflection {
    #region Descriptor
    /// <summary>File descriptor for opentelemetry/proto/collector/logs/v1/logs_service.proto</summary>
    public static pbr::FileDescriptor Descriptor {
      // The static constructor has already run by the time this getter executes, so the value
      // returned is the built descriptor.
      get { return descriptor; }
    }
    /// <summary>
    /// Only the static constructor writes this field.
    /// </summary>
    private static pbr::FileDescriptor descriptor;

    /// <summary>
    /// Runs once, before the first use of any static member; if decoding or building throws, every
    /// later access to the class fails with a type initialization error.
    /// </summary>
    static LogsServiceReflection() {
      // The pieces are joined in order into one Base64 text, so any reordered or edited piece
      // corrupts the descriptor bytes.
      byte[] descriptorData = global::System.Convert.FromBase64String(
          string.Concat(
            "CjhvcGVudGVsZW1ldHJ5L3Byb3RvL2NvbGxlY3Rvci9sb2dzL3YxL2xvZ3Nf",
            "c2VydmljZS5wcm90bxIlb3BlbnRlbGVtZXRyeS5wcm90by5jb2xsZWN0b3Iu",
            "bG9ncy52MRomb3BlbnRlbGVtZXRyeS9wcm90by9sb2dzL3YxL2xvZ3MucHJv",
            "dG8iXAoYRXhwb3J0TG9nc1NlcnZpY2VSZXF1ZXN0EkAKDXJlc291cmNlX2xv",
            "Z3MYASADKAsyKS5vcGVudGVsZW1ldHJ5LnByb3RvLmxvZ3MudjEuUmVzb3Vy",
            "Y2VMb2dzInUKGUV4cG9ydExvZ3NTZXJ2aWNlUmVzcG9uc2USWAoPcGFydGlh",
            "bF9zdWNjZXNzGAEgASgLMj8ub3BlbnRlbGVtZXRyeS5wcm90by5jb2xsZWN0",
            "b3IubG9ncy52MS5FeHBvcnRMb2dzUGFydGlhbFN1Y2Nlc3MiTwoYRXhwb3J0",
            "TG9nc1BhcnRpYWxTdWNjZXNzEhwKFHJlamVjdGVkX2xvZ19yZWNvcmRzGAEg",
            "ASgDEhUKDWVycm9yX21lc3NhZ2UYAiABKAkynQEKC0xvZ3NTZXJ2aWNlEo0B",
            "CgZFeHBvcnQSPy5vcGVudGVsZW1ldHJ5LnByb3RvLmNvbGxlY3Rvci5sb2dz",
            "LnYxLkV4cG9ydExvZ3NTZXJ2aWNlUmVxdWVzdBpALm9wZW50ZWxlbWV0cnku",
            "cHJvdG8uY29sbGVjdG9yLmxvZ3MudjEuRXhwb3J0TG9nc1NlcnZpY2VSZXNw",
            "b25zZSIAQpgBCihpby5vcGVudGVsZW1ldHJ5LnByb3RvLmNvbGxlY3Rvci5s",
            "b2dzLnYxQhBMb2dzU2VydmljZVByb3RvUAFaMGdvLm9wZW50ZWxlbWV0cnku",
            "aW8vcHJvdG8vb3RscC9jb2xsZWN0b3IvbG9ncy92MaoCJU9wZW5UZWxlbWV0",
            "cnkuUHJvdG8uQ29sbGVjdG9yLkxvZ3MuVjFiBnByb3RvMw=="));
      // Each message entry pairs a class with its parser and property names in descriptor order,
      // and its four nulls mean no oneofs, nested enums, extensions or nested messages.
      descriptor = pbr::FileDescriptor.FromGeneratedCode(descriptorData,
          new pbr::FileDescriptor[] { global::OpenTelemetry.Proto.Logs.V1.LogsReflection.Descriptor, },
          new pbr::GeneratedClrTypeInfo(null, null, new pbr::GeneratedClrTypeInfo[] {
            new pbr::GeneratedClrTypeInfo(typeof(global::OpenTelemetry.Proto.Collector.Logs.V1.ExportLogsServiceRequest), global::OpenTelemetry.Proto.Collector.Logs.V1.ExportLogsServiceRequest.Parser, new[]{ "ResourceLogs" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::OpenTelemetry.Proto.Collector.Logs.V1.ExportLogsServiceResponse), global::OpenTelemetry.Proto.Collector.Logs.V1.ExportLogsServiceResponse.Parser, new[]{ "PartialSuccess" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::OpenTelemetry.Proto.Collector.Logs.V1.ExportLogsPartialSuccess), global::OpenTelemetry.Proto.Collector.Logs.V1.ExportLogsPartialSuccess.Parser, new[]{ "RejectedLogRecords", "ErrorMessage" }, null, null, null, null)
          }));
    }
    #endregion

  }
}

#endregion Designer generated code
