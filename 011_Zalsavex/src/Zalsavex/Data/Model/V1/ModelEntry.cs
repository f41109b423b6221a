/*
 * Defines Geometry2d, a map from string names to Geometry2dEntry values, and Geometry2dEntry,
 * which carries a type, a priority, a status, an optional coordinate frame and an optional curve
 * list held in a one-member oneof. Both messages follow the same flow: WriteTo feeds
 * InternalWriteTo, CalculateSize repeats its presence checks to size the output,
 * MergeFrom(CodedInputStream) feeds InternalMergeFrom, and MergeFrom(other) folds one instance
 * into another. Map entries are encoded through one shared static codec. Entry scalars are written
 * only when they differ from their defaults, so a default value and an absent value look the same
 * on the wire.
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
  /// 
  /// Collection of named 2D curve entries
  /// 
  /// </summary>
  [global::System.Diagnostics.DebuggerDisplayAttribute("{ToString(),nq}")]
  public sealed partial class Geometry2d : pb::IMessage<Geometry2d>
      , pb::IBufferMessage
      {
    /// <summary>
    /// The parser creates each instance through the parameterless constructor, so OnConstruction
    /// runs for parsed messages as well.
    /// </summary>
    private static readonly pb::MessageParser<Geometry2d> _parser = new pb::MessageParser<Geometry2d>(() => new Geometry2d());
    private pb::UnknownFieldSet _unknownFields;

    [global::System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Design", "CA1053:StaticHolderTypesShouldNotHaveConstructors", Justification = "Protocol Buffers requires instance support in static classes.")]
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("protoc", null)]
    public static pb::MessageParser<Geometry2d> Parser { get { return _parser; } }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("protoc", null)]
    public static pbr::MessageDescriptor Descriptor {
      // Index 73 is this message's position in the ModelReflection file descriptor's message list
      // and must stay in step with that descriptor.
      get { return global::Zalsavex.Data.Model.V1.ModelReflection.Descriptor.MessageTypes[73]; }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("protoc", null)]
    pbr::MessageDescriptor pb::IMessage.Descriptor {
      get { return Descriptor; }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("protoc", null)]
    public Geometry2d() {
      OnConstruction();
    }

    partial void OnConstruction();

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("protoc", null)]
    public Geometry2d(Geometry2d other) : this() {
      // The copy gets its own MapField, so adding or removing keys on the clone does not change
      // the source map.
      entries_ = other.entries_.Clone();
      _unknownFields = pb::UnknownFieldSet.Clone(other._unknownFields);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("protoc", null)]
    public Geometry2d Clone() {
      return new Geometry2d(this);
    }

    /// <summary>Field number for the "entries" field.</summary>
    public const int EntriesFieldNumber = 1;
    /// <summary>
    /// Each map entry is encoded as a small nested message with the key under tag 10 (field 1,
    /// length-delimited) and the value under tag 18 (field 2). The final argument 10 is the tag of
    /// the map field itself inside Geometry2d.
    /// </summary>
    private static readonly pbc::MapField<string, global::Zalsavex.Data.Model.V1.Geometry2dEntry>.Codec _map_entries_codec
        = new pbc::MapField<string, global::Zalsavex.Data.Model.V1.Geometry2dEntry>.Codec(pb::FieldCodec.ForString(10, ""), pb::FieldCodec.ForMessage(18, global::Zalsavex.Data.Model.V1.Geometry2dEntry.Parser), 10);
    /// <summary>
    /// The field is readonly, so the map instance is never replaced; Entries therefore has no
    /// setter, and callers add, remove or clear entries on the map it returns.
    /// </summary>
    private readonly pbc::MapField<string, global::Zalsavex.Data.Model.V1.Geometry2dEntry> entries_ = new pbc::MapField<string, global::Zalsavex.Data.Model.V1.Geometry2dEntry>();

    /// <summary>
    /// 
    /// Named curve entries
    /// 
    /// </summary>
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("protoc", null)]
    public pbc::MapField<string, global::Zalsavex.Data.Model.V1.Geometry2dEntry> Entries {
      get { return entries_; }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("protoc", null)]
    public override bool Equals(object other) {
      return Equals(other as Geometry2d);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("protoc", null)]
    public bool Equals(Geometry2d other) {
      if (ReferenceEquals(other, null)) {
        return false;
      }
      if (ReferenceEquals(other, this)) {
        return true;
      }
      // MapField equality compares entry count and each key's value, so insertion order does not
      // affect the result.
      if (!Entries.Equals(other.Entries)) return false;
      return Equals(_unknownFields, other._unknownFields);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("protoc", null)]
    public override int GetHashCode() {
      int hash = 1;
      hash ^= Entries.GetHashCode();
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
      output.WriteRawMessage(this);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("protoc", null)]
    void pb::IBufferMessage.InternalWriteTo(ref pb::WriteContext output) {
      // Writes one tag-10 record per entry through the codec; an empty map writes nothing.
      entries_.WriteTo(ref output, _map_entries_codec);
      if (_unknownFields != null) {
        _unknownFields.WriteTo(ref output);
      }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("protoc", null)]
    public int CalculateSize() {
      int size = 0;
      // Sums the tag, length prefix and key/value body of every entry; this is 0 for an empty map.
      size += entries_.CalculateSize(_map_entries_codec);
      if (_unknownFields != null) {
        size += _unknownFields.CalculateSize();
      }
      return size;
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("protoc", null)]
    public void MergeFrom(Geometry2d other) {
      if (other == null) {
        return;
      }
      // Each key in other is set on this map, so a key present on both sides ends up with other's
      // entry, not a field-by-field merge of the two entries.
      entries_.MergeFrom(other.entries_);
      _unknownFields = pb::UnknownFieldSet.MergeFrom(_unknownFields, other._unknownFields);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("protoc", null)]
    public void MergeFrom(pb::CodedInputStream input) {
      input.ReadRawMessage(this);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("protoc", null)]
    void pb::IBufferMessage.InternalMergeFrom(ref pb::ParseContext input) {
      uint tag;
      while ((tag = input.ReadTag()) != 0) {
      if ((tag & 7) == 4) {
        // Abort on any end group tag.
        return;
      }
      switch (tag) {
          default:
            _unknownFields = pb::UnknownFieldSet.MergeFieldFrom(_unknownFields, ref input);
            break;
          case 10: {
            // Each tag-10 record holds one key/value pair. AddEntriesFrom stores it in the map,
            // and a key that appears again later in the stream replaces the earlier value.
            entries_.AddEntriesFrom(ref input, _map_entries_codec);
            break;
          }
        }
      }
    }

  }

  /// <summary>
  /// 
  /// Entry for a 2D curve.
  /// 
  /// </summary>
  [global::System.Diagnostics.DebuggerDisplayAttribute("{ToString(),nq}")]
  public sealed partial class Geometry2dEntry : pb::IMessage<Geometry2dEntry>
      , pb::IBufferMessage
      {
    /// <summary>
    /// The parser creates each instance through the parameterless constructor, so OnConstruction
    /// runs for parsed entries too.
    /// </summary>
    private static readonly pb::MessageParser<Geometry2dEntry> _parser = new pb::MessageParser<Geometry2dEntry>(() => new Geometry2dEntry());
    private pb::UnknownFieldSet _unknownFields;

    [global::System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Design", "CA1053:StaticHolderTypesShouldNotHaveConstructors", Justification = "Protocol Buffers requires instance support in static classes.")]
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("protoc", null)]
    public static pb::MessageParser<Geometry2dEntry> Parser { get { return _parser; } }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("protoc", null)]
    public static pbr::MessageDescriptor Descriptor {
      // Index 74 is this message's position in the ModelReflection file descriptor's message list.
      get { return global::Zalsavex.Data.Model.V1.ModelReflection.Descriptor.MessageTypes[74]; }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("protoc", null)]
    pbr::MessageDescriptor pb::IMessage.Descriptor {
      get { return Descriptor; }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("protoc", null)]
    public Geometry2dEntry() {
      OnConstruction();
    }

    partial void OnConstruction();

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("protoc", null)]
    public Geometry2dEntry(Geometry2dEntry other) : this() {
      // Enums and the priority are value types and are copied directly, while the frame is cloned.
      type_ = other.type_;
      priority_ = other.priority_;
      status_ = other.status_;
      frame_ = other.frame_ != null ? other.frame_.Clone() : null;
      // The oneof is copied through the Curves setter so the case is set along with the value.
      // When other's case is None nothing is assigned, and the copy keeps its initial None.
      switch (other.PrimitiveCase) {
        case PrimitiveOneofCase.Curves:
          Curves = other.Curves.Clone();
          break;
      }

      _unknownFields = pb::UnknownFieldSet.Clone(other._unknownFields);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("protoc", null)]
    public Geometry2dEntry Clone() {
      return new Geometry2dEntry(this);
    }

    /// <summary>Field number for the "Type" field.</summary>
    public const int TypeFieldNumber = 1;
    /// <summary>
    /// Unspecified is the default: it is never written and it counts as unset in MergeFrom.
    /// </summary>
    private global::Zalsavex.Data.Model.V1.Geometry2dEntryType type_ = global::Zalsavex.Data.Model.V1.Geometry2dEntryType.Unspecified;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("protoc", null)]
    public global::Zalsavex.Data.Model.V1.Geometry2dEntryType Type {
      get { return type_; }
      set {
        type_ = value;
      }
    }

    /// <summary>Field number for the "Priority" field.</summary>
    public const int PriorityFieldNumber = 2;
    /// <summary>
    /// 0 is the default: it is not written, it does not count toward the hash, and it counts as
    /// unset in MergeFrom.
    /// </summary>
    private uint priority_;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("protoc", null)]
    public uint Priority {
      get { return priority_; }
      set {
        priority_ = value;
      }
    }

    /// <summary>Field number for the "Status" field.</summary>
    public const int StatusFieldNumber = 3;
    /// <summary>
    /// Unspecified is the default, handled like Type: it is skipped on write and in the hash, and
    /// ignored by MergeFrom.
    /// </summary>
    private global::Zalsavex.Data.Model.V1.Geometry2dEntryStatus status_ = global::Zalsavex.Data.Model.V1.Geometry2dEntryStatus.Unspecified;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("protoc", null)]
    public global::Zalsavex.Data.Model.V1.Geometry2dEntryStatus Status {
      get { return status_; }
      set {
        status_ = value;
      }
    }

    /// <summary>Field number for the "Frame" field.</summary>
    public const int FrameFieldNumber = 4;
    /// <summary>
    /// A null value means no frame: the field is then skipped when writing and hashing.
    /// </summary>
    private global::Zalsavex.Data.Geometry.V1.CoordinateSystem3 frame_;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("protoc", null)]
    public global::Zalsavex.Data.Geometry.V1.CoordinateSystem3 Frame {
      get { return frame_; }
      set {
        frame_ = value;
      }
    }

    /// <summary>Field number for the "Curves" field.</summary>
    public const int CurvesFieldNumber = 5;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("protoc", null)]
    public global::Zalsavex.Data.Geometry.V1.Curve2List Curves {
      // Returns null whenever the case is not Curves. Callers can test for a null result or check
      // PrimitiveCase.
      get { return primitiveCase_ == PrimitiveOneofCase.Curves ? (global::Zalsavex.Data.Geometry.V1.Curve2List) primitive_ : null; }
      set {
        // Assigning null resets the case to None, and any non-null value selects Curves, so the
        // value and the case cannot disagree.
        primitive_ = value;
        primitiveCase_ = value == null ? PrimitiveOneofCase.None : PrimitiveOneofCase.Curves;
      }
    }

    /// <summary>
    /// Storage for whichever oneof member is set, typed as object so one slot can hold any member;
    /// primitiveCase_ records which member it is.
    /// </summary>
    private object primitive_;
    /// <summary>Enum of possible cases for the "Primitive" oneof.</summary>
    public enum PrimitiveOneofCase {
      None = 0,
      /// <summary>
      /// Case values equal the member field numbers, so Curves = 5 matches CurvesFieldNumber.
      /// </summary>
      Curves = 5,
    }
    private PrimitiveOneofCase primitiveCase_ = PrimitiveOneofCase.None;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("protoc", null)]
    public PrimitiveOneofCase PrimitiveCase {
      get { return primitiveCase_; }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("protoc", null)]
    public void ClearPrimitive() {
      // Both the case and the stored object are cleared, so Curves then returns null and nothing
      // is written for field 5.
      primitiveCase_ = PrimitiveOneofCase.None;
      primitive_ = null;
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("protoc", null)]
    public override bool Equals(object other) {
      return Equals(other as Geometry2dEntry);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("protoc", null)]
    public bool Equals(Geometry2dEntry other) {
      if (ReferenceEquals(other, null)) {
        return false;
      }
      if (ReferenceEquals(other, this)) {
        return true;
      }
      if (Type != other.Type) return false;
      if (Priority != other.Priority) return false;
      if (Status != other.Status) return false;
      if (!object.Equals(Frame, other.Frame)) return false;
      // When neither side has Curves, both getters return null and compare equal; the
      // PrimitiveCase check that follows still tells the cases apart.
      if (!object.Equals(Curves, other.Curves)) return false;
      if (PrimitiveCase != other.PrimitiveCase) return false;
      return Equals(_unknownFields, other._unknownFields);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("protoc", null)]
    public override int GetHashCode() {
      int hash = 1;
      // Skipping default values here mirrors InternalWriteTo, so an entry with an explicit default
      // hashes the same as one with the field unset.
      if (Type != global::Zalsavex.Data.Model.V1.Geometry2dEntryType.Unspecified) hash ^= Type.GetHashCode();
      if (Priority != 0) hash ^= Priority.GetHashCode();
      if (Status != global::Zalsavex.Data.Model.V1.Geometry2dEntryStatus.Unspecified) hash ^= Status.GetHashCode();
      if (frame_ != null) hash ^= Frame.GetHashCode();
      if (primitiveCase_ == PrimitiveOneofCase.Curves) hash ^= Curves.GetHashCode();
      // Mixes in the case number, 0 or 5, so the set and unset oneof states add different terms to
      // the hash.
      hash ^= (int) primitiveCase_;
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
      output.WriteRawMessage(this);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("protoc", null)]
    void pb::IBufferMessage.InternalWriteTo(ref pb::WriteContext output) {
      if (Type != global::Zalsavex.Data.Model.V1.Geometry2dEntryType.Unspecified) {
        // Tag 8 = (1 << 3) | 0, which is field 1 as a varint; 16 and 24 are fields 2 and 3 the
        // same way. Enums are written as their integer value.
        output.WriteRawTag(8);
        output.WriteEnum((int) Type);
      }
      if (Priority != 0) {
        output.WriteRawTag(16);
        // A uint is written as a varint, so for example a Priority of 300 takes 2 bytes, or 3 with
        // its tag.
        output.WriteUInt32(Priority);
      }
      if (Status != global::Zalsavex.Data.Model.V1.Geometry2dEntryStatus.Unspecified) {
        output.WriteRawTag(24);
        output.WriteEnum((int) Status);
      }
      if (frame_ != null) {
        // Tags 34 and 42 are fields 4 and 5 as length-delimited sub-messages.
        output.WriteRawTag(34);
        output.WriteMessage(Frame);
      }
      // The check is on the case, not on contents: an empty Curve2List that is set is still
      // written as a zero-length message, so the Curves case survives a round trip.
      if (primitiveCase_ == PrimitiveOneofCase.Curves) {
        output.WriteRawTag(42);
        output.WriteMessage(Curves);
      }
      if (_unknownFields != null) {
        _unknownFields.WriteTo(ref output);
      }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("protoc", null)]
    public int CalculateSize() {
      int size = 0;
      if (Type != global::Zalsavex.Data.Model.V1.Geometry2dEntryType.Unspecified) {
        // ComputeEnumSize gives the varint size of the integer value; a negative enum value is
        // encoded as 10 bytes.
        size += 1 + pb::CodedOutputStream.ComputeEnumSize((int) Type);
      }
      if (Priority != 0) {
        size += 1 + pb::CodedOutputStream.ComputeUInt32Size(Priority);
      }
      if (Status != global::Zalsavex.Data.Model.V1.Geometry2dEntryStatus.Unspecified) {
        size += 1 + pb::CodedOutputStream.ComputeEnumSize((int) Status);
      }
      if (frame_ != null) {
        size += 1 + pb::CodedOutputStream.ComputeMessageSize(Frame);
      }
      if (primitiveCase_ == PrimitiveOneofCase.Curves) {
        size += 1 + pb::CodedOutputStream.ComputeMessageSize(Curves);
      }
      if (_unknownFields != null) {
        size += _unknownFields.CalculateSize();
      }
      return size;
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("protoc", null)]
    public void MergeFrom(Geometry2dEntry other) {
      if (other == null) {
        return;
      }
      // proto3 merge: only non-default scalars overwrite, so Unspecified, 0 and Unspecified in other leave
      // this side's values unchanged.
      if (other.Type != global::Zalsavex.Data.Model.V1.Geometry2dEntryType.Unspecified) {
        Type = other.Type;
      }
      if (other.Priority != 0) {
        Priority = other.Priority;
      }
      if (other.Status != global::Zalsavex.Data.Model.V1.Geometry2dEntryStatus.Unspecified) {
        Status = other.Status;
      }
      // The frame is merged into the existing one rather than replacing it, and an empty one is
      // created first when this side has none.
      if (other.frame_ != null) {
        if (frame_ == null) {
          Frame = new global::Zalsavex.Data.Geometry.V1.CoordinateSystem3();
        }
        Frame.MergeFrom(other.Frame);
      }
      // If other's case is None, this side's oneof is kept unchanged.
      if (other.PrimitiveCase == PrimitiveOneofCase.Curves) {
        // Curves is null here exactly when this side's case is None; the setter then switches the
        // case to Curves before merging.
        if (Curves == null) {
          Curves = new global::Zalsavex.Data.Geometry.V1.Curve2List();
        }
        Curves.MergeFrom(other.Curves);
      }
      _unknownFields = pb::UnknownFieldSet.MergeFrom(_unknownFields, other._unknownFields);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("protoc", null)]
    public void MergeFrom(pb::CodedInputStream input) {
      input.ReadRawMessage(this);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("protoc", null)]
    void pb::IBufferMessage.InternalMergeFrom(ref pb::ParseContext input) {
      uint tag;
      while ((tag = input.ReadTag()) != 0) {
      if ((tag & 7) == 4) {
        // Abort on any end group tag.
        return;
      }
      switch (tag) {
          default:
            _unknownFields = pb::UnknownFieldSet.MergeFieldFrom(_unknownFields, ref input);
            break;
          case 8: {
            // The cast keeps numeric values that Geometry2dEntryType does not define, so an
            // unrecognized enum number is held in Type and written back unchanged.
            Type = (global::Zalsavex.Data.Model.V1.Geometry2dEntryType) input.ReadEnum();
            break;
          }
          case 16: {
            // For scalar fields, a later occurrence in the stream overwrites an earlier one, so
            // the last value read wins.
            Priority = input.ReadUInt32();
            break;
          }
          case 24: {
            Status = (global::Zalsavex.Data.Model.V1.Geometry2dEntryStatus) input.ReadEnum();
            break;
          }
          case 34: {
            if (frame_ == null) {
              Frame = new global::Zalsavex.Data.Geometry.V1.CoordinateSystem3();
            }
            input.ReadMessage(Frame);
            break;
          }
          case 42: {
            // Parses into a fresh Curve2List after first merging any existing Curves into it, so
            // repeated field-5 records add up. Assigning it through the setter then sets the case
            // to Curves.
            global::Zalsavex.Data.Geometry.V1.Curve2List subBuilder = new global::Zalsavex.Data.Geometry.V1.Curve2List();
            if (primitiveCase_ == PrimitiveOneofCase.Curves) {
              subBuilder.MergeFrom(Curves);
            }
            input.ReadMessage(subBuilder);
            Curves = subBuilder;
            break;
          }
        }
      }
    }

  }

}
#endregion


#endregion Designer generated code
