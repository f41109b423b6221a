/*
 * Defines two Protocol Buffers message classes. Each carries a fixed set of double measurements
 * and one boolean flag, and reads and writes the binary wire format itself. WriteTo and
 * MergeFrom(CodedInputStream) hand the stream to the library, which calls back into
 * InternalWriteTo and InternalMergeFrom on the same instance. Fields holding zero or false are
 * never written, so after a round trip they cannot be told apart from fields that were never set.
 * Tags the class does not recognise are kept in an unknown-field set and written back out, so they
 * survive a parse-and-reserialize.
 */
using pb = global::Google.Protobuf;
using pbc = global::Google.Protobuf.Collections;
using pbr = global::Google.Protobuf.Reflection;

namespace Thirdparty.Bhom.Data.Physical.V1 {
  /// <summary>
  /// Message with six double fields numbered 1 to 6 and a bool at field 7. The DebuggerDisplay
  /// attribute makes the debugger show the JSON text that ToString returns.
  /// </summary>
  [global::System.Diagnostics.DebuggerDisplay("{ToString(),nq}")]
  public sealed class TSectionProfile : pb::IMessage<TSectionProfile>, pb::IBufferMessage {
    /// <summary>
    /// Shared parser whose factory builds an empty instance, which the library then fills through
    /// InternalMergeFrom.
    /// </summary>
    private static readonly pb::MessageParser<TSectionProfile> _parser = new pb::MessageParser<TSectionProfile>(() => new TSectionProfile());
    /// <summary>
    /// Stays null until an unrecognised tag is read or merged in, so every use below checks for
    /// null or passes it to a library helper that accepts null.
    /// </summary>
    private pb::UnknownFieldSet _unknownFields;
    public static pb::MessageParser<TSectionProfile> Parser { get { return _parser; } }

    public static pbr::MessageDescriptor Descriptor {
      // Index 16 must match this message's position in the file descriptor held by
      // PhysicalReflection. Otherwise reflection and JSON formatting would describe the wrong
      // field list.
      get { return global::Thirdparty.Bhom.Data.Physical.V1.PhysicalReflection.Descriptor.MessageTypes[16]; }
    }

    pbr::MessageDescriptor pb::IMessage.Descriptor {
      get { return Descriptor; }
    }

    public TSectionProfile() {
    }

    /// <summary>
    /// All known fields are value types, so plain assignment copies them. The unknown-field set is
    /// cloned so the copy and the source do not share one mutable set.
    /// </summary>
    public TSectionProfile(TSectionProfile other) : this() {
      height_ = other.height_;
      width_ = other.width_;
      webThickness_ = other.webThickness_;
      flangeThickness_ = other.flangeThickness_;
      rootRadius_ = other.rootRadius_;
      toeRadius_ = other.toeRadius_;
      mirrorAboutLocalY_ = other.mirrorAboutLocalY_;
      _unknownFields = pb::UnknownFieldSet.Clone(other._unknownFields);
    }

    public TSectionProfile Clone() {
      return new TSectionProfile(this);
    }

    /// <summary>
    /// Tags on the wire are (field number &lt;&lt; 3) | wire type. For Height, field 1 with wire
    /// type 1 (fixed 64-bit) gives the tag 9 used in the switch below.
    /// </summary>
    public const int HeightFieldNumber = 1;
    private double height_;
    /// <summary>
    /// The setter accepts any double, including negative, infinite or NaN values; nothing here
    /// checks ranges.
    /// </summary>
    public double Height {
      get { return height_; }
      set {
        height_ = value;
      }
    }

    public const int WidthFieldNumber = 2;
    private double width_;
    public double Width {
      get { return width_; }
      set {
        width_ = value;
      }
    }

    public const int WebThicknessFieldNumber = 3;
    private double webThickness_;
    public double WebThickness {
      get { return webThickness_; }
      set {
        webThickness_ = value;
      }
    }

    public const int FlangeThicknessFieldNumber = 4;
    private double flangeThickness_;
    public double FlangeThickness {
      get { return flangeThickness_; }
      set {
        flangeThickness_ = value;
      }
    }

    public const int RootRadiusFieldNumber = 5;
    private double rootRadius_;
    public double RootRadius {
      get { return rootRadius_; }
      set {
        rootRadius_ = value;
      }
    }

