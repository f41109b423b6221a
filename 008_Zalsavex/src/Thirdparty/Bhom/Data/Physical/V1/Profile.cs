/*
 * Holds one cross-section profile as a Google.Protobuf message: a shape enum, a repeated list of
 * 2D outline curves, a name, and a "definition" oneof. The oneof stores exactly one of eighteen
 * section messages in the single object field definition_, and definitionCase_ records which one
 * it is. Every oneof setter writes both fields together, and the getters, copy constructor,
 * Equals, GetHashCode, CalculateSize, InternalWriteTo and both MergeFrom paths all branch on that
 * case, so the two must never be changed separately. Binary output goes WriteTo → WriteRawMessage
 * → InternalWriteTo, and input goes MergeFrom(CodedInputStream) → ReadRawMessage →
 * InternalMergeFrom. CalculateSize has to count exactly the bytes InternalWriteTo emits, and
 * unrecognized fields met while parsing are kept and written back out after the known ones.
 */
#pragma warning disable 1591, 0612, 3021
#region Designer generated code

using pb = global::Google.Protobuf;
using pbc = global::Google.Protobuf.Collections;
using pbr = global::Google.Protobuf.Reflection;
using scg = global::System.Collections.Generic;
namespace Thirdparty.Bhom.Data.Physical.V1 {

