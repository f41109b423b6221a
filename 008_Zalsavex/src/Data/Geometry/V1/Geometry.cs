/*
 * Defines two protobuf message classes for geometry data. CoordinateSystem3 holds an origin point
 * and two unit-vector axes as optional sub-messages. Domain is an interval whose start and end are
 * each a oneof between a finite double and an Empty marker for an infinite bound. Each class
 * writes itself through InternalWriteTo, sizes itself with CalculateSize and parses through
 * InternalMergeFrom, which dispatches on wire tags. Unrecognized tags are kept in _unknownFields,
 * so they survive a parse and re-serialize round trip. Copy constructors deep-copy the active
 * data, MergeFrom(other) overlays whatever the other message has set, and each Descriptor is
 * looked up by index in the reflection class's message list.
 */
using pb = global::Google.Protobuf;
using pbc = global::Google.Protobuf.Collections;
using pbr = global::Google.Protobuf.Reflection;

namespace Zalsavex.Data.Geometry.V1
{
    /// <summary>
    /// A frame in 3D given by an origin and an x and z axis; each of the three fields is a
    /// sub-message that stays null until it is assigned, parsed or merged in.
    /// </summary>
    [global::System.Diagnostics.DebuggerDisplayAttribute("{ToString(),nq}")]
    public sealed class CoordinateSystem3 : pb::IMessage<CoordinateSystem3>
    , pb::IDeepCloneable<CoordinateSystem3>
    , pb::IBufferMessage
    {
    /// <summary>
    /// Shared parser; its factory lambda gives each parse a fresh empty instance to merge bytes
    /// into.
    /// </summary>
    private static readonly pb::MessageParser<CoordinateSystem3> _parser = new pb::MessageParser<CoordinateSystem3>(() => new CoordinateSystem3());
    /// <summary>
    /// Wire fields whose tags this class does not recognize; null until the first such field
    /// arrives, and written back after the known fields.
    /// </summary>
    private pb::UnknownFieldSet _unknownFields;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public static pb::MessageParser<CoordinateSystem3> Parser { get { return _parser; } }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public static pbr::MessageDescriptor Descriptor {
    // Index 7 is this type's position in the generated file descriptor's list of message types.
    get { return global::Zalsavex.Data.Geometry.V1.GeometryReflection.Descriptor.MessageTypes[7]; }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    pbr::MessageDescriptor pb::IMessage.Descriptor {
    get { return Descriptor; }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public CoordinateSystem3() {
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public CoordinateSystem3(CoordinateSystem3 other) : this() {
    // Deep copy: each non-null sub-message is cloned, so edits to the copy never reach the source;
    // a null field stays null.
    origin_ = other.origin_ != null ? other.origin_.Clone() : null;
    xAxis_ = other.xAxis_ != null ? other.xAxis_.Clone() : null;
    zAxis_ = other.zAxis_ != null ? other.zAxis_.Clone() : null;
    // Unknown fields are cloned too, so the copy re-serializes bytes it did not understand.
    _unknownFields = pb::UnknownFieldSet.Clone(other._unknownFields);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public CoordinateSystem3 Clone() {
    return new CoordinateSystem3(this);
    }

    /// <summary>Field number for the "origin" field.</summary>
    public const int OriginFieldNumber = 1;
    private global::Zalsavex.Data.Geometry.V1.Point3 origin_;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public global::Zalsavex.Data.Geometry.V1.Point3 Origin {
    get { return origin_; }
    set {
    // Stores the reference as given, with no copy; null is allowed and means the field is omitted
    // on write.
    origin_ = value;
    }
    }

    /// <summary>Field number for the "x_axis" field.</summary>
    public const int XAxisFieldNumber = 2;
    private global::Zalsavex.Data.Geometry.V1.UnitVector3 xAxis_;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public global::Zalsavex.Data.Geometry.V1.UnitVector3 XAxis {
    get { return xAxis_; }
    set {
    xAxis_ = value;
    }
    }

    /// <summary>Field number for the "z_axis" field.</summary>
    public const int ZAxisFieldNumber = 3;
    private global::Zalsavex.Data.Geometry.V1.UnitVector3 zAxis_;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public global::Zalsavex.Data.Geometry.V1.UnitVector3 ZAxis {
    get { return zAxis_; }
    set {
    zAxis_ = value;
    }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public override bool Equals(object other) {
    return Equals(other as CoordinateSystem3);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public bool Equals(CoordinateSystem3 other) {
    if (ReferenceEquals(other, null)) {
      return false;
    }
    if (ReferenceEquals(other, this)) {
      return true;
    }
    // object.Equals treats two nulls as equal and null against a set message as unequal, then
    // defers to the sub-message's own Equals.
    if (!object.Equals(Origin, other.Origin)) return false;
    if (!object.Equals(XAxis, other.XAxis)) return false;
    if (!object.Equals(ZAxis, other.ZAxis)) return false;
    // Unknown fields take part in equality, so two messages with the same known fields but
    // different unrecognized bytes are unequal.
    return Equals(_unknownFields, other._unknownFields);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public override int GetHashCode() {
    // Starts at 1 and XORs in each set field's hash; unset fields add nothing, matching Equals
    // treating them as null.
    int hash = 1;
    if (origin_ != null) hash ^= Origin.GetHashCode();
    if (xAxis_ != null) hash ^= XAxis.GetHashCode();
    if (zAxis_ != null) hash ^= ZAxis.GetHashCode();
    if (_unknownFields != null) {
      hash ^= _unknownFields.GetHashCode();
    }
    return hash;
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public override string ToString() {
    return pb::JsonFormatter.ToDiagnosticString(this);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public void WriteTo(pb::CodedOutputStream output) {
    // WriteRawMessage routes into InternalWriteTo below through the IBufferMessage interface.
    output.WriteRawMessage(this);
    }
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    void pb::IBufferMessage.InternalWriteTo(ref pb::WriteContext output) {
    if (origin_ != null) {
      // Tag 10 is field 1 with wire type 2 (length-delimited): (1 << 3) | 2 = 10; WriteMessage
      // then emits the length prefix and the nested body.
      output.WriteRawTag(10);
      output.WriteMessage(Origin);
    }
    if (xAxis_ != null) {
      // Tag 18 = (2 << 3) | 2, field 2 as a length-delimited message.
      output.WriteRawTag(18);
      output.WriteMessage(XAxis);
    }
    if (zAxis_ != null) {
      // Tag 26 = (3 << 3) | 2, field 3 as a length-delimited message.
      output.WriteRawTag(26);
      output.WriteMessage(ZAxis);
    }
    if (_unknownFields != null) {
      // Unknown fields go last, so a round trip keeps their bytes though not necessarily their
      // original position among known fields.
      _unknownFields.WriteTo(ref output);
    }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public int CalculateSize() {
    int size = 0;
    if (origin_ != null) {
      // One byte for the tag, since field numbers up to 15 fit in a single tag byte, plus
      // ComputeMessageSize, which counts both the length prefix and the nested body.
      size += 1 + pb::CodedOutputStream.ComputeMessageSize(Origin);
    }
    if (xAxis_ != null) {
      size += 1 + pb::CodedOutputStream.ComputeMessageSize(XAxis);
    }
    if (zAxis_ != null) {
      size += 1 + pb::CodedOutputStream.ComputeMessageSize(ZAxis);
    }
    if (_unknownFields != null) {
      size += _unknownFields.CalculateSize();
    }
    return size;
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public void MergeFrom(CoordinateSystem3 other) {
    // A null source is a no-op rather than an error.
    if (other == null) {
      return;
    }
    if (other.origin_ != null) {
      // Sub-messages are merged field by field, not replaced: an existing origin keeps its values
      // and takes whatever the other origin has set; a missing one is first created empty.
      if (origin_ == null) {
        Origin = new global::Zalsavex.Data.Geometry.V1.Point3();
      }
      Origin.MergeFrom(other.Origin);
    }
    if (other.xAxis_ != null) {
      if (xAxis_ == null) {
        XAxis = new global::Zalsavex.Data.Geometry.V1.UnitVector3();
      }
      XAxis.MergeFrom(other.XAxis);
    }
    if (other.zAxis_ != null) {
      if (zAxis_ == null) {
        ZAxis = new global::Zalsavex.Data.Geometry.V1.UnitVector3();
      }
      ZAxis.MergeFrom(other.ZAxis);
    }
    // Combines the unknown fields of both messages.
    _unknownFields = pb::UnknownFieldSet.MergeFrom(_unknownFields, other._unknownFields);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public void MergeFrom(pb::CodedInputStream input) {
    // ReadRawMessage drives InternalMergeFrom below.
    input.ReadRawMessage(this);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    void pb::IBufferMessage.InternalMergeFrom(ref pb::ParseContext input) {
    uint tag;
    // ReadTag yields 0 at the end of the input or of the enclosing length-limited message, which
    // ends the loop.
    while ((tag = input.ReadTag()) != 0) {
    // The low three bits of a tag are the wire type; 4 is end-group, closing a group this message
    // was read inside, so parsing of this message stops here.
    if ((tag & 7) == 4) {
      // Abort on any end group tag.
      return;
    }
    switch(tag) {
      default:
        // Any unlisted tag is kept, not rejected; for example field 1 sent as a varint has tag (1
        // << 3) | 0 = 8, not 10, and lands here.
        _unknownFields = pb::UnknownFieldSet.MergeFieldFrom(_unknownFields, ref input);
        break;
      case 10: {
        // A repeated occurrence of the same field merges into the existing sub-message rather than
        // replacing it.
        if (origin_ == null) {
          Origin = new global::Zalsavex.Data.Geometry.V1.Point3();
        }
        input.ReadMessage(Origin);
        break;
      }
      case 18: {
        if (xAxis_ == null) {
          XAxis = new global::Zalsavex.Data.Geometry.V1.UnitVector3();
        }
        input.ReadMessage(XAxis);
        break;
      }
      case 26: {
        if (zAxis_ == null) {
          ZAxis = new global::Zalsavex.Data.Geometry.V1.UnitVector3();
        }
        input.ReadMessage(ZAxis);
        break;
      }
    }
    }
    }
    }
}
namespace Zalsavex.Data.Geometry.V1
{
    /// <summary>
    /// An interval over doubles whose two ends are oneofs: start_bound is a finite Start or a
    /// NegativeInfinity marker, end_bound a finite End or a PositiveInfinity marker, and either may
    /// be unset (None).
    /// </summary>
    [global::System.Diagnostics.DebuggerDisplayAttribute("{ToString(),nq}")]
    public sealed class Domain : pb::IMessage<Domain>
    , pb::IDeepCloneable<Domain>
    , pb::IBufferMessage
    {
    private static readonly pb::MessageParser<Domain> _parser = new pb::MessageParser<Domain>(() => new Domain());
    private pb::UnknownFieldSet _unknownFields;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public static pb::MessageParser<Domain> Parser { get { return _parser; } }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public static pbr::MessageDescriptor Descriptor {
    // Index 8 is this type's position in the file descriptor's message type list.
    get { return global::Zalsavex.Data.Geometry.V1.GeometryReflection.Descriptor.MessageTypes[8]; }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    pbr::MessageDescriptor pb::IMessage.Descriptor {
    get { return Descriptor; }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public Domain() {
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public Domain(Domain other) : this() {
    // Copies only the active case of each oneof: a double by value, an Empty marker by Clone.
    switch (other.StartBoundCase) {
      case StartBoundOneofCase.Start:
        Start = other.Start;
        break;
      case StartBoundOneofCase.NegativeInfinity:
        NegativeInfinity = other.NegativeInfinity.Clone();
        break;
    }

    switch (other.EndBoundCase) {
      case EndBoundOneofCase.End:
        End = other.End;
        break;
      case EndBoundOneofCase.PositiveInfinity:
        PositiveInfinity = other.PositiveInfinity.Clone();
        break;
    }

    _unknownFields = pb::UnknownFieldSet.Clone(other._unknownFields);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public Domain Clone() {
    return new Domain(this);
    }

    /// <summary>Field number for the "start" field.</summary>
    public const int StartFieldNumber = 1;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public double Start {
    // Yields 0 when the oneof holds anything else, so 0 alone cannot tell a start of 0 from no
    // start; check HasStart or StartBoundCase.
    get { return HasStart ? (double) startBound_ : 0D; }
    set {
      // Any assigned value, including 0 or NaN, makes Start the active case and discards a
      // NegativeInfinity marker held in the shared slot.
      startBound_ = value;
      startBoundCase_ = StartBoundOneofCase.Start;
    }
    }
    /// <summary>Gets whether the "start" field is set</summary>
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public bool HasStart {
      get { return startBoundCase_ == StartBoundOneofCase.Start; }
    }
    /// <summary>Clears the value of the oneof if it's currently set to "start"</summary>
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public void ClearStart() {
      // Clears only when Start is the active case; a NegativeInfinity bound survives ClearStart.
      if (HasStart) {
        ClearStartBound();
      }
    }

    /// <summary>Field number for the "negative_infinity" field.</summary>
    public const int NegativeInfinityFieldNumber = 2;
    /// <summary>
    /// Neg and pos infinity are marked by the empty message.
    /// </summary>
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public global::Google.Protobuf.WellKnownTypes.Empty NegativeInfinity {
    // Null unless the start oneof is in the NegativeInfinity case.
    get { return startBoundCase_ ==  StartBoundOneofCase.NegativeInfinity ? (global::Google.Protobuf.WellKnownTypes.Empty) startBound_ : null; }
    set {
      startBound_ = value;
      // Assigning null clears the whole start oneof to None; a non-null Empty replaces any Start
      // value.
      startBoundCase_ = value == null ? StartBoundOneofCase.None : StartBoundOneofCase.NegativeInfinity;
    }
    }

    /// <summary>Field number for the "end" field.</summary>
    public const int EndFieldNumber = 3;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public double End {
    // Yields 0 unless End is the active case, with the same ambiguity as Start.
    get { return HasEnd ? (double) endBound_ : 0D; }
    set {
      endBound_ = value;
      // Makes End the active case, dropping a PositiveInfinity marker.
      endBoundCase_ = EndBoundOneofCase.End;
    }
    }
    /// <summary>Gets whether the "end" field is set</summary>
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public bool HasEnd {
      get { return endBoundCase_ == EndBoundOneofCase.End; }
    }
    /// <summary>Clears the value of the oneof if it's currently set to "end"</summary>
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public void ClearEnd() {
      // Clears only when End is active; a PositiveInfinity bound is left in place.
      if (HasEnd) {
        ClearEndBound();
      }
    }

    /// <summary>Field number for the "positive_infinity" field.</summary>
    public const int PositiveInfinityFieldNumber = 4;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public global::Google.Protobuf.WellKnownTypes.Empty PositiveInfinity {
    get { return endBoundCase_ ==  EndBoundOneofCase.PositiveInfinity ? (global::Google.Protobuf.WellKnownTypes.Empty) endBound_ : null; }
    set {
      endBound_ = value;
      // Null clears the end oneof to None; a non-null Empty replaces any End value.
      endBoundCase_ = value == null ? EndBoundOneofCase.None : EndBoundOneofCase.PositiveInfinity;
    }
    }

    /// <summary>
    /// One slot for both start cases: a boxed double when the case is Start, an Empty when
    /// NegativeInfinity, null when None; startBoundCase_ tells which cast in the getters is valid.
    /// </summary>
    private object startBound_;
    /// <summary>Enum of possible cases for the "start_bound" oneof.</summary>
    public enum StartBoundOneofCase {
      /// <summary>
      /// Values other than None equal the field numbers, 1 and 2.
      /// </summary>
      None = 0,
      Start = 1,
      NegativeInfinity = 2,
    }
    private StartBoundOneofCase startBoundCase_ = StartBoundOneofCase.None;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public StartBoundOneofCase StartBoundCase {
    get { return startBoundCase_; }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public void ClearStartBound() {
    // Resets the case and the slot together, so getters and writers see no start bound.
    startBoundCase_ = StartBoundOneofCase.None;
    startBound_ = null;
    }

    private object endBound_;
    /// <summary>Enum of possible cases for the "end_bound" oneof.</summary>
    public enum EndBoundOneofCase {
      None = 0,
      /// <summary>
      /// End and PositiveInfinity carry their field numbers, 3 and 4.
      /// </summary>
      End = 3,
      PositiveInfinity = 4,
    }
    private EndBoundOneofCase endBoundCase_ = EndBoundOneofCase.None;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public EndBoundOneofCase EndBoundCase {
    get { return endBoundCase_; }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public void ClearEndBound() {
    endBoundCase_ = EndBoundOneofCase.None;
    endBound_ = null;
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public override bool Equals(object other) {
    return Equals(other as Domain);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public bool Equals(Domain other) {
    if (ReferenceEquals(other, null)) {
      return false;
    }
    if (ReferenceEquals(other, this)) {
      return true;
    }
    // Bitwise double comparison: a NaN equals a NaN with the same bits, while 0.0 and -0.0 differ.
    // An unset Start reads as 0, so the case checks below separate unset from an explicit 0.
    if (!pbc::ProtobufEqualityComparers.BitwiseDoubleEqualityComparer.Equals(Start, other.Start)) return false;
    if (!object.Equals(NegativeInfinity, other.NegativeInfinity)) return false;
    if (!pbc::ProtobufEqualityComparers.BitwiseDoubleEqualityComparer.Equals(End, other.End)) return false;
    if (!object.Equals(PositiveInfinity, other.PositiveInfinity)) return false;
    // For example, Start = 0 against no start passes the Start check (0 vs 0) and the
    // NegativeInfinity check (null vs null); only this comparison, Start vs None, tells them
    // apart.
    if (StartBoundCase != other.StartBoundCase) return false;
    if (EndBoundCase != other.EndBoundCase) return false;
    return Equals(_unknownFields, other._unknownFields);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public override int GetHashCode() {
    int hash = 1;
    // Only the active case of each oneof is hashed.
    if (HasStart) hash ^= pbc::ProtobufEqualityComparers.BitwiseDoubleEqualityComparer.GetHashCode(Start);
    if (startBoundCase_ == StartBoundOneofCase.NegativeInfinity) hash ^= NegativeInfinity.GetHashCode();
    if (HasEnd) hash ^= pbc::ProtobufEqualityComparers.BitwiseDoubleEqualityComparer.GetHashCode(End);
    if (endBoundCase_ == EndBoundOneofCase.PositiveInfinity) hash ^= PositiveInfinity.GetHashCode();
    // Case values are mixed in; start case Start (1) and end case PositiveInfinity (4) add 1 ^ 4 =
    // 5.
    hash ^= (int) startBoundCase_;
    hash ^= (int) endBoundCase_;
    if (_unknownFields != null) {
      hash ^= _unknownFields.GetHashCode();
    }
    return hash;
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public override string ToString() {
    return pb::JsonFormatter.ToDiagnosticString(this);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public void WriteTo(pb::CodedOutputStream output) {
    output.WriteRawMessage(this);
    }
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    void pb::IBufferMessage.InternalWriteTo(ref pb::WriteContext output) {
    if (HasStart) {
      // Tag 9 = (1 << 3) | 1, field 1 with wire type 1 (fixed 64-bit); WriteDouble emits the value
      // as 8 little-endian bytes.
      output.WriteRawTag(9);
      output.WriteDouble(Start);
    }
    if (startBoundCase_ == StartBoundOneofCase.NegativeInfinity) {
      // Tag 18 = (2 << 3) | 2; the Empty marker goes out as a length prefix followed by its body.
      output.WriteRawTag(18);
      output.WriteMessage(NegativeInfinity);
    }
    if (HasEnd) {
      // Tag 25 = (3 << 3) | 1, field 3 as a fixed 64-bit double.
      output.WriteRawTag(25);
      output.WriteDouble(End);
    }
    if (endBoundCase_ == EndBoundOneofCase.PositiveInfinity) {
      // Tag 34 = (4 << 3) | 2, field 4 as a length-delimited message.
      output.WriteRawTag(34);
      output.WriteMessage(PositiveInfinity);
    }
    if (_unknownFields != null) {
      _unknownFields.WriteTo(ref output);
    }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public int CalculateSize() {
    int size = 0;
    if (HasStart) {
      // One tag byte plus the 8 bytes of a fixed 64-bit double.
      size += 1 + 8;
    }
    if (startBoundCase_ == StartBoundOneofCase.NegativeInfinity) {
      // For an Empty with no unknown fields, ComputeMessageSize counts only a one-byte length of
      // 0, so the field takes 1 + 1 = 2 bytes.
      size += 1 + pb::CodedOutputStream.ComputeMessageSize(NegativeInfinity);
    }
    if (HasEnd) {
      size += 1 + 8;
    }
    if (endBoundCase_ == EndBoundOneofCase.PositiveInfinity) {
      size += 1 + pb::CodedOutputStream.ComputeMessageSize(PositiveInfinity);
    }
    if (_unknownFields != null) {
      size += _unknownFields.CalculateSize();
    }
    return size;
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public void MergeFrom(Domain other) {
    if (other == null) {
      return;
    }
    // The active case of other overwrites the matching oneof here, so a Start replaces a
    // NegativeInfinity and the reverse; when other's case is None, this bound is left unchanged.
    switch (other.StartBoundCase) {
      case StartBoundOneofCase.Start:
        Start = other.Start;
        break;
      case StartBoundOneofCase.NegativeInfinity:
        // The getter gives null unless this already holds NegativeInfinity, so a fresh Empty is
        // set first, which also switches the case.
        if (NegativeInfinity == null) {
          NegativeInfinity = new global::Google.Protobuf.WellKnownTypes.Empty();
        }
        NegativeInfinity.MergeFrom(other.NegativeInfinity);
        break;
    }
    switch (other.EndBoundCase) {
      case EndBoundOneofCase.End:
        End = other.End;
        break;
      case EndBoundOneofCase.PositiveInfinity:
        // Same as the start side: a fresh Empty is set unless PositiveInfinity is already active,
        // replacing any End value.
        if (PositiveInfinity == null) {
          PositiveInfinity = new global::Google.Protobuf.WellKnownTypes.Empty();
        }
        PositiveInfinity.MergeFrom(other.PositiveInfinity);
        break;
    }
    _unknownFields = pb::UnknownFieldSet.MergeFrom(_unknownFields, other._unknownFields);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public void MergeFrom(pb::CodedInputStream input) {
    input.ReadRawMessage(this);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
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
      case 9: {
        // Reading a start double switches the oneof to Start; if the input holds both tags 9 and
        // 18, the later one wins.
        Start = input.ReadDouble();
        break;
      }
      case 18: {
        // Builds into a new Empty, first merging the current marker if the oneof already holds
        // one, then assigns through the setter so the case becomes NegativeInfinity.
        global::Google.Protobuf.WellKnownTypes.Empty subBuilder = new global::Google.Protobuf.WellKnownTypes.Empty();
        if (startBoundCase_ == StartBoundOneofCase.NegativeInfinity) {
          subBuilder.MergeFrom(NegativeInfinity);
        }
        input.ReadMessage(subBuilder);
        NegativeInfinity = subBuilder;
        break;
      }
      case 25: {
        // Reading an end double switches the end oneof to End, replacing a PositiveInfinity read
        // earlier.
        End = input.ReadDouble();
        break;
      }
      case 34: {
        // Same pattern as tag 18: merge any existing marker into a new Empty, read into it, then
        // assign so the case becomes PositiveInfinity.
        global::Google.Protobuf.WellKnownTypes.Empty subBuilder = new global::Google.Protobuf.WellKnownTypes.Empty();
        if (endBoundCase_ == EndBoundOneofCase.PositiveInfinity) {
          subBuilder.MergeFrom(PositiveInfinity);
        }
        input.ReadMessage(subBuilder);
        PositiveInfinity = subBuilder;
        break;
      }
    }
    }
    }

  }
}