    public const int ToeRadiusFieldNumber = 6;
    private double toeRadius_;
    public double ToeRadius {
      get { return toeRadius_; }
      set {
        toeRadius_ = value;
      }
    }

    public const int MirrorAboutLocalYFieldNumber = 7;
    private bool mirrorAboutLocalY_;
    public bool MirrorAboutLocalY {
      get { return mirrorAboutLocalY_; }
      set {
        mirrorAboutLocalY_ = value;
      }
    }

    public override bool Equals(object other) {
      return Equals(other as TSectionProfile);
    }

    /// <summary>
    /// Doubles are compared by bit pattern rather than with ==. NaN therefore equals a NaN with the
    /// same bits, while 0.0 and -0.0 count as different.
    /// </summary>
    public bool Equals(TSectionProfile other) {
      if (ReferenceEquals(other, null)) {
        return false;
      }
      if (ReferenceEquals(other, this)) {
        return true;
      }
      if (!pbc::ProtobufEqualityComparers.BitwiseDoubleEqualityComparer.Equals(Height, other.Height)) return false;
      if (!pbc::ProtobufEqualityComparers.BitwiseDoubleEqualityComparer.Equals(Width, other.Width)) return false;
      if (!pbc::ProtobufEqualityComparers.BitwiseDoubleEqualityComparer.Equals(WebThickness, other.WebThickness)) return false;
      if (!pbc::ProtobufEqualityComparers.BitwiseDoubleEqualityComparer.Equals(FlangeThickness, other.FlangeThickness)) return false;
      if (!pbc::ProtobufEqualityComparers.BitwiseDoubleEqualityComparer.Equals(RootRadius, other.RootRadius)) return false;
      if (!pbc::ProtobufEqualityComparers.BitwiseDoubleEqualityComparer.Equals(ToeRadius, other.ToeRadius)) return false;
      if (MirrorAboutLocalY != other.MirrorAboutLocalY) return false;
      // Unknown fields take part in equality. Two null sets compare equal through object.Equals,
      // and a null set against a non-null one does not.
      return Equals(_unknownFields, other._unknownFields);
    }

    public override int GetHashCode() {
      // Starts at 1 and XORs in only fields that are not zero or false, so an instance with every
      // field at its default hashes to exactly 1.
      int hash = 1;
      if (Height != 0D) hash ^= pbc::ProtobufEqualityComparers.BitwiseDoubleEqualityComparer.GetHashCode(Height);
      if (Width != 0D) hash ^= pbc::ProtobufEqualityComparers.BitwiseDoubleEqualityComparer.GetHashCode(Width);
      if (WebThickness != 0D) hash ^= pbc::ProtobufEqualityComparers.BitwiseDoubleEqualityComparer.GetHashCode(WebThickness);
      if (FlangeThickness != 0D) hash ^= pbc::ProtobufEqualityComparers.BitwiseDoubleEqualityComparer.GetHashCode(FlangeThickness);
      if (RootRadius != 0D) hash ^= pbc::ProtobufEqualityComparers.BitwiseDoubleEqualityComparer.GetHashCode(RootRadius);
      if (ToeRadius != 0D) hash ^= pbc::ProtobufEqualityComparers.BitwiseDoubleEqualityComparer.GetHashCode(ToeRadius);
      if (MirrorAboutLocalY != false) hash ^= MirrorAboutLocalY.GetHashCode();
      if (_unknownFields != null) {
        hash ^= _unknownFields.GetHashCode();
      }
      return hash;
    }

    public override string ToString() {
      return pb::JsonFormatter.ToDiagnosticString(this);
    }