  #region Messages
  /// <summary>
  /// Profile represents the cross sectional shape of an 1 dimensional element
  /// that in general has constant cross section, such as a column, beam or wall.
  /// </summary>
  [global::System.Diagnostics.DebuggerDisplayAttribute("{ToString(),nq}")]
  public sealed partial class Profile : pb::IMessage<Profile>
      , pb::IBufferMessage
  {
    /// <summary>
    /// Shared parser for this message type. Its factory makes a fresh empty Profile for every
    /// parse, so parsed instances do not share state through the parser.
    /// </summary>
    private static readonly pb::MessageParser<Profile> _parser = new pb::MessageParser<Profile>(() => new Profile());
    /// <summary>
    /// Holds fields read from the wire whose tags this class does not recognize. It stays null
    /// until the first such field is met, which is why writing, sizing and hashing all check it for
    /// null before use.
    /// </summary>
    private pb::UnknownFieldSet _unknownFields;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public static pb::MessageParser<Profile> Parser { get { return _parser; } }

    /// <summary>
    /// Descriptor for the reflection API, taken by position from the containing file's message
    /// list. Index 4 must match this message's place in that list, or reflection would describe a
    /// different message.
    /// </summary>
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public static pbr::MessageDescriptor Descriptor {
      get { return global::Thirdparty.Bhom.Data.Physical.V1.PhysicalReflection.Descriptor.MessageTypes[4]; }
    }

    /// <summary>
    /// Explicit interface form, so code that holds only an IMessage still reaches the same static
    /// descriptor.
    /// </summary>
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    pbr::MessageDescriptor pb::IMessage.Descriptor {
      get { return Descriptor; }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public Profile() {
    }

    /// <summary>
    /// Copy constructor behind Clone. The edge list, whichever oneof message is set, and the
    /// unknown fields are each cloned rather than shared. The enum and the immutable string are
    /// copied directly.
    /// </summary>
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public Profile(Profile other) : this() {
      // The fields are read directly, which skips the Name null check. That check is not needed
      // here: name_ starts as "" and its setter rejects null, so other.name_ cannot be null.
      shape_ = other.shape_;
      // Cloning the list means later Add or Remove calls on either profile leave the other's edges
      // unchanged.
      edges_ = other.edges_.Clone();
      name_ = other.name_;
      // Only the active case is cloned. Assigning through the typed property also sets
      // definitionCase_, so the copy ends with the same case as other. When other's case is None
      // no branch matches, and the copy keeps its default of None.
      switch (other.DefinitionCase) {
        case DefinitionOneofCase.Angle:
          Angle = other.Angle.Clone();
          break;
        case DefinitionOneofCase.Box:
          Box = other.Box.Clone();
          break;
        case DefinitionOneofCase.Channel:
          Channel = other.Channel.Clone();
          break;
        case DefinitionOneofCase.Circle:
          Circle = other.Circle.Clone();
          break;
        case DefinitionOneofCase.FabricatedBox:
          FabricatedBox = other.FabricatedBox.Clone();
          break;
        case DefinitionOneofCase.FabricatedISection:
          FabricatedISection = other.FabricatedISection.Clone();
          break;
        case DefinitionOneofCase.GeneralisedFabricatedBox:
          GeneralisedFabricatedBox = other.GeneralisedFabricatedBox.Clone();
          break;
        case DefinitionOneofCase.GeneralisedTSection:
          GeneralisedTSection = other.GeneralisedTSection.Clone();
          break;
        case DefinitionOneofCase.ISection:
          ISection = other.ISection.Clone();
          break;
        case DefinitionOneofCase.Kite:
          Kite = other.Kite.Clone();
          break;
        case DefinitionOneofCase.Rectangle:
          Rectangle = other.Rectangle.Clone();
          break;
        case DefinitionOneofCase.TSection:
          TSection = other.TSection.Clone();
          break;
        case DefinitionOneofCase.TaperFlangeChannel:
          TaperFlangeChannel = other.TaperFlangeChannel.Clone();
          break;
        case DefinitionOneofCase.TaperFlangeISection:
          TaperFlangeISection = other.TaperFlangeISection.Clone();
          break;
        case DefinitionOneofCase.Tapered:
          Tapered = other.Tapered.Clone();
          break;
        case DefinitionOneofCase.Tube:
          Tube = other.Tube.Clone();
          break;
        case DefinitionOneofCase.VoidedISection:
          VoidedISection = other.VoidedISection.Clone();
          break;
        case DefinitionOneofCase.ZSection:
          ZSection = other.ZSection.Clone();
          break;
      }

      // UnknownFieldSet.Clone is static, so a null set on other simply stays null in the copy.
      _unknownFields = pb::UnknownFieldSet.Clone(other._unknownFields);
    }

    /// <summary>
    /// Full copy through the copy constructor. Edits to the clone's edges or definition do not
    /// reach this instance.
    /// </summary>
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public Profile Clone() {
      return new Profile(this);
    }

    /// <summary>Field number for the "shape" field.</summary>
    public const int ShapeFieldNumber = 1;
    /// <summary>
    /// Zero is the enum default and counts as unset. A zero shape is never written, sized or
    /// hashed, so a profile with shape 0 and one that never set it read back identically.
    /// </summary>
    private global::Thirdparty.Bhom.Data.Physical.V1.ShapeType shape_ = 0;
    /// <summary>
    /// The shape represented by the profile.
    /// </summary>
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public global::Thirdparty.Bhom.Data.Physical.V1.ShapeType Shape {
      get { return shape_; }
      // There is no range check: any integer cast to ShapeType is stored. Wire values with no
      // named member are kept the same way by the cast in InternalMergeFrom.
      set {
        shape_ = value;
      }
    }

    /// <summary>Field number for the "edges" field.</summary>
    public const int EdgesFieldNumber = 2;
    /// <summary>
    /// Codec for the repeated edges field. 18 is the full tag for field 2 with the length-delimited
    /// wire type, (2 &lt;&lt; 3) | 2. Each Curve2 element is written as its own tagged,
    /// length-prefixed entry.
    /// </summary>
    private static readonly pb::FieldCodec<global::Zalsavex.Data.Geometry.V1.Curve2> _repeated_edges_codec
        = pb::FieldCodec.ForMessage(18, global::Zalsavex.Data.Geometry.V1.Curve2.Parser);
    /// <summary>
    /// The list is created once and is readonly, so Edges never returns null and callers change it
    /// in place rather than replacing it. An empty list writes nothing.
    /// </summary>
    private readonly pbc::RepeatedField<global::Zalsavex.Data.Geometry.V1.Curve2> edges_ = new pbc::RepeatedField<global::Zalsavex.Data.Geometry.V1.Curve2>();
    /// <summary>
    /// Optional explicit outline of the cross section, 2 dimensional.
    /// </summary>
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public pbc::RepeatedField<global::Zalsavex.Data.Geometry.V1.Curve2> Edges {
      // There is no setter, so replacing the outline means clearing this list and adding the new
      // curves.
      get { return edges_; }
    }

    /// <summary>Field number for the "name" field.</summary>
    public const int NameFieldNumber = 3;
    /// <summary>
    /// Starts empty rather than null. An empty name counts as unset and is skipped when writing,
    /// sizing and hashing.
    /// </summary>
    private string name_ = "";
    /// <summary>
    /// Name of the profile object
    /// </summary>
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public string Name {
      get { return name_; }
      set {
        // CheckNotNull throws ArgumentNullException for null, which upholds the non-null rule that
        // the Name.Length checks elsewhere rely on.
        name_ = pb::ProtoPreconditions.CheckNotNull(value, "value");
      }
    }

    /// <summary>Field number for the "angle" field.</summary>
    public const int AngleFieldNumber = 10;
    /// <summary>
    /// Profile representing an angle section, typically used as secondary bracing elements in lattice girder systems.
    /// </summary>
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public global::Thirdparty.Bhom.Data.Physical.V1.AngleProfile Angle {
      // Each oneof getter returns the stored object only while its own case is active. Reading an
      // inactive member, such as Box while Angle is set, gives null instead of a failed cast.
      get { return definitionCase_ == DefinitionOneofCase.Angle ? (global::Thirdparty.Bhom.Data.Physical.V1.AngleProfile) definition_ : null; }
      set {
        // Setting any oneof member replaces the member set before it: setting Angle after Box
        // makes Box return null. Assigning null clears the oneof to None even when a different
        // member was active, so Angle = null while Box is set also drops the Box.
        definition_ = value;
        definitionCase_ = value == null ? DefinitionOneofCase.None : DefinitionOneofCase.Angle;
      }
    }

    /// <summary>Field number for the "box" field.</summary>
    public const int BoxFieldNumber = 11;
    /// <summary>
    /// Profile representing a box section, typically used as secondary or main elements in lattice girder systems.
    /// </summary>
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public global::Thirdparty.Bhom.Data.Physical.V1.BoxProfile Box {
      get { return definitionCase_ == DefinitionOneofCase.Box ? (global::Thirdparty.Bhom.Data.Physical.V1.BoxProfile) definition_ : null; }
      set {
        definition_ = value;
        definitionCase_ = value == null ? DefinitionOneofCase.None : DefinitionOneofCase.Box;
      }
    }

    /// <summary>Field number for the "channel" field.</summary>
    public const int ChannelFieldNumber = 12;
    /// <summary>
    /// Profile representing a channel section, typically used as primary elements in lattice girder systems.
    /// </summary>
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public global::Thirdparty.Bhom.Data.Physical.V1.ChannelProfile Channel {
      get { return definitionCase_ == DefinitionOneofCase.Channel ? (global::Thirdparty.Bhom.Data.Physical.V1.ChannelProfile) definition_ : null; }
      set {
        definition_ = value;
        definitionCase_ = value == null ? DefinitionOneofCase.None : DefinitionOneofCase.Channel;
      }
    }

    /// <summary>Field number for the "circle" field.</summary>
    public const int CircleFieldNumber = 13;
    /// <summary>
    /// Profile representing a solid circle section.
    /// </summary>
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public global::Thirdparty.Bhom.Data.Physical.V1.CircleProfile Circle {
      get { return definitionCase_ == DefinitionOneofCase.Circle ? (global::Thirdparty.Bhom.Data.Physical.V1.CircleProfile) definition_ : null; }
      set {
        definition_ = value;
        definitionCase_ = value == null ? DefinitionOneofCase.None : DefinitionOneofCase.Circle;
      }
    }

    /// <summary>Field number for the "fabricated_box" field.</summary>
    public const int FabricatedBoxFieldNumber = 14;
    /// <summary>
    /// Profile representing a box section with equal sides.
    /// </summary>
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public global::Thirdparty.Bhom.Data.Physical.V1.FabricatedBoxProfile FabricatedBox {
      get { return definitionCase_ == DefinitionOneofCase.FabricatedBox ? (global::Thirdparty.Bhom.Data.Physical.V1.FabricatedBoxProfile) definition_ : null; }
      set {
        definition_ = value;
        definitionCase_ = value == null ? DefinitionOneofCase.None : DefinitionOneofCase.FabricatedBox;
      }
    }

    /// <summary>Field number for the "fabricated_i_section" field.</summary>
    public const int FabricatedISectionFieldNumber = 15;
    /// <summary>
    /// Profile representing fabricated I section, commonly used as steel beam.
    /// </summary>
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public global::Thirdparty.Bhom.Data.Physical.V1.FabricatedISectionProfile FabricatedISection {
      get { return definitionCase_ == DefinitionOneofCase.FabricatedISection ? (global::Thirdparty.Bhom.Data.Physical.V1.FabricatedISectionProfile) definition_ : null; }
      set {
        definition_ = value;
        definitionCase_ = value == null ? DefinitionOneofCase.None : DefinitionOneofCase.FabricatedISection;
      }
    }

    /// <summary>Field number for the "generalised_fabricated_box" field.</summary>
    public const int GeneralisedFabricatedBoxFieldNumber = 16;
    /// <summary>
    /// Profile representing a box section.
    /// </summary>
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public global::Thirdparty.Bhom.Data.Physical.V1.GeneralisedFabricatedBoxProfile GeneralisedFabricatedBox {
      // From this member on, field numbers exceed 15, so their tags take two varint bytes on the
      // wire. InternalWriteTo and CalculateSize treat them that way.
      get { return definitionCase_ == DefinitionOneofCase.GeneralisedFabricatedBox ? (global::Thirdparty.Bhom.Data.Physical.V1.GeneralisedFabricatedBoxProfile) definition_ : null; }
      set {
        definition_ = value;
        definitionCase_ = value == null ? DefinitionOneofCase.None : DefinitionOneofCase.GeneralisedFabricatedBox;
      }
    }

    /// <summary>Field number for the "generalised_t_section" field.</summary>
    public const int GeneralisedTSectionFieldNumber = 17;
    /// <summary>
    /// Profile representing a generalised t section.
    /// </summary>
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public global::Thirdparty.Bhom.Data.Physical.V1.GeneralisedTSectionProfile GeneralisedTSection {
      get { return definitionCase_ == DefinitionOneofCase.GeneralisedTSection ? (global::Thirdparty.Bhom.Data.Physical.V1.GeneralisedTSectionProfile) definition_ : null; }
      set {
        definition_ = value;
        definitionCase_ = value == null ? DefinitionOneofCase.None : DefinitionOneofCase.GeneralisedTSection;
      }
    }

    /// <summary>Field number for the "i_section" field.</summary>
    public const int ISectionFieldNumber = 18;
    /// <summary>
    /// Profile representing an I section.
    /// </summary>
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public global::Thirdparty.Bhom.Data.Physical.V1.ISectionProfile ISection {
      get { return definitionCase_ == DefinitionOneofCase.ISection ? (global::Thirdparty.Bhom.Data.Physical.V1.ISectionProfile) definition_ : null; }
      set {
        definition_ = value;
        definitionCase_ = value == null ? DefinitionOneofCase.None : DefinitionOneofCase.ISection;
      }
    }

    /// <summary>Field number for the "kite" field.</summary>
    public const int KiteFieldNumber = 19;
    /// <summary>
    /// Profile representing a kite section.
    /// </summary>
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public global::Thirdparty.Bhom.Data.Physical.V1.KiteProfile Kite {
      get { return definitionCase_ == DefinitionOneofCase.Kite ? (global::Thirdparty.Bhom.Data.Physical.V1.KiteProfile) definition_ : null; }
      set {
        definition_ = value;
        definitionCase_ = value == null ? DefinitionOneofCase.None : DefinitionOneofCase.Kite;
      }
    }

    /// <summary>Field number for the "rectangle" field.</summary>
    public const int RectangleFieldNumber = 20;
    /// <summary>
    /// Profile representing a rectangle section.
    /// </summary>
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public global::Thirdparty.Bhom.Data.Physical.V1.RectangleProfile Rectangle {
      get { return definitionCase_ == DefinitionOneofCase.Rectangle ? (global::Thirdparty.Bhom.Data.Physical.V1.RectangleProfile) definition_ : null; }
      set {
        definition_ = value;
        definitionCase_ = value == null ? DefinitionOneofCase.None : DefinitionOneofCase.Rectangle;
      }
    }

    /// <summary>Field number for the "t_section" field.</summary>
    public const int TSectionFieldNumber = 21;
    /// <summary>
    /// Profile representing a T section.
    /// </summary>
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public global::Thirdparty.Bhom.Data.Physical.V1.TSectionProfile TSection {
      get { return definitionCase_ == DefinitionOneofCase.TSection ? (global::Thirdparty.Bhom.Data.Physical.V1.TSectionProfile) definition_ : null; }
      set {
        definition_ = value;
        definitionCase_ = value == null ? DefinitionOneofCase.None : DefinitionOneofCase.TSection;
      }
    }

    /// <summary>Field number for the "taper_flange_channel" field.</summary>
    public const int TaperFlangeChannelFieldNumber = 22;
    /// <summary>
    /// Profile representing a general taper flange channel section.
    /// </summary>
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public global::Thirdparty.Bhom.Data.Physical.V1.TaperFlangeChannelProfile TaperFlangeChannel {
      get { return definitionCase_ == DefinitionOneofCase.TaperFlangeChannel ? (global::Thirdparty.Bhom.Data.Physical.V1.TaperFlangeChannelProfile) definition_ : null; }
      set {
        definition_ = value;
        definitionCase_ = value == null ? DefinitionOneofCase.None : DefinitionOneofCase.TaperFlangeChannel;
      }
    }

    /// <summary>Field number for the "taper_flange_i_section" field.</summary>
    public const int TaperFlangeISectionFieldNumber = 23;
    /// <summary>
    /// Profile representing an I section where flanges are individually tapered.
    /// </summary>
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public global::Thirdparty.Bhom.Data.Physical.V1.TaperFlangeISectionProfile TaperFlangeISection {
      get { return definitionCase_ == DefinitionOneofCase.TaperFlangeISection ? (global::Thirdparty.Bhom.Data.Physical.V1.TaperFlangeISectionProfile) definition_ : null; }
      set {
        definition_ = value;
        definitionCase_ = value == null ? DefinitionOneofCase.None : DefinitionOneofCase.TaperFlangeISection;
      }
    }

    /// <summary>Field number for the "tapered" field.</summary>
    public const int TaperedFieldNumber = 24;
    /// <summary>
    /// Profile representing two profiles at either end of a member
    /// </summary>
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public global::Thirdparty.Bhom.Data.Physical.V1.TaperedProfile Tapered {
      get { return definitionCase_ == DefinitionOneofCase.Tapered ? (global::Thirdparty.Bhom.Data.Physical.V1.TaperedProfile) definition_ : null; }
      set {
        definition_ = value;
        definitionCase_ = value == null ? DefinitionOneofCase.None : DefinitionOneofCase.Tapered;
      }
    }

    /// <summary>Field number for the "tube" field.</summary>
    public const int TubeFieldNumber = 25;
    /// <summary>
    /// Profile representing a tube/hollow section, may be circular shape or another shape like rectangular.
    /// </summary>
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public global::Thirdparty.Bhom.Data.Physical.V1.TubeProfile Tube {
      get { return definitionCase_ == DefinitionOneofCase.Tube ? (global::Thirdparty.Bhom.Data.Physical.V1.TubeProfile) definition_ : null; }
      set {
        definition_ = value;
        definitionCase_ = value == null ? DefinitionOneofCase.None : DefinitionOneofCase.Tube;
      }
    }

    /// <summary>Field number for the "voided_i_section" field.</summary>
    public const int VoidedISectionFieldNumber = 26;
    /// <summary>
    /// ISection profile where there is a elliptical void in the middle.
    /// </summary>
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public global::Thirdparty.Bhom.Data.Physical.V1.VoidedISectionProfile VoidedISection {
      get { return definitionCase_ == DefinitionOneofCase.VoidedISection ? (global::Thirdparty.Bhom.Data.Physical.V1.VoidedISectionProfile) definition_ : null; }
      set {
        definition_ = value;
        definitionCase_ = value == null ? DefinitionOneofCase.None : DefinitionOneofCase.VoidedISection;
      }
    }

    /// <summary>Field number for the "z_section" field.</summary>
    public const int ZSectionFieldNumber = 27;
    /// <summary>
    /// ZSection profile
    /// </summary>
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public global::Thirdparty.Bhom.Data.Physical.V1.ZSectionProfile ZSection {
      get { return definitionCase_ == DefinitionOneofCase.ZSection ? (global::Thirdparty.Bhom.Data.Physical.V1.ZSectionProfile) definition_ : null; }
      set {
        definition_ = value;
        definitionCase_ = value == null ? DefinitionOneofCase.None : DefinitionOneofCase.ZSection;
      }
    }

    /// <summary>
    /// Single slot for whichever definition member is active. Because it is typed object, only
    /// definitionCase_ tells which cast in the getters is valid.
    /// </summary>
    private object definition_;
    /// <summary>Enum of possible cases for the "definition" oneof.</summary>
    public enum DefinitionOneofCase {
      /// <summary>
      /// The enum values equal the field numbers of the oneof members, 10 to 27, and None = 0 means
      /// no member is set. GetHashCode also mixes in the numeric value.
      /// </summary>
      None = 0,
      Angle = 10,
      Box = 11,
      Channel = 12,
      Circle = 13,
      FabricatedBox = 14,
      FabricatedISection = 15,
      GeneralisedFabricatedBox = 16,
      GeneralisedTSection = 17,
      ISection = 18,
      Kite = 19,
      Rectangle = 20,
      TSection = 21,
      TaperFlangeChannel = 22,
      TaperFlangeISection = 23,
      Tapered = 24,
      Tube = 25,
      VoidedISection = 26,
      ZSection = 27,
    }
    /// <summary>
    /// Case tag for definition_. It must change together with that field, which every member
    /// setter, ClearDefinition and the copy constructor do.
    /// </summary>
    private DefinitionOneofCase definitionCase_ = DefinitionOneofCase.None;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public DefinitionOneofCase DefinitionCase {
      get { return definitionCase_; }
    }

    /// <summary>
    /// Resets the oneof to None and drops the stored reference. Afterwards every definition getter
    /// returns null and nothing from the oneof is written.
    /// </summary>
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public void ClearDefinition() {
      definitionCase_ = DefinitionOneofCase.None;
      definition_ = null;
    }

    /// <summary>
    /// A non-Profile argument, including null, becomes null through the as cast and so compares
    /// unequal.
    /// </summary>
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public override bool Equals(object other) {
      return Equals(other as Profile);
    }

    /// <summary>
    /// Value equality over shape, the edges, the name, each oneof accessor, the case itself and the
    /// unknown fields. The two reference checks first settle null and same-instance quickly.
    /// </summary>
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public bool Equals(Profile other) {
      if (ReferenceEquals(other, null)) {
        return false;
      }
      if (ReferenceEquals(other, this)) {
        return true;
      }
      if (Shape != other.Shape) return false;
      // RepeatedField.Equals compares the count and the elements in order. The same curves in a
      // different order therefore make two profiles unequal.
      if(!edges_.Equals(other.edges_)) return false;
      if (Name != other.Name) return false;
      // Comparing every oneof accessor works because inactive members return null and
      // object.Equals(null, null) is true, so only the active pair compares contents. For example,
      // Angle on one side and Box on the other fail at this line, since one Angle is null.
      if (!object.Equals(Angle, other.Angle)) return false;
      if (!object.Equals(Box, other.Box)) return false;
      if (!object.Equals(Channel, other.Channel)) return false;
      if (!object.Equals(Circle, other.Circle)) return false;
      if (!object.Equals(FabricatedBox, other.FabricatedBox)) return false;
      if (!object.Equals(FabricatedISection, other.FabricatedISection)) return false;
      if (!object.Equals(GeneralisedFabricatedBox, other.GeneralisedFabricatedBox)) return false;
      if (!object.Equals(GeneralisedTSection, other.GeneralisedTSection)) return false;
      if (!object.Equals(ISection, other.ISection)) return false;
      if (!object.Equals(Kite, other.Kite)) return false;
      if (!object.Equals(Rectangle, other.Rectangle)) return false;
      if (!object.Equals(TSection, other.TSection)) return false;
      if (!object.Equals(TaperFlangeChannel, other.TaperFlangeChannel)) return false;
      if (!object.Equals(TaperFlangeISection, other.TaperFlangeISection)) return false;
      if (!object.Equals(Tapered, other.Tapered)) return false;
      if (!object.Equals(Tube, other.Tube)) return false;
      if (!object.Equals(VoidedISection, other.VoidedISection)) return false;
      if (!object.Equals(ZSection, other.ZSection)) return false;
      if (DefinitionCase != other.DefinitionCase) return false;
      // The static object.Equals treats two null unknown-field sets as equal. Two profiles parsed
      // without any unrecognized fields therefore pass this check.
      return Equals(_unknownFields, other._unknownFields);
    }

    /// <summary>
    /// XORs together hashes of the same fields Equals compares, skipping the defaults that writing
    /// also skips, so equal profiles give equal hashes.
    /// </summary>
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public override int GetHashCode() {
      int hash = 1;
      if (Shape != 0) hash ^= Shape.GetHashCode();
      hash ^= edges_.GetHashCode();
      if (Name.Length != 0) hash ^= Name.GetHashCode();
      // Only the active member is hashed. The case check avoids calling GetHashCode on a null
      // accessor.
      if (definitionCase_ == DefinitionOneofCase.Angle) hash ^= Angle.GetHashCode();
      if (definitionCase_ == DefinitionOneofCase.Box) hash ^= Box.GetHashCode();
      if (definitionCase_ == DefinitionOneofCase.Channel) hash ^= Channel.GetHashCode();
      if (definitionCase_ == DefinitionOneofCase.Circle) hash ^= Circle.GetHashCode();
      if (definitionCase_ == DefinitionOneofCase.FabricatedBox) hash ^= FabricatedBox.GetHashCode();
      if (definitionCase_ == DefinitionOneofCase.FabricatedISection) hash ^= FabricatedISection.GetHashCode();
      if (definitionCase_ == DefinitionOneofCase.GeneralisedFabricatedBox) hash ^= GeneralisedFabricatedBox.GetHashCode();
      if (definitionCase_ == DefinitionOneofCase.GeneralisedTSection) hash ^= GeneralisedTSection.GetHashCode();
      if (definitionCase_ == DefinitionOneofCase.ISection) hash ^= ISection.GetHashCode();
      if (definitionCase_ == DefinitionOneofCase.Kite) hash ^= Kite.GetHashCode();
      if (definitionCase_ == DefinitionOneofCase.Rectangle) hash ^= Rectangle.GetHashCode();
      if (definitionCase_ == DefinitionOneofCase.TSection) hash ^= TSection.GetHashCode();
      if (definitionCase_ == DefinitionOneofCase.TaperFlangeChannel) hash ^= TaperFlangeChannel.GetHashCode();
      if (definitionCase_ == DefinitionOneofCase.TaperFlangeISection) hash ^= TaperFlangeISection.GetHashCode();
      if (definitionCase_ == DefinitionOneofCase.Tapered) hash ^= Tapered.GetHashCode();
      if (definitionCase_ == DefinitionOneofCase.Tube) hash ^= Tube.GetHashCode();
      if (definitionCase_ == DefinitionOneofCase.VoidedISection) hash ^= VoidedISection.GetHashCode();
      if (definitionCase_ == DefinitionOneofCase.ZSection) hash ^= ZSection.GetHashCode();
      // The case number is mixed in as well: None adds 0, and an active Kite adds 19 on top of its
      // contents' hash.
      hash ^= (int) definitionCase_;
      if (_unknownFields != null) {
        hash ^= _unknownFields.GetHashCode();
      }
      return hash;
    }

    /// <summary>
    /// Returns JsonFormatter's diagnostic JSON text, which the class's DebuggerDisplay attribute
    /// also shows in the debugger.
    /// </summary>
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public override string ToString() {
      return pb::JsonFormatter.ToDiagnosticString(this);
    }

    /// <summary>
    /// Public entry point for binary output. WriteRawMessage reaches InternalWriteTo below through
    /// the IBufferMessage interface.
    /// </summary>
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public void WriteTo(pb::CodedOutputStream output) {
      output.WriteRawMessage(this);
    }

    /// <summary>
    /// Writes fields in ascending field-number order, each as a tag followed by its value, and must
    /// emit exactly what CalculateSize counts. A tag is (field number &lt;&lt; 3) | wire type: 8 is
    /// field 1 as a varint, 26 is field 3 length-delimited, and 82 is field 10 length-delimited,
    /// (10 &lt;&lt; 3) | 2.
    /// </summary>
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    void pb::IBufferMessage.InternalWriteTo(ref pb::WriteContext output) {
      // Defaults are left out: shape 0 and an empty name produce no bytes, and a reader then sees
      // them as unset.
      if (Shape != 0) {
        output.WriteRawTag(8);
        output.WriteEnum((int) Shape);
      }
      // The edges codec writes one tagged entry per curve, and nothing at all when the list is
      // empty.
      edges_.WriteTo(ref output, _repeated_edges_codec);
      if (Name.Length != 0) {
        output.WriteRawTag(26);
        output.WriteString(Name);
      }
      // At most one of the oneof blocks below runs, because definitionCase_ holds a single value.
      // With None, none of them write.
      if (definitionCase_ == DefinitionOneofCase.Angle) {
        output.WriteRawTag(82);
        output.WriteMessage(Angle);
      }
      if (definitionCase_ == DefinitionOneofCase.Box) {
        output.WriteRawTag(90);
        output.WriteMessage(Box);
      }
      if (definitionCase_ == DefinitionOneofCase.Channel) {
        output.WriteRawTag(98);
        output.WriteMessage(Channel);
      }
      if (definitionCase_ == DefinitionOneofCase.Circle) {
        output.WriteRawTag(106);
        output.WriteMessage(Circle);
      }
      if (definitionCase_ == DefinitionOneofCase.FabricatedBox) {
        output.WriteRawTag(114);
        output.WriteMessage(FabricatedBox);
      }
      if (definitionCase_ == DefinitionOneofCase.FabricatedISection) {
        output.WriteRawTag(122);
        output.WriteMessage(FabricatedISection);
      }
      if (definitionCase_ == DefinitionOneofCase.GeneralisedFabricatedBox) {
        // Field 16 gives tag (16 << 3) | 2 = 130, which is past the one-byte varint limit of 127.
        // It is written as the two bytes 130 and 1: the low seven bits with the continuation bit
        // set, then the remaining 1.
        output.WriteRawTag(130, 1);
        output.WriteMessage(GeneralisedFabricatedBox);
      }
      if (definitionCase_ == DefinitionOneofCase.GeneralisedTSection) {
        output.WriteRawTag(138, 1);
        output.WriteMessage(GeneralisedTSection);
      }
      if (definitionCase_ == DefinitionOneofCase.ISection) {
        output.WriteRawTag(146, 1);
        output.WriteMessage(ISection);
      }
      if (definitionCase_ == DefinitionOneofCase.Kite) {
        output.WriteRawTag(154, 1);
        output.WriteMessage(Kite);
      }
      if (definitionCase_ == DefinitionOneofCase.Rectangle) {
        output.WriteRawTag(162, 1);
        output.WriteMessage(Rectangle);
      }
      if (definitionCase_ == DefinitionOneofCase.TSection) {
        output.WriteRawTag(170, 1);
        output.WriteMessage(TSection);
      }
      if (definitionCase_ == DefinitionOneofCase.TaperFlangeChannel) {
        output.WriteRawTag(178, 1);
        output.WriteMessage(TaperFlangeChannel);
      }
      if (definitionCase_ == DefinitionOneofCase.TaperFlangeISection) {
        output.WriteRawTag(186, 1);
        output.WriteMessage(TaperFlangeISection);
      }
      if (definitionCase_ == DefinitionOneofCase.Tapered) {
        output.WriteRawTag(194, 1);
        output.WriteMessage(Tapered);
      }
      if (definitionCase_ == DefinitionOneofCase.Tube) {
        output.WriteRawTag(202, 1);
        output.WriteMessage(Tube);
      }
      if (definitionCase_ == DefinitionOneofCase.VoidedISection) {
        output.WriteRawTag(210, 1);
        output.WriteMessage(VoidedISection);
      }
      if (definitionCase_ == DefinitionOneofCase.ZSection) {
        output.WriteRawTag(218, 1);
        output.WriteMessage(ZSection);
      }
      // Unknown fields go last, after all known fields, and only when some were read.
      if (_unknownFields != null) {
        _unknownFields.WriteTo(ref output);
      }
    }

    /// <summary>
    /// Returns the byte length InternalWriteTo will produce. It counts one tag byte for fields 1 to
    /// 15, two tag bytes for fields 16 to 27, and each value's encoded size.
    /// </summary>
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public int CalculateSize() {
      int size = 0;
      if (Shape != 0) {
        // The leading 1 is the single tag byte 8, and ComputeEnumSize adds the varint length of
        // the value. A shape of 3, for example, costs 2 bytes in total.
        size += 1 + pb::CodedOutputStream.ComputeEnumSize((int) Shape);
      }
      // The codec counts the tag and the length prefix for every curve entry, so nothing more is
      // added here.
      size += edges_.CalculateSize(_repeated_edges_codec);
      if (Name.Length != 0) {
        // The 1 is tag byte 26, and ComputeStringSize counts the length prefix plus the UTF-8
        // bytes. A five-letter ASCII name therefore costs 1 + 1 + 5 = 7 bytes.
        size += 1 + pb::CodedOutputStream.ComputeStringSize(Name);
      }
      if (definitionCase_ == DefinitionOneofCase.Angle) {
        // ComputeMessageSize already includes the nested message's length prefix, so only the tag
        // byte is added here.
        size += 1 + pb::CodedOutputStream.ComputeMessageSize(Angle);
      }
      if (definitionCase_ == DefinitionOneofCase.Box) {
        size += 1 + pb::CodedOutputStream.ComputeMessageSize(Box);
      }
      if (definitionCase_ == DefinitionOneofCase.Channel) {
        size += 1 + pb::CodedOutputStream.ComputeMessageSize(Channel);
      }
      if (definitionCase_ == DefinitionOneofCase.Circle) {
        size += 1 + pb::CodedOutputStream.ComputeMessageSize(Circle);
      }
      if (definitionCase_ == DefinitionOneofCase.FabricatedBox) {
        size += 1 + pb::CodedOutputStream.ComputeMessageSize(FabricatedBox);
      }
      if (definitionCase_ == DefinitionOneofCase.FabricatedISection) {
        size += 1 + pb::CodedOutputStream.ComputeMessageSize(FabricatedISection);
      }
      if (definitionCase_ == DefinitionOneofCase.GeneralisedFabricatedBox) {
        // Two tag bytes here, matching the 130, 1 pair written for field 16. The same holds for
        // every member from here to ZSection.
        size += 2 + pb::CodedOutputStream.ComputeMessageSize(GeneralisedFabricatedBox);
      }
      if (definitionCase_ == DefinitionOneofCase.GeneralisedTSection) {
        size += 2 + pb::CodedOutputStream.ComputeMessageSize(GeneralisedTSection);
      }
      if (definitionCase_ == DefinitionOneofCase.ISection) {
        size += 2 + pb::CodedOutputStream.ComputeMessageSize(ISection);
      }
      if (definitionCase_ == DefinitionOneofCase.Kite) {
        size += 2 + pb::CodedOutputStream.ComputeMessageSize(Kite);
      }
      if (definitionCase_ == DefinitionOneofCase.Rectangle) {
        size += 2 + pb::CodedOutputStream.ComputeMessageSize(Rectangle);
      }
      if (definitionCase_ == DefinitionOneofCase.TSection) {
        size += 2 + pb::CodedOutputStream.ComputeMessageSize(TSection);
      }
      if (definitionCase_ == DefinitionOneofCase.TaperFlangeChannel) {
        size += 2 + pb::CodedOutputStream.ComputeMessageSize(TaperFlangeChannel);
      }
      if (definitionCase_ == DefinitionOneofCase.TaperFlangeISection) {
        size += 2 + pb::CodedOutputStream.ComputeMessageSize(TaperFlangeISection);
      }
      if (definitionCase_ == DefinitionOneofCase.Tapered) {
        size += 2 + pb::CodedOutputStream.ComputeMessageSize(Tapered);
      }
      if (definitionCase_ == DefinitionOneofCase.Tube) {
        size += 2 + pb::CodedOutputStream.ComputeMessageSize(Tube);
      }
      if (definitionCase_ == DefinitionOneofCase.VoidedISection) {
        size += 2 + pb::CodedOutputStream.ComputeMessageSize(VoidedISection);
      }
      if (definitionCase_ == DefinitionOneofCase.ZSection) {
        // ZSection is field 27, and its tag (27 << 3) | 2 = 218 exceeds 127, so it also needs two
        // tag bytes.
        size += 2 + pb::CodedOutputStream.ComputeMessageSize(ZSection);
      }
      if (_unknownFields != null) {
        size += _unknownFields.CalculateSize();
      }
      return size;
    }

    /// <summary>
    /// Merges another profile into this one. Set scalars on other overwrite, the edge list is
    /// appended, and other's oneof member is merged into a matching member here or replaces a
    /// different one.
    /// </summary>
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public void MergeFrom(Profile other) {
      // A null source is a no-op rather than an error.
      if (other == null) {
        return;
      }
      // Shape 0 and an empty name on other mean unset and do not overwrite. A merge can therefore
      // never reset shape to 0 or clear the name.
      if (other.Shape != 0) {
        Shape = other.Shape;
      }
      // Appends rather than replaces: merging a profile with 2 edges into one with 3 leaves 5.
      edges_.Add(other.edges_);
      if (other.Name.Length != 0) {
        Name = other.Name;
      }
      // The switch is on other's case, so a source whose case is None leaves this instance's
      // definition untouched.
      switch (other.DefinitionCase) {
        case DefinitionOneofCase.Angle:
          // The getter returns null when this profile holds a different member or none. A new
          // empty member is then assigned, replacing any other member, before the contents are
          // merged in. Merging an Angle source into a Box profile therefore discards the Box and
          // ends with an Angle holding the source's values.
          if (Angle == null) {
            Angle = new global::Thirdparty.Bhom.Data.Physical.V1.AngleProfile();
          }
          Angle.MergeFrom(other.Angle);
          break;
        case DefinitionOneofCase.Box:
          if (Box == null) {
            Box = new global::Thirdparty.Bhom.Data.Physical.V1.BoxProfile();
          }
          Box.MergeFrom(other.Box);
          break;
        case DefinitionOneofCase.Channel:
          if (Channel == null) {
            Channel = new global::Thirdparty.Bhom.Data.Physical.V1.ChannelProfile();
          }
          Channel.MergeFrom(other.Channel);
          break;
        case DefinitionOneofCase.Circle:
          if (Circle == null) {
            Circle = new global::Thirdparty.Bhom.Data.Physical.V1.CircleProfile();
          }
          Circle.MergeFrom(other.Circle);
          break;
        case DefinitionOneofCase.FabricatedBox:
          if (FabricatedBox == null) {
            FabricatedBox = new global::Thirdparty.Bhom.Data.Physical.V1.FabricatedBoxProfile();
          }
          FabricatedBox.MergeFrom(other.FabricatedBox);
          break;
        case DefinitionOneofCase.FabricatedISection:
          if (FabricatedISection == null) {
            FabricatedISection = new global::Thirdparty.Bhom.Data.Physical.V1.FabricatedISectionProfile();
          }
          FabricatedISection.MergeFrom(other.FabricatedISection);
          break;
        case DefinitionOneofCase.GeneralisedFabricatedBox:
          if (GeneralisedFabricatedBox == null) {
            GeneralisedFabricatedBox = new global::Thirdparty.Bhom.Data.Physical.V1.GeneralisedFabricatedBoxProfile();
          }
          GeneralisedFabricatedBox.MergeFrom(other.GeneralisedFabricatedBox);
          break;
        case DefinitionOneofCase.GeneralisedTSection:
          if (GeneralisedTSection == null) {
            GeneralisedTSection = new global::Thirdparty.Bhom.Data.Physical.V1.GeneralisedTSectionProfile();
          }
          GeneralisedTSection.MergeFrom(other.GeneralisedTSection);
          break;
        case DefinitionOneofCase.ISection:
          if (ISection == null) {
            ISection = new global::Thirdparty.Bhom.Data.Physical.V1.ISectionProfile();
          }
          ISection.MergeFrom(other.ISection);
          break;
        case DefinitionOneofCase.Kite:
          if (Kite == null) {
            Kite = new global::Thirdparty.Bhom.Data.Physical.V1.KiteProfile();
          }
          Kite.MergeFrom(other.Kite);
          break;
        case DefinitionOneofCase.Rectangle:
          if (Rectangle == null) {
            Rectangle = new global::Thirdparty.Bhom.Data.Physical.V1.RectangleProfile();
          }
          Rectangle.MergeFrom(other.Rectangle);
          break;
        case DefinitionOneofCase.TSection:
          if (TSection == null) {
            TSection = new global::Thirdparty.Bhom.Data.Physical.V1.TSectionProfile();
          }
          TSection.MergeFrom(other.TSection);
          break;
        case DefinitionOneofCase.TaperFlangeChannel:
          if (TaperFlangeChannel == null) {
            TaperFlangeChannel = new global::Thirdparty.Bhom.Data.Physical.V1.TaperFlangeChannelProfile();
          }
          TaperFlangeChannel.MergeFrom(other.TaperFlangeChannel);
          break;
        case DefinitionOneofCase.TaperFlangeISection:
          if (TaperFlangeISection == null) {
            TaperFlangeISection = new global::Thirdparty.Bhom.Data.Physical.V1.TaperFlangeISectionProfile();
          }
          TaperFlangeISection.MergeFrom(other.TaperFlangeISection);
          break;
        case DefinitionOneofCase.Tapered:
          if (Tapered == null) {
            Tapered = new global::Thirdparty.Bhom.Data.Physical.V1.TaperedProfile();
          }
          Tapered.MergeFrom(other.Tapered);
          break;
        case DefinitionOneofCase.Tube:
          if (Tube == null) {
            Tube = new global::Thirdparty.Bhom.Data.Physical.V1.TubeProfile();
          }
          Tube.MergeFrom(other.Tube);
          break;
        case DefinitionOneofCase.VoidedISection:
          if (VoidedISection == null) {
            VoidedISection = new global::Thirdparty.Bhom.Data.Physical.V1.VoidedISectionProfile();
          }
          VoidedISection.MergeFrom(other.VoidedISection);
          break;
        case DefinitionOneofCase.ZSection:
          if (ZSection == null) {
            ZSection = new global::Thirdparty.Bhom.Data.Physical.V1.ZSectionProfile();
          }
          ZSection.MergeFrom(other.ZSection);
          break;
      }

      // The static MergeFrom copes with null on either side and creates a set only when other
      // actually carries unknown fields.
      _unknownFields = pb::UnknownFieldSet.MergeFrom(_unknownFields, other._unknownFields);
    }

    /// <summary>
    /// Reads a serialized Profile from the stream and merges it into this instance. Fields already
    /// set are kept unless the input overwrites them, and ReadRawMessage routes into
    /// InternalMergeFrom.
    /// </summary>
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public void MergeFrom(pb::CodedInputStream input) {
      input.ReadRawMessage(this);
    }

    /// <summary>
    /// Parses tags until the input ends or an end-group tag appears, switching on each full tag
    /// value. A known field that arrives with an unexpected wire type therefore falls to default
    /// and is kept as unknown instead of being misread.
    /// </summary>
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    void pb::IBufferMessage.InternalMergeFrom(ref pb::ParseContext input) {
      uint tag;
      // ReadTag returns 0 at the end of input, which ends the loop. Repeated occurrences of a
      // field are handled in arrival order, so a later scalar value overwrites an earlier one.
      while ((tag = input.ReadTag()) != 0) {
      // Wire type 4 marks a group end. Returning here hands control back to an enclosing reader
      // when this message is being read inside a group.
      if((tag & 7) == 4) {
        // Abort on any end group tag.
        return;
      }
      switch(tag) {
          // Any tag not listed below, including a known field number with the wrong wire type, is
          // stored in _unknownFields so it is written back out on re-serialization.
          default:
            _unknownFields = pb::UnknownFieldSet.MergeFieldFrom(_unknownFields, ref input);
            break;
          case 8: {
            // The cast accepts any integer, so enum values with no named member are kept as plain
            // numbers.
            Shape = (global::Thirdparty.Bhom.Data.Physical.V1.ShapeType) input.ReadEnum();
            break;
          }
          case 18: {
            // Each entry is appended. A stream that carries edges twice, or a merge into a profile
            // that already has edges, ends up with all of them.
            edges_.AddEntriesFrom(ref input, _repeated_edges_codec);
            break;
          }
          case 26: {
            // When name appears more than once in the input, the later value wins.
            Name = input.ReadString();
            break;
          }
          case 82: {
            // The member is built in a fresh object. If Angle is already active, its current
            // contents are merged in first, so a repeated field 10 in the stream merges with the
            // earlier one instead of replacing it.
            global::Thirdparty.Bhom.Data.Physical.V1.AngleProfile subBuilder = new global::Thirdparty.Bhom.Data.Physical.V1.AngleProfile();
            if (definitionCase_ == DefinitionOneofCase.Angle) {
              subBuilder.MergeFrom(Angle);
            }
            input.ReadMessage(subBuilder);
            // Assigning through the property sets the case, so an Angle read after, say, a Box
            // replaces the Box entirely.
            Angle = subBuilder;
            break;
          }
          case 90: {
            global::Thirdparty.Bhom.Data.Physical.V1.BoxProfile subBuilder = new global::Thirdparty.Bhom.Data.Physical.V1.BoxProfile();
            if (definitionCase_ == DefinitionOneofCase.Box) {
              subBuilder.MergeFrom(Box);
            }
            input.ReadMessage(subBuilder);
            Box = subBuilder;
            break;
          }
          case 98: {
            global::Thirdparty.Bhom.Data.Physical.V1.ChannelProfile subBuilder = new global::Thirdparty.Bhom.Data.Physical.V1.ChannelProfile();
            if (definitionCase_ == DefinitionOneofCase.Channel) {
              subBuilder.MergeFrom(Channel);
            }
            input.ReadMessage(subBuilder);
            Channel = subBuilder;
            break;
          }
          case 106: {
            global::Thirdparty.Bhom.Data.Physical.V1.CircleProfile subBuilder = new global::Thirdparty.Bhom.Data.Physical.V1.CircleProfile();
            if (definitionCase_ == DefinitionOneofCase.Circle) {
              subBuilder.MergeFrom(Circle);
            }
            input.ReadMessage(subBuilder);
            Circle = subBuilder;
            break;
          }
          case 114: {
            global::Thirdparty.Bhom.Data.Physical.V1.FabricatedBoxProfile subBuilder = new global::Thirdparty.Bhom.Data.Physical.V1.FabricatedBoxProfile();
            if (definitionCase_ == DefinitionOneofCase.FabricatedBox) {
              subBuilder.MergeFrom(FabricatedBox);
            }
            input.ReadMessage(subBuilder);
            FabricatedBox = subBuilder;
            break;
          }
          case 122: {
            global::Thirdparty.Bhom.Data.Physical.V1.FabricatedISectionProfile subBuilder = new global::Thirdparty.Bhom.Data.Physical.V1.FabricatedISectionProfile();
            if (definitionCase_ == DefinitionOneofCase.FabricatedISection) {
              subBuilder.MergeFrom(FabricatedISection);
            }
            input.ReadMessage(subBuilder);
            FabricatedISection = subBuilder;
            break;
          }
          // ReadTag returns the decoded tag value, so field 16 appears here as 130 even though its
          // tag took two bytes on the wire.
          case 130: {
            global::Thirdparty.Bhom.Data.Physical.V1.GeneralisedFabricatedBoxProfile subBuilder = new global::Thirdparty.Bhom.Data.Physical.V1.GeneralisedFabricatedBoxProfile();
            if (definitionCase_ == DefinitionOneofCase.GeneralisedFabricatedBox) {
              subBuilder.MergeFrom(GeneralisedFabricatedBox);
            }
            input.ReadMessage(subBuilder);
            GeneralisedFabricatedBox = subBuilder;
            break;
          }
          case 138: {
            global::Thirdparty.Bhom.Data.Physical.V1.GeneralisedTSectionProfile subBuilder = new global::Thirdparty.Bhom.Data.Physical.V1.GeneralisedTSectionProfile();
            if (definitionCase_ == DefinitionOneofCase.GeneralisedTSection) {
              subBuilder.MergeFrom(GeneralisedTSection);
            }
            input.ReadMessage(subBuilder);
            GeneralisedTSection = subBuilder;
            break;
          }
          case 146: {
            global::Thirdparty.Bhom.Data.Physical.V1.ISectionProfile subBuilder = new global::Thirdparty.Bhom.Data.Physical.V1.ISectionProfile();
            if (definitionCase_ == DefinitionOneofCase.ISection) {
              subBuilder.MergeFrom(ISection);
            }
            input.ReadMessage(subBuilder);
            ISection = subBuilder;
            break;
          }
          case 154: {
            global::Thirdparty.Bhom.Data.Physical.V1.KiteProfile subBuilder = new global::Thirdparty.Bhom.Data.Physical.V1.KiteProfile();
            if (definitionCase_ == DefinitionOneofCase.Kite) {
              subBuilder.MergeFrom(Kite);
            }
            input.ReadMessage(subBuilder);
            Kite = subBuilder;
            break;
          }
          case 162: {
            global::Thirdparty.Bhom.Data.Physical.V1.RectangleProfile subBuilder = new global::Thirdparty.Bhom.Data.Physical.V1.RectangleProfile();
            if (definitionCase_ == DefinitionOneofCase.Rectangle) {
              subBuilder.MergeFrom(Rectangle);
            }
            input.ReadMessage(subBuilder);
            Rectangle = subBuilder;
            break;
          }
          case 170: {
            global::Thirdparty.Bhom.Data.Physical.V1.TSectionProfile subBuilder = new global::Thirdparty.Bhom.Data.Physical.V1.TSectionProfile();
            if (definitionCase_ == DefinitionOneofCase.TSection) {
              subBuilder.MergeFrom(TSection);
            }
            input.ReadMessage(subBuilder);
            TSection = subBuilder;
            break;
          }
          case 178: {
            global::Thirdparty.Bhom.Data.Physical.V1.TaperFlangeChannelProfile subBuilder = new global::Thirdparty.Bhom.Data.Physical.V1.TaperFlangeChannelProfile();
            if (definitionCase_ == DefinitionOneofCase.TaperFlangeChannel) {
              subBuilder.MergeFrom(TaperFlangeChannel);
            }
            input.ReadMessage(subBuilder);
            TaperFlangeChannel = subBuilder;
            break;
          }
          case 186: {
            global::Thirdparty.Bhom.Data.Physical.V1.TaperFlangeISectionProfile subBuilder = new global::Thirdparty.Bhom.Data.Physical.V1.TaperFlangeISectionProfile();
            if (definitionCase_ == DefinitionOneofCase.TaperFlangeISection) {
              subBuilder.MergeFrom(TaperFlangeISection);
            }
            input.ReadMessage(subBuilder);
            TaperFlangeISection = subBuilder;
            break;
          }
          case 194: {
            global::Thirdparty.Bhom.Data.Physical.V1.TaperedProfile subBuilder = new global::Thirdparty.Bhom.Data.Physical.V1.TaperedProfile();
            if (definitionCase_ == DefinitionOneofCase.Tapered) {
              subBuilder.MergeFrom(Tapered);
            }
            input.ReadMessage(subBuilder);
            Tapered = subBuilder;
            break;
          }
          case 202: {
            global::Thirdparty.Bhom.Data.Physical.V1.TubeProfile subBuilder = new global::Thirdparty.Bhom.Data.Physical.V1.TubeProfile();
            if (definitionCase_ == DefinitionOneofCase.Tube) {
              subBuilder.MergeFrom(Tube);
            }
            input.ReadMessage(subBuilder);
            Tube = subBuilder;
            break;
          }
          case 210: {
            global::Thirdparty.Bhom.Data.Physical.V1.VoidedISectionProfile subBuilder = new global::Thirdparty.Bhom.Data.Physical.V1.VoidedISectionProfile();
            if (definitionCase_ == DefinitionOneofCase.VoidedISection) {
              subBuilder.MergeFrom(VoidedISection);
            }
            input.ReadMessage(subBuilder);
            VoidedISection = subBuilder;
            break;
          }
          case 218: {
            // Last oneof member, field 27, with the decoded tag (27 << 3) | 2 = 218. It follows
            // the same merge-then-assign pattern as the members above.
            global::Thirdparty.Bhom.Data.Physical.V1.ZSectionProfile subBuilder = new global::Thirdparty.Bhom.Data.Physical.V1.ZSectionProfile();
            if (definitionCase_ == DefinitionOneofCase.ZSection) {
              subBuilder.MergeFrom(ZSection);
            }
            input.ReadMessage(subBuilder);
            ZSection = subBuilder;
            break;
          }
        }
      }
    }

  }
  #endregion
}

#endregion Designer generated code
