/*
 * Defines two protobuf messages and their binary encoding: TextAnnotation carries placement
 * geometry, padding, a fill color, an upright flag, a list of AnnotationLeader entries and a
 * leader style, and each AnnotationLeader carries an id, anchor and side enums, an optional elbow
 * point and a list of endpoints. For both types, CalculateSize sizes a message, InternalWriteTo
 * emits its fields in field-number order while skipping defaults, and InternalMergeFrom reads tags
 * back by value. Unrecognised tags are kept in _unknownFields so they survive a read-write round
 * trip. Copy constructors deep-copy, MergeFrom overlays non-default values and appends lists, and
 * Equals and GetHashCode consider the same fields.
 */
using pb = global::Google.Protobuf;
using pbc = global::Google.Protobuf.Collections;
using pbr = global::Google.Protobuf.Reflection;

namespace Zalsavex.Data.Annotation.V1 {

  [global::System.Diagnostics.DebuggerDisplay("{ToString(),nq}")]
  public sealed partial class TextAnnotation : pb::IMessage<TextAnnotation>, pb::IBufferMessage {
    /// <summary>
    /// One shared parser serves every parse; its factory hands each parse a fresh empty instance to
    /// fill.
    /// </summary>
    private static readonly pb::MessageParser<TextAnnotation> _parser = new pb::MessageParser<TextAnnotation>(() => new TextAnnotation());
    /// <summary>
    /// Stays null until an unrecognised tag is read or merged in; it is then written back, sized,
    /// compared and hashed along with the known fields.
    /// </summary>
    private pb::UnknownFieldSet _unknownFields;

    [global::System.Diagnostics.DebuggerNonUserCode]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public static pb::MessageParser<TextAnnotation> Parser { get { return _parser; } }

    [global::System.Diagnostics.DebuggerNonUserCode]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public static pbr::MessageDescriptor Descriptor {
      // Picks this message's descriptor by position, index 0, in the annotation reflection
      // descriptor's message list, so the index must follow the declared message order.
      get { return AnnotationReflection.Descriptor.MessageTypes[0]; }
    }

    [global::System.Diagnostics.DebuggerNonUserCode]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    pbr::MessageDescriptor pb::IMessage.Descriptor {
      get { return Descriptor; }
    }

    [global::System.Diagnostics.DebuggerNonUserCode]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public TextAnnotation() {
    }

    [global::System.Diagnostics.DebuggerNonUserCode]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public TextAnnotation(TextAnnotation other) : this() {
      // Message-typed fields are deep-cloned, so edits to the copy never reach the original; a
      // null field stays null, which means absent.
      origin_ = other.origin_ != null ? other.origin_.Clone() : null;
      size_ = other.size_ != null ? other.size_.Clone() : null;
      placement_ = other.placement_ != null ? other.placement_.Clone() : null;
      // Float and bool values are copied directly, having no shared state.
      padding_ = other.padding_;
      fill_ = other.fill_ != null ? other.fill_.Clone() : null;
      keepTextUpright_ = other.keepTextUpright_;
      // leaders_ is readonly and initialised at declaration, so it needs no null check; cloning
      // the list also clones each leader.
      leaders_ = other.leaders_.Clone();
      leaderStyle_ = other.leaderStyle_ != null ? other.leaderStyle_.Clone() : null;
      // The copy also carries any unknown fields, so it re-serialises the same bytes as the
      // source.
      _unknownFields = pb::UnknownFieldSet.Clone(other._unknownFields);
    }

    [global::System.Diagnostics.DebuggerNonUserCode]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public TextAnnotation Clone() {
      return new TextAnnotation(this);
    }

    /// <summary>
    /// A wire tag is the field number shifted left three bits, OR'd with the wire type; Origin,
    /// field 1, length-delimited (type 2) gives tag 10, the value matched in InternalWriteTo and
    /// InternalMergeFrom.
    /// </summary>
    public const int OriginFieldNumber = 1;
    private global::Zalsavex.Data.Geometry.V1.Point2 origin_;

    public const int SizeFieldNumber = 2;
    private global::Zalsavex.Data.Geometry.V1.Size2 size_;

