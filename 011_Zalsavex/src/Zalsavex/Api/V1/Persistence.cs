/*
 * Defines two protobuf messages: Changeset, which holds two byte-string identifiers, an int
 * version and two lists of Entity messages, and ListChangesetRequest, which names a model, a
 * direction, a starting version and a page size. Each type writes itself in InternalWriteTo, and
 * CalculateSize must predict exactly the bytes that method emits. Each type parses in
 * InternalMergeFrom by switching on wire tags. Tags it does not recognise go into an
 * UnknownFieldSet, so they survive a read-then-write round trip. Descriptors are looked up by
 * position in PersistenceReflection, so the message order there must match the indexes used here.
 */
using pb = global::Google.Protobuf;
using pbc = global::Google.Protobuf.Collections;
using pbr = global::Google.Protobuf.Reflection;

namespace Zalsavex.Api.V1
{
    /// <summary>
    /// Value-typed message: two Changesets are equal when every field matches, the entity lists in
    /// the same order and any unknown fields as well.
    /// </summary>
    [global::System.Diagnostics.DebuggerDisplay("{ToString(),nq}")]
    public sealed class Changeset : pb::IMessage<Changeset>, pb::IBufferMessage
    {
        /// <summary>
        /// Shared parser whose factory makes an empty Changeset; parsing then fills it through
        /// InternalMergeFrom.
        /// </summary>
        private static readonly pb::MessageParser<Changeset> _parser = new pb::MessageParser<Changeset>(() => new Changeset());
        /// <summary>
        /// Stays null until a field with an unrecognised tag is read or merged in, which is why
        /// every use below checks for null first.
        /// </summary>
        private pb::UnknownFieldSet _unknownFields;

        [global::System.Diagnostics.DebuggerNonUserCode]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public static pb::MessageParser<Changeset> Parser { get { return _parser; } }

        [global::System.Diagnostics.DebuggerNonUserCode]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public static pbr::MessageDescriptor Descriptor
        {
            // Index 10 is this message's position among the message types of the persistence
            // descriptor; reordering messages there would bind this class to the wrong descriptor.
            get { return PersistenceReflection.Descriptor.MessageTypes[10]; }
        }

        [global::System.Diagnostics.DebuggerNonUserCode]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        pbr::MessageDescriptor pb::IMessage.Descriptor
        {
            get { return Descriptor; }
        }

        [global::System.Diagnostics.DebuggerNonUserCode]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public Changeset()
        {
        }

        [global::System.Diagnostics.DebuggerNonUserCode]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public Changeset(Changeset other) : this()
        {
            // ByteString is immutable, so sharing the reference is enough, while the two repeated
            // fields are cloned so the copy gets lists of its own that can be changed
            // independently.
            projectId_ = other.projectId_;
            modelId_ = other.modelId_;
            maxKnownVersion_ = other.maxKnownVersion_;
            changes_ = other.changes_.Clone();
            derivedChanges_ = other.derivedChanges_.Clone();
            _unknownFields = pb::UnknownFieldSet.Clone(other._unknownFields);
        }

        [global::System.Diagnostics.DebuggerNonUserCode]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public Changeset Clone()
        {
            return new Changeset(this);
        }

        /// <summary>Field number for the "project_id" field.</summary>
        public const int ProjectIdFieldNumber = 1;
        /// <summary>
        /// Starts as empty instead of null, and the setter rejects null, so ProjectId is never null
        /// and callers can read Length without a check.
        /// </summary>
        private pb::ByteString projectId_ = pb::ByteString.Empty;
        [global::System.Diagnostics.DebuggerNonUserCode]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public pb::ByteString ProjectId
        {
            get { return projectId_; }
            set { projectId_ = pb::ProtoPreconditions.CheckNotNull(value, "value"); }
        }

        /// <summary>Field number for the "model_id" field.</summary>
        public const int ModelIdFieldNumber = 2;
        private pb::ByteString modelId_ = pb::ByteString.Empty;
        [global::System.Diagnostics.DebuggerNonUserCode]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public pb::ByteString ModelId
        {
            get { return modelId_; }
            set { modelId_ = pb::ProtoPreconditions.CheckNotNull(value, "value"); }
        }

