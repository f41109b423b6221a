/*
 * Defines two protocol buffer messages: DataReference, which names a target (raw entity id bytes,
 * or an empty marker meaning the current entity) plus a component number, a FieldPath and a
 * ModelReference, and FieldPath, an ordered list of PathSegment messages. Serialization goes
 * WriteTo → WriteRawMessage → InternalWriteTo, and parsing goes MergeFrom(CodedInputStream) →
 * ReadRawMessage → InternalMergeFrom, each reading or writing the fields in field-number order. In
 * DataReference the two target choices share one object slot, target_, and targetCase_ says which
 * type it holds, so every write to one of them must also set the other. Fields the parser does not
 * recognize are kept in _unknownFields and written back out unchanged.
 */
using pb = global::Google.Protobuf;
using pbc = global::Google.Protobuf.Collections;
using pbr = global::Google.Protobuf.Reflection;
using scg = global::System.Collections.Generic;

namespace Zalsavex.Extension.V1
{
    /// <summary>
    /// Message type whose debugger view and ToString show the JSON diagnostic form of the current
    /// field values.
    /// </summary>
    [global::System.Diagnostics.DebuggerDisplay("{ToString(),nq}")]
    public sealed class DataReference : pb::IMessage<DataReference>, pb::IBufferMessage
    {
        /// <summary>
        /// Shared parser that builds each instance through the parameterless constructor before
        /// merging input into it.
        /// </summary>
        private static readonly pb::MessageParser<DataReference> _parser = new pb::MessageParser<DataReference>(() => new DataReference());
        /// <summary>
        /// Stays null until a field with an unrecognized tag is parsed or merged in; every use
        /// below checks for null first.
        /// </summary>
        private pb::UnknownFieldSet _unknownFields;

        [global::System.Diagnostics.DebuggerNonUserCode]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public static pb::MessageParser<DataReference> Parser { get { return _parser; } }

        [global::System.Diagnostics.DebuggerNonUserCode]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public static pbr::MessageDescriptor Descriptor
        {
            // Looks up this message by its position in the file's descriptor list, so index 3 must
            // match where DataReference is declared there.
            get { return ReferenceReflection.Descriptor.MessageTypes[3]; }
        }

        [global::System.Diagnostics.DebuggerNonUserCode]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        pbr::MessageDescriptor pb::IMessage.Descriptor
        {
            get { return Descriptor; }
        }

        [global::System.Diagnostics.DebuggerNonUserCode]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public DataReference()
        {
        }

        [global::System.Diagnostics.DebuggerNonUserCode]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public DataReference(DataReference other) : this()
        {
            // Copies field by field: the sub-messages are cloned so that editing the copy's Path
            // or Model leaves the source unchanged.
            componentId_ = other.componentId_;
            path_ = other.path_ != null ? other.path_.Clone() : null;
            model_ = other.model_ != null ? other.model_.Clone() : null;
            // Only the active target case is copied; with None, target_ and targetCase_ keep their
            // default null and None.
            switch (other.TargetCase)
            {
                case TargetOneofCase.EntityId:
                    EntityId = other.EntityId;
                    break;
                case TargetOneofCase.ThisEntity:
                    // The Empty marker is cloned like the other sub-messages rather than shared.
                    ThisEntity = other.ThisEntity.Clone();
                    break;
            }

            _unknownFields = pb::UnknownFieldSet.Clone(other._unknownFields);
        }

        [global::System.Diagnostics.DebuggerNonUserCode]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public DataReference Clone()
        {
            return new DataReference(this);
        }

        /// <summary>Field number for the "entity_id" field.</summary>
        public const int EntityIdFieldNumber = 1;
        [global::System.Diagnostics.DebuggerNonUserCode]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public pb::ByteString EntityId
        {
            // Returns ByteString.Empty rather than null when entity_id is not the active case, so
            // HasEntityId is the only way to tell an unset id from an empty one.
            get { return HasEntityId ? (pb::ByteString)target_ : pb::ByteString.Empty; }
            set
            {
                // A null value throws before any state changes; a non-null value replaces whatever
                // target was set before, including a ThisEntity marker.
                target_ = pb::ProtoPreconditions.CheckNotNull(value, "value");
                targetCase_ = TargetOneofCase.EntityId;
            }
        }

