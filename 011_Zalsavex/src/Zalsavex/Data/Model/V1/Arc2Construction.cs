/*
 * Holds an arc description made of five optional ParametricExpression sub-messages: center X and
 * Y, radius, start angle and sweep angle. It moves them to and from the protobuf binary format.
 * Writing goes from WriteTo into InternalWriteTo, which emits each non-null field in field-number
 * order, and CalculateSize repeats the same presence checks so the computed length matches the
 * bytes written. Reading goes from MergeFrom(CodedInputStream) into InternalMergeFrom, which
 * consumes tags until the message ends, while MergeFrom(Arc2Construction) folds another instance
 * in field by field. Fields this type does not recognize are kept in _unknownFields and written
 * back out.
 */
#pragma warning disable 1591, 0612, 3021, 8981
#region Designer generated code

using pb = global::Google.Protobuf;
using pbc = global::Google.Protobuf.Collections;
using pbr = global::Google.Protobuf.Reflection;
using scg = global::System.Collections.Generic;
#region Messages
namespace Zalsavex.Data.Model.V1 {

  /// <summary>
  /// Specification of an Arc2 by parameterized construction entries.
  /// </summary>
  [global::System.Diagnostics.DebuggerDisplayAttribute("{ToString(),nq}")]
  public sealed partial class Arc2Construction : pb::IMessage<Arc2Construction>
      , pb::IBufferMessage
      {
    /// <summary>
    /// The parser creates each instance through the parameterless constructor, so OnConstruction
    /// also runs for every parsed message.
    /// </summary>
    private static readonly pb::MessageParser<Arc2Construction> _parser = new pb::MessageParser<Arc2Construction>(() => new Arc2Construction());
    /// <summary>
    /// Holds fields whose tags this type does not recognize. It stays null until one is read or
    /// merged in, and it is written after the known fields so that data is not dropped when the
    /// message is re-serialized.
    /// </summary>
    private pb::UnknownFieldSet _unknownFields;

    [global::System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Design", "CA1053:StaticHolderTypesShouldNotHaveConstructors", Justification = "Protocol Buffers requires instance support in static classes.")]
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("protoc", null)]
    public static pb::MessageParser<Arc2Construction> Parser { get { return _parser; } }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("protoc", null)]
    public static pbr::MessageDescriptor Descriptor {
      // Index 72 is this message's position in the ModelReflection file descriptor's message list.
      // Reflection and the JSON text from ToString rely on it naming this exact type, so it must
      // stay in step with that descriptor.
      get { return global::Zalsavex.Data.Model.V1.ModelReflection.Descriptor.MessageTypes[72]; }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("protoc", null)]
    pbr::MessageDescriptor pb::IMessage.Descriptor {
      get { return Descriptor; }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("protoc", null)]
    public Arc2Construction() {
      // Partial hook with no body in this file; it gives another part of the class a place to run
      // setup on every construction, including clones and parsed instances.
      OnConstruction();
    }