        /// <summary>Field number for the "max_known_version" field.</summary>
        public const int MaxKnownVersionFieldNumber = 3;
        /// <summary>
        /// A proto3 scalar with no presence tracking: 0 stands for unset, so a version of 0 is
        /// neither written nor merged.
        /// </summary>
        private int maxKnownVersion_;
        [global::System.Diagnostics.DebuggerNonUserCode]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public int MaxKnownVersion
        {
            get { return maxKnownVersion_; }
            set { maxKnownVersion_ = value; }
        }

        /// <summary>Field number for the "changes" field.</summary>
        public const int ChangesFieldNumber = 7;
        /// <summary>
        /// 58 is the tag for field 7 with wire type 2 (7 &lt;&lt; 3 | 2 = 58); each Entity is
        /// written as its own tagged, length-prefixed record.
        /// </summary>
        private static readonly pb::FieldCodec<Entity> _repeated_changes_codec
            = pb::FieldCodec.ForMessage(58, Entity.Parser);
        /// <summary>
        /// Read-only with no setter, so callers change the list in place rather than replacing it.
        /// </summary>
        private readonly pbc::RepeatedField<Entity> changes_ = new pbc::RepeatedField<Entity>();
        [global::System.Diagnostics.DebuggerNonUserCode]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public pbc::RepeatedField<Entity> Changes
        {
            get { return changes_; }
        }

        /// <summary>Field number for the "derived_changes" field.</summary>
        public const int DerivedChangesFieldNumber = 8;
        /// <summary>
        /// 66 is field 8 with wire type 2 (8 &lt;&lt; 3 | 2 = 66).
        /// </summary>
        private static readonly pb::FieldCodec<Entity> _repeated_derivedChanges_codec
            = pb::FieldCodec.ForMessage(66, Entity.Parser);
        private readonly pbc::RepeatedField<Entity> derivedChanges_ = new pbc::RepeatedField<Entity>();
        [global::System.Diagnostics.DebuggerNonUserCode]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public pbc::RepeatedField<Entity> DerivedChanges
        {
            get { return derivedChanges_; }
        }

        [global::System.Diagnostics.DebuggerNonUserCode]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public override bool Equals(object other)
        {
            return Equals(other as Changeset);
        }

        [global::System.Diagnostics.DebuggerNonUserCode]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public bool Equals(Changeset other)
        {
            if (ReferenceEquals(other, null)) return false;
            if (ReferenceEquals(other, this)) return true;
            // ByteString equality compares contents, so two distinct instances holding the same
            // bytes count as equal.
            if (ProjectId != other.ProjectId) return false;
            if (ModelId != other.ModelId) return false;
            if (MaxKnownVersion != other.MaxKnownVersion) return false;
            // RepeatedField equality goes element by element in order, so the same entities in a
            // different order make the changesets unequal.
            if (!changes_.Equals(other.changes_)) return false;
            if (!derivedChanges_.Equals(other.derivedChanges_)) return false;
            return Equals(_unknownFields, other._unknownFields);
        }

        [global::System.Diagnostics.DebuggerNonUserCode]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public override int GetHashCode()
        {
            // Starts at 1 and XORs in only the scalars that differ from their defaults, keeping
            // the hash consistent with Equals; both lists are always mixed in, empty or not.
            int hash = 1;
            if (ProjectId.Length != 0) hash ^= ProjectId.GetHashCode();
            if (ModelId.Length != 0) hash ^= ModelId.GetHashCode();
            if (MaxKnownVersion != 0) hash ^= MaxKnownVersion.GetHashCode();
            hash ^= changes_.GetHashCode();
            hash ^= derivedChanges_.GetHashCode();
            if (_unknownFields != null) hash ^= _unknownFields.GetHashCode();
            return hash;
        }

        [global::System.Diagnostics.DebuggerNonUserCode]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public override string ToString()
        {
            // Gives the JSON form used by the DebuggerDisplay attribute on the class.
            return pb::JsonFormatter.ToDiagnosticString(this);
        }

        [global::System.Diagnostics.DebuggerNonUserCode]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public void WriteTo(pb::CodedOutputStream output)
        {
            // WriteRawMessage hands control back to InternalWriteTo through the IBufferMessage
            // interface.
            output.WriteRawMessage(this);
        }

