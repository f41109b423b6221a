/*
 * Defines three message types that hold byte-string ids, an int version, a byte-string changer id
 * and an optional Timestamp: ModelDetailResponse and EntityDetailResponse carry one id with those
 * change details, and EntityDetailRequest carries one model id plus a list of entity ids. Each
 * type encodes itself in the protobuf wire format through InternalWriteTo, with CalculateSize
 * predicting the same byte count field by field, and decodes through InternalMergeFrom, which
 * reads tags until input ends or an end-group tag appears. Scalar fields still at their defaults
 * (empty bytes, zero, null timestamp) are skipped when writing, sizing and hashing. Tags a type
 * does not recognise are kept in its unknown-field set and written back out after the known
 * fields.
 */
#pragma warning disable 1591, 0612, 3021, 8981
#region Designer generated code

using pb = global::Google.Protobuf;
using pbc = global::Google.Protobuf.Collections;
using pbr = global::Google.Protobuf.Reflection;
using scg = global::System.Collections.Generic;
namespace Zalsavex.Api.V1 {

[global::System.Diagnostics.DebuggerDisplayAttribute("{ToString(),nq}")]
public sealed class ModelDetailResponse : pb::IMessage<ModelDetailResponse>
    , pb::IBufferMessage
{
  /// <summary>
  /// Shared parser whose factory lambda creates an empty instance for each parse; parsing then
  /// fills it through InternalMergeFrom.
  /// </summary>
  private static readonly pb::MessageParser<ModelDetailResponse> _parser = new pb::MessageParser<ModelDetailResponse>(() => new ModelDetailResponse());

  /// <summary>Field number for the "model_id" field.</summary>
  public const int ModelIdFieldNumber = 1;

  /// <summary>
  /// Starts as ByteString.Empty and the setter rejects null, so this is never null and an empty
  /// value means "not set".
  /// </summary>
  private pb::ByteString modelId_ = pb::ByteString.Empty;

  /// <summary>Field number for the "last_changed_version" field.</summary>
  public const int LastChangedVersionFieldNumber = 2;

  /// <summary>
  /// Zero is both the default and the "not set" value, so an explicit zero is never written to the
  /// wire.
  /// </summary>
  private int lastChangedVersion_;

  /// <summary>Field number for the "last_changed_by" field.</summary>
  public const int LastChangedByFieldNumber = 3;

  private pb::ByteString lastChangedBy_ = pb::ByteString.Empty;

  /// <summary>Field number for the "last_changed_at" field.</summary>
  public const int LastChangedAtFieldNumber = 4;

  /// <summary>
  /// Null means the timestamp is absent; unlike the byte fields, null is a legal value here.
  /// </summary>
  private global::Google.Protobuf.WellKnownTypes.Timestamp lastChangedAt_;

  /// <summary>
  /// Stays null until a tag this type does not recognise is parsed or merged in, which is why every
  /// use checks for null first.
  /// </summary>
  private pb::UnknownFieldSet _unknownFields;

  [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
  [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
  public static pb::MessageParser<ModelDetailResponse> Parser { get { return _parser; } }

  [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
  [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
  public static pbr::MessageDescriptor Descriptor {
    // Looks up this message by its position among the top-level messages of the persistence file
    // descriptor; the index must stay in step with the declaration order there.
    get { return global::Zalsavex.Api.V1.PersistenceReflection.Descriptor.MessageTypes[25]; }
  }

  [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
  [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
  pbr::MessageDescriptor pb::IMessage.Descriptor {
    get { return Descriptor; }
  }

  [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
  [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
  public ModelDetailResponse() {
  }

  [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
  [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
  public ModelDetailResponse(ModelDetailResponse other) : this() {
    modelId_ = other.modelId_;
    lastChangedVersion_ = other.lastChangedVersion_;
    lastChangedBy_ = other.lastChangedBy_;
    // ByteString values are immutable and can be shared, but Timestamp is mutable, so it is cloned
    // to keep the copy independent of the source.
    lastChangedAt_ = other.lastChangedAt_ != null ? other.lastChangedAt_.Clone() : null;
    // Unknown fields are cloned as well, so changes to either copy's unknown-field set do not
    // reach the other.
    _unknownFields = pb::UnknownFieldSet.Clone(other._unknownFields);
  }

  [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
  [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
  public ModelDetailResponse Clone() {
    return new ModelDetailResponse(this);
  }

  [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
  [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
  public pb::ByteString ModelId {
    get { return modelId_; }
    set {
      // Throws ArgumentNullException for null; assign ByteString.Empty to clear the id instead.
      modelId_ = pb::ProtoPreconditions.CheckNotNull(value, "value");
    }
  }

  [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
  [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
  public int LastChangedVersion {
    get { return lastChangedVersion_; }
    set {
      lastChangedVersion_ = value;
    }
  }

  [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
  [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
  public pb::ByteString LastChangedBy {
    get { return lastChangedBy_; }
    set {
      lastChangedBy_ = pb::ProtoPreconditions.CheckNotNull(value, "value");
    }
  }

  [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
  [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
  public global::Google.Protobuf.WellKnownTypes.Timestamp LastChangedAt {
    get { return lastChangedAt_; }
    set {
      // No null check: assigning null removes the timestamp, and it will then be omitted from the
      // encoded output.
      lastChangedAt_ = value;
    }
  }

  [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
  [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
  public override bool Equals(object other) {
    return Equals(other as ModelDetailResponse);
  }

  [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
  [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
  public bool Equals(ModelDetailResponse other) {
    // A null argument, or any object of another type passed through Equals(object), counts as
    // unequal.
    if (ReferenceEquals(other, null)) {
      return false;
    }
    if (ReferenceEquals(other, this)) {
      return true;
    }
    // ByteString's == compares contents byte by byte, not references, so two separately parsed ids
    // with the same bytes are equal.
    if (ModelId != other.ModelId) return false;
    if (LastChangedVersion != other.LastChangedVersion) return false;
    if (LastChangedBy != other.LastChangedBy) return false;
    // object.Equals copes with one or both timestamps being null and otherwise uses Timestamp's
    // value equality.
    if (!object.Equals(LastChangedAt, other.LastChangedAt)) return false;
    // Unknown fields take part in equality, so two messages with the same known values but
    // different unrecognised tags are unequal.
    return Equals(_unknownFields, other._unknownFields);
  }

  [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
  [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
  public override int GetHashCode() {
    // Fields at their default values add nothing, so a message with all defaults and no unknown
    // fields hashes to 1; this keeps the hash consistent with Equals.
    int hash = 1;
    if (ModelId.Length != 0) hash ^= ModelId.GetHashCode();
    if (LastChangedVersion != 0) hash ^= LastChangedVersion.GetHashCode();
    if (LastChangedBy.Length != 0) hash ^= LastChangedBy.GetHashCode();
    if (lastChangedAt_ != null) hash ^= LastChangedAt.GetHashCode();
    if (_unknownFields != null) {
      hash ^= _unknownFields.GetHashCode();
    }
    return hash;
  }

  [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
  [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
  public override string ToString() {
    return pb::JsonFormatter.ToDiagnosticString(this);
  }

  [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
  [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
  public void WriteTo(pb::CodedOutputStream output) {
    // Hands off to the buffer-based writer, which calls InternalWriteTo below.
    output.WriteRawMessage(this);
  }
  [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
  [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
  void pb::IBufferMessage.InternalWriteTo(ref pb::WriteContext output) {
    // Tag 10 is field 1 with wire type 2 (length-delimited): (1 << 3) | 2.
    if (ModelId.Length != 0) {
      output.WriteRawTag(10);
      output.WriteBytes(ModelId);
    }
    if (LastChangedVersion != 0) {
      // Tag 16 is field 2 with wire type 0 (varint): (2 << 3) | 0.
      output.WriteRawTag(16);
      output.WriteInt32(LastChangedVersion);
    }
    if (LastChangedBy.Length != 0) {
      // Tag 26 is field 3, length-delimited: (3 << 3) | 2.
      output.WriteRawTag(26);
      output.WriteBytes(LastChangedBy);
    }
    if (lastChangedAt_ != null) {
      // Tag 34 is field 4, length-delimited; WriteMessage writes the nested timestamp's length
      // before its bytes.
      output.WriteRawTag(34);
      output.WriteMessage(LastChangedAt);
    }
    // Unknown fields go last, after the known fields in field-number order, so data from tags this
    // type does not understand survives a parse-and-write round trip.
    if (_unknownFields != null) {
      _unknownFields.WriteTo(ref output);
    }
  }

  [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
  [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
  public int CalculateSize() {
    // Must follow the same conditions as InternalWriteTo, since the writer relies on this count; a
    // field written there but not counted here would give a wrong length prefix when this message
    // is nested in another.
    int size = 0;
    if (ModelId.Length != 0) {
      // The 1 is the one-byte tag; ComputeBytesSize covers the length prefix plus the data, so a
      // 5-byte id adds 1 + 1 + 5 = 7.
      size += 1 + pb::CodedOutputStream.ComputeBytesSize(ModelId);
    }
    if (LastChangedVersion != 0) {
      // Varint size depends on the value: 300 takes 2 bytes, giving 3 with the tag, while a
      // negative int32 always takes 10 bytes, giving 11.
      size += 1 + pb::CodedOutputStream.ComputeInt32Size(LastChangedVersion);
    }
    if (LastChangedBy.Length != 0) {
      size += 1 + pb::CodedOutputStream.ComputeBytesSize(LastChangedBy);
    }
    if (lastChangedAt_ != null) {
      size += 1 + pb::CodedOutputStream.ComputeMessageSize(LastChangedAt);
    }
    if (_unknownFields != null) {
      size += _unknownFields.CalculateSize();
    }
    return size;
  }

  [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
  [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
  public void MergeFrom(ModelDetailResponse other) {
    // Merging from null does nothing and does not throw.
    if (other == null) {
      return;
    }
    // Only values that differ from the default overwrite this message, so a merge can never clear
    // a field back to empty or zero.
    if (other.ModelId.Length != 0) {
      ModelId = other.ModelId;
    }
    if (other.LastChangedVersion != 0) {
      LastChangedVersion = other.LastChangedVersion;
    }
    if (other.LastChangedBy.Length != 0) {
      LastChangedBy = other.LastChangedBy;
    }
    // The timestamp is merged field by field into the existing one rather than replaced, and is
    // created first if this message has none.
    if (other.lastChangedAt_ != null) {
      if (lastChangedAt_ == null) {
        LastChangedAt = new global::Google.Protobuf.WellKnownTypes.Timestamp();
      }
      LastChangedAt.MergeFrom(other.LastChangedAt);
    }
    // Unknown fields from both messages are combined instead of replaced.
    _unknownFields = pb::UnknownFieldSet.MergeFrom(_unknownFields, other._unknownFields);
  }

  [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
  [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
  public void MergeFrom(pb::CodedInputStream input) {
    // Hands off to the buffer-based parser, which calls InternalMergeFrom below, merging into
    // whatever values this instance already holds.
    input.ReadRawMessage(this);
  }
  [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
  [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
  void pb::IBufferMessage.InternalMergeFrom(ref pb::ParseContext input) {
    uint tag;
    // ReadTag returns 0 at the end of the input, which ends the loop.
    while ((tag = input.ReadTag()) != 0) {
      // Wire type 4 marks the end of a group, so parsing stops there and leaves the rest of the
      // input to the enclosing reader.
      if ((tag & 7) == 4) {
        return;
      }
      switch(tag) {
        default:
          // Any tag not matched below, including a known field number sent with an unexpected wire
          // type, is stored as an unknown field instead of causing an error.
          _unknownFields = pb::UnknownFieldSet.MergeFieldFrom(_unknownFields, ref input);
          break;
        case 10: {
          // When the same field appears more than once in the input, the last value read wins.
          ModelId = input.ReadBytes();
          break;
        }
        case 16: {
          LastChangedVersion = input.ReadInt32();
          break;
        }
        case 26: {
          LastChangedBy = input.ReadBytes();
          break;
        }
        case 34: {
          // A repeated field-4 entry merges into the timestamp already read instead of replacing
          // it.
          if (lastChangedAt_ == null) {
            LastChangedAt = new global::Google.Protobuf.WellKnownTypes.Timestamp();
          }
          input.ReadMessage(LastChangedAt);
          break;
        }
      }
    }
  }

}

[global::System.Diagnostics.DebuggerDisplayAttribute("{ToString(),nq}")]
public sealed class EntityDetailRequest : pb::IMessage<EntityDetailRequest>
    , pb::IBufferMessage
{
  /// <summary>
  /// Shared parser that starts each parse from a fresh instance with an empty id list.
  /// </summary>
  private static readonly pb::MessageParser<EntityDetailRequest> _parser = new pb::MessageParser<EntityDetailRequest>(() => new EntityDetailRequest());

  /// <summary>Field number for the "model_id" field.</summary>
  public const int ModelIdFieldNumber = 1;

  private pb::ByteString modelId_ = pb::ByteString.Empty;

  /// <summary>Field number for the "entity_ids" field.</summary>
  public const int EntityIdsFieldNumber = 2;

  /// <summary>
  /// The codec writes each list element with tag 18 (field 2, length-delimited) and its own length
  /// prefix; byte strings cannot be packed, so every element repeats the tag.
  /// </summary>
  private static readonly pb::FieldCodec<pb::ByteString> _repeated_entityIds_codec
      = pb::FieldCodec.ForBytes(18);

  /// <summary>
  /// Read-only, so the list object itself never changes; callers add, remove or clear entries
  /// through EntityIds instead of assigning a new list.
  /// </summary>
  private readonly pbc::RepeatedField<pb::ByteString> entityIds_ = new pbc::RepeatedField<pb::ByteString>();

  private pb::UnknownFieldSet _unknownFields;

  [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
  [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
  public static pb::MessageParser<EntityDetailRequest> Parser { get { return _parser; } }

  [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
  [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
  public static pbr::MessageDescriptor Descriptor {
    get { return global::Zalsavex.Api.V1.PersistenceReflection.Descriptor.MessageTypes[26]; }
  }

  [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
  [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
  pbr::MessageDescriptor pb::IMessage.Descriptor {
    get { return Descriptor; }
  }

  [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
  [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
  public EntityDetailRequest() {
  }

  [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
  [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
  public EntityDetailRequest(EntityDetailRequest other) : this() {
    modelId_ = other.modelId_;
    // The list is cloned, so adding to the copy's ids does not change the source; the ByteString
    // elements are immutable and can be shared.
    entityIds_ = other.entityIds_.Clone();
    _unknownFields = pb::UnknownFieldSet.Clone(other._unknownFields);
  }

  [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
  [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
  public EntityDetailRequest Clone() {
    return new EntityDetailRequest(this);
  }

  [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
  [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
  public pb::ByteString ModelId {
    get { return modelId_; }
    set {
      // Null is rejected with ArgumentNullException; ByteString.Empty clears the model id.
      modelId_ = pb::ProtoPreconditions.CheckNotNull(value, "value");
    }
  }

  [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
  [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
  public pbc::RepeatedField<pb::ByteString> EntityIds {
    // Only a getter is exposed: changes go through the returned list, which this message keeps
    // owning.
    get { return entityIds_; }
  }

  [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
  [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
  public override bool Equals(object other) {
    return Equals(other as EntityDetailRequest);
  }

  [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
  [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
  public bool Equals(EntityDetailRequest other) {
    if (ReferenceEquals(other, null)) {
      return false;
    }
    if (ReferenceEquals(other, this)) {
      return true;
    }
    // ByteString equality is by content, so ids parsed separately compare equal when their bytes
    // match.
    if (ModelId != other.ModelId) return false;
    // List equality compares element by element in order, so the same ids in a different order, or
    // with a duplicate, make the messages unequal.
    if(!entityIds_.Equals(other.entityIds_)) return false;
    return Equals(_unknownFields, other._unknownFields);
  }

  [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
  [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
  public override int GetHashCode() {
    int hash = 1;
    if (ModelId.Length != 0) hash ^= ModelId.GetHashCode();
    // The list's hash is always mixed in, even when it is empty, so it follows the same
    // element-by-element rule as Equals.
    hash ^= entityIds_.GetHashCode();
    if (_unknownFields != null) {
      hash ^= _unknownFields.GetHashCode();
    }
    return hash;
  }

  [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
  [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
  public override string ToString() {
    return pb::JsonFormatter.ToDiagnosticString(this);
  }

  [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
  [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
  public void WriteTo(pb::CodedOutputStream output) {
    // Hands off to the buffer-based writer, which calls InternalWriteTo below.
    output.WriteRawMessage(this);
  }
  [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
  [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
  void pb::IBufferMessage.InternalWriteTo(ref pb::WriteContext output) {
    if (ModelId.Length != 0) {
      // Tag 10 is field 1, length-delimited: (1 << 3) | 2.
      output.WriteRawTag(10);
      output.WriteBytes(ModelId);
    }
    // Writes one tagged, length-prefixed entry per id in list order; an empty list writes nothing,
    // and empty byte strings inside the list are still written.
    entityIds_.WriteTo(ref output, _repeated_entityIds_codec);
    if (_unknownFields != null) {
      _unknownFields.WriteTo(ref output);
    }
  }

  [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
  [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
  public int CalculateSize() {
    int size = 0;
    if (ModelId.Length != 0) {
      size += 1 + pb::CodedOutputStream.ComputeBytesSize(ModelId);
    }
    // Counts one tag byte plus length prefix plus data per element: two 16-byte ids add 2 × (1 + 1
    // + 16) = 36.
    size += entityIds_.CalculateSize(_repeated_entityIds_codec);
    if (_unknownFields != null) {
      size += _unknownFields.CalculateSize();
    }
    return size;
  }

  [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
  [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
  public void MergeFrom(EntityDetailRequest other) {
    if (other == null) {
      return;
    }
    // An empty model id in the source leaves this message's id as it is.
    if (other.ModelId.Length != 0) {
      ModelId = other.ModelId;
    }
    // Ids are appended, not replaced: merging [b, c] into [a] gives [a, b, c], and duplicates are
    // kept.
    entityIds_.Add(other.entityIds_);
    _unknownFields = pb::UnknownFieldSet.MergeFrom(_unknownFields, other._unknownFields);
  }

  [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
  [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
  public void MergeFrom(pb::CodedInputStream input) {
    // Hands off to the buffer-based parser, which calls InternalMergeFrom below; ids read are
    // appended to any already present.
    input.ReadRawMessage(this);
  }
  [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
  [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
  void pb::IBufferMessage.InternalMergeFrom(ref pb::ParseContext input) {
    uint tag;
    while ((tag = input.ReadTag()) != 0) {
      // Wire type 4 ends a group, so the parser returns and leaves the remaining input to the
      // enclosing reader.
      if ((tag & 7) == 4) {
        return;
      }
      switch(tag) {
        default:
          // Unrecognised tags are kept as unknown fields and written out again later.
          _unknownFields = pb::UnknownFieldSet.MergeFieldFrom(_unknownFields, ref input);
          break;
        case 10: {
          ModelId = input.ReadBytes();
          break;
        }
        case 18: {
          // Each occurrence of tag 18 adds one id, so ids spread across the input accumulate in
          // the order read.
          entityIds_.AddEntriesFrom(ref input, _repeated_entityIds_codec);
          break;
        }
      }
    }
  }

}

[global::System.Diagnostics.DebuggerDisplayAttribute("{ToString(),nq}")]
public sealed class EntityDetailResponse : pb::IMessage<EntityDetailResponse>
    , pb::IBufferMessage
{
  /// <summary>
  /// Shared parser that creates a fresh instance for each parse before filling it.
  /// </summary>
  private static readonly pb::MessageParser<EntityDetailResponse> _parser = new pb::MessageParser<EntityDetailResponse>(() => new EntityDetailResponse());

  /// <summary>Field number for the "entity_id" field.</summary>
  public const int EntityIdFieldNumber = 1;

  /// <summary>
  /// Never null: it starts as ByteString.Empty and the setter rejects null.
  /// </summary>
  private pb::ByteString entityId_ = pb::ByteString.Empty;

  /// <summary>Field number for the "last_changed_version" field.</summary>
  public const int LastChangedVersionFieldNumber = 2;

  private int lastChangedVersion_;

  /// <summary>Field number for the "last_changed_by" field.</summary>
  public const int LastChangedByFieldNumber = 3;

  private pb::ByteString lastChangedBy_ = pb::ByteString.Empty;

  /// <summary>Field number for the "last_changed_at" field.</summary>
  public const int LastChangedAtFieldNumber = 4;

  /// <summary>
  /// Null means the timestamp is absent and is then left out of the encoded output.
  /// </summary>
  private global::Google.Protobuf.WellKnownTypes.Timestamp lastChangedAt_;

  private pb::UnknownFieldSet _unknownFields;

  [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
  [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
  public static pb::MessageParser<EntityDetailResponse> Parser { get { return _parser; } }

  [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
  [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
  public static pbr::MessageDescriptor Descriptor {
    get { return global::Zalsavex.Api.V1.PersistenceReflection.Descriptor.MessageTypes[27]; }
  }

  [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
  [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
  pbr::MessageDescriptor pb::IMessage.Descriptor {
    get { return Descriptor; }
  }

  [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
  [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
  public EntityDetailResponse() {
  }

  [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
  [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
  public EntityDetailResponse(EntityDetailResponse other) : this() {
    entityId_ = other.entityId_;
    lastChangedVersion_ = other.lastChangedVersion_;
    lastChangedBy_ = other.lastChangedBy_;
    // The mutable Timestamp is cloned so the copy and the source do not share it, while the
    // immutable byte strings are shared.
    lastChangedAt_ = other.lastChangedAt_ != null ? other.lastChangedAt_.Clone() : null;
    _unknownFields = pb::UnknownFieldSet.Clone(other._unknownFields);
  }

  [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
  [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
  public EntityDetailResponse Clone() {
    return new EntityDetailResponse(this);
  }

  [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
  [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
  public pb::ByteString EntityId {
    get { return entityId_; }
    set {
      // Throws ArgumentNullException for null; use ByteString.Empty to clear.
      entityId_ = pb::ProtoPreconditions.CheckNotNull(value, "value");
    }
  }

  [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
  [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
  public int LastChangedVersion {
    get { return lastChangedVersion_; }
    set {
      lastChangedVersion_ = value;
    }
  }

  [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
  [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
  public pb::ByteString LastChangedBy {
    get { return lastChangedBy_; }
    set {
      lastChangedBy_ = pb::ProtoPreconditions.CheckNotNull(value, "value");
    }
  }

  [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
  [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
  public global::Google.Protobuf.WellKnownTypes.Timestamp LastChangedAt {
    get { return lastChangedAt_; }
    set {
      // Accepts null, which removes the timestamp.
      lastChangedAt_ = value;
    }
  }

  [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
  [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
  public override bool Equals(object other) {
    return Equals(other as EntityDetailResponse);
  }

  [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
  [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
  public bool Equals(EntityDetailResponse other) {
    if (ReferenceEquals(other, null)) {
      return false;
    }
    if (ReferenceEquals(other, this)) {
      return true;
    }
    // Content comparison of the ids, then the remaining fields in field-number order; the first
    // mismatch returns false.
    if (EntityId != other.EntityId) return false;
    if (LastChangedVersion != other.LastChangedVersion) return false;
    if (LastChangedBy != other.LastChangedBy) return false;
    // Null-safe value comparison of the two timestamps.
    if (!object.Equals(LastChangedAt, other.LastChangedAt)) return false;
    return Equals(_unknownFields, other._unknownFields);
  }

  [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
  [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
  public override int GetHashCode() {
    int hash = 1;
    // Only non-default fields change the hash, matching how Equals treats them; an all-default
    // message with no unknown fields hashes to 1.
    if (EntityId.Length != 0) hash ^= EntityId.GetHashCode();
    if (LastChangedVersion != 0) hash ^= LastChangedVersion.GetHashCode();
    if (LastChangedBy.Length != 0) hash ^= LastChangedBy.GetHashCode();
    if (lastChangedAt_ != null) hash ^= LastChangedAt.GetHashCode();
    if (_unknownFields != null) {
      hash ^= _unknownFields.GetHashCode();
    }
    return hash;
  }

  [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
  [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
  public override string ToString() {
    return pb::JsonFormatter.ToDiagnosticString(this);
  }

  [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
  [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
  public void WriteTo(pb::CodedOutputStream output) {
    // Hands off to the buffer-based writer, which calls InternalWriteTo below.
    output.WriteRawMessage(this);
  }
  [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
  [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
  void pb::IBufferMessage.InternalWriteTo(ref pb::WriteContext output) {
    if (EntityId.Length != 0) {
      // Tags 10, 16, 26 and 34 here are fields 1 to 4 encoded as (number << 3) | wire type, with
      // wire type 0 only for the int version.
      output.WriteRawTag(10);
      output.WriteBytes(EntityId);
    }
    if (LastChangedVersion != 0) {
      output.WriteRawTag(16);
      output.WriteInt32(LastChangedVersion);
    }
    if (LastChangedBy.Length != 0) {
      output.WriteRawTag(26);
      output.WriteBytes(LastChangedBy);
    }
    if (lastChangedAt_ != null) {
      output.WriteRawTag(34);
      output.WriteMessage(LastChangedAt);
    }
    // Unknown fields are written last so unrecognised data is kept on a round trip.
    if (_unknownFields != null) {
      _unknownFields.WriteTo(ref output);
    }
  }

  [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
  [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
  public int CalculateSize() {
    // Must match the conditions and order in InternalWriteTo so that the length written for this
    // message when it is nested matches the bytes actually produced.
    int size = 0;
    if (EntityId.Length != 0) {
      size += 1 + pb::CodedOutputStream.ComputeBytesSize(EntityId);
    }
    if (LastChangedVersion != 0) {
      // A version of 1 adds 1 + 1 = 2 bytes; any negative version adds 1 + 10 = 11.
      size += 1 + pb::CodedOutputStream.ComputeInt32Size(LastChangedVersion);
    }
    if (LastChangedBy.Length != 0) {
      size += 1 + pb::CodedOutputStream.ComputeBytesSize(LastChangedBy);
    }
    if (lastChangedAt_ != null) {
      size += 1 + pb::CodedOutputStream.ComputeMessageSize(LastChangedAt);
    }
    if (_unknownFields != null) {
      size += _unknownFields.CalculateSize();
    }
    return size;
  }

  [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
  [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
  public void MergeFrom(EntityDetailResponse other) {
    // A null source is ignored.
    if (other == null) {
      return;
    }
    if (other.EntityId.Length != 0) {
      EntityId = other.EntityId;
    }
    // A zero version in the source cannot overwrite a non-zero one, because only non-default
    // values are copied.
    if (other.LastChangedVersion != 0) {
      LastChangedVersion = other.LastChangedVersion;
    }
    if (other.LastChangedBy.Length != 0) {
      LastChangedBy = other.LastChangedBy;
    }
    // Merges field by field into the existing timestamp, creating one first if there is none.
    if (other.lastChangedAt_ != null) {
      if (lastChangedAt_ == null) {
        LastChangedAt = new global::Google.Protobuf.WellKnownTypes.Timestamp();
      }
      LastChangedAt.MergeFrom(other.LastChangedAt);
    }
    _unknownFields = pb::UnknownFieldSet.MergeFrom(_unknownFields, other._unknownFields);
  }

  [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
  [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
  public void MergeFrom(pb::CodedInputStream input) {
    // Hands off to the buffer-based parser, which calls InternalMergeFrom below.
    input.ReadRawMessage(this);
  }
  [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
  [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
  void pb::IBufferMessage.InternalMergeFrom(ref pb::ParseContext input) {
    uint tag;
    while ((tag = input.ReadTag()) != 0) {
      // Stops at an end-group tag and returns control to the enclosing reader.
      if ((tag & 7) == 4) {
        return;
      }
      switch(tag) {
        default:
          // Tags not matched below are kept as unknown fields instead of being dropped.
          _unknownFields = pb::UnknownFieldSet.MergeFieldFrom(_unknownFields, ref input);
          break;
        case 10: {
          EntityId = input.ReadBytes();
          break;
        }
        case 16: {
          LastChangedVersion = input.ReadInt32();
          break;
        }
        case 26: {
          LastChangedBy = input.ReadBytes();
          break;
        }
        case 34: {
          // A second field-4 entry merges into the timestamp already held rather than replacing
          // it.
          if (lastChangedAt_ == null) {
            LastChangedAt = new global::Google.Protobuf.WellKnownTypes.Timestamp();
          }
          input.ReadMessage(LastChangedAt);
          break;
        }
      }
    }
  }

}

}

#endregion Designer generated code