    public void WriteTo(pb::CodedOutputStream output) {
      // The library checks buffer space and then calls InternalWriteTo below with a write context.
      output.WriteRawMessage(this);
    }
    /// <summary>
    /// Writes fields in ascending field number, followed by any unknown fields. CalculateSize must
    /// count exactly the same fields, or the length prefix of an enclosing message will not match
    /// the bytes written.
    /// </summary>
    void pb::IBufferMessage.InternalWriteTo(ref pb::WriteContext output) {
      // -0.0 compares equal to 0D, so a negative zero is skipped like a positive one and reads
      // back as 0.0.
      if (Height != 0D) {
        output.WriteRawTag(9);
        output.WriteDouble(Height);
      }
      if (Width != 0D) {
        output.WriteRawTag(17);
        output.WriteDouble(Width);
      }
      if (WebThickness != 0D) {
        output.WriteRawTag(25);
        output.WriteDouble(WebThickness);
      }
      if (FlangeThickness != 0D) {
        output.WriteRawTag(33);
        output.WriteDouble(FlangeThickness);
      }
      if (RootRadius != 0D) {
        output.WriteRawTag(41);
        output.WriteDouble(RootRadius);
      }
      if (ToeRadius != 0D) {
        output.WriteRawTag(49);
        output.WriteDouble(ToeRadius);
      }
      if (MirrorAboutLocalY != false) {
        // Tag 56 is (7 << 3) | 0: field 7 encoded as a varint, which for a bool is a single byte.
        output.WriteRawTag(56);
        output.WriteBool(MirrorAboutLocalY);
      }
      if (_unknownFields != null) {
        _unknownFields.WriteTo(ref output);
      }
    }

    /// <summary>
    /// Each non-zero double costs one tag byte plus eight fixed bytes. The bool costs one tag byte
    /// plus one value byte. Every tag fits in one byte because all field numbers are below 16. For
    /// example, Height 200, Width 100 and MirrorAboutLocalY true give 9 + 9 + 2 = 20 bytes.
    /// </summary>
    public int CalculateSize() {
      int size = 0;
      if (Height != 0D) {
        size += 1 + 8;
      }
      if (Width != 0D) {
        size += 1 + 8;
      }
      if (WebThickness != 0D) {
        size += 1 + 8;
      }
      if (FlangeThickness != 0D) {
        size += 1 + 8;
      }
      if (RootRadius != 0D) {
        size += 1 + 8;
      }
      if (ToeRadius != 0D) {
        size += 1 + 8;
      }
      if (MirrorAboutLocalY != false) {
        size += 1 + 1;
      }
      if (_unknownFields != null) {
        size += _unknownFields.CalculateSize();
      }
      return size;
    }

    /// <summary>
    /// Copies only values that are non-zero or true, so merging can never reset a field to zero or
    /// false; assign the property directly for that. Unknown fields from other are added to this
    /// instance's set.
    /// </summary>
    public void MergeFrom(TSectionProfile other) {
      if (other == null) {
        return;
      }
      if (other.Height != 0D) {
        Height = other.Height;
      }
      if (other.Width != 0D) {
        Width = other.Width;
      }
      if (other.WebThickness != 0D) {
        WebThickness = other.WebThickness;
      }
      if (other.FlangeThickness != 0D) {
        FlangeThickness = other.FlangeThickness;
      }
      if (other.RootRadius != 0D) {
        RootRadius = other.RootRadius;
      }
      if (other.ToeRadius != 0D) {
        ToeRadius = other.ToeRadius;
      }
      if (other.MirrorAboutLocalY != false) {
        MirrorAboutLocalY = other.MirrorAboutLocalY;
      }
      _unknownFields = pb::UnknownFieldSet.MergeFrom(_unknownFields, other._unknownFields);
    }

    public void MergeFrom(pb::CodedInputStream input) {
      // The library sets up a parse context and calls InternalMergeFrom below. Values already set
      // are overwritten only by fields present in the input.
      input.ReadRawMessage(this);
    }
    /// <summary>
    /// Reads tags until 0, which marks the end of input. Wire type 4 is an end-group marker, so the
    /// method returns and lets the enclosing group parse continue. If a tag repeats, the last value
    /// read wins.
    /// </summary>
    void pb::IBufferMessage.InternalMergeFrom(ref pb::ParseContext input) {
      uint tag;
      while ((tag = input.ReadTag()) != 0) {
        if ((tag & 7) == 4) {
          return;
        }
        switch (tag) {
          // Unrecognised tags go here and are stored rather than dropped. So does a known field
          // number sent with another wire type, such as 8 (field 1 as a varint).
          default:
            _unknownFields = pb::UnknownFieldSet.MergeFieldFrom(_unknownFields, ref input);
            break;
          case 9: {
            Height = input.ReadDouble();
            break;
          }
          case 17: {
            Width = input.ReadDouble();
            break;
          }
          case 25: {
            WebThickness = input.ReadDouble();
            break;
          }
          case 33: {
            FlangeThickness = input.ReadDouble();
            break;
          }
          case 41: {
            RootRadius = input.ReadDouble();
            break;
          }
          case 49: {
            ToeRadius = input.ReadDouble();
            break;
          }
          case 56: {
            MirrorAboutLocalY = input.ReadBool();
            break;
          }
        }
      }
    }
  }