    public const int PlacementFieldNumber = 3;
    /// <summary>
    /// Null means absent; an empty Box2d is present and still costs a tag and a zero length byte.
    /// </summary>
    private global::Zalsavex.Data.Geometry.V1.Box2d placement_;
    [global::System.Diagnostics.DebuggerNonUserCode]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public global::Zalsavex.Data.Geometry.V1.Box2d Placement {
      get { return placement_; }
      set { placement_ = value; }
    }

    public const int PaddingFieldNumber = 4;
    /// <summary>
    /// Zero counts as unset and is never written, so a padding of 0 cannot be told apart from one
    /// never assigned.
    /// </summary>
    private float padding_;
    [global::System.Diagnostics.DebuggerNonUserCode]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public float Padding {
      get { return padding_; }
      set { padding_ = value; }
    }

    public const int FillFieldNumber = 5;
    private global::Zalsavex.Data.Style.V1.Color fill_;
    [global::System.Diagnostics.DebuggerNonUserCode]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public global::Zalsavex.Data.Style.V1.Color Fill {
      get { return fill_; }
      set { fill_ = value; }
    }

    public const int KeepTextUprightFieldNumber = 6;
    private bool keepTextUpright_;
    [global::System.Diagnostics.DebuggerNonUserCode]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public bool KeepTextUpright {
      get { return keepTextUpright_; }
      set { keepTextUpright_ = value; }
    }

    public const int LeadersFieldNumber = 7;
    /// <summary>
    /// Tag 58 is field 7 shifted left three bits (56) plus wire type 2; the same codec drives
    /// writing, sizing and reading of the list.
    /// </summary>
    private static readonly pb::FieldCodec<AnnotationLeader> _repeated_leaders_codec
        = pb::FieldCodec.ForMessage(58, AnnotationLeader.Parser);
    /// <summary>
    /// Only a getter is exposed, so callers change the list in place and it is never null.
    /// </summary>
    private readonly pbc::RepeatedField<AnnotationLeader> leaders_ = new pbc::RepeatedField<AnnotationLeader>();
    [global::System.Diagnostics.DebuggerNonUserCode]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public pbc::RepeatedField<AnnotationLeader> Leaders {
      get { return leaders_; }
    }

    public const int LeaderStyleFieldNumber = 8;
    private AnnotationLeaderStyle leaderStyle_;
    [global::System.Diagnostics.DebuggerNonUserCode]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public AnnotationLeaderStyle LeaderStyle {
      get { return leaderStyle_; }
      set { leaderStyle_ = value; }
    }

    [global::System.Diagnostics.DebuggerNonUserCode]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public override bool Equals(object other) {
      // The as-cast gives null for any other type, which the typed overload turns into false.
      return Equals(other as TextAnnotation);
    }

    [global::System.Diagnostics.DebuggerNonUserCode]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public bool Equals(TextAnnotation other) {
      if (ReferenceEquals(other, null)) {
        return false;
      }
      if (ReferenceEquals(other, this)) {
        return true;
      }
      if (!object.Equals(Origin, other.Origin)) return false;
      if (!object.Equals(Size, other.Size)) return false;
      if (!object.Equals(Placement, other.Placement)) return false;
      // Compares raw float bits: a NaN equals an identical NaN, while 0 and negative 0 are
      // unequal.
      if (!pbc::ProtobufEqualityComparers.BitwiseSingleEqualityComparer.Equals(Padding, other.Padding)) return false;
      if (!object.Equals(Fill, other.Fill)) return false;
      if (KeepTextUpright != other.KeepTextUpright) return false;
      if (!leaders_.Equals(other.leaders_)) return false;
      if (!object.Equals(LeaderStyle, other.LeaderStyle)) return false;
      // Unknown fields take part too, so two messages with the same known fields but different
      // unknown data are unequal.
      return Equals(_unknownFields, other._unknownFields);
    }

