/*
 * Defines two protobuf messages for the Zalsavex persistence API. GetChangesRequest carries a
 * model id, a version range, a wait flag, optional stage bounds and two filter lists.
 * VersionedEntityResponse holds either an Entity or a changeset version in one shared payload
 * slot. Each class writes itself through InternalWriteTo, with CalculateSize predicting the same
 * byte count, and reads through InternalMergeFrom, which consumes tags until input ends. Cloning,
 * merging and equality all go through the same field accessors, so presence rules apply
 * consistently across them.
 */
#pragma warning disable 0414, 1591
#region Designer generated code

using pb = global::Google.Protobuf;
using pbc = global::Google.Protobuf.Collections;
using pbr = global::Google.Protobuf.Reflection;

namespace Zalsavex.Api.V1 {
  /// <summary>
  /// Request message whose plain scalars use proto3 zero-means-unset semantics, while ToVersion,
  /// FromStage and ToStage track explicit presence in _hasBits0.
  /// </summary>
  [System.Diagnostics.DebuggerDisplay("{ToString(),nq}")]
  public sealed class GetChangesRequest : pb::IMessage<GetChangesRequest>, pb::IBufferMessage {
    /// <summary>
    /// One static parser is shared by all callers; its factory builds an empty GetChangesRequest
    /// for each parse.
    /// </summary>
    private static readonly pb::MessageParser<GetChangesRequest> _parser = new pb::MessageParser<GetChangesRequest>(() => new GetChangesRequest());
    private pb::UnknownFieldSet _unknownFields;
    /// <summary>
    /// Presence bits: 1 marks ToVersion, 2 marks FromStage, 4 marks ToStage; a clear bit makes the
    /// getter return the static default.
    /// </summary>
    private int _hasBits0;
    #region Properties

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public static pb::MessageParser<GetChangesRequest> Parser { get { return _parser; } }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public static pbr::MessageDescriptor Descriptor {
      // Looks up this message's descriptor by its position in PersistenceReflection's message
      // list, so the index must stay aligned with that list.
      get { return global::Zalsavex.Api.V1.PersistenceReflection.Descriptor.MessageTypes[14]; }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    pbr::MessageDescriptor pb::IMessage.Descriptor {
      get { return Descriptor; }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public GetChangesRequest() {
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public GetChangesRequest(GetChangesRequest other) : this() {
      // Copying _hasBits0 keeps the copy's presence state identical to the source, so HasToVersion
      // and the others agree on both objects.
      _hasBits0 = other._hasBits0;
      modelId_ = other.modelId_;
      fromVersion_ = other.fromVersion_;
      toVersion_ = other.toVersion_;
      wait_ = other.wait_;
      fromStage_ = other.fromStage_;
      toStage_ = other.toStage_;
      // The repeated fields are cloned so later edits to the copy's lists do not show up in the
      // original.
      whereAnyComponents_ = other.whereAnyComponents_.Clone();
      whereEntityIds_ = other.whereEntityIds_.Clone();
      _unknownFields = pb::UnknownFieldSet.Clone(other._unknownFields);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public GetChangesRequest Clone() {
      return new GetChangesRequest(this);
    }

    /// <summary>Field number for the "model_id" field.</summary>
    public const int ModelIdFieldNumber = 1;
    private pb::ByteString modelId_ = pb::ByteString.Empty;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public pb::ByteString ModelId {
      get { return modelId_; }
      set {
        // Null is rejected with an exception; ByteString.Empty, not null, is the unset state, and
        // an empty id is never written.
        modelId_ = pb::ProtoPreconditions.CheckNotNull(value, "value");
      }
    }

    /// <summary>Field number for the "from_version" field.</summary>
    public const int FromVersionFieldNumber = 2;
    /// <summary>
    /// Has no presence bit, so 0 cannot be told apart from unset and is skipped on write and merge.
    /// </summary>
    private int fromVersion_;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public int FromVersion {
      get { return fromVersion_; }
      set {
        fromVersion_ = value;
      }
    }

    /// <summary>Field number for the "to_version" field.</summary>
    public const int ToVersionFieldNumber = 3;
    private static readonly int ToVersionDefaultValue = 0;

    private int toVersion_;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public int ToVersion {
      // When bit 1 is clear, this returns ToVersionDefaultValue even if toVersion_ still holds an
      // older value.
      get { if ((_hasBits0 & 1) != 0) { return toVersion_; } else { return ToVersionDefaultValue; } }
      set {
        _hasBits0 |= 1;
        toVersion_ = value;
      }
    }
    /// <summary>Gets whether the "to_version" field is set</summary>
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public bool HasToVersion {
      get { return (_hasBits0 & 1) != 0; }
    }
    /// <summary>Clears the value of the "toVersion" field</summary>
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public void ClearToVersion() {
      // Clearing only drops the bit. For example, after setting ToVersion = 5 and then calling
      // ClearToVersion, ToVersion reads 0 and HasToVersion is false, although toVersion_ still
      // holds 5.
      _hasBits0 &= ~1;
    }

    /// <summary>Field number for the "wait" field.</summary>
    public const int WaitFieldNumber = 4;
    private bool wait_;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public bool Wait {
      get { return wait_; }
      set {
        wait_ = value;
      }
    }

    /// <summary>Field number for the "from_stage" field.</summary>
    public const int FromStageFieldNumber = 5;
    /// <summary>
    /// Value FromStage reports when bit 2 is clear.
    /// </summary>
    private static readonly global::Zalsavex.Api.V1.Stage FromStageDefaultValue = global::Zalsavex.Api.V1.Stage.VersionBegin;

    private global::Zalsavex.Api.V1.Stage fromStage_;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public global::Zalsavex.Api.V1.Stage FromStage {
      // Presence works like ToVersion but uses bit 2, so it is independent of the other two
      // optional fields.
      get { if ((_hasBits0 & 2) != 0) { return fromStage_; } else { return FromStageDefaultValue; } }
      set {
        _hasBits0 |= 2;
        fromStage_ = value;
      }
    }
    /// <summary>Gets whether the "from_stage" field is set</summary>
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public bool HasFromStage {
      get { return (_hasBits0 & 2) != 0; }
    }
    /// <summary>Clears the value of the "fromStage" field</summary>
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public void ClearFromStage() {
      _hasBits0 &= ~2;
    }

    /// <summary>Field number for the "to_stage" field.</summary>
    public const int ToStageFieldNumber = 6;
    /// <summary>
    /// Value ToStage reports when bit 4 is clear.
    /// </summary>
    private static readonly global::Zalsavex.Api.V1.Stage ToStageDefaultValue = global::Zalsavex.Api.V1.Stage.VersionBegin;

    private global::Zalsavex.Api.V1.Stage toStage_;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public global::Zalsavex.Api.V1.Stage ToStage {
      // Uses bit 4 of _hasBits0.
      get { if ((_hasBits0 & 4) != 0) { return toStage_; } else { return ToStageDefaultValue; } }
      set {
        _hasBits0 |= 4;
        toStage_ = value;
      }
    }
    /// <summary>Gets whether the "to_stage" field is set</summary>
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public bool HasToStage {
      get { return (_hasBits0 & 4) != 0; }
    }
    /// <summary>Clears the value of the "toStage" field</summary>
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public void ClearToStage() {
      _hasBits0 &= ~4;
    }

    /// <summary>Field number for the "where_any_components" field.</summary>
    public const int WhereAnyComponentsFieldNumber = 7;
    /// <summary>
    /// Tag 58 is field 7 with wire type 2 (7 &lt;&lt; 3 | 2), so the integers are written packed in
    /// one length-delimited block.
    /// </summary>
    private static readonly pb::FieldCodec<int> _repeated_whereAnyComponents_codec
        = pb::FieldCodec.ForInt32(58);
    private readonly pbc::RepeatedField<int> whereAnyComponents_ = new pbc::RepeatedField<int>();
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public pbc::RepeatedField<int> WhereAnyComponents {
      get { return whereAnyComponents_; }
    }

    /// <summary>Field number for the "where_entity_ids" field.</summary>
    public const int WhereEntityIdsFieldNumber = 8;
    /// <summary>
    /// Tag 66 is field 8 with wire type 2; each id is written as its own length-delimited entry.
    /// </summary>
    private static readonly pb::FieldCodec<pb::ByteString> _repeated_whereEntityIds_codec
        = pb::FieldCodec.ForBytes(66);
    private readonly pbc::RepeatedField<pb::ByteString> whereEntityIds_ = new pbc::RepeatedField<pb::ByteString>();
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public pbc::RepeatedField<pb::ByteString> WhereEntityIds {
      get { return whereEntityIds_; }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public override bool Equals(object other) {
      return Equals(other as GetChangesRequest);
    }

    /// <summary>
    /// Comparison goes through the getters, so an unset optional field equals one explicitly set to
    /// its default value.
    /// </summary>
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public bool Equals(GetChangesRequest other) {
      if (ReferenceEquals(other, null)) {
        return false;
      }
      if (ReferenceEquals(other, this)) {
        return true;
      }
      // ByteString equality compares contents, not references.
      if (ModelId != other.ModelId) return false;
      if (FromVersion != other.FromVersion) return false;
      if (ToVersion != other.ToVersion) return false;
      if (Wait != other.Wait) return false;
      if (FromStage != other.FromStage) return false;
      if (ToStage != other.ToStage) return false;
      if(!whereAnyComponents_.Equals(other.whereAnyComponents_)) return false;
      if(!whereEntityIds_.Equals(other.whereEntityIds_)) return false;
      return Equals(_unknownFields, other._unknownFields);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public override int GetHashCode() {
      // Starts at 1 and XORs in the hash of each present or non-default field, so unset fields
      // leave the hash unchanged.
      int hash = 1;
      if (ModelId.Length != 0) hash ^= ModelId.GetHashCode();
      if (FromVersion != 0) hash ^= FromVersion.GetHashCode();
      if (HasToVersion) hash ^= ToVersion.GetHashCode();
      if (Wait != false) hash ^= Wait.GetHashCode();
      if (HasFromStage) hash ^= FromStage.GetHashCode();
      if (HasToStage) hash ^= ToStage.GetHashCode();
      hash ^= whereAnyComponents_.GetHashCode();
      hash ^= whereEntityIds_.GetHashCode();
      if (_unknownFields != null) {
        hash ^= _unknownFields.GetHashCode();
      }
      return hash;
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public override string ToString() {
      return pb::JsonFormatter.ToDiagnosticString(this);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public void WriteTo(pb::CodedOutputStream output) {
      // WriteRawMessage routes to InternalWriteTo below.
      output.WriteRawMessage(this);
    }
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    void pb::IBufferMessage.InternalWriteTo(ref pb::WriteContext output) {
      // Each field is emitted as a tag followed by its value, and only when non-empty, non-zero or
      // marked present. Tag 10 is field 1 with wire type 2; tags 16 through 48 are fields 2
      // through 6 with varint wire type 0.
      if (ModelId.Length != 0) {
        output.WriteRawTag(10);
        output.WriteBytes(ModelId);
      }
      if (FromVersion != 0) {
        output.WriteRawTag(16);
        output.WriteInt32(FromVersion);
      }
      if (HasToVersion) {
        output.WriteRawTag(24);
        output.WriteInt32(ToVersion);
      }
      if (Wait != false) {
        output.WriteRawTag(32);
        output.WriteBool(Wait);
      }
      if (HasFromStage) {
        output.WriteRawTag(40);
        output.WriteEnum((int) FromStage);
      }
      if (HasToStage) {
        output.WriteRawTag(48);
        output.WriteEnum((int) ToStage);
      }
      // Empty repeated fields emit nothing.
      whereAnyComponents_.WriteTo(ref output, _repeated_whereAnyComponents_codec);
      whereEntityIds_.WriteTo(ref output, _repeated_whereEntityIds_codec);
      // Unknown fields kept from parsing are written back after the known fields.
      if (_unknownFields != null) {
        _unknownFields.WriteTo(ref output);
      }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public int CalculateSize() {
      // Must mirror InternalWriteTo field by field. The leading 1 in each term counts the single
      // tag byte, which suffices because every tag here is below 128.
      int size = 0;
      if (ModelId.Length != 0) {
        size += 1 + pb::CodedOutputStream.ComputeBytesSize(ModelId);
      }
      if (FromVersion != 0) {
        size += 1 + pb::CodedOutputStream.ComputeInt32Size(FromVersion);
      }
      if (HasToVersion) {
        size += 1 + pb::CodedOutputStream.ComputeInt32Size(ToVersion);
      }
      if (Wait != false) {
        // A true bool takes one tag byte plus one varint byte.
        size += 1 + 1;
      }
      if (HasFromStage) {
        size += 1 + pb::CodedOutputStream.ComputeEnumSize((int) FromStage);
      }
      if (HasToStage) {
        size += 1 + pb::CodedOutputStream.ComputeEnumSize((int) ToStage);
      }
      size += whereAnyComponents_.CalculateSize(_repeated_whereAnyComponents_codec);
      size += whereEntityIds_.CalculateSize(_repeated_whereEntityIds_codec);
      if (_unknownFields != null) {
        size += _unknownFields.CalculateSize();
      }
      return size;
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public void MergeFrom(GetChangesRequest other) {
      // A null source is ignored. Scalars are copied only when the source has them non-default or
      // present; otherwise the current values stay.
      if (other == null) {
        return;
      }
      if (other.ModelId.Length != 0) {
        ModelId = other.ModelId;
      }
      if (other.FromVersion != 0) {
        FromVersion = other.FromVersion;
      }
      if (other.HasToVersion) {
        ToVersion = other.ToVersion;
      }
      if (other.Wait != false) {
        Wait = other.Wait;
      }
      if (other.HasFromStage) {
        FromStage = other.FromStage;
      }
      if (other.HasToStage) {
        ToStage = other.ToStage;
      }
      // Lists are appended, not replaced. For example, WhereEntityIds [a] merged with [b] becomes
      // [a, b].
      whereAnyComponents_.Add(other.whereAnyComponents_);
      whereEntityIds_.Add(other.whereEntityIds_);
      // Unknown fields from both messages are combined.
      _unknownFields = pb::UnknownFieldSet.MergeFrom(_unknownFields, other._unknownFields);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public void MergeFrom(pb::CodedInputStream input) {
      // ReadRawMessage routes to InternalMergeFrom below.
      input.ReadRawMessage(this);
    }
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    void pb::IBufferMessage.InternalMergeFrom(ref pb::ParseContext input) {
      uint tag;
      // ReadTag returns 0 at the end of the input, which ends the loop.
      while ((tag = input.ReadTag()) != 0) {
      // Wire type 4 marks an end-group tag, so reading stops and returns.
      if ((tag & 7) == 4) {
        // Abort on any end group tag.
        return;
      }
      switch(tag) {
          default:
            // Unrecognized tags are stored rather than dropped, so a re-serialized message still
            // carries them.
            _unknownFields = pb::UnknownFieldSet.MergeFieldFrom(_unknownFields, ref input);
            break;
          case 10: {
            ModelId = input.ReadBytes();
            break;
          }
          case 16: {
            FromVersion = input.ReadInt32();
            break;
          }
          case 24: {
            // Assigning through the property sets the presence bit, so an explicit 0 read from the
            // wire stays present after a round trip.
            ToVersion = input.ReadInt32();
            break;
          }
          case 32: {
            Wait = input.ReadBool();
            break;
          }
          case 40: {
            // The wire integer is cast directly, so a number with no named Stage member is kept
            // as-is.
            FromStage = (global::Zalsavex.Api.V1.Stage) input.ReadEnum();
            break;
          }
          case 48: {
            ToStage = (global::Zalsavex.Api.V1.Stage) input.ReadEnum();
            break;
          }
          // Both the packed form (58, wire type 2) and the unpacked form (56, field 7 varint) are
          // accepted; AddEntriesFrom appends in either case.
          case 58:
          case 56: {
            whereAnyComponents_.AddEntriesFrom(ref input, _repeated_whereAnyComponents_codec);
            break;
          }
          case 66: {
            // Each occurrence of tag 66 appends one id.
            whereEntityIds_.AddEntriesFrom(ref input, _repeated_whereEntityIds_codec);
            break;
          }
        }
      }
    }

    #endregion

  }

  /// <summary>
  /// Response message whose single payload holds either an Entity or a ChangesetVersion.
  /// payloadCase_ records which one payload_ holds.
  /// </summary>
  [global::System.Diagnostics.DebuggerDisplay("{ToString(),nq}")]
  public sealed class VersionedEntityResponse : pb::IMessage<VersionedEntityResponse>, pb::IBufferMessage {
    private static readonly pb::MessageParser<VersionedEntityResponse> _parser = new pb::MessageParser<VersionedEntityResponse>(() => new VersionedEntityResponse());
    private pb::UnknownFieldSet _unknownFields;
    #region Properties

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public static pb::MessageParser<VersionedEntityResponse> Parser { get { return _parser; } }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public static pbr::MessageDescriptor Descriptor {
      // Descriptor index 15 in PersistenceReflection's list, next to the request's 14.
      get { return global::Zalsavex.Api.V1.PersistenceReflection.Descriptor.MessageTypes[15]; }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    pbr::MessageDescriptor pb::IMessage.Descriptor {
      get { return Descriptor; }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public VersionedEntityResponse() {
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public VersionedEntityResponse(VersionedEntityResponse other) : this() {
      // The Entity is deep-cloned and the int is copied. A source with case None leaves the new
      // payload empty.
      switch (other.PayloadCase) {
        case PayloadOneofCase.Entity:
          Entity = other.Entity.Clone();
          break;
        case PayloadOneofCase.ChangesetVersion:
          ChangesetVersion = other.ChangesetVersion;
          break;
      }

      _unknownFields = pb::UnknownFieldSet.Clone(other._unknownFields);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public VersionedEntityResponse Clone() {
      return new VersionedEntityResponse(this);
    }

    /// <summary>Field number for the "entity" field.</summary>
    public const int EntityFieldNumber = 1;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public global::Zalsavex.Api.V1.Entity Entity {
      // Returns null unless the active case is Entity. Setting null switches the case to None
      // instead of storing an Entity case with no value.
      get { return payloadCase_ == PayloadOneofCase.Entity ? (global::Zalsavex.Api.V1.Entity) payload_ : null; }
      set {
        payload_ = value;
        payloadCase_ = value == null ? PayloadOneofCase.None : PayloadOneofCase.Entity;
      }
    }

    /// <summary>Field number for the "changeset_version" field.</summary>
    public const int ChangesetVersionFieldNumber = 2;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public int ChangesetVersion {
      // Reads 0 unless this case is active. The setter always activates the case, even for 0, and
      // replaces any Entity. For example, with an Entity set, ChangesetVersion = 0 makes
      // PayloadCase ChangesetVersion and Entity null.
      get { return HasChangesetVersion ? (int) payload_ : 0; }
      set {
        payload_ = value;
        payloadCase_ = PayloadOneofCase.ChangesetVersion;
      }
    }
    /// <summary>Gets whether the "changeset_version" field is set</summary>
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public bool HasChangesetVersion {
      get { return payloadCase_ == PayloadOneofCase.ChangesetVersion; }
    }
    /// <summary>Clears the value of the oneof if it's currently set to "changeset_version"</summary>
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public void ClearChangesetVersion() {
      // Acts only when the version is the active case, so an Entity payload is left in place.
      if (HasChangesetVersion) {
        ClearPayload();
      }
    }

    /// <summary>
    /// Shared storage for both cases; the int is stored boxed and cast back by its getter.
    /// </summary>
    private object payload_;
    /// <summary>Enum of possible cases for the "payload" oneof.</summary>
    public enum PayloadOneofCase {
      None = 0,
      Entity = 1,
      ChangesetVersion = 2,
    }
    private PayloadOneofCase payloadCase_ = PayloadOneofCase.None;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public PayloadOneofCase PayloadCase {
      get { return payloadCase_; }
    }

    /// <summary>Clears the value of the oneof if it's currently set to any value</summary>
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public void ClearPayload() {
      // Resets the case and drops the reference together, so neither getter sees leftover data.
      payloadCase_ = PayloadOneofCase.None;
      payload_ = null;
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public override bool Equals(object other) {
      return Equals(other as VersionedEntityResponse);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public bool Equals(VersionedEntityResponse other) {
      if (ReferenceEquals(other, null)) {
        return false;
      }
      if (ReferenceEquals(other, this)) {
        return true;
      }
      // The inactive accessor reads null or 0, so PayloadCase is also compared; this separates a
      // ChangesetVersion of 0 from no payload at all.
      if (!object.Equals(Entity, other.Entity)) return false;
      if (ChangesetVersion != other.ChangesetVersion) return false;
      if (PayloadCase != other.PayloadCase) return false;
      return Equals(_unknownFields, other._unknownFields);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public override int GetHashCode() {
      int hash = 1;
      if (payloadCase_ == PayloadOneofCase.Entity) hash ^= Entity.GetHashCode();
      if (HasChangesetVersion) hash ^= ChangesetVersion.GetHashCode();
      // XORing the case number keeps None and a ChangesetVersion of 0 from hashing alike.
      hash ^= (int) payloadCase_;
      if (_unknownFields != null) {
        hash ^= _unknownFields.GetHashCode();
      }
      return hash;
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public override string ToString() {
      return pb::JsonFormatter.ToDiagnosticString(this);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public void WriteTo(pb::CodedOutputStream output) {
      output.WriteRawMessage(this);
    }
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    void pb::IBufferMessage.InternalWriteTo(ref pb::WriteContext output) {
      // Only one case can be active, so at most one field is written: tag 10 (field 1,
      // length-delimited message) or tag 16 (field 2, varint).
      if (payloadCase_ == PayloadOneofCase.Entity) {
        output.WriteRawTag(10);
        output.WriteMessage(Entity);
      }
      if (HasChangesetVersion) {
        output.WriteRawTag(16);
        output.WriteInt32(ChangesetVersion);
      }
      if (_unknownFields != null) {
        _unknownFields.WriteTo(ref output);
      }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public int CalculateSize() {
      int size = 0;
      if (payloadCase_ == PayloadOneofCase.Entity) {
        // ComputeMessageSize includes the nested message's length prefix.
        size += 1 + pb::CodedOutputStream.ComputeMessageSize(Entity);
      }
      if (HasChangesetVersion) {
        size += 1 + pb::CodedOutputStream.ComputeInt32Size(ChangesetVersion);
      }
      if (_unknownFields != null) {
        size += _unknownFields.CalculateSize();
      }
      return size;
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public void MergeFrom(VersionedEntityResponse other) {
      if (other == null) {
        return;
      }
      // An incoming Entity merges field by field into the current one. If this object held a
      // ChangesetVersion, the Entity getter returns null, so a fresh Entity replaces the version
      // first.
      switch (other.PayloadCase) {
        case PayloadOneofCase.Entity:
          if (Entity == null) {
            Entity = new global::Zalsavex.Api.V1.Entity();
          }
          Entity.MergeFrom(other.Entity);
          break;
        // An incoming version overwrites whatever payload this object had.
        case PayloadOneofCase.ChangesetVersion:
          ChangesetVersion = other.ChangesetVersion;
          break;
      }

      _unknownFields = pb::UnknownFieldSet.MergeFrom(_unknownFields, other._unknownFields);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public void MergeFrom(pb::CodedInputStream input) {
      input.ReadRawMessage(this);
    }
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    void pb::IBufferMessage.InternalMergeFrom(ref pb::ParseContext input) {
      uint tag;
      while ((tag = input.ReadTag()) != 0) {
      if ((tag & 7) == 4) {
        // Abort on any end group tag.
        return;
      }
      switch(tag) {
          default:
            _unknownFields = pb::UnknownFieldSet.MergeFieldFrom(_unknownFields, ref input);
            break;
          case 10: {
            // When an Entity is already active, parsing starts from a merged copy of it, so
            // several field-1 occurrences in one stream combine into one Entity. The result then
            // replaces the payload.
            global::Zalsavex.Api.V1.Entity subBuilder = new global::Zalsavex.Api.V1.Entity();
            if (payloadCase_ == PayloadOneofCase.Entity) {
              subBuilder.MergeFrom(Entity);
            }
            input.ReadMessage(subBuilder);
            Entity = subBuilder;
            break;
          }
          case 16: {
            // A version read from the wire replaces any Entity that was read earlier; the last
            // payload field in the stream wins.
            ChangesetVersion = input.ReadInt32();
            break;
          }
        }
      }
    }

    #endregion

  }
}

#endregion Designer generated code