        /// <summary>Gets whether the "entity_id" field is set</summary>
        [global::System.Diagnostics.DebuggerNonUserCode]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public bool HasEntityId
        {
            get { return targetCase_ == TargetOneofCase.EntityId; }
        }

        /// <summary>Clears the value of the oneof if it's currently set to "entity_id"</summary>
        [global::System.Diagnostics.DebuggerNonUserCode]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public void ClearEntityId()
        {
            // The check keeps this from wiping a ThisEntity target, since both cases share the
            // same storage.
            if (HasEntityId)
            {
                ClearTarget();
            }
        }

        /// <summary>Field number for the "this_entity" field.</summary>
        public const int ThisEntityFieldNumber = 2;
        [global::System.Diagnostics.DebuggerNonUserCode]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public global::Google.Protobuf.WellKnownTypes.Empty ThisEntity
        {
            // Returns null whenever another case, or none, is active.
            get { return targetCase_ == TargetOneofCase.ThisEntity ? (global::Google.Protobuf.WellKnownTypes.Empty)target_ : null; }
            set
            {
                // Assigning null sets the case to None, so this setter also clears the target
                // oneof.
                target_ = value;
                targetCase_ = value == null ? TargetOneofCase.None : TargetOneofCase.ThisEntity;
            }
        }

        /// <summary>Field number for the "component_id" field.</summary>
        public const int ComponentIdFieldNumber = 3;
        /// <summary>
        /// Plain int with zero as the default; zero is never written to the wire and never
        /// overrides a value during a merge.
        /// </summary>
        private int componentId_;
        [global::System.Diagnostics.DebuggerNonUserCode]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public int ComponentId
        {
            get { return componentId_; }
            set { componentId_ = value; }
        }

        /// <summary>Field number for the "path" field.</summary>
        public const int PathFieldNumber = 4;
        private FieldPath path_;
        [global::System.Diagnostics.DebuggerNonUserCode]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public FieldPath Path
        {
            get { return path_; }
            set { path_ = value; }
        }

        /// <summary>Field number for the "model" field.</summary>
        public const int ModelFieldNumber = 5;
        private ModelReference model_;
        [global::System.Diagnostics.DebuggerNonUserCode]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public ModelReference Model
        {
            get { return model_; }
            set { model_ = value; }
        }

        /// <summary>
        /// Holds a ByteString when targetCase_ is EntityId, an Empty when it is ThisEntity, and
        /// null when it is None; the getters cast it by that case.
        /// </summary>
        private object target_;

        /// <summary>Enum of possible cases for the "target" oneof.</summary>
        public enum TargetOneofCase
        {
            /// <summary>
            /// The non-zero values equal the field numbers of the two oneof members.
            /// </summary>
            None = 0,
            EntityId = 1,
            ThisEntity = 2,
        }

        /// <summary>
        /// Must be kept in step with target_; every setter and ClearTarget updates both together.
        /// </summary>
        private TargetOneofCase targetCase_ = TargetOneofCase.None;
        [global::System.Diagnostics.DebuggerNonUserCode]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public TargetOneofCase TargetCase
        {
            get { return targetCase_; }
        }

        [global::System.Diagnostics.DebuggerNonUserCode]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public void ClearTarget()
        {
            // Resets both halves of the oneof so neither getter sees stale data.
            targetCase_ = TargetOneofCase.None;
            target_ = null;
        }

        [global::System.Diagnostics.DebuggerNonUserCode]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public override bool Equals(object other)
        {
            // A null argument or one of another type becomes null after the as-cast and so
            // compares unequal.
            return Equals(other as DataReference);
        }

        [global::System.Diagnostics.DebuggerNonUserCode]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public bool Equals(DataReference other)
        {
            if (ReferenceEquals(other, null))
            {
                return false;
            }
            if (ReferenceEquals(other, this))
            {
                return true;
            }
            // ByteString compares by content. Because an unset id reads as Empty, this line alone
            // cannot tell "unset" from "set to empty bytes"; the TargetCase check below settles
            // it. For example, A with EntityId set to empty bytes and B with no target pass this
            // line and the next ones, then fail at TargetCase (EntityId versus None).
            if (EntityId != other.EntityId) return false;
            // Both values are null unless ThisEntity is the active case, and object.Equals treats
            // two nulls as equal.
            if (!object.Equals(ThisEntity, other.ThisEntity)) return false;
            if (ComponentId != other.ComponentId) return false;
            // object.Equals covers one side being null and otherwise uses FieldPath's value
            // equality.
            if (!object.Equals(Path, other.Path)) return false;
            if (!object.Equals(Model, other.Model)) return false;
            if (TargetCase != other.TargetCase) return false;
            return object.Equals(_unknownFields, other._unknownFields);
        }