  /// <summary>
  /// Message with seven double fields numbered 1 to 7 and a bool at field 8. RootRadius and
  /// ToeRadius sit at field numbers 6 and 7 here but at 5 and 6 in TSectionProfile. Bytes written
  /// by one class therefore do not parse into the same properties of the other.
  /// </summary>
  [global::System.Diagnostics.DebuggerDisplay("{ToString(),nq}")]
  public sealed class TaperFlangeChannelProfile : pb::IMessage<TaperFlangeChannelProfile>, pb::IBufferMessage {
    /// <summary>
    /// Shared parser whose factory builds an empty instance for the library to fill.
    /// </summary>
    private static readonly pb::MessageParser<TaperFlangeChannelProfile> _parser = new pb::MessageParser<TaperFlangeChannelProfile>(() => new TaperFlangeChannelProfile());
    private pb::UnknownFieldSet _unknownFields;
    public static pb::MessageParser<TaperFlangeChannelProfile> Parser { get { return _parser; } }

    public static pbr::MessageDescriptor Descriptor {
      // Index 17 must match this message's position among the descriptor's message types, the one
      // after TSectionProfile's 16.
      get { return global::Thirdparty.Bhom.Data.Physical.V1.PhysicalReflection.Descriptor.MessageTypes[17]; }
    }

    pbr::MessageDescriptor pb::IMessage.Descriptor {
      get { return Descriptor; }
    }

    public TaperFlangeChannelProfile() {
    }

    /// <summary>
    /// Value fields are copied by assignment, and the unknown-field set is cloned so the two
    /// instances stay independent.
    /// </summary>
    public TaperFlangeChannelProfile(TaperFlangeChannelProfile other) : this() {
      height_ = other.height_;
      flangeWidth_ = other.flangeWidth_;
      webThickness_ = other.webThickness_;
      flangeThickness_ = other.flangeThickness_;
      flangeSlope_ = other.flangeSlope_;
      rootRadius_ = other.rootRadius_;
      toeRadius_ = other.toeRadius_;
      mirrorAboutLocalZ_ = other.mirrorAboutLocalZ_;
      _unknownFields = pb::UnknownFieldSet.Clone(other._unknownFields);
    }

    public TaperFlangeChannelProfile Clone() {
      return new TaperFlangeChannelProfile(this);
    }

    public const int HeightFieldNumber = 1;
    private double height_;
    public double Height {
      get { return height_; }
      set {
        height_ = value;
      }
    }

    public const int FlangeWidthFieldNumber = 2;
    private double flangeWidth_;
    public double FlangeWidth {
      get { return flangeWidth_; }
      set {
        flangeWidth_ = value;
      }
    }

    public const int WebThicknessFieldNumber = 3;
    private double webThickness_;
    public double WebThickness {
      get { return webThickness_; }
      set {
        webThickness_ = value;
      }
    }

    public const int FlangeThicknessFieldNumber = 4;
    private double flangeThickness_;
    public double FlangeThickness {
      get { return flangeThickness_; }
      set {
        flangeThickness_ = value;
      }
    }

    /// <summary>
    /// FlangeSlope is stored as an unchecked double at field 5, so its tag is (5 &lt;&lt; 3) | 1 =
    /// 41.
    /// </summary>
    public const int FlangeSlopeFieldNumber = 5;
    private double flangeSlope_;
    public double FlangeSlope {
      get { return flangeSlope_; }
      set {
        flangeSlope_ = value;
      }
    }

    public const int RootRadiusFieldNumber = 6;
    private double rootRadius_;
    public double RootRadius {
      get { return rootRadius_; }
      set {
        rootRadius_ = value;
      }
    }

    public const int ToeRadiusFieldNumber = 7;
    private double toeRadius_;
    public double ToeRadius {
      get { return toeRadius_; }
      set {
        toeRadius_ = value;
      }
    }