    [global::System.Diagnostics.DebuggerNonUserCode]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public override int GetHashCode() {
      // XORs the hashes of present fields into a seed of 1; an all-default message with no leaders
      // hashes to 1 XOR the empty list's hash.
      int hash = 1;
      if (origin_ != null) hash ^= Origin.GetHashCode();
      if (size_ != null) hash ^= Size.GetHashCode();
      if (placement_ != null) hash ^= Placement.GetHashCode();
      if (Padding != 0F) hash ^= pbc::ProtobufEqualityComparers.BitwiseSingleEqualityComparer.GetHashCode(Padding);
      if (fill_ != null) hash ^= Fill.GetHashCode();
      if (KeepTextUpright != false) hash ^= KeepTextUpright.GetHashCode();
      hash ^= leaders_.GetHashCode();
      if (leaderStyle_ != null) hash ^= LeaderStyle.GetHashCode();
      if (_unknownFields != null) {
        hash ^= _unknownFields.GetHashCode();
      }
      return hash;
    }

    [global::System.Diagnostics.DebuggerNonUserCode]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public override string ToString() {
      // Produces JSON text for debugging, which the DebuggerDisplay attribute on the class also
      // shows.
      return pb::JsonFormatter.ToDiagnosticString(this);
    }

    [global::System.Diagnostics.DebuggerNonUserCode]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public void WriteTo(pb::CodedOutputStream output) {
      // WriteRawMessage routes into InternalWriteTo through the IBufferMessage interface.
      output.WriteRawMessage(this);
    }

    [global::System.Diagnostics.DebuggerNonUserCode]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    void pb::IBufferMessage.InternalWriteTo(ref pb::WriteContext output) {
      // Each field is written only when set or non-default, in field-number order; CalculateSize
      // applies the same checks, and the two must agree because enclosing messages write length
      // prefixes from CalculateSize.
      if (origin_ != null) {
        output.WriteRawTag(10);
        output.WriteMessage(Origin);
      }
      if (size_ != null) {
        output.WriteRawTag(18);
        output.WriteMessage(Size);
      }
      if (placement_ != null) {
        output.WriteRawTag(26);
        output.WriteMessage(Placement);
      }
      if (Padding != 0F) {
        // Tag 37 is field 4 (32) plus wire type 5, fixed 32-bit, followed by the float's 4 bytes.
        output.WriteRawTag(37);
        output.WriteFloat(Padding);
      }
      if (fill_ != null) {
        output.WriteRawTag(42);
        output.WriteMessage(Fill);
      }
      if (KeepTextUpright != false) {
        // Tag 48 is field 6 (48) plus wire type 0, varint; true encodes as the single byte 1.
        output.WriteRawTag(48);
        output.WriteBool(KeepTextUpright);
      }
      // Writes each leader with tag 58 and its own length prefix; an empty list writes nothing.
      leaders_.WriteTo(ref output, _repeated_leaders_codec);
      if (leaderStyle_ != null) {
        output.WriteRawTag(66);
        output.WriteMessage(LeaderStyle);
      }
      // Unknown fields are appended after the known ones, whatever order they arrived in.
      if (_unknownFields != null) {
        _unknownFields.WriteTo(ref output);
      }
    }

    [global::System.Diagnostics.DebuggerNonUserCode]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public int CalculateSize() {
      // Every tag here is below 128, so each costs one varint byte, hence the leading 1 in each
      // term.
      int size = 0;
      if (origin_ != null) {
        size += 1 + pb::CodedOutputStream.ComputeMessageSize(Origin);
      }
      if (size_ != null) {
        size += 1 + pb::CodedOutputStream.ComputeMessageSize(Size);
      }
      if (placement_ != null) {
        size += 1 + pb::CodedOutputStream.ComputeMessageSize(Placement);
      }
      if (Padding != 0F) {
        // One tag byte plus the fixed 4 bytes of a float.
        size += 1 + 4;
      }
      if (fill_ != null) {
        size += 1 + pb::CodedOutputStream.ComputeMessageSize(Fill);
      }
      if (KeepTextUpright != false) {
        // One tag byte plus one varint byte for true.
        size += 1 + 1;
      }
      size += leaders_.CalculateSize(_repeated_leaders_codec);
      if (leaderStyle_ != null) {
        size += 1 + pb::CodedOutputStream.ComputeMessageSize(LeaderStyle);
      }
      if (_unknownFields != null) {
        size += _unknownFields.CalculateSize();
      }
      return size;
    }

