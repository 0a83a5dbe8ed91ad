/*
 * Builds the protobuf file descriptor for the profiles collector export service once per process.
 * The static constructor decodes an embedded serialized descriptor and passes it to
 * FileDescriptor.FromGeneratedCode, together with the profiles data descriptor it depends on and
 * the CLR types for the request, response and partial-success messages. Descriptor then returns
 * the built result.
 */
#pragma warning disable 1591, 0612, 3021, 8981
#region Designer generated code

using pb = global::Google.Protobuf;
using pbc = global::Google.Protobuf.Collections;
using pbr = global::Google.Protobuf.Reflection;
using scg = global::System.Collections.Generic;
namespace OpenTelemetry.Proto.Collector.Profiles.V1Development {

  /// <summary>Holder for reflection information generated from opentelemetry/proto/collector/profiles/v1development/profiles_service.proto</summary>
  public static partial class ProfilesServiceReflection {

    #region Descriptor
    /// <summary>
    /// Assigned only in the static constructor, which the runtime completes before any access to
    /// Descriptor, so readers never see it unset.
    /// </summary>
    private static pbr::FileDescriptor descriptor;

    /// <summary>
    /// The first access triggers the static constructor, so reading this is the only setup a caller
    /// needs.
    /// </summary>
    public static pbr::FileDescriptor Descriptor {
      get { return descriptor; }
    }

    /// <summary>
    /// The runtime runs this once per process and serializes concurrent first accesses.
    /// </summary>
    static ProfilesServiceReflection() {
      // The concatenated pieces form a single base64 payload holding the serialized descriptor, so
      // it must stay byte-exact; any edit makes decoding or descriptor building fail at type
      // initialization.
      byte[] descriptorData = global::System.Convert.FromBase64String(
          string.Concat(
            "CktvcGVudGVsZW1ldHJ5L3Byb3RvL2NvbGxlY3Rvci9wcm9maWxlcy92MWRl",
            "dmVsb3BtZW50L3Byb2ZpbGVzX3NlcnZpY2UucHJvdG8SNG9wZW50ZWxlbWV0",
            "cnkucHJvdG8uY29sbGVjdG9yLnByb2ZpbGVzLnYxZGV2ZWxvcG1lbnQaOW9w",
            "ZW50ZWxlbWV0cnkvcHJvdG8vcHJvZmlsZXMvdjFkZXZlbG9wbWVudC9wcm9m",
            "aWxlcy5wcm90byLLAQocRXhwb3J0UHJvZmlsZXNTZXJ2aWNlUmVxdWVzdBJX",
            "ChFyZXNvdXJjZV9wcm9maWxlcxgBIAMoCzI8Lm9wZW50ZWxlbWV0cnkucHJv",
            "dG8ucHJvZmlsZXMudjFkZXZlbG9wbWVudC5SZXNvdXJjZVByb2ZpbGVzElIK",
            "CmRpY3Rpb25hcnkYAiABKAsyPi5vcGVudGVsZW1ldHJ5LnByb3RvLnByb2Zp",
            "bGVzLnYxZGV2ZWxvcG1lbnQuUHJvZmlsZXNEaWN0aW9uYXJ5IowBCh1FeHBv",
            "cnRQcm9maWxlc1NlcnZpY2VSZXNwb25zZRJrCg9wYXJ0aWFsX3N1Y2Nlc3MY",
            "ASABKAsyUi5vcGVudGVsZW1ldHJ5LnByb3RvLmNvbGxlY3Rvci5wcm9maWxl",
            "cy52MWRldmVsb3BtZW50LkV4cG9ydFByb2ZpbGVzUGFydGlhbFN1Y2Nlc3Mi",
            "UAocRXhwb3J0UHJvZmlsZXNQYXJ0aWFsU3VjY2VzcxIZChFyZWplY3RlZF9w",
            "cm9maWxlcxgBIAEoAxIVCg1lcnJvcl9tZXNzYWdlGAIgASgJMscBCg9Qcm9m",
            "aWxlc1NlcnZpY2USswEKBkV4cG9ydBJSLm9wZW50ZWxlbWV0cnkucHJvdG8u",
            "Y29sbGVjdG9yLnByb2ZpbGVzLnYxZGV2ZWxvcG1lbnQuRXhwb3J0UHJvZmls",
            "ZXNTZXJ2aWNlUmVxdWVzdBpTLm9wZW50ZWxlbWV0cnkucHJvdG8uY29sbGVj",
            "dG9yLnByb2ZpbGVzLnYxZGV2ZWxvcG1lbnQuRXhwb3J0UHJvZmlsZXNTZXJ2",
            "aWNlUmVzcG9uc2UiAELJAQo3aW8ub3BlbnRlbGVtZXRyeS5wcm90by5jb2xs",
            "ZWN0b3IucHJvZmlsZXMudjFkZXZlbG9wbWVudEIUUHJvZmlsZXNTZXJ2aWNl",
            "UHJvdG9QAVo/Z28ub3BlbnRlbGVtZXRyeS5pby9wcm90by9vdGxwL2NvbGxl",
            "Y3Rvci9wcm9maWxlcy92MWRldmVsb3BtZW50qgI0T3BlblRlbGVtZXRyeS5Q",
            "cm90by5Db2xsZWN0b3IuUHJvZmlsZXMuVjFEZXZlbG9wbWVudGIGcHJvdG8z"));
      // The dependency is the profiles data descriptor, and reading it first builds that
      // descriptor. The two nulls mean no enums or extensions at file level. The three message
      // entries must follow the descriptor's message order, and each name array must follow that
      // message's field order.
      descriptor = pbr::FileDescriptor.FromGeneratedCode(descriptorData,
          new pbr::FileDescriptor[] { global::OpenTelemetry.Proto.Profiles.V1Development.ProfilesReflection.Descriptor, },
          new pbr::GeneratedClrTypeInfo(null, null, new pbr::GeneratedClrTypeInfo[] {
            new pbr::GeneratedClrTypeInfo(typeof(global::OpenTelemetry.Proto.Collector.Profiles.V1Development.ExportProfilesServiceRequest), global::OpenTelemetry.Proto.Collector.Profiles.V1Development.ExportProfilesServiceRequest.Parser, new[]{ "ResourceProfiles", "Dictionary" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::OpenTelemetry.Proto.Collector.Profiles.V1Development.ExportProfilesServiceResponse), global::OpenTelemetry.Proto.Collector.Profiles.V1Development.ExportProfilesServiceResponse.Parser, new[]{ "PartialSuccess" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::OpenTelemetry.Proto.Collector.Profiles.V1Development.ExportProfilesPartialSuccess), global::OpenTelemetry.Proto.Collector.Profiles.V1Development.ExportProfilesPartialSuccess.Parser, new[]{ "RejectedProfiles", "ErrorMessage" }, null, null, null, null)
          }));
    }
    #endregion
  }
}

#endregion Designer generated code
