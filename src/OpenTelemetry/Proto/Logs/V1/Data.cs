/*
 * Defines two protobuf message classes for OpenTelemetry log data: ResourceLogs holds an optional
 * Resource, a list of ScopeLogs and a schema URL, and each ScopeLogs holds an optional
 * InstrumentationScope, a list of LogRecord and its own schema URL. Reading goes through Parser or
 * MergeFrom(CodedInputStream), which hand off to InternalMergeFrom to dispatch on each wire tag.
 * Writing goes through WriteTo into InternalWriteTo, and CalculateSize applies the same presence
 * tests so the computed size matches the bytes written. Fields with unrecognized tags are kept in
 * _unknownFields and written back out, so a read-then-write round trip keeps them.
 */
#pragma warning disable 1591, 0612, 3021, 8981
#region Designer generated code

using pb = global::Google.Protobuf;
using pbc = global::Google.Protobuf.Collections;
using pbr = global::Google.Protobuf.Reflection;
using scg = global::System.Collections.Generic;
namespace OpenTelemetry.Proto.Logs.V1 {

  #region Messages
  /// <summary>
  /// A collection of ScopeLogs from a Resource.
  /// </summary>
  [global::System.Diagnostics.DebuggerDisplayAttribute("{ToString(),nq}")]
  public sealed class ResourceLogs : pb::IMessage<ResourceLogs>
      , global::System.IEquatable<ResourceLogs>, pb::IDeepCloneable<ResourceLogs>, pb::IBufferMessage {
    /// <summary>
    /// The shared parser creates each instance through the parameterless constructor and then
    /// merges wire data into it, so parsing always starts from default field values.
    /// </summary>
    private static readonly pb::MessageParser<ResourceLogs> _parser = new pb::MessageParser<ResourceLogs>(() => new ResourceLogs());
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public static pb::MessageParser<ResourceLogs> Parser { get { return _parser; } }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public static pbr::MessageDescriptor Descriptor {
      // Index 1 picks this message's descriptor from LogsReflection; it must match the message's
      // position in that descriptor, and ScopeLogs uses 2.
      get { return global::OpenTelemetry.Proto.Logs.V1.LogsReflection.Descriptor.MessageTypes[1]; }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    pbr::MessageDescriptor pb::IMessage.Descriptor {
      get { return Descriptor; }
    }

    /// <summary>
    /// Holds fields read from the wire whose tags this class does not handle; it stays null until
    /// one is seen, and it is then written, sized, hashed, compared and merged like a declared
    /// field.
    /// </summary>
    private pb::UnknownFieldSet _unknownFields;

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public ResourceLogs() {
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public ResourceLogs(ResourceLogs other) : this() {
      // The Resource sub-message and the list are cloned, so edits to the copy leave the source
      // unchanged; the string is shared because .NET strings are immutable.
      resource_ = other.resource_ != null ? other.resource_.Clone() : null;
      scopeLogs_ = other.scopeLogs_.Clone();
      schemaUrl_ = other.schemaUrl_;
      _unknownFields = pb::UnknownFieldSet.Clone(other._unknownFields);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public ResourceLogs Clone() {
      return new ResourceLogs(this);
    }

    /// <summary>Field number for the "resource" field.</summary>
    public const int ResourceFieldNumber = 1;
    /// <summary>
    /// Null means the resource is absent; serialization, sizing and hashing test this field for
    /// null, and a null resource is simply not written.
    /// </summary>
    private global::OpenTelemetry.Proto.Resource.V1.Resource resource_;
    /// <summary>
    /// The resource for the logs in this message.
    /// If this field is not set then no resource info is known.
    /// </summary>
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public global::OpenTelemetry.Proto.Resource.V1.Resource Resource {
      get { return resource_; }
      set {
        resource_ = value;
      }
    }

    /// <summary>Field number for the "scope_logs" field.</summary>
    public const int ScopeLogsFieldNumber = 2;
    /// <summary>
    /// 18 is the full wire tag for field 2 with wire type 2 (length-delimited): (2 &lt;&lt; 3) | 2
    /// = 18; the codec writes this tag before every list element.
    /// </summary>
    private static readonly pb::FieldCodec<global::OpenTelemetry.Proto.Logs.V1.ScopeLogs> _repeated_scopeLogs_codec
        = pb::FieldCodec.ForMessage(18, global::OpenTelemetry.Proto.Logs.V1.ScopeLogs.Parser);
    /// <summary>
    /// Readonly and exposed without a setter, so callers change the list in place; it is never
    /// null.
    /// </summary>
    private readonly pbc::RepeatedField<global::OpenTelemetry.Proto.Logs.V1.ScopeLogs> scopeLogs_ = new pbc::RepeatedField<global::OpenTelemetry.Proto.Logs.V1.ScopeLogs>();
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public pbc::RepeatedField<global::OpenTelemetry.Proto.Logs.V1.ScopeLogs> ScopeLogs {
      get { return scopeLogs_; }
    }

    /// <summary>Field number for the "schema_url" field.</summary>
    public const int SchemaUrlFieldNumber = 3;
    /// <summary>
    /// An empty string counts as unset: it is not written, not hashed, and merging does not copy it
    /// over a set value.
    /// </summary>
    private string schemaUrl_ = "";
    /// <summary>
    /// This schema_url applies to the data in the "resource" field. It does not apply
    /// to the data in the "scope_logs" field which have their own schema_url field.
    /// </summary>
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public string SchemaUrl {
      get { return schemaUrl_; }
      set {
        // CheckNotNull rejects null, so an empty string is the way to clear the value.
        schemaUrl_ = pb::ProtoPreconditions.CheckNotNull(value, "value");
      }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public override bool Equals(object other) {
      return Equals(other as ResourceLogs);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public bool Equals(ResourceLogs other) {
      if (ReferenceEquals(other, null)) {
        return false;
      }
      if (ReferenceEquals(other, this)) {
        return true;
      }
      // object.Equals counts two null resources as equal and exactly one null as unequal before it
      // calls the Resource's own Equals.
      if (!object.Equals(Resource, other.Resource)) return false;
      // List equality compares elements pairwise in order, so the same entries in a different
      // order make the messages unequal.
      if(!scopeLogs_.Equals(other.scopeLogs_)) return false;
      if (SchemaUrl != other.SchemaUrl) return false;
      return Equals(_unknownFields, other._unknownFields);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public override int GetHashCode() {
      // Each present field is XOR-ed into a seed of 1; an absent resource and an empty schema URL
      // add nothing, in line with Equals.
      int hash = 1;
      if (resource_ != null) hash ^= Resource.GetHashCode();
      hash ^= scopeLogs_.GetHashCode();
      if (SchemaUrl.Length != 0) hash ^= SchemaUrl.GetHashCode();
      if (_unknownFields != null) {
        hash ^= _unknownFields.GetHashCode();
      }
      return hash;
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public override string ToString() {
      // Produces a JSON diagnostic form, which the DebuggerDisplay attribute on the class also
      // shows.
      return pb::JsonFormatter.ToDiagnosticString(this);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public void WriteTo(pb::CodedOutputStream output) {
      // WriteRawMessage sends the buffer-based write to InternalWriteTo below.
      output.WriteRawMessage(this);
    }
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    void pb::IBufferMessage.InternalWriteTo(ref pb::WriteContext output) {
      if (resource_ != null) {
        // Tag 10 = (1 << 3) | 2, field 1 length-delimited; WriteMessage then writes the
        // sub-message's length prefix followed by its bytes.
        output.WriteRawTag(10);
        output.WriteMessage(Resource);
      }
      // Each ScopeLogs entry is written with its own tag 18 and length prefix; an empty list
      // writes nothing.
      scopeLogs_.WriteTo(ref output, _repeated_scopeLogs_codec);
      if (SchemaUrl.Length != 0) {
        // Tag 26 = (3 << 3) | 2 for field 3; fields go out in field-number order, with unknown
        // fields appended last.
        output.WriteRawTag(26);
        output.WriteString(SchemaUrl);
      }
      if (_unknownFields != null) {
        _unknownFields.WriteTo(ref output);
      }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public int CalculateSize() {
      int size = 0;
      if (resource_ != null) {
        // The 1 counts the one-byte tag; ComputeMessageSize adds the length prefix and the body,
        // so an empty Resource counts 1 + 1 + 0 = 2 bytes.
        size += 1 + pb::CodedOutputStream.ComputeMessageSize(Resource);
      }
      size += scopeLogs_.CalculateSize(_repeated_scopeLogs_codec);
      if (SchemaUrl.Length != 0) {
        // For example, SchemaUrl "abc" counts 1 tag byte + 1 length byte + 3 characters = 5 bytes.
        size += 1 + pb::CodedOutputStream.ComputeStringSize(SchemaUrl);
      }
      if (_unknownFields != null) {
        size += _unknownFields.CalculateSize();
      }
      return size;
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public void MergeFrom(ResourceLogs other) {
      // A null source leaves this message unchanged instead of throwing.
      if (other == null) {
        return;
      }
      // A set source resource is merged field by field into the existing one, which is created
      // first if absent, rather than replacing it.
      if (other.resource_ != null) {
        if (resource_ == null) {
          Resource = new global::OpenTelemetry.Proto.Resource.V1.Resource();
        }
        Resource.MergeFrom(other.Resource);
      }
      // Source entries are added after the existing ones, so merging twice doubles them.
      scopeLogs_.Add(other.scopeLogs_);
      // Only a non-empty source URL overwrites, so merging a message that never set it keeps the
      // current value.
      if (other.SchemaUrl.Length != 0) {
        SchemaUrl = other.SchemaUrl;
      }
      _unknownFields = pb::UnknownFieldSet.MergeFrom(_unknownFields, other._unknownFields);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public void MergeFrom(pb::CodedInputStream input) {
      // Fields already set are not cleared first; incoming data merges into them by the rules in
      // InternalMergeFrom.
      input.ReadRawMessage(this);
    }
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    void pb::IBufferMessage.InternalMergeFrom(ref pb::ParseContext input) {
      uint tag;
      // ReadTag returns 0 at the end of the input or the current message limit, which ends the
      // loop.
      while ((tag = input.ReadTag()) != 0) {
        // Wire type 4 is end-group; it stops reading this message and returns control to the
        // enclosing reader.
        if ((tag & 7) == 4) {
          // Abort on any end group tag.
          return;
        }
        switch(tag) {
          default:
            // Any tag not matched below, including a known field number sent with an unexpected
            // wire type, is kept in the unknown-field set.
            _unknownFields = pb::UnknownFieldSet.MergeFieldFrom(_unknownFields, ref input);
            break;
          case 10: {
            // If tag 10 occurs more than once, later occurrences merge into the same Resource
            // instead of replacing it.
            if (resource_ == null) {
              Resource = new global::OpenTelemetry.Proto.Resource.V1.Resource();
            }
            input.ReadMessage(Resource);
            break;
          }
          case 18: {
            // Parsed entries are appended, so entries for this field spread through the input
            // accumulate in the order read.
            scopeLogs_.AddEntriesFrom(ref input, _repeated_scopeLogs_codec);
            break;
          }
          case 26: {
            // If the string field occurs more than once, the last value read wins.
            SchemaUrl = input.ReadString();
            break;
          }
        }
      }
    }
  }

  /// <summary>
  /// A collection of Logs produced by a Scope.
  /// </summary>
  [global::System.Diagnostics.DebuggerDisplayAttribute("{ToString(),nq}")]
  public sealed class ScopeLogs : pb::IMessage<ScopeLogs>
      , global::System.IEquatable<ScopeLogs>, pb::IDeepCloneable<ScopeLogs>, pb::IBufferMessage {
    /// <summary>
    /// Parsing fills a fresh default ScopeLogs, the same way as ResourceLogs above.
    /// </summary>
    private static readonly pb::MessageParser<ScopeLogs> _parser = new pb::MessageParser<ScopeLogs>(() => new ScopeLogs());
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public static pb::MessageParser<ScopeLogs> Parser { get { return _parser; } }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public static pbr::MessageDescriptor Descriptor {
      // Index 2 among LogsReflection's message types; reordering messages there would point this
      // at a different message.
      get { return global::OpenTelemetry.Proto.Logs.V1.LogsReflection.Descriptor.MessageTypes[2]; }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    pbr::MessageDescriptor pb::IMessage.Descriptor {
      get { return Descriptor; }
    }

    /// <summary>
    /// Null until an unrecognized tag is read; it then travels with the message through writing,
    /// sizing, equality and merging.
    /// </summary>
    private pb::UnknownFieldSet _unknownFields;

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public ScopeLogs() {
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public ScopeLogs(ScopeLogs other) : this() {
      // Deep copy: the scope and the LogRecord list are cloned, while the immutable URL string is
      // shared.
      scope_ = other.scope_ != null ? other.scope_.Clone() : null;
      logRecords_ = other.logRecords_.Clone();
      schemaUrl_ = other.schemaUrl_;
      _unknownFields = pb::UnknownFieldSet.Clone(other._unknownFields);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public ScopeLogs Clone() {
      return new ScopeLogs(this);
    }

    /// <summary>Field number for the "scope" field.</summary>
    public const int ScopeFieldNumber = 1;
    /// <summary>
    /// Null means no scope was set; the getter returns null rather than an empty
    /// InstrumentationScope.
    /// </summary>
    private global::OpenTelemetry.Proto.Common.V1.InstrumentationScope scope_;
    /// <summary>
    /// The instrumentation scope information for the logs in this message.
    /// Semantically when InstrumentationScope isn't set, it is equivalent with
    /// an empty instrumentation scope name (unknown).
    /// </summary>
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public global::OpenTelemetry.Proto.Common.V1.InstrumentationScope Scope {
      get { return scope_; }
      set {
        scope_ = value;
      }
    }

    /// <summary>Field number for the "log_records" field.</summary>
    public const int LogRecordsFieldNumber = 2;
    /// <summary>
    /// Tag 18 again, (2 &lt;&lt; 3) | 2: each LogRecord becomes its own tagged, length-prefixed
    /// entry on the wire.
    /// </summary>
    private static readonly pb::FieldCodec<global::OpenTelemetry.Proto.Logs.V1.LogRecord> _repeated_logRecords_codec
        = pb::FieldCodec.ForMessage(18, global::OpenTelemetry.Proto.Logs.V1.LogRecord.Parser);
    /// <summary>
    /// Never null and has no setter; callers add or remove LogRecord entries on this instance.
    /// </summary>
    private readonly pbc::RepeatedField<global::OpenTelemetry.Proto.Logs.V1.LogRecord> logRecords_ = new pbc::RepeatedField<global::OpenTelemetry.Proto.Logs.V1.LogRecord>();
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public pbc::RepeatedField<global::OpenTelemetry.Proto.Logs.V1.LogRecord> LogRecords {
      get { return logRecords_; }
    }

    /// <summary>Field number for the "schema_url" field.</summary>
    public const int SchemaUrlFieldNumber = 3;
    /// <summary>
    /// The default "" counts as unset for writing, sizing, hashing and merging.
    /// </summary>
    private string schemaUrl_ = "";
    /// <summary>
    /// This schema_url applies to all logs in the "logs" field.
    /// </summary>
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public string SchemaUrl {
      get { return schemaUrl_; }
      set {
        // Null is refused here as well; assign "" to clear.
        schemaUrl_ = pb::ProtoPreconditions.CheckNotNull(value, "value");
      }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public override bool Equals(object other) {
      return Equals(other as ScopeLogs);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public bool Equals(ScopeLogs other) {
      if (ReferenceEquals(other, null)) {
        return false;
      }
      if (ReferenceEquals(other, this)) {
        return true;
      }
      // Scope compares by value with null-tolerant object.Equals, then records in order, then the
      // URL, then unknown fields.
      if (!object.Equals(Scope, other.Scope)) return false;
      if(!logRecords_.Equals(other.logRecords_)) return false;
      if (SchemaUrl != other.SchemaUrl) return false;
      return Equals(_unknownFields, other._unknownFields);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public override int GetHashCode() {
      // The hash skips a null scope and an empty URL, matching the presence rules used when
      // writing.
      int hash = 1;
      if (scope_ != null) hash ^= Scope.GetHashCode();
      hash ^= logRecords_.GetHashCode();
      if (SchemaUrl.Length != 0) hash ^= SchemaUrl.GetHashCode();
      if (_unknownFields != null) {
        hash ^= _unknownFields.GetHashCode();
      }
      return hash;
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public override string ToString() {
      return pb::JsonFormatter.ToDiagnosticString(this);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public void WriteTo(pb::CodedOutputStream output) {
      output.WriteRawMessage(this);
    }
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    void pb::IBufferMessage.InternalWriteTo(ref pb::WriteContext output) {
      if (scope_ != null) {
        // Field 1 with tag 10 is written only when a scope is set.
        output.WriteRawTag(10);
        output.WriteMessage(Scope);
      }
      // Each LogRecord is written with tag 18; an empty list contributes no bytes.
      logRecords_.WriteTo(ref output, _repeated_logRecords_codec);
      if (SchemaUrl.Length != 0) {
        output.WriteRawTag(26);
        output.WriteString(SchemaUrl);
      }
      if (_unknownFields != null) {
        _unknownFields.WriteTo(ref output);
      }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public int CalculateSize() {
      int size = 0;
      if (scope_ != null) {
        // Mirrors InternalWriteTo field by field; if the two drift apart, the length prefixes
        // written for this message will be wrong.
        size += 1 + pb::CodedOutputStream.ComputeMessageSize(Scope);
      }
      size += logRecords_.CalculateSize(_repeated_logRecords_codec);
      if (SchemaUrl.Length != 0) {
        size += 1 + pb::CodedOutputStream.ComputeStringSize(SchemaUrl);
      }
      if (_unknownFields != null) {
        size += _unknownFields.CalculateSize();
      }
      return size;
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public void MergeFrom(ScopeLogs other) {
      if (other == null) {
        return;
      }
      // The incoming scope is merged into the current one, created on demand, so fields set only
      // on this side survive.
      if (other.scope_ != null) {
        if (scope_ == null) {
          Scope = new global::OpenTelemetry.Proto.Common.V1.InstrumentationScope();
        }
        Scope.MergeFrom(other.Scope);
      }
      // Incoming records are appended after the existing ones; duplicates are not removed.
      logRecords_.Add(other.logRecords_);
      if (other.SchemaUrl.Length != 0) {
        SchemaUrl = other.SchemaUrl;
      }
      _unknownFields = pb::UnknownFieldSet.MergeFrom(_unknownFields, other._unknownFields);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public void MergeFrom(pb::CodedInputStream input) {
      input.ReadRawMessage(this);
    }
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    void pb::IBufferMessage.InternalMergeFrom(ref pb::ParseContext input) {
      uint tag;
      while ((tag = input.ReadTag()) != 0) {
        // An end-group tag ends this message's read early.
        if ((tag & 7) == 4) {
          // Abort on any end group tag.
          return;
        }
        switch(tag) {
          default:
            // Unhandled tags are stored rather than dropped, so they are written out again later.
            _unknownFields = pb::UnknownFieldSet.MergeFieldFrom(_unknownFields, ref input);
            break;
          case 10: {
            // A repeated tag 10 merges into the existing scope.
            if (scope_ == null) {
              Scope = new global::OpenTelemetry.Proto.Common.V1.InstrumentationScope();
            }
            input.ReadMessage(Scope);
            break;
          }
          case 18: {
            // Records read here are appended in input order.
            logRecords_.AddEntriesFrom(ref input, _repeated_logRecords_codec);
            break;
          }
          case 26: {
            // The last schema_url read replaces any earlier one.
            SchemaUrl = input.ReadString();
            break;
          }
        }
      }
    }
  }
  #endregion
}

#endregion Designer generated code