    public const int MirrorAboutLocalZFieldNumber = 8;
    private bool mirrorAboutLocalZ_;
    public bool MirrorAboutLocalZ {
      get { return mirrorAboutLocalZ_; }
      set {
        mirrorAboutLocalZ_ = value;
      }
    }

    public override bool Equals(object other) {
      return Equals(other as TaperFlangeChannelProfile);
    }

    /// <summary>
    /// Doubles are compared by bit pattern through the protobuf comparer, so NaN matches NaN and
    /// 0.0 differs from -0.0. Unknown fields must also match.
    /// </summary>
    public bool Equals(TaperFlangeChannelProfile other) {
      if (ReferenceEquals(other, null)) {
        return false;
      }
      if (ReferenceEquals(other, this)) {
        return true;
      }
      if (!pbc::ProtobufEqualityComparers.BitwiseDoubleEqualityComparer.Equals(Height, other.Height)) return false;
      if (!pbc::ProtobufEqualityComparers.BitwiseDoubleEqualityComparer.Equals(FlangeWidth, other.FlangeWidth)) return false;
      if (!pbc::ProtobufEqualityComparers.BitwiseDoubleEqualityComparer.Equals(WebThickness, other.WebThickness)) return false;
      if (!pbc::ProtobufEqualityComparers.BitwiseDoubleEqualityComparer.Equals(FlangeThickness, other.FlangeThickness)) return false;
      if (!pbc::ProtobufEqualityComparers.BitwiseDoubleEqualityComparer.Equals(FlangeSlope, other.FlangeSlope)) return false;
      if (!pbc::ProtobufEqualityComparers.BitwiseDoubleEqualityComparer.Equals(RootRadius, other.RootRadius)) return false;
      if (!pbc::ProtobufEqualityComparers.BitwiseDoubleEqualityComparer.Equals(ToeRadius, other.ToeRadius)) return false;
      if (MirrorAboutLocalZ != other.MirrorAboutLocalZ) return false;
      return Equals(_unknownFields, other._unknownFields);
    }

    /// <summary>
    /// XORs the hashes of non-default fields into a seed of 1, skipping zero doubles and a false
    /// flag in the same way serialization does.
    /// </summary>
    public override int GetHashCode() {
      int hash = 1;
      if (Height != 0D) hash ^= pbc::ProtobufEqualityComparers.BitwiseDoubleEqualityComparer.GetHashCode(Height);
      if (FlangeWidth != 0D) hash ^= pbc::ProtobufEqualityComparers.BitwiseDoubleEqualityComparer.GetHashCode(FlangeWidth);
      if (WebThickness != 0D) hash ^= pbc::ProtobufEqualityComparers.BitwiseDoubleEqualityComparer.GetHashCode(WebThickness);
      if (FlangeThickness != 0D) hash ^= pbc::ProtobufEqualityComparers.BitwiseDoubleEqualityComparer.GetHashCode(FlangeThickness);
      if (FlangeSlope != 0D) hash ^= pbc::ProtobufEqualityComparers.BitwiseDoubleEqualityComparer.GetHashCode(FlangeSlope);
      if (RootRadius != 0D) hash ^= pbc::ProtobufEqualityComparers.BitwiseDoubleEqualityComparer.GetHashCode(RootRadius);
      if (ToeRadius != 0D) hash ^= pbc::ProtobufEqualityComparers.BitwiseDoubleEqualityComparer.GetHashCode(ToeRadius);
      if (MirrorAboutLocalZ != false) hash ^= MirrorAboutLocalZ.GetHashCode();
      if (_unknownFields != null) {
        hash ^= _unknownFields.GetHashCode();
      }
      return hash;
    }

    public override string ToString() {
      return pb::JsonFormatter.ToDiagnosticString(this);
    }

