/*
 * Holds one protobuf message made of five entity references (opening, from and to spatial element,
 * host wall, level), a topology-kind enum and two host distances stored as doubles. The references
 * and the enum count as absent when null or Unspecified. The two doubles carry explicit presence
 * kept in a bit mask, so an unset value and a written zero stay distinct on the wire. Writing goes
 * from WriteTo into InternalWriteTo, sized by CalculateSize; parsing goes through the parser or
 * MergeFrom(CodedInputStream) into InternalMergeFrom. The tag numbers on both paths and the size
 * arithmetic must agree, and unrecognized fields are kept and written back out.
 */
#pragma warning disable 1591, 0612, 3021, 8981
#region Designer generated code

using pb = global::Google.Protobuf;
using pbc = global::Google.Protobuf.Collections;
using pbr = global::Google.Protobuf.Reflection;
using scg = global::System.Collections.Generic;
namespace Zalsavex.Data.Valneren.Spatial.V1 {

  [global::System.Diagnostics.DebuggerDisplayAttribute("{ToString(),nq}")]
  public sealed partial class Portal : pb::IMessage<Portal>, pb::IBufferMessage {
    /// <summary>
    /// Shared parser whose factory returns an empty Portal; parsing then fills that instance
    /// through InternalMergeFrom.
    /// </summary>
    private static readonly pb::MessageParser<Portal> _parser = new pb::MessageParser<Portal>(() => new Portal());
    private pb::UnknownFieldSet _unknownFields;
    /// <summary>
    /// Presence bits for the optional doubles: bit value 1 marks host_start_m as set and 2 marks
    /// host_end_m.
    /// </summary>
    private int _hasBits0;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public static pb::MessageParser<Portal> Parser { get { return _parser; } }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public static pbr::MessageDescriptor Descriptor {
      // Resolved by position as the fourth message type declared in the spatial file descriptor,
      // so the index must follow that declaration order.
      get { return global::Zalsavex.Data.Valneren.Spatial.V1.SpatialReflection.Descriptor.MessageTypes[3]; }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    pbr::MessageDescriptor pb::IMessage.Descriptor {
      get { return Descriptor; }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public Portal() {
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public Portal(Portal other) : this() {
      // Copying the mask keeps the clone's presence state equal to the source, so an unset double
      // stays unset rather than becoming an explicit zero.
      _hasBits0 = other._hasBits0;
      // Sub-messages are cloned rather than shared, so edits to the copy's references do not reach
      // the original; null stays null.
      openingElement_ = other.openingElement_ != null ? other.openingElement_.Clone() : null;
      fromSpatialElement_ = other.fromSpatialElement_ != null ? other.fromSpatialElement_.Clone() : null;
      toSpatialElement_ = other.toSpatialElement_ != null ? other.toSpatialElement_.Clone() : null;
      hostWall_ = other.hostWall_ != null ? other.hostWall_.Clone() : null;
      topologyKind_ = other.topologyKind_;
      level_ = other.level_ != null ? other.level_.Clone() : null;
      hostStartM_ = other.hostStartM_;
      hostEndM_ = other.hostEndM_;
      // Retained unknown fields are copied as well, so the clone re-serializes them just as the
      // source would.
      _unknownFields = pb::UnknownFieldSet.Clone(other._unknownFields);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public Portal Clone() {
      // Deep copy through the copy constructor; the result equals this message under Equals.
      return new Portal(this);
    }

    /// <summary>Field number for the "opening_element" field.</summary>
    public const int OpeningElementFieldNumber = 1;
    private global::Zalsavex.Extension.V1.EntityReference openingElement_;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public global::Zalsavex.Extension.V1.EntityReference OpeningElement {
      get { return openingElement_; }
      set {
        openingElement_ = value;
      }
    }

    /// <summary>Field number for the "from_spatial_element" field.</summary>
    public const int FromSpatialElementFieldNumber = 2;
    private global::Zalsavex.Extension.V1.EntityReference fromSpatialElement_;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public global::Zalsavex.Extension.V1.EntityReference FromSpatialElement {
      get { return fromSpatialElement_; }
      set {
        fromSpatialElement_ = value;
      }
    }

    /// <summary>Field number for the "to_spatial_element" field.</summary>
    public const int ToSpatialElementFieldNumber = 3;
    private global::Zalsavex.Extension.V1.EntityReference toSpatialElement_;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public global::Zalsavex.Extension.V1.EntityReference ToSpatialElement {
      get { return toSpatialElement_; }
      set {
        toSpatialElement_ = value;
      }
    }

    /// <summary>Field number for the "host_wall" field.</summary>
    public const int HostWallFieldNumber = 4;
    private global::Zalsavex.Extension.V1.EntityReference hostWall_;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public global::Zalsavex.Extension.V1.EntityReference HostWall {
      get { return hostWall_; }
      set {
        hostWall_ = value;
      }
    }

    /// <summary>Field number for the "topology_kind" field.</summary>
    public const int TopologyKindFieldNumber = 5;
    /// <summary>
    /// Starts at Unspecified, the zero value, which counts as absent: it is not written, not
    /// hashed, and not merged over an existing value.
    /// </summary>
    private global::Zalsavex.Data.Valneren.Spatial.V1.TopologyKind topologyKind_ = global::Zalsavex.Data.Valneren.Spatial.V1.TopologyKind.Unspecified;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public global::Zalsavex.Data.Valneren.Spatial.V1.TopologyKind TopologyKind {
      get { return topologyKind_; }
      set {
        topologyKind_ = value;
      }
    }

    /// <summary>Field number for the "level" field.</summary>
    public const int LevelFieldNumber = 6;
    private global::Zalsavex.Extension.V1.EntityReference level_;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public global::Zalsavex.Extension.V1.EntityReference Level {
      get { return level_; }
      set {
        level_ = value;
      }
    }

    /// <summary>Field number for the "host_start_m" field.</summary>
    public const int HostStartMFieldNumber = 7;
    /// <summary>
    /// Returned whenever the presence bit is clear; in that case the getter does not read the
    /// backing field.
    /// </summary>
    private readonly static double HostStartMDefaultValue = 0D;

    private double hostStartM_;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public double HostStartM {
      // Example: after ClearHostStartM the backing field may still hold 3.2, but with bit 1 clear
      // the getter returns 0.
      get { if ((_hasBits0 & 1) != 0) { return hostStartM_; } else { return HostStartMDefaultValue; } }
      set {
        // Any assignment, including 0, marks the field present, so it will be written and will
        // override this field in a merge.
        _hasBits0 |= 1;
        hostStartM_ = value;
      }
    }
    /// <summary>Gets whether the "host_start_m" field is set</summary>
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public bool HasHostStartM {
      get { return (_hasBits0 & 1) != 0; }
    }
    /// <summary>Clears the value of the "host_start_m" field</summary>
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public void ClearHostStartM() {
      // Only the presence bit is cleared; the stale backing value is hidden by the getter and
      // skipped by serialization.
      _hasBits0 &= ~1;
    }

    /// <summary>Field number for the "host_end_m" field.</summary>
    public const int HostEndMFieldNumber = 8;
    private readonly static double HostEndMDefaultValue = 0D;

    private double hostEndM_;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public double HostEndM {
      get { if ((_hasBits0 & 2) != 0) { return hostEndM_; } else { return HostEndMDefaultValue; } }
      set {
        // Bit 2 is independent of bit 1, so setting the end leaves the start's presence untouched.
        _hasBits0 |= 2;
        hostEndM_ = value;
      }
    }
    /// <summary>Gets whether the "host_end_m" field is set</summary>
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public bool HasHostEndM {
      get { return (_hasBits0 & 2) != 0; }
    }
    /// <summary>Clears the value of the "host_end_m" field</summary>
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public void ClearHostEndM() {
      _hasBits0 &= ~2;
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public override bool Equals(object other) {
      // A non-Portal argument becomes null through the cast and so compares unequal.
      return Equals(other as Portal);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public bool Equals(Portal other) {
      // Null is never equal, and the same instance is equal without comparing any field.
      if (ReferenceEquals(other, null)) {
        return false;
      }
      if (ReferenceEquals(other, this)) {
        return true;
      }
      // Sub-messages compare by value through their own Equals; object.Equals treats two nulls as
      // equal and a single null as unequal.
      if (!object.Equals(OpeningElement, other.OpeningElement)) return false;
      if (!object.Equals(FromSpatialElement, other.FromSpatialElement)) return false;
      if (!object.Equals(ToSpatialElement, other.ToSpatialElement)) return false;
      if (!object.Equals(HostWall, other.HostWall)) return false;
      if (TopologyKind != other.TopologyKind) return false;
      if (!object.Equals(Level, other.Level)) return false;
      // Doubles compare by bit pattern, so a NaN equals the same NaN while 0.0 differs from -0.0.
      // An unset field reads as 0 through its getter, so it compares equal to an explicitly set 0.
      if (!pbc::ProtobufEqualityComparers.BitwiseDoubleEqualityComparer.Equals(HostStartM, other.HostStartM)) return false;
      if (!pbc::ProtobufEqualityComparers.BitwiseDoubleEqualityComparer.Equals(HostEndM, other.HostEndM)) return false;
      // Retained unknown fields take part, so messages with identical known fields but different
      // unknown data are unequal.
      return Equals(_unknownFields, other._unknownFields);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public override int GetHashCode() {
      // XORs in only the fields that would be serialized, starting from 1; absent references, an
      // Unspecified enum and unset doubles contribute nothing.
      int hash = 1;
      if (openingElement_ != null) hash ^= OpeningElement.GetHashCode();
      if (fromSpatialElement_ != null) hash ^= FromSpatialElement.GetHashCode();
      if (toSpatialElement_ != null) hash ^= ToSpatialElement.GetHashCode();
      if (hostWall_ != null) hash ^= HostWall.GetHashCode();
      if (TopologyKind != global::Zalsavex.Data.Valneren.Spatial.V1.TopologyKind.Unspecified) hash ^= TopologyKind.GetHashCode();
      if (level_ != null) hash ^= Level.GetHashCode();
      if (HasHostStartM) hash ^= pbc::ProtobufEqualityComparers.BitwiseDoubleEqualityComparer.GetHashCode(HostStartM);
      if (HasHostEndM) hash ^= pbc::ProtobufEqualityComparers.BitwiseDoubleEqualityComparer.GetHashCode(HostEndM);
      if (_unknownFields != null) {
        hash ^= _unknownFields.GetHashCode();
      }
      return hash;
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public override string ToString() {
      // Produces JSON text meant for diagnostics; the debugger display attribute on the class
      // shows this string.
      return pb::JsonFormatter.ToDiagnosticString(this);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public void WriteTo(pb::CodedOutputStream output) {
      // Hands off to the buffer-based writer, which calls InternalWriteTo below.
      output.WriteRawMessage(this);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    void pb::IBufferMessage.InternalWriteTo(ref pb::WriteContext output) {
      // Each tag is the field number shifted left three bits plus the wire type: 10 is field 1
      // with wire type 2, so WriteMessage writes a length prefix and then the sub-message.
      if (openingElement_ != null) {
        output.WriteRawTag(10);
        output.WriteMessage(OpeningElement);
      }
      if (fromSpatialElement_ != null) {
        output.WriteRawTag(18);
        output.WriteMessage(FromSpatialElement);
      }
      if (toSpatialElement_ != null) {
        output.WriteRawTag(26);
        output.WriteMessage(ToSpatialElement);
      }
      if (hostWall_ != null) {
        output.WriteRawTag(34);
        output.WriteMessage(HostWall);
      }
      // Tag 40 is field 5 with wire type 0, a varint holding the enum's integer value.
      if (TopologyKind != global::Zalsavex.Data.Valneren.Spatial.V1.TopologyKind.Unspecified) {
        output.WriteRawTag(40);
        output.WriteEnum((int) TopologyKind);
      }
      if (level_ != null) {
        output.WriteRawTag(50);
        output.WriteMessage(Level);
      }
      // Tag 57 is field 7 with wire type 1, a fixed 64-bit value; presence decides whether it is
      // written, not the value, so a set 0 is emitted.
      if (HasHostStartM) {
        output.WriteRawTag(57);
        output.WriteDouble(HostStartM);
      }
      if (HasHostEndM) {
        output.WriteRawTag(65);
        output.WriteDouble(HostEndM);
      }
      // Unknown fields go last, after every known field in field-number order.
      if (_unknownFields != null) {
        _unknownFields.WriteTo(ref output);
      }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public int CalculateSize() {
      // Must match InternalWriteTo field for field; each known tag fits in one byte because every
      // field number is below 16.
      int size = 0;
      if (openingElement_ != null) {
        size += 1 + pb::CodedOutputStream.ComputeMessageSize(OpeningElement);
      }
      if (fromSpatialElement_ != null) {
        size += 1 + pb::CodedOutputStream.ComputeMessageSize(FromSpatialElement);
      }
      if (toSpatialElement_ != null) {
        size += 1 + pb::CodedOutputStream.ComputeMessageSize(ToSpatialElement);
      }
      if (hostWall_ != null) {
        size += 1 + pb::CodedOutputStream.ComputeMessageSize(HostWall);
      }
      if (TopologyKind != global::Zalsavex.Data.Valneren.Spatial.V1.TopologyKind.Unspecified) {
        // Enum size is the varint length of its integer value; a negative value takes ten bytes.
        size += 1 + pb::CodedOutputStream.ComputeEnumSize((int) TopologyKind);
      }
      if (level_ != null) {
        size += 1 + pb::CodedOutputStream.ComputeMessageSize(Level);
      }
      if (HasHostStartM) {
        // One tag byte plus eight bytes for the fixed-width double.
        size += 1 + 8;
      }
      if (HasHostEndM) {
        size += 1 + 8;
      }
      if (_unknownFields != null) {
        size += _unknownFields.CalculateSize();
      }
      return size;
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public void MergeFrom(Portal other) {
      // Merging null leaves this message unchanged.
      if (other == null) {
        return;
      }
      // A set source sub-message is merged field by field into the existing one instead of
      // replacing it, and an empty target is created first when none exists.
      if (other.openingElement_ != null) {
        if (openingElement_ == null) {
          OpeningElement = new global::Zalsavex.Extension.V1.EntityReference();
        }
        OpeningElement.MergeFrom(other.OpeningElement);
      }
      if (other.fromSpatialElement_ != null) {
        if (fromSpatialElement_ == null) {
          FromSpatialElement = new global::Zalsavex.Extension.V1.EntityReference();
        }
        FromSpatialElement.MergeFrom(other.FromSpatialElement);
      }
      if (other.toSpatialElement_ != null) {
        if (toSpatialElement_ == null) {
          ToSpatialElement = new global::Zalsavex.Extension.V1.EntityReference();
        }
        ToSpatialElement.MergeFrom(other.ToSpatialElement);
      }
      if (other.hostWall_ != null) {
        if (hostWall_ == null) {
          HostWall = new global::Zalsavex.Extension.V1.EntityReference();
        }
        HostWall.MergeFrom(other.HostWall);
      }
      // Unspecified in the source never overwrites; any other value replaces this one.
      if (other.TopologyKind != global::Zalsavex.Data.Valneren.Spatial.V1.TopologyKind.Unspecified) {
        TopologyKind = other.TopologyKind;
      }
      if (other.level_ != null) {
        if (level_ == null) {
          Level = new global::Zalsavex.Extension.V1.EntityReference();
        }
        Level.MergeFrom(other.Level);
      }
      // Presence decides: a source with host_start_m set to 0 still overwrites, while an unset one
      // leaves this value and its bit alone. Example: this holds 1.5 as set and other has it
      // unset, so the result stays 1.5.
      if (other.HasHostStartM) {
        HostStartM = other.HostStartM;
      }
      if (other.HasHostEndM) {
        HostEndM = other.HostEndM;
      }
      // Unknown fields from both messages are combined rather than replaced.
      _unknownFields = pb::UnknownFieldSet.MergeFrom(_unknownFields, other._unknownFields);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public void MergeFrom(pb::CodedInputStream input) {
      input.ReadRawMessage(this);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    void pb::IBufferMessage.InternalMergeFrom(ref pb::ParseContext input) {
      uint tag;
      // ReadTag returns 0 at the end of input, which ends the loop.
      while ((tag = input.ReadTag()) != 0) {
        // Wire type 4 marks the end of a group; returning here stops at the end of an enclosing
        // group instead of reading past it.
        if ((tag & 7) == 4) {
          return;
        }
        switch(tag) {
          default:
            // Unrecognized tags, including a known field number sent with another wire type, are
            // kept so they survive a round trip.
            _unknownFields = pb::UnknownFieldSet.MergeFieldFrom(_unknownFields, ref input);
            break;
          // If the field appears again in the input, the later occurrence merges into the earlier
          // one, because a new instance is made only when none exists.
          case 10: {
            if (openingElement_ == null) {
              OpeningElement = new global::Zalsavex.Extension.V1.EntityReference();
            }
            input.ReadMessage(OpeningElement);
            break;
          }
          case 18: {
            if (fromSpatialElement_ == null) {
              FromSpatialElement = new global::Zalsavex.Extension.V1.EntityReference();
            }
            input.ReadMessage(FromSpatialElement);
            break;
          }
          case 26: {
            if (toSpatialElement_ == null) {
              ToSpatialElement = new global::Zalsavex.Extension.V1.EntityReference();
            }
            input.ReadMessage(ToSpatialElement);
            break;
          }
          case 34: {
            if (hostWall_ == null) {
              HostWall = new global::Zalsavex.Extension.V1.EntityReference();
            }
            input.ReadMessage(HostWall);
            break;
          }
          case 40: {
            // The raw integer is cast without a range check, so a number outside the enum's named
            // members is kept as it is.
            TopologyKind = (global::Zalsavex.Data.Valneren.Spatial.V1.TopologyKind) input.ReadEnum();
            break;
          }
          case 50: {
            if (level_ == null) {
              Level = new global::Zalsavex.Extension.V1.EntityReference();
            }
            input.ReadMessage(Level);
            break;
          }
          case 57: {
            // Assignment goes through the setter, so the presence bit is set even when the value
            // read is 0.
            HostStartM = input.ReadDouble();
            break;
          }
          case 65: {
            HostEndM = input.ReadDouble();
            break;
          }
        }
      }
    }

  }
}

#endregion Designer generated code