    [global::System.Diagnostics.DebuggerNonUserCode]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public void MergeFrom(TextAnnotation other) {
      // A null source is ignored rather than raising an error.
      if (other == null) {
        return;
      }
      // Sub-messages merge field by field into our own, creating an empty target first, so fields
      // the source leaves unset keep our values.
      if (other.origin_ != null) {
        if (origin_ == null) {
          Origin = new global::Zalsavex.Data.Geometry.V1.Point2();
        }
        Origin.MergeFrom(other.Origin);
      }
      if (other.size_ != null) {
        if (size_ == null) {
          Size = new global::Zalsavex.Data.Geometry.V1.Size2();
        }
        Size.MergeFrom(other.Size);
      }
      if (other.placement_ != null) {
        if (placement_ == null) {
          Placement = new global::Zalsavex.Data.Geometry.V1.Box2d();
        }
        Placement.MergeFrom(other.Placement);
      }
      // Scalars overwrite only when the source is non-default: with ours at 2.5 and the source at
      // 0, padding stays 2.5, so a merge cannot clear a value.
      if (other.Padding != 0F) {
        Padding = other.Padding;
      }
      if (other.fill_ != null) {
        if (fill_ == null) {
          Fill = new global::Zalsavex.Data.Style.V1.Color();
        }
        Fill.MergeFrom(other.Fill);
      }
      if (other.KeepTextUpright != false) {
        KeepTextUpright = other.KeepTextUpright;
      }
      // Leaders are appended, not replaced: merging 3 leaders into 2 gives 5, and merging the same
      // source twice duplicates them.
      leaders_.Add(other.leaders_);
      if (other.leaderStyle_ != null) {
        if (leaderStyle_ == null) {
          LeaderStyle = new AnnotationLeaderStyle();
        }
        LeaderStyle.MergeFrom(other.LeaderStyle);
      }
      _unknownFields = pb::UnknownFieldSet.MergeFrom(_unknownFields, other._unknownFields);
    }

    [global::System.Diagnostics.DebuggerNonUserCode]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public void MergeFrom(pb::CodedInputStream input) {
      // ReadRawMessage routes into InternalMergeFrom through the IBufferMessage interface.
      input.ReadRawMessage(this);
    }

