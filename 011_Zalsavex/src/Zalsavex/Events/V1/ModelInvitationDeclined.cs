/*
 * Holds an invitation identifier string and two byte-string user identifiers as a protobuf message
 * and converts it to and from the wire format. The string field uses implicit presence: an empty
 * value counts as unset and is neither written, hashed nor merged. The two byte fields track
 * presence through a null backing field, so a value that is set but empty is still written, while
 * the getters hide the null by returning an empty ByteString. Parsing assigns each recognised
 * field through its setter, so a later occurrence overwrites an earlier one, and it keeps unknown
 * fields for re-serialization.
 */
#pragma warning disable 1591, 0612, 3021, 8981
#region Designer generated code

using pb = global::Google.Protobuf;
using pbc = global::Google.Protobuf.Collections;
using pbr = global::Google.Protobuf.Reflection;
using scg = global::System.Collections.Generic;
namespace Zalsavex.Events.V1 {

  [global::System.Diagnostics.DebuggerDisplay("{ToString(),nq}")]
  public sealed class ModelInvitationDeclined : pb::IMessage<ModelInvitationDeclined>
      , pb::IBufferMessage
  {
    /// <summary>
    /// Shared parser whose factory returns an empty instance for parsing to fill.
    /// </summary>
    private static readonly pb::MessageParser<ModelInvitationDeclined> _parser = new pb::MessageParser<ModelInvitationDeclined>(() => new ModelInvitationDeclined());
    private pb::UnknownFieldSet _unknownFields;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public static pb::MessageParser<ModelInvitationDeclined> Parser { get { return _parser; } }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public static pbr::MessageDescriptor Descriptor {
      get { return global::Zalsavex.Events.V1.EventsReflection.Descriptor.MessageTypes[28]; }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    pbr::MessageDescriptor pb::IMessage.Descriptor {
      get { return Descriptor; }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public ModelInvitationDeclined() {
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public ModelInvitationDeclined(ModelInvitationDeclined other) : this() {
      // The copy shares the string and ByteString references; both types are immutable, so the
      // copy still behaves as an independent value. Null backing fields are copied as null, which
      // keeps unset byte fields unset.
      invitationId_ = other.invitationId_;
      subjectUserId_ = other.subjectUserId_;
      actorUserId_ = other.actorUserId_;
      _unknownFields = pb::UnknownFieldSet.Clone(other._unknownFields);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public ModelInvitationDeclined Clone() {
      return new ModelInvitationDeclined(this);
    }

    public const int InvitationIdFieldNumber = 1;
    /// <summary>
    /// Defaults to the empty string, which writing, sizing, hashing and merging also treat as "not
    /// set".
    /// </summary>
    private string invitationId_ = "";
    /// <summary>
    ///  UUID of the invitation.
    /// </summary>
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public string InvitationId {
      get { return invitationId_; }
      set {
        // Assigning null throws ArgumentNullException; reset the field by assigning the empty
        // string.
        invitationId_ = pb::ProtoPreconditions.CheckNotNull(value, "value");
      }
    }

    public const int SubjectUserIdFieldNumber = 2;
    /// <summary>
    /// Returned by the getter while the field is unset. It is never stored in the backing field, so
    /// it does not make HasSubjectUserId true.
    /// </summary>
    private readonly static pb::ByteString SubjectUserIdDefaultValue = pb::ByteString.Empty;

    /// <summary>
    /// Null means unset; any non-null value, even ByteString.Empty, counts as present.
    /// </summary>
    private pb::ByteString subjectUserId_;
    /// <summary>
    ///  Who the invitation was for.
    /// </summary>
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public pb::ByteString SubjectUserId {
      // Callers never get null here, so the getter alone cannot tell unset from set-but-empty;
      // HasSubjectUserId makes that distinction.
      get { return subjectUserId_ ?? SubjectUserIdDefaultValue; }
      set {
        // Null is rejected here; ClearSubjectUserId is the way back to unset.
        subjectUserId_ = pb::ProtoPreconditions.CheckNotNull(value, "value");
      }
    }
    /// <summary>Gets whether the "subject_user_id" field is set</summary>
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public bool HasSubjectUserId {
      get { return subjectUserId_ != null; }
    }
    /// <summary>Clears the value of the "subject_user_id" field</summary>
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public void ClearSubjectUserId() {
      subjectUserId_ = null;
    }

    public const int ActorUserIdFieldNumber = 3;
    private readonly static pb::ByteString ActorUserIdDefaultValue = pb::ByteString.Empty;

    /// <summary>
    /// Same presence rules as subjectUserId_: null means unset, and the getter substitutes
    /// ByteString.Empty.
    /// </summary>
    private pb::ByteString actorUserId_;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public pb::ByteString ActorUserId {
      get { return actorUserId_ ?? ActorUserIdDefaultValue; }
      set {
        actorUserId_ = pb::ProtoPreconditions.CheckNotNull(value, "value");
      }
    }
    /// <summary>Gets whether the "actor_user_id" field is set</summary>
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public bool HasActorUserId {
      get { return actorUserId_ != null; }
    }
    /// <summary>Clears the value of the "actor_user_id" field</summary>
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public void ClearActorUserId() {
      actorUserId_ = null;
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public override bool Equals(object other) {
      return Equals(other as ModelInvitationDeclined);
    }
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public bool Equals(ModelInvitationDeclined other) {
      if (ReferenceEquals(other, null)) {
        return false;
      }
      if (ReferenceEquals(other, this)) {
        return true;
      }
      // The string is compared by value with ==, and the byte fields are compared by content
      // through their getters.
      if (InvitationId != other.InvitationId) return false;
      if (SubjectUserId != other.SubjectUserId) return false;
      if (ActorUserId != other.ActorUserId) return false;
      return Equals(_unknownFields, other._unknownFields);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public override int GetHashCode() {
      // Each field contributes only while it is set: non-empty for the string, non-null for the
      // bytes. For example, a default message with no unknown fields hashes to 1.
      int hash = 1;
      if (InvitationId.Length != 0) hash ^= InvitationId.GetHashCode();
      if (HasSubjectUserId) hash ^= SubjectUserId.GetHashCode();
      if (HasActorUserId) hash ^= ActorUserId.GetHashCode();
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
      // Fields are written in field-number order and only when present, so a wholly default
      // message with no unknown fields serialises to zero bytes.
      if (InvitationId.Length != 0) {
        // 10, 18 and 26 are (1 << 3) | 2, (2 << 3) | 2 and (3 << 3) | 2: fields 1 to 3, each with
        // wire type 2 because strings and bytes are length-delimited.
        output.WriteRawTag(10);
        output.WriteString(InvitationId);
      }
      // Unlike the string above, a byte field set to ByteString.Empty is still written, as its tag
      // plus a zero length: two bytes in all.
      if (HasSubjectUserId) {
        output.WriteRawTag(18);
        output.WriteBytes(SubjectUserId);
      }
      if (HasActorUserId) {
        output.WriteRawTag(26);
        output.WriteBytes(ActorUserId);
      }
      if (_unknownFields != null) {
        _unknownFields.WriteTo(ref output);
      }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public int CalculateSize() {
      int size = 0;
      if (InvitationId.Length != 0) {
        // One tag byte plus ComputeStringSize, which counts the length prefix and the UTF-8 bytes.
        // For example, a 36-character ASCII identifier gives 1 + 1 + 36 = 38 bytes.
        size += 1 + pb::CodedOutputStream.ComputeStringSize(InvitationId);
      }
      if (HasSubjectUserId) {
        // Mirrors the write path: a present but empty value adds 1 + 1 = 2 bytes.
        size += 1 + pb::CodedOutputStream.ComputeBytesSize(SubjectUserId);
      }
      if (HasActorUserId) {
        size += 1 + pb::CodedOutputStream.ComputeBytesSize(ActorUserId);
      }
      if (_unknownFields != null) {
        size += _unknownFields.CalculateSize();
      }
      return size;
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public void MergeFrom(ModelInvitationDeclined other) {
      if (other == null) {
        return;
      }
      // Only present source values overwrite ours. An empty source string or an unset source byte
      // field leaves the current value as it is, so merging never clears a field.
      if (other.InvitationId.Length != 0) {
        InvitationId = other.InvitationId;
      }
      if (other.HasSubjectUserId) {
        SubjectUserId = other.SubjectUserId;
      }
      if (other.HasActorUserId) {
        ActorUserId = other.ActorUserId;
      }
      // Unknown fields from the source are added to ours.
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
      // Wire type 4 ends a group; control returns to the caller that is parsing the enclosing
      // group.
      if ((tag & 7) == 4) {
        // Abort on any end group tag.
        return;
      }
      switch(tag) {
          default:
            // Unrecognised tags are kept so they are written back out on serialization.
            _unknownFields = pb::UnknownFieldSet.MergeFieldFrom(_unknownFields, ref input);
            break;
          case 10: {
            // Each occurrence overwrites the previous one, so if the field appears twice the last
            // value wins.
            InvitationId = input.ReadString();
            break;
          }
          case 18: {
            // Assigning through the setter makes the field present even when the wire value has
            // zero length.
            SubjectUserId = input.ReadBytes();
            break;
          }
          case 26: {
            ActorUserId = input.ReadBytes();
            break;
          }
        }
      }
    }
  }
}
#endregion
