/*
 * Defines two message types, Plane and Box2d, that hold geometry values and convert them to and
 * from the protobuf binary wire format. Each class keeps its fields in private backing members,
 * and a null message field or a zero rotation means unset, so it is left out of the output.
 * Writing runs from WriteTo through the library's raw writer into InternalWriteTo. Reading runs
 * from MergeFrom(CodedInputStream) through the raw reader into InternalMergeFrom, which acts on
 * one tag at a time. Fields with unrecognized tags are kept in _unknownFields, so they survive a
 * read-and-write round trip.
 */
#pragma warning disable 1591, 0612, 3021, 8981
#region Designer generated code

using pb = global::Google.Protobuf;
using pbc = global::Google.Protobuf.Collections;
using pbr = global::Google.Protobuf.Reflection;
using scg = global::System.Collections.Generic;
namespace Zalsavex.Data.Geometry.V1 {

  #region Messages
  /// <summary>
  /// A Plane data class. Contains an origin on the plane and axis that define relevant orientation vectors.
  /// 
  /// </summary>
  [global::System.Diagnostics.DebuggerDisplayAttribute("{ToString(),nq}")]
  public sealed class Plane : pb::IMessage<Plane>
      , pb::IBufferMessage
  {
    /// <summary>
    /// Shared parser whose factory makes an empty Plane that parsing then fills; the one static
    /// instance serves all callers.
    /// </summary>
    private static readonly pb::MessageParser<Plane> _parser = new pb::MessageParser<Plane>(() => new Plane());
    /// <summary>
    /// Holds fields read from input whose tag matches none of the cases in InternalMergeFrom; it
    /// stays null until such a field is met and is written back after the known fields.
    /// </summary>
    private pb::UnknownFieldSet _unknownFields;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public static pb::MessageParser<Plane> Parser { get { return _parser; } }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public static pbr::MessageDescriptor Descriptor {
      // Looks this message up by position 19 in the file descriptor's message list, so the index
      // must follow that descriptor's message order.
      get { return global::Zalsavex.Data.Geometry.V1.GeometryReflection.Descriptor.MessageTypes[19]; }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    pbr::MessageDescriptor pb::IMessage.Descriptor {
      get { return Descriptor; }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public Plane() {
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public Plane(Plane other) : this() {
      // Sub-messages are cloned rather than shared, so changing the copy's origin, axes or domains
      // leaves the source untouched; a null field stays null.
      origin_ = other.origin_ != null ? other.origin_.Clone() : null;
      uAxis_ = other.uAxis_ != null ? other.uAxis_.Clone() : null;
      normal_ = other.normal_ != null ? other.normal_.Clone() : null;
      uDomain_ = other.uDomain_ != null ? other.uDomain_.Clone() : null;
      vDomain_ = other.vDomain_ != null ? other.vDomain_.Clone() : null;
      _unknownFields = pb::UnknownFieldSet.Clone(other._unknownFields);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public Plane Clone() {
      return new Plane(this);
    }

    /// <summary>Field number for the "origin" field.</summary>
    public const int OriginFieldNumber = 1;
    private global::Zalsavex.Data.Geometry.V1.Point3 origin_;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public global::Zalsavex.Data.Geometry.V1.Point3 Origin {
      get { return origin_; }
      // There is no null check: assigning null clears the field, and equality, hashing, sizing and
      // writing then skip it.
      set {
        origin_ = value;
      }
    }

    /// <summary>Field number for the "u_axis" field.</summary>
    public const int UAxisFieldNumber = 2;
    private global::Zalsavex.Data.Geometry.V1.UnitVector3 uAxis_;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public global::Zalsavex.Data.Geometry.V1.UnitVector3 UAxis {
      get { return uAxis_; }
      set {
        uAxis_ = value;
      }
    }

    /// <summary>Field number for the "normal" field.</summary>
    public const int NormalFieldNumber = 3;
    private global::Zalsavex.Data.Geometry.V1.UnitVector3 normal_;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public global::Zalsavex.Data.Geometry.V1.UnitVector3 Normal {
      get { return normal_; }
      set {
        normal_ = value;
      }
    }

    /// <summary>Field number for the "u_domain" field.</summary>
    public const int UDomainFieldNumber = 4;
    private global::Zalsavex.Data.Geometry.V1.Domain uDomain_;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public global::Zalsavex.Data.Geometry.V1.Domain UDomain {
      get { return uDomain_; }
      set {
        uDomain_ = value;
      }
    }

    /// <summary>Field number for the "v_domain" field.</summary>
    public const int VDomainFieldNumber = 5;
    private global::Zalsavex.Data.Geometry.V1.Domain vDomain_;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public global::Zalsavex.Data.Geometry.V1.Domain VDomain {
      get { return vDomain_; }
      set {
        vDomain_ = value;
      }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public override bool Equals(object other) {
      // The as cast turns any argument that is not a Plane into null, and the typed overload
      // answers null with false.
      return Equals(other as Plane);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public bool Equals(Plane other) {
      if (ReferenceEquals(other, null)) {
        return false;
      }
      if (ReferenceEquals(other, this)) {
        return true;
      }
      // object.Equals treats two null fields as equal and otherwise calls the sub-message's own
      // Equals, so comparison is by value all the way down.
      if (!object.Equals(Origin, other.Origin)) return false;
      if (!object.Equals(UAxis, other.UAxis)) return false;
      if (!object.Equals(Normal, other.Normal)) return false;
      if (!object.Equals(UDomain, other.UDomain)) return false;
      if (!object.Equals(VDomain, other.VDomain)) return false;
      // Unknown fields count too, so two planes with the same known fields but different
      // unrecognized input are not equal.
      return Equals(_unknownFields, other._unknownFields);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public override int GetHashCode() {
      // Starts at 1 and XORs in only the fields that are set, so a Plane with no fields set hashes
      // to 1 and equal planes hash alike.
      int hash = 1;
      if (origin_ != null) hash ^= Origin.GetHashCode();
      if (uAxis_ != null) hash ^= UAxis.GetHashCode();
      if (normal_ != null) hash ^= Normal.GetHashCode();
      if (uDomain_ != null) hash ^= UDomain.GetHashCode();
      if (vDomain_ != null) hash ^= VDomain.GetHashCode();
      if (_unknownFields != null) {
        hash ^= _unknownFields.GetHashCode();
      }
      return hash;
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public override string ToString() {
      // Renders the message as JSON for debugging; the DebuggerDisplay attribute on the class
      // shows this same text.
      return pb::JsonFormatter.ToDiagnosticString(this);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public void WriteTo(pb::CodedOutputStream output) {
      // Hands the stream to the library, which calls InternalWriteTo below with a write context.
      output.WriteRawMessage(this);
    }
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    void pb::IBufferMessage.InternalWriteTo(ref pb::WriteContext output) {
      // Each tag is the field number shifted left by three, ORed with wire type 2
      // (length-delimited). Origin gets (1 << 3) | 2 = 10, and v_domain gets (5 << 3) | 2 = 42.
      if (origin_ != null) {
        output.WriteRawTag(10);
        output.WriteMessage(Origin);
      }
      if (uAxis_ != null) {
        output.WriteRawTag(18);
        output.WriteMessage(UAxis);
      }
      if (normal_ != null) {
        output.WriteRawTag(26);
        output.WriteMessage(Normal);
      }
      if (uDomain_ != null) {
        output.WriteRawTag(34);
        output.WriteMessage(UDomain);
      }
      if (vDomain_ != null) {
        output.WriteRawTag(42);
        output.WriteMessage(VDomain);
      }
      // Unknown fields are written last, after the known fields, which go out in field-number
      // order.
      if (_unknownFields != null) {
        _unknownFields.WriteTo(ref output);
      }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public int CalculateSize() {
      // Each set sub-message costs one tag byte plus ComputeMessageSize, which covers the length
      // prefix and the body. For example, an origin with a 27-byte body adds 1 + 1 + 27 = 29.
      int size = 0;
      if (origin_ != null) {
        size += 1 + pb::CodedOutputStream.ComputeMessageSize(Origin);
      }
      if (uAxis_ != null) {
        size += 1 + pb::CodedOutputStream.ComputeMessageSize(UAxis);
      }
      if (normal_ != null) {
        size += 1 + pb::CodedOutputStream.ComputeMessageSize(Normal);
      }
      if (uDomain_ != null) {
        size += 1 + pb::CodedOutputStream.ComputeMessageSize(UDomain);
      }
      if (vDomain_ != null) {
        size += 1 + pb::CodedOutputStream.ComputeMessageSize(VDomain);
      }
      if (_unknownFields != null) {
        size += _unknownFields.CalculateSize();
      }
      return size;
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public void MergeFrom(Plane other) {
      // A null source is a no-op rather than an error.
      if (other == null) {
        return;
      }
      // Each set sub-message is merged recursively into this one's, after creating an empty target
      // if needed. Fields set only here are kept, and fields unset in the source change nothing.
      if (other.origin_ != null) {
        if (origin_ == null) {
          Origin = new global::Zalsavex.Data.Geometry.V1.Point3();
        }
        Origin.MergeFrom(other.Origin);
      }
      if (other.uAxis_ != null) {
        if (uAxis_ == null) {
          UAxis = new global::Zalsavex.Data.Geometry.V1.UnitVector3();
        }
        UAxis.MergeFrom(other.UAxis);
      }
      if (other.normal_ != null) {
        if (normal_ == null) {
          Normal = new global::Zalsavex.Data.Geometry.V1.UnitVector3();
        }
        Normal.MergeFrom(other.Normal);
      }
      if (other.uDomain_ != null) {
        if (uDomain_ == null) {
          UDomain = new global::Zalsavex.Data.Geometry.V1.Domain();
        }
        UDomain.MergeFrom(other.UDomain);
      }
      if (other.vDomain_ != null) {
        if (vDomain_ == null) {
          VDomain = new global::Zalsavex.Data.Geometry.V1.Domain();
        }
        VDomain.MergeFrom(other.VDomain);
      }
      // Unknown fields from both sides are combined rather than replaced.
      _unknownFields = pb::UnknownFieldSet.MergeFrom(_unknownFields, other._unknownFields);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public void MergeFrom(pb::CodedInputStream input) {
      // Delegates to the library, which calls InternalMergeFrom with a parse context; values
      // already present are merged into, not cleared first.
      input.ReadRawMessage(this);
    }
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    void pb::IBufferMessage.InternalMergeFrom(ref pb::ParseContext input) {
      uint tag;
      // ReadTag returns 0 at the end of input, which ends the loop.
      while ((tag = input.ReadTag()) != 0) {
        // The low three bits of a tag hold the wire type, so tag & 7 extracts it; for example, tag
        // 26 gives 26 & 7 = 2.
        if ((tag & 7) == 4) {
          // Abort on any end group tag.
          return;
        }
        switch(tag) {
          default:
            // Any tag not listed is stored as unknown rather than rejected, including a known
            // field number with an unexpected wire type. For example, field 1 sent as a varint
            // arrives as tag (1 << 3) | 0 = 8, not 10, and lands here.
            _unknownFields = pb::UnknownFieldSet.MergeFieldFrom(_unknownFields, ref input);
            break;
          case 10: {
            // A repeated origin tag merges into the instance already built instead of replacing
            // it, just as MergeFrom does with sub-messages.
            if (origin_ == null) {
              Origin = new global::Zalsavex.Data.Geometry.V1.Point3();
            }
            input.ReadMessage(Origin);
            break;
          }
          case 18: {
            if (uAxis_ == null) {
              UAxis = new global::Zalsavex.Data.Geometry.V1.UnitVector3();
            }
            input.ReadMessage(UAxis);
            break;
          }
          case 26: {
            if (normal_ == null) {
              Normal = new global::Zalsavex.Data.Geometry.V1.UnitVector3();
            }
            input.ReadMessage(Normal);
            break;
          }
          case 34: {
            if (uDomain_ == null) {
              UDomain = new global::Zalsavex.Data.Geometry.V1.Domain();
            }
            input.ReadMessage(UDomain);
            break;
          }
          case 42: {
            if (vDomain_ == null) {
              VDomain = new global::Zalsavex.Data.Geometry.V1.Domain();
            }
            input.ReadMessage(VDomain);
            break;
          }
        }
      }
    }

  }

  /// <summary>
  /// A Box2d data class.
  /// </summary>
  [global::System.Diagnostics.DebuggerDisplayAttribute("{ToString(),nq}")]
  public sealed class Box2d : pb::IMessage<Box2d>
      , pb::IBufferMessage
  {
    /// <summary>
    /// Factory used when parsing Box2d; each parse starts from a new empty object.
    /// </summary>
    private static readonly pb::MessageParser<Box2d> _parser = new pb::MessageParser<Box2d>(() => new Box2d());
    private pb::UnknownFieldSet _unknownFields;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public static pb::MessageParser<Box2d> Parser { get { return _parser; } }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public static pbr::MessageDescriptor Descriptor {
      // Position 20 in the same descriptor message list, right after Plane's 19, so it must also
      // follow the schema's message order.
      get { return global::Zalsavex.Data.Geometry.V1.GeometryReflection.Descriptor.MessageTypes[20]; }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    pbr::MessageDescriptor pb::IMessage.Descriptor {
      get { return Descriptor; }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public Box2d() {
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public Box2d(Box2d other) : this() {
      origin_ = other.origin_ != null ? other.origin_.Clone() : null;
      size_ = other.size_ != null ? other.size_.Clone() : null;
      // Rotation is a double, so plain assignment already copies it; only the two sub-messages
      // need cloning.
      rotation_ = other.rotation_;
      _unknownFields = pb::UnknownFieldSet.Clone(other._unknownFields);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public Box2d Clone() {
      return new Box2d(this);
    }

    /// <summary>Field number for the "origin" field.</summary>
    public const int OriginFieldNumber = 1;
    private global::Zalsavex.Data.Geometry.V1.Point3 origin_;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public global::Zalsavex.Data.Geometry.V1.Point3 Origin {
      get { return origin_; }
      set {
        origin_ = value;
      }
    }

    /// <summary>Field number for the "size" field.</summary>
    public const int SizeFieldNumber = 2;
    private global::Zalsavex.Data.Geometry.V1.Size2 size_;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public global::Zalsavex.Data.Geometry.V1.Size2 Size {
      get { return size_; }
      set {
        size_ = value;
      }
    }

    /// <summary>Field number for the "rotation" field.</summary>
    public const int RotationFieldNumber = 3;
    /// <summary>
    /// Zero stands for unset: a rotation of 0 is never written, so after a round trip it cannot be
    /// told apart from a missing value.
    /// </summary>
    private double rotation_;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public double Rotation {
      get { return rotation_; }
      set {
        rotation_ = value;
      }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public override bool Equals(object other) {
      return Equals(other as Box2d);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public bool Equals(Box2d other) {
      if (ReferenceEquals(other, null)) {
        return false;
      }
      if (ReferenceEquals(other, this)) {
        return true;
      }
      if (!object.Equals(Origin, other.Origin)) return false;
      if (!object.Equals(Size, other.Size)) return false;
      // Compares raw bit patterns, so two NaN rotations with the same bits are equal, while 0.0
      // and -0.0 are not.
      if (!pbc::ProtobufEqualityComparers.BitwiseDoubleEqualityComparer.Equals(Rotation, other.Rotation)) return false;
      return Equals(_unknownFields, other._unknownFields);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public override int GetHashCode() {
      int hash = 1;
      if (origin_ != null) hash ^= Origin.GetHashCode();
      if (size_ != null) hash ^= Size.GetHashCode();
      // Skipping a zero rotation keeps the hash the same as when it is unset. Since -0.0 == 0D is
      // true, negative zero is skipped as well.
      if (Rotation != 0D) hash ^= pbc::ProtobufEqualityComparers.BitwiseDoubleEqualityComparer.GetHashCode(Rotation);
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
      if (origin_ != null) {
        output.WriteRawTag(10);
        output.WriteMessage(Origin);
      }
      if (size_ != null) {
        output.WriteRawTag(18);
        output.WriteMessage(Size);
      }
      // The check uses ordinary ==, so a rotation of -0.0 also counts as zero and is not written.
      if (Rotation != 0D) {
        // Tag 25 is field 3 with wire type 1, a fixed 64-bit value: (3 << 3) | 1 = 25.
        output.WriteRawTag(25);
        output.WriteDouble(Rotation);
      }
      if (_unknownFields != null) {
        _unknownFields.WriteTo(ref output);
      }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public int CalculateSize() {
      int size = 0;
      if (origin_ != null) {
        size += 1 + pb::CodedOutputStream.ComputeMessageSize(Origin);
      }
      if (size_ != null) {
        size += 1 + pb::CodedOutputStream.ComputeMessageSize(Size);
      }
      if (Rotation != 0D) {
        // One tag byte plus eight bytes for the fixed-width double, so a set rotation always adds
        // 9, whatever its value.
        size += 1 + 8;
      }
      if (_unknownFields != null) {
        size += _unknownFields.CalculateSize();
      }
      return size;
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public void MergeFrom(Box2d other) {
      if (other == null) {
        return;
      }
      if (other.origin_ != null) {
        if (origin_ == null) {
          Origin = new global::Zalsavex.Data.Geometry.V1.Point3();
        }
        Origin.MergeFrom(other.Origin);
      }
      if (other.size_ != null) {
        if (size_ == null) {
          Size = new global::Zalsavex.Data.Geometry.V1.Size2();
        }
        Size.MergeFrom(other.Size);
      }
      // A zero rotation in the source counts as unset and does not overwrite this one. For
      // example, merging a source with rotation 0 into a box with rotation 1.5 leaves 1.5.
      if (other.Rotation != 0D) {
        Rotation = other.Rotation;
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
        if ((tag & 7) == 4) {
          // Abort on any end group tag.
          return;
        }
        switch(tag) {
          default:
            _unknownFields = pb::UnknownFieldSet.MergeFieldFrom(_unknownFields, ref input);
            break;
          case 10: {
            if (origin_ == null) {
              Origin = new global::Zalsavex.Data.Geometry.V1.Point3();
            }
            input.ReadMessage(Origin);
            break;
          }
          case 18: {
            if (size_ == null) {
              Size = new global::Zalsavex.Data.Geometry.V1.Size2();
            }
            input.ReadMessage(Size);
            break;
          }
          // Each occurrence of tag 25 overwrites the previous value, so the last rotation in the
          // input wins.
          case 25: {
            Rotation = input.ReadDouble();
            break;
          }
        }
      }
    }

  }

  #endregion

}

#endregion Designer generated code