        [global::System.Diagnostics.DebuggerNonUserCode]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        void pb::IBufferMessage.InternalWriteTo(ref pb::WriteContext output)
        {
            // Fields go out in field-number order, and any field still at its default is skipped;
            // tag 10 is field 1 with wire type 2.
            if (ProjectId.Length != 0)
            {
                output.WriteRawTag(10);
                output.WriteBytes(ProjectId);
            }
            if (ModelId.Length != 0)
            {
                output.WriteRawTag(18);
                output.WriteBytes(ModelId);
            }
            if (MaxKnownVersion != 0)
            {
                // 24 is field 3 as a varint (3 << 3 | 0).
                output.WriteRawTag(24);
                output.WriteInt32(MaxKnownVersion);
            }
            // Empty lists write nothing; otherwise every entity is written under its own tag.
            changes_.WriteTo(ref output, _repeated_changes_codec);
            derivedChanges_.WriteTo(ref output, _repeated_derivedChanges_codec);
            if (_unknownFields != null)
            {
                _unknownFields.WriteTo(ref output);
            }
        }

        [global::System.Diagnostics.DebuggerNonUserCode]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public int CalculateSize()
        {
            // Must mirror InternalWriteTo byte for byte. Each present scalar costs one tag byte
            // plus its encoding; for example, a 16-byte ProjectId costs 1 + (1 length byte + 16) =
            // 18, and a version of 300 costs 1 + 2 = 3.
            int size = 0;
            if (ProjectId.Length != 0)
            {
                size += 1 + pb::CodedOutputStream.ComputeBytesSize(ProjectId);
            }
            if (ModelId.Length != 0)
            {
                size += 1 + pb::CodedOutputStream.ComputeBytesSize(ModelId);
            }
            if (MaxKnownVersion != 0)
            {
                // A negative int32 is encoded as a 10-byte varint, so a negative version costs 11
                // bytes here.
                size += 1 + pb::CodedOutputStream.ComputeInt32Size(MaxKnownVersion);
            }
            size += changes_.CalculateSize(_repeated_changes_codec);
            size += derivedChanges_.CalculateSize(_repeated_derivedChanges_codec);
            if (_unknownFields != null)
            {
                size += _unknownFields.CalculateSize();
            }
            return size;
        }

        [global::System.Diagnostics.DebuggerNonUserCode]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public void MergeFrom(Changeset other)
        {
            // Merging from null changes nothing.
            if (other == null)
            {
                return;
            }
            // A scalar is overwritten only when the other message holds a non-default value, so an
            // empty or zero field there never clears a value here; for example, a version of 5
            // merged with another changeset whose version is 0 stays 5.
            if (other.ProjectId.Length != 0)
            {
                ProjectId = other.ProjectId;
            }
            if (other.ModelId.Length != 0)
            {
                ModelId = other.ModelId;
            }
            if (other.MaxKnownVersion != 0)
            {
                MaxKnownVersion = other.MaxKnownVersion;
            }
            // The lists are appended after the existing entries, not replaced.
            changes_.Add(other.changes_);
            derivedChanges_.Add(other.derivedChanges_);
            _unknownFields = pb::UnknownFieldSet.MergeFrom(_unknownFields, other._unknownFields);
        }

        [global::System.Diagnostics.DebuggerNonUserCode]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public void MergeFrom(pb::CodedInputStream input)
        {
            // ReadRawMessage reaches InternalMergeFrom; the parsed values merge into the existing
            // content rather than resetting the message first.
            input.ReadRawMessage(this);
        }

        [global::System.Diagnostics.DebuggerNonUserCode]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        void pb::IBufferMessage.InternalMergeFrom(ref pb::ParseContext input)
        {
            uint tag;
            // ReadTag returns 0 at the end of the input, which ends the loop.
            while ((tag = input.ReadTag()) != 0)
            {
                // Wire type 4 is end-group; returning there stops reading when this message is
                // nested as a group.
                if ((tag & 7) == 4)
                {
                    return;
                }
                switch (tag)
                {
                    default:
                        // Any tag not listed below is kept rather than dropped, including a known
                        // field number that arrives with an unexpected wire type.
                        _unknownFields = pb::UnknownFieldSet.MergeFieldFrom(_unknownFields, ref input);
                        break;
                    case 10:
                        // If the same scalar appears more than once, the later value overwrites
                        // the earlier one.
                        ProjectId = input.ReadBytes();
                        break;
                    case 18:
                        ModelId = input.ReadBytes();
                        break;
                    case 24:
                        MaxKnownVersion = input.ReadInt32();
                        break;
                    case 58:
                        // Each tag-58 record adds entities to the list, so repeated records
                        // accumulate instead of replacing one another.
                        changes_.AddEntriesFrom(ref input, _repeated_changes_codec);
                        break;
                    case 66:
                        derivedChanges_.AddEntriesFrom(ref input, _repeated_derivedChanges_codec);
                        break;
                }
            }
        }
    }