        [global::System.Diagnostics.DebuggerNonUserCode]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public override int GetHashCode()
        {
            // Each field is mixed in only when it is set, so a message with only default values
            // hashes to 1 XOR 0 for the case, which is 1.
            int hash = 1;
            if (HasEntityId) hash ^= EntityId.GetHashCode();
            if (targetCase_ == TargetOneofCase.ThisEntity) hash ^= ThisEntity.GetHashCode();
            if (ComponentId != 0) hash ^= ComponentId.GetHashCode();
            if (path_ != null) hash ^= Path.GetHashCode();
            if (model_ != null) hash ^= Model.GetHashCode();
            // Mixing in the case number keeps "entity_id set to empty bytes" and "no target" from
            // always sharing a hash.
            hash ^= (int)targetCase_;
            if (_unknownFields != null)
            {
                hash ^= _unknownFields.GetHashCode();
            }
            return hash;
        }

        [global::System.Diagnostics.DebuggerNonUserCode]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public override string ToString()
        {
            // Produces JSON text intended for diagnostics and debugging.
            return pb::JsonFormatter.ToDiagnosticString(this);
        }

        [global::System.Diagnostics.DebuggerNonUserCode]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public void WriteTo(pb::CodedOutputStream output)
        {
            // Hands off to the buffer-based path, which ends in InternalWriteTo below.
            output.WriteRawMessage(this);
        }

        [global::System.Diagnostics.DebuggerNonUserCode]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        void pb::IBufferMessage.InternalWriteTo(ref pb::WriteContext output)
        {
            // Each tag is (field number << 3) | wire type: 10 is field 1 length-delimited, 18 is
            // field 2 length-delimited, 24 is field 3 varint (3 << 3 | 0), 34 and 42 are fields 4
            // and 5 length-delimited.
            if (HasEntityId)
            {
                output.WriteRawTag(10);
                output.WriteBytes(EntityId);
            }
            if (targetCase_ == TargetOneofCase.ThisEntity)
            {
                output.WriteRawTag(18);
                output.WriteMessage(ThisEntity);
            }
            // Zero is skipped, since readers treat a missing int32 field as zero.
            if (ComponentId != 0)
            {
                output.WriteRawTag(24);
                output.WriteInt32(ComponentId);
            }
            if (path_ != null)
            {
                output.WriteRawTag(34);
                output.WriteMessage(Path);
            }
            if (model_ != null)
            {
                output.WriteRawTag(42);
                output.WriteMessage(Model);
            }
            // Unknown fields go out last, after every known field.
            if (_unknownFields != null)
            {
                _unknownFields.WriteTo(ref output);
            }
        }

        [global::System.Diagnostics.DebuggerNonUserCode]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public int CalculateSize()
        {
            // Must apply exactly the same presence checks as InternalWriteTo; any mismatch makes
            // the length prefix an enclosing message writes disagree with the bytes actually
            // produced.
            int size = 0;
            if (HasEntityId)
            {
                // The leading 1 is the tag byte: every tag here is below 128, so it fits in one
                // varint byte. ComputeBytesSize adds the length prefix to the content length.
                size += 1 + pb::CodedOutputStream.ComputeBytesSize(EntityId);
            }
            if (targetCase_ == TargetOneofCase.ThisEntity)
            {
                size += 1 + pb::CodedOutputStream.ComputeMessageSize(ThisEntity);
            }
            if (ComponentId != 0)
            {
                // For example, ComponentId 5 takes 1 tag byte plus 1 varint byte, 2 in all; a
                // negative value always takes 10 varint bytes.
                size += 1 + pb::CodedOutputStream.ComputeInt32Size(ComponentId);
            }
            if (path_ != null)
            {
                size += 1 + pb::CodedOutputStream.ComputeMessageSize(Path);
            }
            if (model_ != null)
            {
                size += 1 + pb::CodedOutputStream.ComputeMessageSize(Model);
            }
            if (_unknownFields != null)
            {
                size += _unknownFields.CalculateSize();
            }
            return size;
        }