    public void WriteTo(pb::CodedOutputStream output) {
      output.WriteRawMessage(this);
    }
    /// <summary>
    /// Writes fields in ascending field number and then unknown fields. This order and the set of
    /// fields written must stay in step with CalculateSize.
    /// </summary>
    void pb::IBufferMessage.InternalWriteTo(ref pb::WriteContext output) {
      if (Height != 0D) {
        output.WriteRawTag(9);
        output.WriteDouble(Height);
      }
      if (FlangeWidth != 0D) {
        output.WriteRawTag(17);
        output.WriteDouble(FlangeWidth);
      }
      if (WebThickness != 0D) {
        output.WriteRawTag(25);
        output.WriteDouble(WebThickness);
      }
      if (FlangeThickness != 0D) {
        output.WriteRawTag(33);
        output.WriteDouble(FlangeThickness);
      }
      if (FlangeSlope != 0D) {
        output.WriteRawTag(41);
        output.WriteDouble(FlangeSlope);
      }
      if (RootRadius != 0D) {
        output.WriteRawTag(49);
        output.WriteDouble(RootRadius);
      }
      if (ToeRadius != 0D) {
        // Tag 57 is (7 << 3) | 1 for the fixed 64-bit ToeRadius. The next tag, 64, is (8 << 3) | 0
        // for the varint bool.
        output.WriteRawTag(57);
        output.WriteDouble(ToeRadius);
      }
      if (MirrorAboutLocalZ != false) {
        output.WriteRawTag(64);
        output.WriteBool(MirrorAboutLocalZ);
      }
      if (_unknownFields != null) {
        _unknownFields.WriteTo(ref output);
      }
    }

    /// <summary>
    /// Same rule as the other class: 9 bytes per non-zero double and 2 for a true flag. With every
    /// field set and no unknown fields the total is 7 × 9 + 2 = 65 bytes.
    /// </summary>
    public int CalculateSize() {
      int size = 0;
      if (Height != 0D) {
        size += 1 + 8;
      }
      if (FlangeWidth != 0D) {
        size += 1 + 8;
      }
      if (WebThickness != 0D) {
        size += 1 + 8;
      }
      if (FlangeThickness != 0D) {
        size += 1 + 8;
      }
      if (FlangeSlope != 0D) {
        size += 1 + 8;
      }
      if (RootRadius != 0D) {
        size += 1 + 8;
      }
      if (ToeRadius != 0D) {
        size += 1 + 8;
      }
      if (MirrorAboutLocalZ != false) {
        size += 1 + 1;
      }
      if (_unknownFields != null) {
        size += _unknownFields.CalculateSize();
      }
      return size;
    }

    /// <summary>
    /// A null argument is ignored. Only non-zero doubles and a true flag are copied, so merging
    /// cannot clear a value already set here.
    /// </summary>
    public void MergeFrom(TaperFlangeChannelProfile other) {
      if (other == null) {
        return;
      }
      if (other.Height != 0D) {
        Height = other.Height;
      }
      if (other.FlangeWidth != 0D) {
        FlangeWidth = other.FlangeWidth;
      }
      if (other.WebThickness != 0D) {
        WebThickness = other.WebThickness;
      }
      if (other.FlangeThickness != 0D) {
        FlangeThickness = other.FlangeThickness;
      }
      if (other.FlangeSlope != 0D) {
        FlangeSlope = other.FlangeSlope;
      }
      if (other.RootRadius != 0D) {
        RootRadius = other.RootRadius;
      }
      if (other.ToeRadius != 0D) {
        ToeRadius = other.ToeRadius;
      }
      if (other.MirrorAboutLocalZ != false) {
        MirrorAboutLocalZ = other.MirrorAboutLocalZ;
      }
      _unknownFields = pb::UnknownFieldSet.MergeFrom(_unknownFields, other._unknownFields);
    }

    public void MergeFrom(pb::CodedInputStream input) {
      input.ReadRawMessage(this);
    }
    /// <summary>
    /// Loops until tag 0, returning early on an end-group tag. Known tags overwrite the matching
    /// property, and each tag not in the switch is kept in the unknown-field set.
    /// </summary>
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
          case 9: {
            Height = input.ReadDouble();
            break;
          }
          case 17: {
            FlangeWidth = input.ReadDouble();
            break;
          }
          case 25: {
            WebThickness = input.ReadDouble();
            break;
          }
          case 33: {
            FlangeThickness = input.ReadDouble();
            break;
          }
          case 41: {
            FlangeSlope = input.ReadDouble();
            break;
          }
          case 49: {
            RootRadius = input.ReadDouble();
            break;
          }
          case 57: {
            ToeRadius = input.ReadDouble();
            break;
          }
          // Field 8 read as a varint bool. Sending this field number with any other wire type
          // falls through to the default branch.
          case 64: {
            MirrorAboutLocalZ = input.ReadBool();
            break;
          }
        }
      }
    }
  }
}