    /// <summary>
    /// Request naming one model, a direction relative to a version, and a page size. FromVersion
    /// and PageSize track presence explicitly, so an explicit 0 can be told apart from a field that
    /// was never set.
    /// </summary>
    [global::System.Diagnostics.DebuggerDisplay("{ToString(),nq}")]
    public sealed class ListChangesetRequest : pb::IMessage<ListChangesetRequest>, pb::IBufferMessage
    {
        private static readonly pb::MessageParser<ListChangesetRequest> _parser = new pb::MessageParser<ListChangesetRequest>(() => new ListChangesetRequest());
        private pb::UnknownFieldSet _unknownFields;
        /// <summary>
        /// Presence bits: value 1 marks FromVersion as set and value 2 marks PageSize; the copy
        /// constructor copies these bits along with the values.
        /// </summary>
        private int _hasBits0;

        [global::System.Diagnostics.DebuggerNonUserCode]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public static pb::MessageParser<ListChangesetRequest> Parser { get { return _parser; } }

        [global::System.Diagnostics.DebuggerNonUserCode]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public static pbr::MessageDescriptor Descriptor
        {
            // Index 11 is this message's position in the persistence descriptor, just after
            // Changeset.
            get { return PersistenceReflection.Descriptor.MessageTypes[11]; }
        }

        [global::System.Diagnostics.DebuggerNonUserCode]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        pbr::MessageDescriptor pb::IMessage.Descriptor
        {
            get { return Descriptor; }
        }

        [global::System.Diagnostics.DebuggerNonUserCode]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public ListChangesetRequest()
        {
        }

        [global::System.Diagnostics.DebuggerNonUserCode]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public ListChangesetRequest(ListChangesetRequest other) : this()
        {
            _hasBits0 = other._hasBits0;
            modelId_ = other.modelId_;
            direction_ = other.direction_;
            fromVersion_ = other.fromVersion_;
            pageSize_ = other.pageSize_;
            _unknownFields = pb::UnknownFieldSet.Clone(other._unknownFields);
        }

        [global::System.Diagnostics.DebuggerNonUserCode]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public ListChangesetRequest Clone()
        {
            return new ListChangesetRequest(this);
        }

        /// <summary>Field number for the "model_id" field.</summary>
        public const int ModelIdFieldNumber = 1;
        private pb::ByteString modelId_ = pb::ByteString.Empty;
        [global::System.Diagnostics.DebuggerNonUserCode]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public pb::ByteString ModelId
        {
            get { return modelId_; }
            set { modelId_ = pb::ProtoPreconditions.CheckNotNull(value, "value"); }
        }

        /// <summary>Field number for the "direction" field.</summary>
        public const int DirectionFieldNumber = 2;
        /// <summary>
        /// BeforeVersionInclusive is enum value 0, so choosing it is indistinguishable from leaving
        /// Direction unset, and it is never written.
        /// </summary>
        private global::Zalsavex.Api.V1.ListChangesetRequest.Types.Direction direction_ = global::Zalsavex.Api.V1.ListChangesetRequest.Types.Direction.BeforeVersionInclusive;
        [global::System.Diagnostics.DebuggerNonUserCode]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public global::Zalsavex.Api.V1.ListChangesetRequest.Types.Direction Direction
        {
            get { return direction_; }
            set { direction_ = value; }
        }

        /// <summary>Field number for the "from_version" field.</summary>
        public const int FromVersionFieldNumber = 3;
        /// <summary>
        /// The getter falls back to this value while the presence bit is clear, so FromVersion
        /// reads 0 both when unset and when set to 0; HasFromVersion tells the two apart.
        /// </summary>
        private static readonly int FromVersionDefaultValue = 0;
        private int fromVersion_;
        [global::System.Diagnostics.DebuggerNonUserCode]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public int FromVersion
        {
            get { if ((_hasBits0 & 1) != 0) { return fromVersion_; } else { return FromVersionDefaultValue; } }
            set
            {
                // Assigning any value, 0 included, marks the field present, so it will be
                // serialized.
                _hasBits0 |= 1;
                fromVersion_ = value;
            }
        }