    [global::System.Diagnostics.DebuggerNonUserCode]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    void pb::IBufferMessage.InternalMergeFrom(ref pb::ParseContext input) {
      uint tag;
      // ReadTag returns 0 at the end of input, which ends the loop.
      while ((tag = input.ReadTag()) != 0) {
        // Wire type 4 marks the end of a group, so this message stops and leaves the rest of the
        // input to the enclosing reader.
        if ((tag & 7) == 4) {
          return;
        }
        switch (tag) {
          default:
            // Any tag not matched, including a known field number with an unexpected wire type, is
            // kept as unknown; padding sent as a varint arrives as tag 32 and lands here, not in
            // Padding.
            _unknownFields = pb::UnknownFieldSet.MergeFieldFrom(_unknownFields, ref input);
            break;
          case 10: {
            // A repeated occurrence of a message field merges into the existing value instead of
            // replacing it.
            if (origin_ == null) {
              Origin = new global::Zalsavex.Data.Geometry.V1.Point2();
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
          case 26: {
            if (placement_ == null) {
              Placement = new global::Zalsavex.Data.Geometry.V1.Box2d();
            }
            input.ReadMessage(Placement);
            break;
          }
          case 37: {
            // For scalars the last occurrence in the input wins.
            Padding = input.ReadFloat();
            break;
          }
          case 42: {
            if (fill_ == null) {
              Fill = new global::Zalsavex.Data.Style.V1.Color();
            }
            input.ReadMessage(Fill);
            break;
          }
          case 48: {
            KeepTextUpright = input.ReadBool();
            break;
          }
          case 58: {
            // Reads one leader per occurrence of tag 58 and appends it, so leaders spread across
            // the input are gathered in order.
            leaders_.AddEntriesFrom(ref input, _repeated_leaders_codec);
            break;
          }
          case 66: {
            if (leaderStyle_ == null) {
              LeaderStyle = new AnnotationLeaderStyle();
            }
            input.ReadMessage(LeaderStyle);
            break;
          }
        }
      }
    }
  }

  /// <summary>
  /// Holds one leader entry of a text annotation and uses the same sizing, writing, merging and
  /// parsing scheme as TextAnnotation, with an enum type nested in Types for each of its two enum
  /// fields.
  /// </summary>
  [global::System.Diagnostics.DebuggerDisplay("{ToString(),nq}")]
  public sealed class AnnotationLeader : pb::IMessage<AnnotationLeader>, pb::IBufferMessage {
    private static readonly pb::MessageParser<AnnotationLeader> _parser = new pb::MessageParser<AnnotationLeader>(() => new AnnotationLeader());
    private pb::UnknownFieldSet _unknownFields;

    [global::System.Diagnostics.DebuggerNonUserCode]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public static pb::MessageParser<AnnotationLeader> Parser { get { return _parser; } }

    [global::System.Diagnostics.DebuggerNonUserCode]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public static pbr::MessageDescriptor Descriptor {
      // Index 1 picks the second message in the annotation reflection descriptor's message list.
      get { return AnnotationReflection.Descriptor.MessageTypes[1]; }
    }

    [global::System.Diagnostics.DebuggerNonUserCode]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    pbr::MessageDescriptor pb::IMessage.Descriptor {
      get { return Descriptor; }
    }

    [global::System.Diagnostics.DebuggerNonUserCode]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public AnnotationLeader() {
    }

    [global::System.Diagnostics.DebuggerNonUserCode]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public AnnotationLeader(AnnotationLeader other) : this() {
      // Strings cannot be changed, so sharing the same Id instance between copies has no effect on
      // either.
      id_ = other.id_;
      anchor_ = other.anchor_;
      side_ = other.side_;
      elbow_ = other.elbow_ != null ? other.elbow_.Clone() : null;
      endpoints_ = other.endpoints_.Clone();
      _unknownFields = pb::UnknownFieldSet.Clone(other._unknownFields);
    }

    [global::System.Diagnostics.DebuggerNonUserCode]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public AnnotationLeader Clone() {
      return new AnnotationLeader(this);
    }

    public const int IdFieldNumber = 1;
    /// <summary>
    /// Starts as the empty string and is never null; empty means unset and is not written.
    /// </summary>
    private string id_ = "";
    [global::System.Diagnostics.DebuggerNonUserCode]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public string Id {
      get { return id_; }
      // Null is rejected with ArgumentNullException, so a field can only be cleared by assigning
      // the empty string.
      set { id_ = pb::ProtoPreconditions.CheckNotNull(value, "value"); }
    }

    public const int AnchorFieldNumber = 2;
    /// <summary>
    /// Unspecified, value 0, is the default and counts as unset, so it is never written.
    /// </summary>
    private AnnotationLeader.Types.Anchor anchor_ = AnnotationLeader.Types.Anchor.Unspecified;
    [global::System.Diagnostics.DebuggerNonUserCode]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public AnnotationLeader.Types.Anchor Anchor {
      get { return anchor_; }
      set { anchor_ = value; }
    }

    public const int SideFieldNumber = 3;
    private AnnotationLeader.Types.Side side_ = AnnotationLeader.Types.Side.Unspecified;
    [global::System.Diagnostics.DebuggerNonUserCode]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public AnnotationLeader.Types.Side Side {
      get { return side_; }
      set { side_ = value; }
    }

    public const int ElbowFieldNumber = 4;
    private global::Zalsavex.Data.Geometry.V1.Point2 elbow_;
    [global::System.Diagnostics.DebuggerNonUserCode]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public global::Zalsavex.Data.Geometry.V1.Point2 Elbow {
      get { return elbow_; }
      set { elbow_ = value; }
    }

    public const int EndpointsFieldNumber = 5;
    private static readonly pb::FieldCodec<AnnotationLeaderEndpoint> _repeated_endpoints_codec
        = pb::FieldCodec.ForMessage(42, AnnotationLeaderEndpoint.Parser);
    /// <summary>
    /// Initialised at declaration and readonly, so the list is never null and is only changed in
    /// place.
    /// </summary>
    private readonly pbc::RepeatedField<AnnotationLeaderEndpoint> endpoints_ = new pbc::RepeatedField<AnnotationLeaderEndpoint>();
    [global::System.Diagnostics.DebuggerNonUserCode]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public pbc::RepeatedField<AnnotationLeaderEndpoint> Endpoints {
      get { return endpoints_; }
    }

    [global::System.Diagnostics.DebuggerNonUserCode]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public override bool Equals(object other) {
      return Equals(other as AnnotationLeader);
    }

    [global::System.Diagnostics.DebuggerNonUserCode]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public bool Equals(AnnotationLeader other) {
      if (ReferenceEquals(other, null)) {
        return false;
      }
      if (ReferenceEquals(other, this)) {
        return true;
      }
      // Strings compare by ordinal value, so a case difference makes leaders unequal.
      if (Id != other.Id) return false;
      if (Anchor != other.Anchor) return false;
      if (Side != other.Side) return false;
      if (!object.Equals(Elbow, other.Elbow)) return false;
      if (!endpoints_.Equals(other.endpoints_)) return false;
      return Equals(_unknownFields, other._unknownFields);
    }

    [global::System.Diagnostics.DebuggerNonUserCode]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public override int GetHashCode() {
      int hash = 1;
      // An empty Id is skipped, matching its absence from the encoded form.
      if (Id.Length != 0) hash ^= Id.GetHashCode();
      if (Anchor != AnnotationLeader.Types.Anchor.Unspecified) hash ^= Anchor.GetHashCode();
      if (Side != AnnotationLeader.Types.Side.Unspecified) hash ^= Side.GetHashCode();
      if (elbow_ != null) hash ^= Elbow.GetHashCode();
      hash ^= endpoints_.GetHashCode();
      if (_unknownFields != null) {
        hash ^= _unknownFields.GetHashCode();
      }
      return hash;
    }

    [global::System.Diagnostics.DebuggerNonUserCode]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public override string ToString() {
      return pb::JsonFormatter.ToDiagnosticString(this);
    }

    [global::System.Diagnostics.DebuggerNonUserCode]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public void WriteTo(pb::CodedOutputStream output) {
      output.WriteRawMessage(this);
    }

    [global::System.Diagnostics.DebuggerNonUserCode]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    void pb::IBufferMessage.InternalWriteTo(ref pb::WriteContext output) {
      // Tag 10 is field 1 with wire type 2; the string follows as a length prefix and UTF-8 bytes.
      if (Id.Length != 0) {
        output.WriteRawTag(10);
        output.WriteString(Id);
      }
      if (Anchor != AnnotationLeader.Types.Anchor.Unspecified) {
        // Tag 16 is field 2 (16) plus wire type 0; the enum is written as its integer value in
        // varint form.
        output.WriteRawTag(16);
        output.WriteEnum((int) Anchor);
      }
      if (Side != AnnotationLeader.Types.Side.Unspecified) {
        output.WriteRawTag(24);
        output.WriteEnum((int) Side);
      }
      if (elbow_ != null) {
        output.WriteRawTag(34);
        output.WriteMessage(Elbow);
      }
      endpoints_.WriteTo(ref output, _repeated_endpoints_codec);
      if (_unknownFields != null) {
        _unknownFields.WriteTo(ref output);
      }
    }

    [global::System.Diagnostics.DebuggerNonUserCode]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public int CalculateSize() {
      int size = 0;
      if (Id.Length != 0) {
        // The string size covers its length prefix and UTF-8 bytes; an Id of "L1" costs 1 + 1 + 2
        // = 4 bytes.
        size += 1 + pb::CodedOutputStream.ComputeStringSize(Id);
      }
      if (Anchor != AnnotationLeader.Types.Anchor.Unspecified) {
        // Top, value 1, fits in one varint byte, so the anchor costs 2 bytes with its tag.
        size += 1 + pb::CodedOutputStream.ComputeEnumSize((int) Anchor);
      }
      if (Side != AnnotationLeader.Types.Side.Unspecified) {
        size += 1 + pb::CodedOutputStream.ComputeEnumSize((int) Side);
      }
      if (elbow_ != null) {
        size += 1 + pb::CodedOutputStream.ComputeMessageSize(Elbow);
      }
      size += endpoints_.CalculateSize(_repeated_endpoints_codec);
      if (_unknownFields != null) {
        size += _unknownFields.CalculateSize();
      }
      return size;
    }

    [global::System.Diagnostics.DebuggerNonUserCode]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public void MergeFrom(AnnotationLeader other) {
      if (other == null) {
        return;
      }
      // An empty source Id leaves ours unchanged, as with the other scalars below.
      if (other.Id.Length != 0) {
        Id = other.Id;
      }
      if (other.Anchor != AnnotationLeader.Types.Anchor.Unspecified) {
        Anchor = other.Anchor;
      }
      if (other.Side != AnnotationLeader.Types.Side.Unspecified) {
        Side = other.Side;
      }
      if (other.elbow_ != null) {
        if (elbow_ == null) {
          Elbow = new global::Zalsavex.Data.Geometry.V1.Point2();
        }
        Elbow.MergeFrom(other.Elbow);
      }
      // Endpoints are appended, so merging the same leader twice duplicates them.
      endpoints_.Add(other.endpoints_);
      _unknownFields = pb::UnknownFieldSet.MergeFrom(_unknownFields, other._unknownFields);
    }

    [global::System.Diagnostics.DebuggerNonUserCode]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public void MergeFrom(pb::CodedInputStream input) {
      input.ReadRawMessage(this);
    }

    [global::System.Diagnostics.DebuggerNonUserCode]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    void pb::IBufferMessage.InternalMergeFrom(ref pb::ParseContext input) {
      uint tag;
      while ((tag = input.ReadTag()) != 0) {
        if ((tag & 7) == 4) {
          return;
        }
        switch (tag) {
          default:
            _unknownFields = pb::UnknownFieldSet.MergeFieldFrom(_unknownFields, ref input);
            break;
          case 10: {
            Id = input.ReadString();
            break;
          }
          case 16: {
            // The cast keeps numbers outside the declared names; an input value of 7 becomes an
            // Anchor of 7 and, being non-zero, is written back unchanged.
            Anchor = (AnnotationLeader.Types.Anchor) input.ReadEnum();
            break;
          }
          case 24: {
            Side = (AnnotationLeader.Types.Side) input.ReadEnum();
            break;
          }
          case 34: {
            if (elbow_ == null) {
              Elbow = new global::Zalsavex.Data.Geometry.V1.Point2();
            }
            input.ReadMessage(Elbow);
            break;
          }
          case 42: {
            // Each occurrence of tag 42 (field 5 shifted left three bits plus wire type 2) appends
            // one endpoint.
            endpoints_.AddEntriesFrom(ref input, _repeated_endpoints_codec);
            break;
          }
        }
      }
    }

    [global::System.Diagnostics.DebuggerNonUserCode]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public static partial class Types {
      /// <summary>
      /// Zero is the unset value and is never written; the OriginalName attributes supply the names
      /// shown in JSON output.
      /// </summary>
      public enum Anchor {
        [pbr::OriginalName("ANCHOR_UNSPECIFIED")] Unspecified = 0,
        [pbr::OriginalName("ANCHOR_TOP")] Top = 1,
        [pbr::OriginalName("ANCHOR_MIDDLE")] Middle = 2,
        [pbr::OriginalName("ANCHOR_BOTTOM")] Bottom = 3,
      }

      /// <summary>
      /// As with Anchor, Unspecified, value 0, counts as unset and is skipped on write, size, merge
      /// and hash.
      /// </summary>
      public enum Side {
        [pbr::OriginalName("SIDE_UNSPECIFIED")] Unspecified = 0,
        [pbr::OriginalName("SIDE_LEFT")] Left = 1,
        [pbr::OriginalName("SIDE_RIGHT")] Right = 2,
      }
    }
  }
}