        [global::System.Diagnostics.DebuggerNonUserCode]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public void MergeFrom(DataReference other)
        {
            // Merging null is a no-op.
            if (other == null)
            {
                return;
            }
            // Only a non-zero value overwrites, so a zero in other never clears this message's
            // ComponentId.
            if (other.ComponentId != 0)
            {
                ComponentId = other.ComponentId;
            }
            if (other.path_ != null)
            {
                // A missing sub-message is created first so that the merge that follows copies
                // other's Path into it.
                if (path_ == null)
                {
                    Path = new FieldPath();
                }
                Path.MergeFrom(other.Path);
            }
            if (other.model_ != null)
            {
                if (model_ == null)
                {
                    Model = new ModelReference();
                }
                Model.MergeFrom(other.Model);
            }
            // An entity_id in other replaces this target whatever it was. For this_entity, the
            // getter returns null unless ThisEntity is already active, so a fresh Empty is
            // created, which also displaces an existing entity id.
            switch (other.TargetCase)
            {
                case TargetOneofCase.EntityId:
                    EntityId = other.EntityId;
                    break;
                case TargetOneofCase.ThisEntity:
                    if (ThisEntity == null)
                    {
                        ThisEntity = new global::Google.Protobuf.WellKnownTypes.Empty();
                    }
                    ThisEntity.MergeFrom(other.ThisEntity);
                    break;
            }

            // Combines both unknown-field sets.
            _unknownFields = pb::UnknownFieldSet.MergeFrom(_unknownFields, other._unknownFields);
        }