        /// <summary>Gets whether the "from_version" field is set</summary>
        [global::System.Diagnostics.DebuggerNonUserCode]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public bool HasFromVersion
        {
            get { return (_hasBits0 & 1) != 0; }
        }

        /// <summary>Clears the value of the "from_version" field</summary>
        [global::System.Diagnostics.DebuggerNonUserCode]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public void ClearFromVersion()
        {
            // Clears only the presence bit; the stored value stays behind, but the getter hides
            // it.
            _hasBits0 &= ~1;
        }

        /// <summary>Field number for the "page_size" field.</summary>
        public const int PageSizeFieldNumber = 4;
        private static readonly uint PageSizeDefaultValue = 0;
        private uint pageSize_;
        [global::System.Diagnostics.DebuggerNonUserCode]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public uint PageSize
        {
            // Same scheme as FromVersion, using bit value 2.
            get { if ((_hasBits0 & 2) != 0) { return pageSize_; } else { return PageSizeDefaultValue; } }
            set
            {
                _hasBits0 |= 2;
                pageSize_ = value;
            }
        }

        /// <summary>Gets whether the "page_size" field is set</summary>
        [global::System.Diagnostics.DebuggerNonUserCode]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public bool HasPageSize
        {
            get { return (_hasBits0 & 2) != 0; }
        }

        /// <summary>Clears the value of the "page_size" field</summary>
        [global::System.Diagnostics.DebuggerNonUserCode]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public void ClearPageSize()
        {
            _hasBits0 &= ~2;
        }

        [global::System.Diagnostics.DebuggerNonUserCode]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public override bool Equals(object other)
        {
            return Equals(other as ListChangesetRequest);
        }

        [global::System.Diagnostics.DebuggerNonUserCode]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public bool Equals(ListChangesetRequest other)
        {
            if (ReferenceEquals(other, null)) return false;
            if (ReferenceEquals(other, this)) return true;
            if (ModelId != other.ModelId) return false;
            if (Direction != other.Direction) return false;
            // Compares through the getters, so a request with FromVersion explicitly set to 0
            // equals one where it is unset.
            if (FromVersion != other.FromVersion) return false;
            if (PageSize != other.PageSize) return false;
            return Equals(_unknownFields, other._unknownFields);
        }

        [global::System.Diagnostics.DebuggerNonUserCode]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public override int GetHashCode()
        {
            int hash = 1;
            if (ModelId.Length != 0) hash ^= ModelId.GetHashCode();
            if (Direction != global::Zalsavex.Api.V1.ListChangesetRequest.Types.Direction.BeforeVersionInclusive) hash ^= Direction.GetHashCode();
            // Driven by presence, but an explicit 0 XORs in a hash of 0, so the hash stays
            // consistent with the equality above.
            if (HasFromVersion) hash ^= FromVersion.GetHashCode();
            if (HasPageSize) hash ^= PageSize.GetHashCode();
            if (_unknownFields != null) hash ^= _unknownFields.GetHashCode();
            return hash;
        }

        [global::System.Diagnostics.DebuggerNonUserCode]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public override string ToString()
        {
            return pb::JsonFormatter.ToDiagnosticString(this);
        }

        [global::System.Diagnostics.DebuggerNonUserCode]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public void WriteTo(pb::CodedOutputStream output)
        {
            output.WriteRawMessage(this);
        }

        [global::System.Diagnostics.DebuggerNonUserCode]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        void pb::IBufferMessage.InternalWriteTo(ref pb::WriteContext output)
        {
            if (ModelId.Length != 0)
            {
                output.WriteRawTag(10);
                output.WriteBytes(ModelId);
            }
            // 16 is field 2 as a varint.
            if (Direction != global::Zalsavex.Api.V1.ListChangesetRequest.Types.Direction.BeforeVersionInclusive)
            {
                output.WriteRawTag(16);
                output.WriteEnum((int)Direction);
            }
            // Presence, not value, decides here, so an explicit 0 is written as tag 24 followed by
            // a single 0 byte.
            if (HasFromVersion)
            {
                output.WriteRawTag(24);
                output.WriteInt32(FromVersion);
            }
            if (HasPageSize)
            {
                // 32 is field 4 as a varint; PageSize is unsigned, so it never takes the 10-byte
                // negative form.
                output.WriteRawTag(32);
                output.WriteUInt32(PageSize);
            }
            if (_unknownFields != null)
            {
                _unknownFields.WriteTo(ref output);
            }
        }

