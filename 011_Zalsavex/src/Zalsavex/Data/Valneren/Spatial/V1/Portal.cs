/*
 * Defines the Portal protobuf message: five entity reference fields, a topology kind enum, and two
 * optional doubles whose presence is tracked in a bit mask. Values reach the wire through
 * InternalWriteTo, which emits fields in number order and skips unset ones. They come back through
 * InternalMergeFrom, which dispatches on each tag and keeps unrecognized fields so they are
 * written out again. CalculateSize must agree byte for byte with InternalWriteTo, and Equals,
 * GetHashCode, the copy constructor and MergeFrom all walk the same eight fields, so a new field
 * has to be added to each of them.
 */
#pragma warning disable 1591, 0612, 3021, 8981
#region Designer generated code

using pb = global::Google.Protobuf;
using pbc = global::Google.Protobuf.Collections;
using pbr = global::Google.Protobuf.Reflection;
using scg = global::System.Collections.Generic;
namespace Zalsavex.Data.Valneren.Spatial.V1 {

  /// <summary>
  /// Debuggers show the JSON text from ToString instead of the raw field list.
  /// </summary>
  [global::System.Diagnostics.DebuggerDisplayAttribute("{ToString(),nq}")]
  public sealed class Portal : pb::IMessage<Portal>
      , pb::IBufferMessage {
    /// <summary>
    /// One shared parser serves all callers; its factory yields an empty Portal that parsing then
    /// fills in.
    /// </summary>
    private static readonly pb::MessageParser<Portal> _parser = new pb::MessageParser<Portal>(() => new Portal());
    /// <summary>
    /// Holds fields read from input whose tags this class does not recognize; it stays null until
    /// one appears.
    /// </summary>
    private pb::UnknownFieldSet _unknownFields;
    /// <summary>
    /// Presence mask for the optional doubles: bit value 1 marks HostStartM as set and bit value 2
    /// marks HostEndM, so 3 means both are set.
    /// </summary>
    private int _hasBits0;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public static pb::MessageParser<Portal> Parser { get { return _parser; } }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public static pbr::MessageDescriptor Descriptor {
      // Index 3 selects this message by its declaration position in the spatial schema, so this
      // depends on the order of messages there.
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
      // Copying the mask along with the raw doubles keeps presence as well as value; a cleared
      // field carries its stale number along, but its getter still hides it.
      _hasBits0 = other._hasBits0;
      // Referenced messages are cloned rather than shared, so edits to the copy never reach the
      // source; null stays null.
      openingElement_ = other.openingElement_ != null ? other.openingElement_.Clone() : null;
      fromSpatialElement_ = other.fromSpatialElement_ != null ? other.fromSpatialElement_.Clone() : null;
      toSpatialElement_ = other.toSpatialElement_ != null ? other.toSpatialElement_.Clone() : null;
      hostWall_ = other.hostWall_ != null ? other.hostWall_.Clone() : null;
      topologyKind_ = other.topologyKind_;
      level_ = other.level_ != null ? other.level_.Clone() : null;
      hostStartM_ = other.hostStartM_;
      hostEndM_ = other.hostEndM_;
      // Unknown fields are cloned too, so the copy carries them into its own output.
      _unknownFields = pb::UnknownFieldSet.Clone(other._unknownFields);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public Portal Clone() {
      return new Portal(this);
    }

    /// <summary>Field number for the "opening_element" field.</summary>
    public const int OpeningElementFieldNumber = 1;
    /// <summary>
    /// Null means absent: the writer, the size count and the hash all skip it, and MergeFrom
    /// allocates it on demand.
    /// </summary>
    private global::Zalsavex.Extension.V1.EntityReference openingElement_;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public global::Zalsavex.Extension.V1.EntityReference OpeningElement {
      get { return openingElement_; }
      set {
        // Assigning null makes the field absent again; message fields use no presence bit.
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
    /// Starts at the zero value, which counts as not set: it is neither written nor hashed, and
    /// MergeFrom never copies it over another value.
    /// </summary>
    private global::Zalsavex.Data.Valneren.Spatial.V1.TopologyKind topologyKind_ = global::Zalsavex.Data.Valneren.Spatial.V1.TopologyKind.TopologyKindUnspecified;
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
    /// Returned by the getter while bit 1 of the mask is clear.
    /// </summary>
    private readonly static double HostStartMDefaultValue = 0D;

    private double hostStartM_;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public double HostStartM {
      // Reads the mask, not the stored number: after ClearHostStartM the old value stays in the
      // field, but the getter yields 0.
      get { if ((_hasBits0 & 1) != 0) { return hostStartM_; } else { return HostStartMDefaultValue; } }
      set {
        // Any assignment, even 0, marks the field present, so it is written and HasHostStartM
        // becomes true; this is how an explicit zero differs from unset.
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
      // Clears only bit 1 and leaves HostEndM's bit as it was: a mask of 3 becomes 2.
      _hasBits0 &= ~1;
    }

    /// <summary>Field number for the "host_end_m" field.</summary>
    public const int HostEndMFieldNumber = 8;
    private readonly static double HostEndMDefaultValue = 0D;

    private double hostEndM_;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public double HostEndM {
      // Same scheme as HostStartM, using bit value 2.
      get { if ((_hasBits0 & 2) != 0) { return hostEndM_; } else { return HostEndMDefaultValue; } }
      set {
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
      // A non-Portal argument becomes null through the as cast and so compares unequal.
      return Equals(other as Portal);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public bool Equals(Portal other) {
      if (ReferenceEquals(other, null)) {
        return false;
      }
      if (ReferenceEquals(other, this)) {
        return true;
      }
      // Referenced messages compare by value through their own Equals; two nulls are equal.
      if (!object.Equals(OpeningElement, other.OpeningElement)) return false;
      if (!object.Equals(FromSpatialElement, other.FromSpatialElement)) return false;
      if (!object.Equals(ToSpatialElement, other.ToSpatialElement)) return false;
      if (!object.Equals(HostWall, other.HostWall)) return false;
      if (TopologyKind != other.TopologyKind) return false;
      if (!object.Equals(Level, other.Level)) return false;
      // Doubles compare by bit pattern, so NaN equals an identical NaN while 0.0 and -0.0 differ.
      if (!pbc::ProtobufEqualityComparers.BitwiseDoubleEqualityComparer.Equals(HostStartM, other.HostStartM)) return false;
      if (!pbc::ProtobufEqualityComparers.BitwiseDoubleEqualityComparer.Equals(HostEndM, other.HostEndM)) return false;
      // Unknown fields take part too, so two messages that differ only in unrecognized data are
      // not equal.
      return Equals(_unknownFields, other._unknownFields);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public override int GetHashCode() {
      // Combines field hashes with XOR, starting from 1; only fields that would be written
      // contribute.
      int hash = 1;
      if (openingElement_ != null) hash ^= OpeningElement.GetHashCode();
      if (fromSpatialElement_ != null) hash ^= FromSpatialElement.GetHashCode();
      if (toSpatialElement_ != null) hash ^= ToSpatialElement.GetHashCode();
      if (hostWall_ != null) hash ^= HostWall.GetHashCode();
      if (TopologyKind != global::Zalsavex.Data.Valneren.Spatial.V1.TopologyKind.TopologyKindUnspecified) hash ^= TopologyKind.GetHashCode();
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
      // Renders JSON meant for diagnostics, not for round-tripping.
      return pb::JsonFormatter.ToDiagnosticString(this);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public void WriteTo(pb::CodedOutputStream output) {
      // Routes through the buffer-based writer below.
      output.WriteRawMessage(this);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    void pb::IBufferMessage.InternalWriteTo(ref pb::WriteContext output) {
      // Each tag is the field number shifted left three bits plus the wire type. So 10 is field 1
      // with wire type 2, a length-delimited message, and 18, 26, 34 and 50 follow the same way
      // for fields 2, 3, 4 and 6.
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
      if (TopologyKind != global::Zalsavex.Data.Valneren.Spatial.V1.TopologyKind.TopologyKindUnspecified) {
        // Tag 40 is field 5 with wire type 0, a varint.
        output.WriteRawTag(40);
        output.WriteEnum((int) TopologyKind);
      }
      if (level_ != null) {
        output.WriteRawTag(50);
        output.WriteMessage(Level);
      }
      if (HasHostStartM) {
        // Tag 57 is field 7 with wire type 1, a fixed 8-byte double; tag 65 below is field 8 in
        // the same form.
        output.WriteRawTag(57);
        output.WriteDouble(HostStartM);
      }
      if (HasHostEndM) {
        output.WriteRawTag(65);
        output.WriteDouble(HostEndM);
      }
      if (_unknownFields != null) {
        // Unknown fields go last, after all known ones.
        _unknownFields.WriteTo(ref output);
      }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public int CalculateSize() {
      int size = 0;
      if (openingElement_ != null) {
        // One byte for the tag, since every field number here is below 16, plus the length prefix
        // and body that ComputeMessageSize counts.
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
      if (TopologyKind != global::Zalsavex.Data.Valneren.Spatial.V1.TopologyKind.TopologyKindUnspecified) {
        size += 1 + pb::CodedOutputStream.ComputeEnumSize((int) TopologyKind);
      }
      if (level_ != null) {
        size += 1 + pb::CodedOutputStream.ComputeMessageSize(Level);
      }
      if (HasHostStartM) {
        // A double takes one tag byte plus eight bytes, whatever its value.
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
      // Merging from null changes nothing.
      if (other == null) {
        return;
      }
      // A set message field is merged recursively into the existing one instead of replacing it,
      // so fields set only on this side survive.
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
      // Only a non-zero kind overwrites; an unspecified kind in other leaves this value alone.
      if (other.TopologyKind != global::Zalsavex.Data.Valneren.Spatial.V1.TopologyKind.TopologyKindUnspecified) {
        TopologyKind = other.TopologyKind;
      }
      if (other.level_ != null) {
        if (level_ == null) {
          Level = new global::Zalsavex.Extension.V1.EntityReference();
        }
        Level.MergeFrom(other.Level);
      }
      // Presence decides, so an explicit 0 in other does overwrite this value.
      if (other.HasHostStartM) {
        HostStartM = other.HostStartM;
      }
      if (other.HasHostEndM) {
        HostEndM = other.HostEndM;
      }
      // Unknown fields from both sides are combined rather than replaced.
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
      // A zero tag means the end of input.
      while ((tag = input.ReadTag()) != 0) {
        // Wire type 4 ends a group, so reading stops here and leaves the end marker to an
        // enclosing reader.
        if ((tag & 7) == 4) {
          return;
        }
        switch(tag) {
          default:
            // Any tag not listed, including a known field sent with an unexpected wire type, is
            // kept in _unknownFields rather than dropped.
            _unknownFields = pb::UnknownFieldSet.MergeFieldFrom(_unknownFields, ref input);
            break;
          // A repeated occurrence of a message field merges into what was read before instead of
          // replacing it.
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
            // The raw number is cast without checking, so values outside the enum survive and are
            // written back out as read.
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
            // For scalars the last occurrence wins; the setter also raises the presence bit.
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