        [global::System.Diagnostics.DebuggerNonUserCode]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public void MergeFrom(pb::CodedInputStream input)
        {
            // Hands off to the buffer-based parse, which ends in InternalMergeFrom below.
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
                // Wire type 4 marks the end of a group; returning here leaves the closing tag for
                // the enclosing parse to handle.
                if ((tag & 7) == 4)
                {
                    return;
                }
                switch (tag)
                {
                    default:
                        // Unrecognized tags, including known field numbers arriving with an
                        // unexpected wire type, are kept in the unknown set instead of failing the
                        // parse.
                        _unknownFields = pb::UnknownFieldSet.MergeFieldFrom(_unknownFields, ref input);
                        break;
                    case 10:
                        {
                            // A later entity_id in the same input replaces an earlier one and any
                            // ThisEntity set before it.
                            EntityId = input.ReadBytes();
                            break;
                        }
                    case 18:
                        {
                            global::Google.Protobuf.WellKnownTypes.Empty subBuilder = new global::Google.Protobuf.WellKnownTypes.Empty();
                            // If the stream already set this_entity, the earlier value is merged
                            // into the new builder so that repeated occurrences combine instead of
                            // replacing one another.
                            if (targetCase_ == TargetOneofCase.ThisEntity)
                            {
                                subBuilder.MergeFrom(ThisEntity);
                            }
                            input.ReadMessage(subBuilder);
                            ThisEntity = subBuilder;
                            break;
                        }
                    case 24:
                        {
                            ComponentId = input.ReadInt32();
                            break;
                        }
                    case 34:
                        {
                            // ReadMessage merges into the existing Path, so if field 4 appears
                            // more than once, the parts are combined, and for FieldPath that means
                            // their segments are appended.
                            if (path_ == null)
                            {
                                Path = new FieldPath();
                            }
                            input.ReadMessage(Path);
                            break;
                        }
                    case 42:
                        {
                            if (model_ == null)
                            {
                                Model = new ModelReference();
                            }
                            input.ReadMessage(Model);
                            break;
                        }
                }
            }
        }
    }

    /// <summary>
    /// Message holding one repeated field of PathSegment entries; order is kept and it is
    /// significant for equality.
    /// </summary>
    [global::System.Diagnostics.DebuggerDisplay("{ToString(),nq}")]
    public sealed class FieldPath : pb::IMessage<FieldPath>, pb::IBufferMessage
    {
        /// <summary>
        /// Shared parser that builds each instance through the parameterless constructor.
        /// </summary>
        private static readonly pb::MessageParser<FieldPath> _parser = new pb::MessageParser<FieldPath>(() => new FieldPath());
        private pb::UnknownFieldSet _unknownFields;

        [global::System.Diagnostics.DebuggerNonUserCode]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public static pb::MessageParser<FieldPath> Parser { get { return _parser; } }

        [global::System.Diagnostics.DebuggerNonUserCode]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public static pbr::MessageDescriptor Descriptor
        {
            // Index 4 must match FieldPath's position in the file's descriptor list.
            get { return ReferenceReflection.Descriptor.MessageTypes[4]; }
        }

        [global::System.Diagnostics.DebuggerNonUserCode]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        pbr::MessageDescriptor pb::IMessage.Descriptor
        {
            get { return Descriptor; }
        }

        [global::System.Diagnostics.DebuggerNonUserCode]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public FieldPath()
        {
        }

        [global::System.Diagnostics.DebuggerNonUserCode]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public FieldPath(FieldPath other) : this()
        {
            // segments_ is readonly and created with the object, so it is never null and needs no
            // null check before Clone.
            segments_ = other.segments_.Clone();
            _unknownFields = pb::UnknownFieldSet.Clone(other._unknownFields);
        }

        [global::System.Diagnostics.DebuggerNonUserCode]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public FieldPath Clone()
        {
            return new FieldPath(this);
        }

        /// <summary>Field number for the "segments" field.</summary>
        public const int SegmentsFieldNumber = 1;
        /// <summary>
        /// Codec for field 1, tag 10: each segment is written as its own length-delimited entry and
        /// read back with PathSegment.Parser.
        /// </summary>
        private static readonly pb::FieldCodec<PathSegment> _repeated_segments_codec
            = pb::FieldCodec.ForMessage(10, PathSegment.Parser);
        /// <summary>
        /// Readonly, so callers change the list through Segments and cannot replace it; Clone and
        /// MergeFrom work on this same instance.
        /// </summary>
        private readonly pbc::RepeatedField<PathSegment> segments_ = new pbc::RepeatedField<PathSegment>();
        [global::System.Diagnostics.DebuggerNonUserCode]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public pbc::RepeatedField<PathSegment> Segments
        {
            get { return segments_; }
        }

        [global::System.Diagnostics.DebuggerNonUserCode]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public override bool Equals(object other)
        {
            return Equals(other as FieldPath);
        }

        [global::System.Diagnostics.DebuggerNonUserCode]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public bool Equals(FieldPath other)
        {
            if (ReferenceEquals(other, null))
            {
                return false;
            }
            if (ReferenceEquals(other, this))
            {
                return true;
            }
            // RepeatedField equality compares count and then the elements in order, so [a, b] and
            // [b, a] are unequal.
            if (!segments_.Equals(other.segments_)) return false;
            return object.Equals(_unknownFields, other._unknownFields);
        }

        [global::System.Diagnostics.DebuggerNonUserCode]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public override int GetHashCode()
        {
            int hash = 1;
            // Always mixed in, even for an empty list, since a repeated field has no null state
            // here.
            hash ^= segments_.GetHashCode();
            if (_unknownFields != null)
            {
                hash ^= _unknownFields.GetHashCode();
            }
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
            // Writes nothing for an empty list; otherwise it writes one tag and message per
            // segment, in list order.
            segments_.WriteTo(ref output, _repeated_segments_codec);
            if (_unknownFields != null)
            {
                _unknownFields.WriteTo(ref output);
            }
        }

        [global::System.Diagnostics.DebuggerNonUserCode]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public int CalculateSize()
        {
            int size = 0;
            // Includes one tag byte and a length prefix per segment, matching what InternalWriteTo
            // writes.
            size += segments_.CalculateSize(_repeated_segments_codec);
            if (_unknownFields != null)
            {
                size += _unknownFields.CalculateSize();
            }
            return size;
        }

        [global::System.Diagnostics.DebuggerNonUserCode]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public void MergeFrom(FieldPath other)
        {
            // Merging null is a no-op.
            if (other == null)
            {
                return;
            }
            // Appends rather than replaces: merging [c] into [a, b] gives [a, b, c]. The cast
            // selects the Add overload that takes a sequence.
            segments_.Add((scg::IEnumerable<PathSegment>)other.segments_);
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
                // Wire type 4 ends a group; returning leaves that tag for the enclosing parse.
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
                        {
                            // Each tag-10 occurrence adds one more segment to the end of the list,
                            // so segments build up in the order they appear in the input.
                            segments_.AddEntriesFrom(ref input, _repeated_segments_codec);
                            break;
                        }
                }
            }
        }
    }
}