        [global::System.Diagnostics.DebuggerNonUserCode]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public int CalculateSize()
        {
            // Mirrors InternalWriteTo. For example, an 8-byte ModelId, AfterVersionExclusive,
            // FromVersion 100 and PageSize 50 give (1+1+8) + (1+1) + (1+1) + (1+1) = 16 bytes.
            int size = 0;
            if (ModelId.Length != 0)
            {
                size += 1 + pb::CodedOutputStream.ComputeBytesSize(ModelId);
            }
            if (Direction != global::Zalsavex.Api.V1.ListChangesetRequest.Types.Direction.BeforeVersionInclusive)
            {
                size += 1 + pb::CodedOutputStream.ComputeEnumSize((int)Direction);
            }
            if (HasFromVersion)
            {
                size += 1 + pb::CodedOutputStream.ComputeInt32Size(FromVersion);
            }
            if (HasPageSize)
            {
                size += 1 + pb::CodedOutputStream.ComputeUInt32Size(PageSize);
            }
            if (_unknownFields != null)
            {
                size += _unknownFields.CalculateSize();
            }
            return size;
        }

        [global::System.Diagnostics.DebuggerNonUserCode]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public void MergeFrom(ListChangesetRequest other)
        {
            if (other == null)
            {
                return;
            }
            if (other.ModelId.Length != 0)
            {
                ModelId = other.ModelId;
            }
            // A merge can move Direction away from BeforeVersionInclusive but can never set it
            // back to that value.
            if (other.Direction != global::Zalsavex.Api.V1.ListChangesetRequest.Types.Direction.BeforeVersionInclusive)
            {
                Direction = other.Direction;
            }
            // Presence-driven, so an explicit 0 in the other request overwrites the value here and
            // sets the presence bit.
            if (other.HasFromVersion)
            {
                FromVersion = other.FromVersion;
            }
            if (other.HasPageSize)
            {
                PageSize = other.PageSize;
            }
            _unknownFields = pb::UnknownFieldSet.MergeFrom(_unknownFields, other._unknownFields);
        }

        [global::System.Diagnostics.DebuggerNonUserCode]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public void MergeFrom(pb::CodedInputStream input)
        {
            input.ReadRawMessage(this);
        }

        [global::System.Diagnostics.DebuggerNonUserCode]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        void pb::IBufferMessage.InternalMergeFrom(ref pb::ParseContext input)
        {
            uint tag;
            while ((tag = input.ReadTag()) != 0)
            {
                if ((tag & 7) == 4)
                {
                    return;
                }
                switch (tag)
                {
                    default:
                        _unknownFields = pb::UnknownFieldSet.MergeFieldFrom(_unknownFields, ref input);
                        break;
                    case 10:
                        ModelId = input.ReadBytes();
                        break;
                    case 16:
                        // The cast does no range check, so an enum number outside the declared
                        // values is stored unchanged.
                        Direction = (global::Zalsavex.Api.V1.ListChangesetRequest.Types.Direction)input.ReadEnum();
                        break;
                    case 24:
                        FromVersion = input.ReadInt32();
                        break;
                    case 32:
                        PageSize = input.ReadUInt32();
                        break;
                }
            }
        }

        /// <summary>Container for nested types declared in the ListChangesetRequest message type.</summary>
        [global::System.Diagnostics.DebuggerNonUserCode]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public static class Types
        {
            public enum Direction
            {
                /// <summary>
                /// Value 0 is the default: it is left off the wire and is what an unset Direction
                /// reads as.
                /// </summary>
                [pbr::OriginalName("BEFORE_VERSION_INCLUSIVE")] BeforeVersionInclusive = 0,
                [pbr::OriginalName("AFTER_VERSION_EXCLUSIVE")] AfterVersionExclusive = 1,
            }
        }
    }
}