    partial void OnConstruction();

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("protoc", null)]
    public Arc2Construction(Arc2Construction other) : this() {
      // Each present sub-message is cloned rather than shared, so later changes to the copy's
      // expressions leave the source untouched. A null field stays null, which keeps the field
      // absent in the copy.
      centerX_ = other.centerX_ != null ? other.centerX_.Clone() : null;
      centerY_ = other.centerY_ != null ? other.centerY_.Clone() : null;
      radius_ = other.radius_ != null ? other.radius_.Clone() : null;
      startAngle_ = other.startAngle_ != null ? other.startAngle_.Clone() : null;
      sweepAngle_ = other.sweepAngle_ != null ? other.sweepAngle_.Clone() : null;
      _unknownFields = pb::UnknownFieldSet.Clone(other._unknownFields);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("protoc", null)]
    public Arc2Construction Clone() {
      return new Arc2Construction(this);
    }

    /// <summary>Field number for the "CenterX" field.</summary>
    public const int CenterXFieldNumber = 1;
    /// <summary>
    /// A null value means the field is absent: InternalWriteTo, CalculateSize and GetHashCode all
    /// skip it.
    /// </summary>
    private global::Zalsavex.Data.Model.V1.ParametricExpression centerX_;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("protoc", null)]
    public global::Zalsavex.Data.Model.V1.ParametricExpression CenterX {
      get { return centerX_; }
      // The setter does no check; assigning null clears the field, so it is no longer written.
      set {
        centerX_ = value;
      }
    }

    /// <summary>Field number for the "CenterY" field.</summary>
    public const int CenterYFieldNumber = 2;
    private global::Zalsavex.Data.Model.V1.ParametricExpression centerY_;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("protoc", null)]
    public global::Zalsavex.Data.Model.V1.ParametricExpression CenterY {
      get { return centerY_; }
      set {
        centerY_ = value;
      }
    }

    /// <summary>Field number for the "Radius" field.</summary>
    public const int RadiusFieldNumber = 3;
    private global::Zalsavex.Data.Model.V1.ParametricExpression radius_;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("protoc", null)]
    public global::Zalsavex.Data.Model.V1.ParametricExpression Radius {
      get { return radius_; }
      set {
        radius_ = value;
      }
    }

    /// <summary>Field number for the "StartAngle" field.</summary>
    public const int StartAngleFieldNumber = 4;
    private global::Zalsavex.Data.Model.V1.ParametricExpression startAngle_;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("protoc", null)]
    public global::Zalsavex.Data.Model.V1.ParametricExpression StartAngle {
      get { return startAngle_; }
      set {
        startAngle_ = value;
      }
    }

    /// <summary>Field number for the "SweepAngle" field.</summary>
    public const int SweepAngleFieldNumber = 5;
    private global::Zalsavex.Data.Model.V1.ParametricExpression sweepAngle_;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("protoc", null)]
    public global::Zalsavex.Data.Model.V1.ParametricExpression SweepAngle {
      get { return sweepAngle_; }
      set {
        sweepAngle_ = value;
      }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("protoc", null)]
    public override bool Equals(object other) {
      return Equals(other as Arc2Construction);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("protoc", null)]
    public bool Equals(Arc2Construction other) {
      if (ReferenceEquals(other, null)) {
        return false;
      }
      if (ReferenceEquals(other, this)) {
        return true;
      }
      // object.Equals treats two nulls as equal and a null against a non-null as unequal, and
      // otherwise defers to ParametricExpression's value equality.
      if (!object.Equals(CenterX, other.CenterX)) return false;
      if (!object.Equals(CenterY, other.CenterY)) return false;
      if (!object.Equals(Radius, other.Radius)) return false;
      if (!object.Equals(StartAngle, other.StartAngle)) return false;
      if (!object.Equals(SweepAngle, other.SweepAngle)) return false;
      // Unknown fields count toward equality, so two messages with the same five expressions but
      // different unrecognized data compare unequal.
      return Equals(_unknownFields, other._unknownFields);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("protoc", null)]
    public override int GetHashCode() {
      // Starts at 1 and XORs in hashes of the present fields only, which matches Equals: messages
      // that compare equal get the same hash.
      int hash = 1;
      if (centerX_ != null) hash ^= CenterX.GetHashCode();
      if (centerY_ != null) hash ^= CenterY.GetHashCode();
      if (radius_ != null) hash ^= Radius.GetHashCode();
      if (startAngle_ != null) hash ^= StartAngle.GetHashCode();
      if (sweepAngle_ != null) hash ^= SweepAngle.GetHashCode();
      if (_unknownFields != null) {
        hash ^= _unknownFields.GetHashCode();
      }
      return hash;
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("protoc", null)]
    public override string ToString() {
      return pb::JsonFormatter.ToDiagnosticString(this);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("protoc", null)]
    public void WriteTo(pb::CodedOutputStream output) {
      // WriteRawMessage passes control to InternalWriteTo through the IBufferMessage interface.
      output.WriteRawMessage(this);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("protoc", null)]
    void pb::IBufferMessage.InternalWriteTo(ref pb::WriteContext output) {
      if (centerX_ != null) {
        // A tag is (field number << 3) | wire type. Here 10 = (1 << 3) | 2, which is field 1 as
        // length-delimited; 18, 26, 34 and 42 encode fields 2 to 5 the same way.
        output.WriteRawTag(10);
        output.WriteMessage(CenterX);
      }
      if (centerY_ != null) {
        output.WriteRawTag(18);
        output.WriteMessage(CenterY);
      }
      if (radius_ != null) {
        output.WriteRawTag(26);
        output.WriteMessage(Radius);
      }
      if (startAngle_ != null) {
        output.WriteRawTag(34);
        output.WriteMessage(StartAngle);
      }
      if (sweepAngle_ != null) {
        output.WriteRawTag(42);
        output.WriteMessage(SweepAngle);
      }
      if (_unknownFields != null) {
        // Unrecognized fields are appended after the known ones, so their relative order to each
        // other is kept.
        _unknownFields.WriteTo(ref output);
      }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("protoc", null)]
    public int CalculateSize() {
      int size = 0;
      if (centerX_ != null) {
        // The 1 is the one-byte tag, since field numbers up to 15 fit in one byte.
        // ComputeMessageSize adds the length prefix to the body, so a 3-byte CenterX body costs 1
        // + (1 + 3) = 5 bytes.
        size += 1 + pb::CodedOutputStream.ComputeMessageSize(CenterX);
      }
      if (centerY_ != null) {
        size += 1 + pb::CodedOutputStream.ComputeMessageSize(CenterY);
      }
      if (radius_ != null) {
        size += 1 + pb::CodedOutputStream.ComputeMessageSize(Radius);
      }
      if (startAngle_ != null) {
        size += 1 + pb::CodedOutputStream.ComputeMessageSize(StartAngle);
      }
      if (sweepAngle_ != null) {
        size += 1 + pb::CodedOutputStream.ComputeMessageSize(SweepAngle);
      }
      if (_unknownFields != null) {
        size += _unknownFields.CalculateSize();
      }
      return size;
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("protoc", null)]
    public void MergeFrom(Arc2Construction other) {
      if (other == null) {
        return;
      }
      // A null field in other leaves this side unchanged. A present one is merged into the
      // existing expression instead of replacing it, so sub-fields set only on this side survive.
      // If this side has none, an empty one is created first.
      if (other.centerX_ != null) {
        if (centerX_ == null) {
          CenterX = new global::Zalsavex.Data.Model.V1.ParametricExpression();
        }
        CenterX.MergeFrom(other.CenterX);
      }
      if (other.centerY_ != null) {
        if (centerY_ == null) {
          CenterY = new global::Zalsavex.Data.Model.V1.ParametricExpression();
        }
        CenterY.MergeFrom(other.CenterY);
      }
      if (other.radius_ != null) {
        if (radius_ == null) {
          Radius = new global::Zalsavex.Data.Model.V1.ParametricExpression();
        }
        Radius.MergeFrom(other.Radius);
      }
      if (other.startAngle_ != null) {
        if (startAngle_ == null) {
          StartAngle = new global::Zalsavex.Data.Model.V1.ParametricExpression();
        }
        StartAngle.MergeFrom(other.StartAngle);
      }
      if (other.sweepAngle_ != null) {
        if (sweepAngle_ == null) {
          SweepAngle = new global::Zalsavex.Data.Model.V1.ParametricExpression();
        }
        SweepAngle.MergeFrom(other.SweepAngle);
      }
      // Combines both sets of unrecognized fields; the result stays null when neither side has
      // any.
      _unknownFields = pb::UnknownFieldSet.MergeFrom(_unknownFields, other._unknownFields);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("protoc", null)]
    public void MergeFrom(pb::CodedInputStream input) {
      // ReadRawMessage calls InternalMergeFrom, which merges into the current values rather than
      // clearing them; parse into a new instance to get only the stream's content.
      input.ReadRawMessage(this);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("protoc", null)]
    void pb::IBufferMessage.InternalMergeFrom(ref pb::ParseContext input) {
      uint tag;
      // ReadTag returns 0 at the end of the input or of the current length-limited message, which
      // ends the loop.
      while ((tag = input.ReadTag()) != 0) {
      // The low three bits of a tag are the wire type, and 4 marks the end of a group. Reaching it
      // means this message's content is over, so control goes back to the enclosing reader.
      if ((tag & 7) == 4) {
        // Abort on any end group tag.
        return;
      }
      switch (tag) {
          default:
            // Unrecognized tags are stored rather than rejected. This includes a known field
            // number sent with another wire type, such as tag 8 (field 1 as varint).
            _unknownFields = pb::UnknownFieldSet.MergeFieldFrom(_unknownFields, ref input);
            break;
          case 10: {
            // If the same field appears more than once in the stream, the later copy is merged
            // into the earlier one, as protobuf requires for embedded messages.
            if (centerX_ == null) {
              CenterX = new global::Zalsavex.Data.Model.V1.ParametricExpression();
            }
            input.ReadMessage(CenterX);
            break;
          }
          case 18: {
            if (centerY_ == null) {
              CenterY = new global::Zalsavex.Data.Model.V1.ParametricExpression();
            }
            input.ReadMessage(CenterY);
            break;
          }
          case 26: {
            if (radius_ == null) {
              Radius = new global::Zalsavex.Data.Model.V1.ParametricExpression();
            }
            input.ReadMessage(Radius);
            break;
          }
          case 34: {
            if (startAngle_ == null) {
              StartAngle = new global::Zalsavex.Data.Model.V1.ParametricExpression();
            }
            input.ReadMessage(StartAngle);
            break;
          }
          case 42: {
            if (sweepAngle_ == null) {
              SweepAngle = new global::Zalsavex.Data.Model.V1.ParametricExpression();
            }
            input.ReadMessage(SweepAngle);
            break;
          }
        }
      }
    }

  }

}
#endregion


#endregion Designer generated code
