/*
 * Holds one global access-control event as a protobuf message whose action is exactly one of three
 * sub-messages, or none, and converts it to and from the wire format. The three typed properties
 * share one object slot, action_, and one case tag, actionCase_. Each getter returns its value
 * only while the tag names it, and each setter replaces whatever was stored before. Serialization
 * writes only the active member. Parsing routes each recognised tag to the matching member and
 * keeps every other field in an unknown-field set, which is written back out with the rest.
 */
#pragma warning disable 1591, 0612, 3021, 8981
#region Designer generated code

using pb = global::Google.Protobuf;
using pbc = global::Google.Protobuf.Collections;
using pbr = global::Google.Protobuf.Reflection;
using scg = global::System.Collections.Generic;
namespace Zalsavex.Events.V1 {

  /// <summary>
  /// Events related to access control at the global level.
  /// </summary>
  [global::System.Diagnostics.DebuggerDisplay("{ToString(),nq}")]
  public sealed class GlobalAccessControl : pb::IMessage<GlobalAccessControl>
      , pb::IBufferMessage
  {
    /// <summary>
    /// Shared parser; its factory supplies an empty instance that parsing then fills through
    /// InternalMergeFrom.
    /// </summary>
    private static readonly pb::MessageParser<GlobalAccessControl> _parser = new pb::MessageParser<GlobalAccessControl>(() => new GlobalAccessControl());
    /// <summary>
    /// Fields read from the wire whose tags this type does not recognise. It stays null until the
    /// first such field arrives, and it is then copied, compared, hashed, sized and written along
    /// with the known fields.
    /// </summary>
    private pb::UnknownFieldSet _unknownFields;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public static pb::MessageParser<GlobalAccessControl> Parser { get { return _parser; } }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public static pbr::MessageDescriptor Descriptor {
      // Position of this message among the generated file's message types. It has to match the
      // schema, because reflection-based code such as the JSON formatting in ToString reads fields
      // through this descriptor.
      get { return global::Zalsavex.Events.V1.EventsReflection.Descriptor.MessageTypes[29]; }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    pbr::MessageDescriptor pb::IMessage.Descriptor {
      get { return Descriptor; }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public GlobalAccessControl() {
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public GlobalAccessControl(GlobalAccessControl other) : this() {
      // Deep copy: only the active member is cloned, so the copy and the original never share a
      // sub-message. When the case is None nothing is copied and the new instance keeps no action.
      switch (other.ActionCase) {
        case ActionOneofCase.MemberAdded:
          MemberAdded = other.MemberAdded.Clone();
          break;
        case ActionOneofCase.MemberRemoved:
          MemberRemoved = other.MemberRemoved.Clone();
          break;
        case ActionOneofCase.RoleChanged:
          RoleChanged = other.RoleChanged.Clone();
          break;
      }

      // Unknown fields are cloned rather than shared, so later merges into the copy leave the
      // original's set alone.
      _unknownFields = pb::UnknownFieldSet.Clone(other._unknownFields);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public GlobalAccessControl Clone() {
      return new GlobalAccessControl(this);
    }

    /// <summary>
    /// Each value equals the protobuf field number of its member, so the case can be cast straight
    /// to an int for hashing; None (0) means no member is set.
    /// </summary>
    public enum ActionOneofCase {
      None = 0,
      MemberAdded = 10,
      MemberRemoved = 11,
      RoleChanged = 12,
    }

    /// <summary>
    /// One storage slot for whichever member is active. Its runtime type matches actionCase_
    /// because the setters and ClearAction always write the slot and the case together.
    /// </summary>
    private object action_;
    private ActionOneofCase actionCase_;

    public const int MemberAddedFieldNumber = 10;
    /// <summary>Event informing business that a user was added at the global level.</summary>
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public GlobalMemberAdded MemberAdded {
      // The cast is reached only when the case says MemberAdded, so reading a member that is not
      // active returns null instead of throwing.
      get { return actionCase_ == ActionOneofCase.MemberAdded ? (GlobalMemberAdded) action_ : null; }
      set {
        // Assigning any member overwrites the shared slot. Setting MemberAdded while RoleChanged
        // is active discards the role change, and assigning null clears the whole action to None
        // even if a different member was active.
        action_ = value;
        actionCase_ = value == null ? ActionOneofCase.None : ActionOneofCase.MemberAdded;
      }
    }

    public const int MemberRemovedFieldNumber = 11;
    /// <summary>Event informing business that a user was removed at the global level.</summary>
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public GlobalMemberRemoved MemberRemoved {
      get { return actionCase_ == ActionOneofCase.MemberRemoved ? (GlobalMemberRemoved) action_ : null; }
      set {
        action_ = value;
        actionCase_ = value == null ? ActionOneofCase.None : ActionOneofCase.MemberRemoved;
      }
    }

    public const int RoleChangedFieldNumber = 12;
    /// <summary>Event informing business that a user's role has been changed at the global level.</summary>
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public GlobalRoleChanged RoleChanged {
      get { return actionCase_ == ActionOneofCase.RoleChanged ? (GlobalRoleChanged) action_ : null; }
      set {
        action_ = value;
        actionCase_ = value == null ? ActionOneofCase.None : ActionOneofCase.RoleChanged;
      }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public ActionOneofCase ActionCase {
      get { return actionCase_; }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public void ClearAction() {
      actionCase_ = ActionOneofCase.None;
      action_ = null;
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public override bool Equals(object other) {
      return Equals(other as GlobalAccessControl);
    }
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public bool Equals(GlobalAccessControl other) {
      if (ReferenceEquals(other, null)) {
        return false;
      }
      if (ReferenceEquals(other, this)) {
        return true;
      }
      // Sub-messages are compared by value through their own Equals; an inactive member reads as
      // null on both sides.
      if (!object.Equals(MemberAdded, other.MemberAdded)) return false;
      if (!object.Equals(MemberRemoved, other.MemberRemoved)) return false;
      if (!object.Equals(RoleChanged, other.RoleChanged)) return false;
      if (ActionCase != other.ActionCase) return false;
      return Equals(_unknownFields, other._unknownFields);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public override int GetHashCode() {
      // Starts at 1 and XORs in the active member's hash, the case number and any unknown fields.
      // For example, a message with no action and no unknown fields hashes to 1 ^ 0 = 1.
      int hash = 1;
      if (actionCase_ == ActionOneofCase.MemberAdded) hash ^= MemberAdded.GetHashCode();
      if (actionCase_ == ActionOneofCase.MemberRemoved) hash ^= MemberRemoved.GetHashCode();
      if (actionCase_ == ActionOneofCase.RoleChanged) hash ^= RoleChanged.GetHashCode();
      hash ^= (int) actionCase_;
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
      // Delegates to the buffer-based path, which ends in InternalWriteTo below.
      output.WriteRawMessage(this);
    }
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    void pb::IBufferMessage.InternalWriteTo(ref pb::WriteContext output) {
      // Only the active member is written; with no action and no unknown fields the output is
      // empty.
      if (actionCase_ == ActionOneofCase.MemberAdded) {
        // Tag 82 is field 10 shifted left three bits with wire type 2 (length-delimited): (10 <<
        // 3) | 2 = 82. Likewise 90 is field 11 and 98 is field 12. WriteMessage then writes the
        // sub-message's length followed by its bytes.
        output.WriteRawTag(82);
        output.WriteMessage(MemberAdded);
      }
      if (actionCase_ == ActionOneofCase.MemberRemoved) {
        output.WriteRawTag(90);
        output.WriteMessage(MemberRemoved);
      }
      if (actionCase_ == ActionOneofCase.RoleChanged) {
        output.WriteRawTag(98);
        output.WriteMessage(RoleChanged);
      }
      if (_unknownFields != null) {
        _unknownFields.WriteTo(ref output);
      }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public int CalculateSize() {
      int size = 0;
      if (actionCase_ == ActionOneofCase.MemberAdded) {
        // One byte for the tag, since 82, 90 and 98 are all below 128 and fit in a single varint
        // byte, plus the length prefix and body counted by ComputeMessageSize. These counts mirror
        // exactly what InternalWriteTo writes.
        size += 1 + pb::CodedOutputStream.ComputeMessageSize(MemberAdded);
      }
      if (actionCase_ == ActionOneofCase.MemberRemoved) {
        size += 1 + pb::CodedOutputStream.ComputeMessageSize(MemberRemoved);
      }
      if (actionCase_ == ActionOneofCase.RoleChanged) {
        size += 1 + pb::CodedOutputStream.ComputeMessageSize(RoleChanged);
      }
      if (_unknownFields != null) {
        size += _unknownFields.CalculateSize();
      }
      return size;
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public void MergeFrom(GlobalAccessControl other) {
      // A null source is a no-op, not an error.
      if (other == null) {
        return;
      }
      // When the source's case matches ours, its member is merged field by field into the existing
      // one. When the cases differ, our getter returns null, so a fresh member is created and our
      // old action is dropped. A source with no action leaves ours untouched.
      switch (other.ActionCase) {
        case ActionOneofCase.MemberAdded:
          if (MemberAdded == null) {
            MemberAdded = new global::Zalsavex.Events.V1.GlobalMemberAdded();
          }
          MemberAdded.MergeFrom(other.MemberAdded);
          break;
        case ActionOneofCase.MemberRemoved:
          if (MemberRemoved == null) {
            MemberRemoved = new global::Zalsavex.Events.V1.GlobalMemberRemoved();
          }
          MemberRemoved.MergeFrom(other.MemberRemoved);
          break;
        case ActionOneofCase.RoleChanged:
          if (RoleChanged == null) {
            RoleChanged = new global::Zalsavex.Events.V1.GlobalRoleChanged();
          }
          RoleChanged.MergeFrom(other.RoleChanged);
          break;
      }

      // Unknown fields from the source are added to ours.
      _unknownFields = pb::UnknownFieldSet.MergeFrom(_unknownFields, other._unknownFields);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public void MergeFrom(pb::CodedInputStream input) {
      // Reads through the buffer-based parser, which calls InternalMergeFrom.
      input.ReadRawMessage(this);
    }
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    void pb::IBufferMessage.InternalMergeFrom(ref pb::ParseContext input) {
      uint tag;
      // ReadTag returns 0 at the end of the input, which ends the loop.
      while ((tag = input.ReadTag()) != 0) {
      // Wire type 4 marks the end of a group; returning here hands control back to the caller that
      // is reading the enclosing group.
      if ((tag & 7) == 4) {
        // Abort on any end group tag.
        return;
      }
      switch(tag) {
          default:
            // Any unrecognised tag is kept in the unknown-field set instead of being dropped. This
            // includes a known field number that arrives with an unexpected wire type.
            _unknownFields = pb::UnknownFieldSet.MergeFieldFrom(_unknownFields, ref input);
            break;
          // Repeated occurrences of the same member on the wire merge into one: the current value
          // is copied into a new builder before the next bytes are read into it. If a different
          // member was active, it is replaced instead.
          case 82: {
            global::Zalsavex.Events.V1.GlobalMemberAdded subBuilder = new global::Zalsavex.Events.V1.GlobalMemberAdded();
            if (actionCase_ == ActionOneofCase.MemberAdded) {
              subBuilder.MergeFrom(MemberAdded);
            }
            input.ReadMessage(subBuilder);
            // Assigning through the setter also switches actionCase_, so the last member seen on
            // the wire decides the case.
            MemberAdded = subBuilder;
            break;
          }
          case 90: {
            global::Zalsavex.Events.V1.GlobalMemberRemoved subBuilder = new global::Zalsavex.Events.V1.GlobalMemberRemoved();
            if (actionCase_ == ActionOneofCase.MemberRemoved) {
              subBuilder.MergeFrom(MemberRemoved);
            }
            input.ReadMessage(subBuilder);
            MemberRemoved = subBuilder;
            break;
          }
          case 98: {
            global::Zalsavex.Events.V1.GlobalRoleChanged subBuilder = new global::Zalsavex.Events.V1.GlobalRoleChanged();
            if (actionCase_ == ActionOneofCase.RoleChanged) {
              subBuilder.MergeFrom(RoleChanged);
            }
            input.ReadMessage(subBuilder);
            RoleChanged = subBuilder;
            break;
          }
        }
      }
    }
  }
}
#endregion
