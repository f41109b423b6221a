/*
 * Holds an invitation identifier string and one byte-string user identifier as a protobuf message
 * and converts it to and from the wire format. The identifier string uses implicit presence, so
 * the empty string is treated as absent throughout. The byte field keeps explicit presence through
 * a null backing field, and its getter returns an empty ByteString while it is unset. Copying,
 * equality, hashing, sizing, writing and merging all apply these two presence rules, and any
 * unrecognised field read from the wire is kept and written back out.
 */
#pragma warning disable 1591, 0612, 3021, 8981
#region Designer generated code

using pb = global::Google.Protobuf;
using pbc = global::Google.Protobuf.Collections;
using pbr = global::Google.Protobuf.Reflection;
using scg = global::System.Collections.Generic;
namespace Zalsavex.Events.V1 {

  [global::System.Diagnostics.DebuggerDisplay("{ToString(),nq}")]
  public sealed class ModelInvitationExpired : pb::IMessage<ModelInvitationExpired>
      , pb::IBufferMessage
  {
    /// <summary>
    /// Shared parser whose factory returns an empty instance for parsing to fill.
    /// </summary>
    private static readonly pb::MessageParser<ModelInvitationExpired> _parser = new pb::MessageParser<ModelInvitationExpired>(() => new ModelInvitationExpired());
    private pb::UnknownFieldSet _unknownFields;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public static pb::MessageParser<ModelInvitationExpired> Parser { get { return _parser; } }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public static pbr::MessageDescriptor Descriptor {
      // Position of this message among the generated file's message types. It has to match the
      // schema, because reflection-based code such as ToString reads fields through this
      // descriptor.
      get { return global::Zalsavex.Events.V1.EventsReflection.Descriptor.MessageTypes[27]; }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    pbr::MessageDescriptor pb::IMessage.Descriptor {
      get { return Descriptor; }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public ModelInvitationExpired() {
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public ModelInvitationExpired(ModelInvitationExpired other) : this() {
      // The string and ByteString references are shared, which is harmless for these immutable
      // types. A null backing field stays null, so HasSubjectUserId carries over to the copy.
      invitationId_ = other.invitationId_;
      subjectUserId_ = other.subjectUserId_;
      _unknownFields = pb::UnknownFieldSet.Clone(other._unknownFields);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public ModelInvitationExpired Clone() {
      return new ModelInvitationExpired(this);
    }

    public const int InvitationIdFieldNumber = 1;
    /// <summary>
    /// The empty-string default doubles as the "absent" value for writing, sizing, hashing and
    /// merging.
    /// </summary>
    private string invitationId_ = "";
    /// <summary>
    ///  UUID of the invitation.
    /// </summary>
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public string InvitationId {
      get { return invitationId_; }
      set {
        // Assigning null throws ArgumentNullException; assign the empty string to reset the field.
        invitationId_ = pb::ProtoPreconditions.CheckNotNull(value, "value");
      }
    }

    public const int SubjectUserIdFieldNumber = 2;
    /// <summary>
    /// Returned by the getter while the field is unset. It is never stored, so it does not affect
    /// HasSubjectUserId.
    /// </summary>
    private readonly static pb::ByteString SubjectUserIdDefaultValue = pb::ByteString.Empty;

    /// <summary>
    /// Null means unset; ByteString.Empty assigned explicitly counts as present and is serialised.
    /// </summary>
    private pb::ByteString subjectUserId_;
    /// <summary>
    ///  Who the invitation was for.
    /// </summary>
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public pb::ByteString SubjectUserId {
      // Never returns null; use HasSubjectUserId to tell an unset field from one set to empty.
      get { return subjectUserId_ ?? SubjectUserIdDefaultValue; }
      set {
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
      // Back to unset: writing, sizing, hashing and merging will all skip the field from now on.
      subjectUserId_ = null;
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public override bool Equals(object other) {
      return Equals(other as ModelInvitationExpired);
    }
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public bool Equals(ModelInvitationExpired other) {
      if (ReferenceEquals(other, null)) {
        return false;
      }
      if (ReferenceEquals(other, this)) {
        return true;
      }
      // The string is compared by value and the bytes by content through the getter.
      if (InvitationId != other.InvitationId) return false;
      if (SubjectUserId != other.SubjectUserId) return false;
      return Equals(_unknownFields, other._unknownFields);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public override int GetHashCode() {
      // Starts at 1 and XORs in each present field and any unknown fields; a default message with
      // no unknown fields hashes to 1.
      int hash = 1;
      if (InvitationId.Length != 0) hash ^= InvitationId.GetHashCode();
      if (HasSubjectUserId) hash ^= SubjectUserId.GetHashCode();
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
      // Only present fields are written, so a default message with no unknown fields produces no
      // bytes.
      if (InvitationId.Length != 0) {
        // 10 = (1 << 3) | 2 and 18 = (2 << 3) | 2: fields 1 and 2, both length-delimited.
        output.WriteRawTag(10);
        output.WriteString(InvitationId);
      }
      if (HasSubjectUserId) {
        output.WriteRawTag(18);
        output.WriteBytes(SubjectUserId);
      }
      if (_unknownFields != null) {
        _unknownFields.WriteTo(ref output);
      }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public int CalculateSize() {
      int size = 0;
      if (InvitationId.Length != 0) {
        // One tag byte plus the length prefix and UTF-8 bytes. For example, a 36-character ASCII
        // identifier gives 1 + 1 + 36 = 38 bytes.
        size += 1 + pb::CodedOutputStream.ComputeStringSize(InvitationId);
      }
      if (HasSubjectUserId) {
        // A present but empty value still counts: 1 tag byte + 1 zero-length byte = 2 bytes.
        size += 1 + pb::CodedOutputStream.ComputeBytesSize(SubjectUserId);
      }
      if (_unknownFields != null) {
        size += _unknownFields.CalculateSize();
      }
      return size;
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public void MergeFrom(ModelInvitationExpired other) {
      if (other == null) {
        return;
      }
      // Merging only overwrites with present source values and never clears a field that the
      // source leaves absent.
      if (other.InvitationId.Length != 0) {
        InvitationId = other.InvitationId;
      }
      if (other.HasSubjectUserId) {
        SubjectUserId = other.SubjectUserId;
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
      // Wire type 4 ends a group; control returns to the caller parsing the enclosing group.
      if ((tag & 7) == 4) {
        // Abort on any end group tag.
        return;
      }
      switch(tag) {
          default:
            // Unrecognised tags are kept for re-serialization instead of being dropped.
            _unknownFields = pb::UnknownFieldSet.MergeFieldFrom(_unknownFields, ref input);
            break;
          case 10: {
            // A repeated occurrence overwrites the earlier one, so the last value on the wire
            // wins.
            InvitationId = input.ReadString();
            break;
          }
          case 18: {
            // The setter marks the field present even when the wire value has zero length.
            SubjectUserId = input.ReadBytes();
            break;
          }
        }
      }
    }
  }
}
#endregion
