/*
 * Holds one declared parameter as a protocol buffers message: a name, a description, an optional
 * expected type, a list of choices, a mode, and at most one default drawn from three alternatives
 * (a packed Any value, a table of per-length-unit values, or a data reference). The three default
 * alternatives share a single object slot tagged by a case enum, so setting one alternative
 * replaces whichever was set before. Parsing enters through MergeFrom, which walks wire tags and
 * routes each to its field while keeping unrecognised tags so they are written back out.
 * Serialising enters through WriteTo, which emits fields in field-number order, and CalculateSize
 * must count exactly the bytes that WriteTo produces. The nested PerLengthUnitDefaults message
 * follows the same clone, merge, read and write pattern for eight independent optional Any values,
 * one per length unit.
 */
using pb = global::Google.Protobuf;
using pbc = global::Google.Protobuf.Collections;
using pbr = global::Google.Protobuf.Reflection;
using pbwkt = global::Google.Protobuf.WellKnownTypes;
using scg = global::System.Collections.Generic;

namespace Zalsavex.Data.Model.V1
{
    /// <summary>
    /// Declares a parameter that must exist in geometry sourced
    /// from an extension.
    /// </summary>
    [global::System.Diagnostics.DebuggerDisplay("{ToString(),nq}")]
    public sealed class ParameterDeclaration : pb::IMessage<ParameterDeclaration>, pb::IBufferMessage
    {
        /// <summary>
        /// Backs the static Parser; the factory supplies an empty instance that parsing then fills
        /// through MergeFrom, so every parsed message starts from default field values.
        /// </summary>
        private static readonly pb::MessageParser<ParameterDeclaration> _parser = new pb::MessageParser<ParameterDeclaration>(() => new ParameterDeclaration());
        /// <summary>
        /// Collects wire fields whose tags this class does not recognise; stays null until the
        /// first such field arrives, and is written back after the known fields so a
        /// parse-then-write round trip keeps them.
        /// </summary>
        private pb::UnknownFieldSet _unknownFields;

        [global::System.Diagnostics.DebuggerNonUserCode]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public static pb::MessageParser<ParameterDeclaration> Parser { get { return _parser; } }

        [global::System.Diagnostics.DebuggerNonUserCode]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public static pbr::MessageDescriptor Descriptor
        {
            // Picks this message's descriptor by its position in the message list of
            // ModelReflection's file descriptor; reflection and ToString rely on that entry
            // describing this class, so the index has to keep matching that list.
            get { return ModelReflection.Descriptor.MessageTypes[18]; }
        }

        [global::System.Diagnostics.DebuggerNonUserCode]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        pbr::MessageDescriptor pb::IMessage.Descriptor
        {
            // Lets code holding only the IMessage interface reach the same static descriptor.
            get { return Descriptor; }
        }

        [global::System.Diagnostics.DebuggerNonUserCode]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public ParameterDeclaration()
        {
        }

        /// <summary>
        /// Deep copy: strings are shared because they are immutable, while the expected type, the
        /// choices and whichever default alternative is active are cloned, so later edits to either
        /// object leave the other unchanged.
        /// </summary>
        [global::System.Diagnostics.DebuggerNonUserCode]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public ParameterDeclaration(ParameterDeclaration other) : this()
        {
            name_ = other.name_;
            description_ = other.description_;
            // A null expected type stays null in the copy instead of becoming an empty message, so
            // the copy also treats the field as absent.
            expectedType_ = other.expectedType_ != null ? other.expectedType_.Clone() : null;
            choices_ = other.choices_.Clone();
            mode_ = other.mode_;
            // Only the active alternative is copied, and it goes through the public setter so
            // defaultTypeCase_ is set along with the slot; with case None nothing is copied and
            // the copy keeps its initial None.
            switch (other.DefaultTypeCase)
            {
                case DefaultTypeOneofCase.DefaultValue:
                    DefaultValue = other.DefaultValue.Clone();
                    break;
                case DefaultTypeOneofCase.PerLengthUnitDefaults:
                    PerLengthUnitDefaults = other.PerLengthUnitDefaults.Clone();
                    break;
                case DefaultTypeOneofCase.DefaultSource:
                    DefaultSource = other.DefaultSource.Clone();
                    break;
            }

            // Unrecognised fields are cloned too, so writing the copy reproduces them.
            _unknownFields = pb::UnknownFieldSet.Clone(other._unknownFields);
        }

        [global::System.Diagnostics.DebuggerNonUserCode]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public ParameterDeclaration Clone()
        {
            // Returns a deep copy through the copy constructor above.
            return new ParameterDeclaration(this);
        }

        /// <summary>Field number for the "name" field.</summary>
        public const int NameFieldNumber = 1;
        /// <summary>
        /// Starts as the empty string, never null; the empty string counts as unset, so it is
        /// skipped by writing, sizing, hashing and merging.
        /// </summary>
        private string name_ = "";
        [global::System.Diagnostics.DebuggerNonUserCode]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public string Name
        {
            get { return name_; }
            // Assigning null throws ArgumentNullException; assign the empty string to clear the
            // name.
            set { name_ = pb::ProtoPreconditions.CheckNotNull(value, "value"); }
        }

        /// <summary>Field number for the "description" field.</summary>
        public const int DescriptionFieldNumber = 2;
        private string description_ = "";
        [global::System.Diagnostics.DebuggerNonUserCode]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public string Description
        {
            get { return description_; }
            // Same null rule as Name: clear by assigning the empty string.
            set { description_ = pb::ProtoPreconditions.CheckNotNull(value, "value"); }
        }

        /// <summary>Field number for the "expected_type" field.</summary>
        public const int ExpectedTypeFieldNumber = 3;
        /// <summary>
        /// Null means the expected type is absent; only a non-null value is written, sized, hashed
        /// or merged.
        /// </summary>
        private global::Zalsavex.Extension.V1.TypeSpec expectedType_;
        [global::System.Diagnostics.DebuggerNonUserCode]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public global::Zalsavex.Extension.V1.TypeSpec ExpectedType
        {
            get { return expectedType_; }
            set { expectedType_ = value; }
        }

        /// <summary>Field number for the "default_value" field.</summary>
        public const int DefaultValueFieldNumber = 4;
        [global::System.Diagnostics.DebuggerNonUserCode]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public pbwkt::Any DefaultValue
        {
            // Returns null unless DefaultValue is the active alternative, so reading an inactive
            // alternative never casts the shared slot to the wrong type.
            get { return defaultTypeCase_ == DefaultTypeOneofCase.DefaultValue ? (pbwkt::Any)defaultType_ : null; }
            set
            {
                // Storing a non-null value makes DefaultValue the active case and discards any
                // other alternative; storing null clears the whole oneof, even when a different
                // alternative was active.
                defaultType_ = value;
                defaultTypeCase_ = value == null ? DefaultTypeOneofCase.None : DefaultTypeOneofCase.DefaultValue;
            }
        }

        /// <summary>Field number for the "per_length_unit_defaults" field.</summary>
        public const int PerLengthUnitDefaultsFieldNumber = 6;
        [global::System.Diagnostics.DebuggerNonUserCode]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public Types.PerLengthUnitDefaults PerLengthUnitDefaults
        {
            // Null unless PerLengthUnitDefaults is the active alternative.
            get { return defaultTypeCase_ == DefaultTypeOneofCase.PerLengthUnitDefaults ? (Types.PerLengthUnitDefaults)defaultType_ : null; }
            set
            {
                // Same replace-or-clear rule as DefaultValue: non-null switches the case to field
                // 6, null resets it to None.
                defaultType_ = value;
                defaultTypeCase_ = value == null ? DefaultTypeOneofCase.None : DefaultTypeOneofCase.PerLengthUnitDefaults;
            }
        }

        /// <summary>Field number for the "default_source" field.</summary>
        public const int DefaultSourceFieldNumber = 7;
        [global::System.Diagnostics.DebuggerNonUserCode]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public global::Zalsavex.Extension.V1.DataReference DefaultSource
        {
            // Null unless DefaultSource is the active alternative.
            get { return defaultTypeCase_ == DefaultTypeOneofCase.DefaultSource ? (global::Zalsavex.Extension.V1.DataReference)defaultType_ : null; }
            set
            {
                // Non-null switches the active case to field 7 and drops the previous alternative;
                // null resets the oneof to None.
                defaultType_ = value;
                defaultTypeCase_ = value == null ? DefaultTypeOneofCase.None : DefaultTypeOneofCase.DefaultSource;
            }
        }

        /// <summary>Field number for the "choices" field.</summary>
        public const int ChoicesFieldNumber = 5;
        /// <summary>
        /// Codec for the choices, keyed on tag 42 = (5 &lt;&lt; 3) | 2, field 5 as a
        /// length-delimited message; reading, writing and sizing all use it, so the tag here must
        /// stay in step with case 42 in InternalMergeFrom.
        /// </summary>
        private static readonly pb::FieldCodec<ParameterChoice> _repeated_choices_codec
            = pb::FieldCodec.ForMessage(42, ParameterChoice.Parser);
        /// <summary>
        /// Readonly and never null; callers change the contents through Choices but cannot replace
        /// the list.
        /// </summary>
        private readonly pbc::RepeatedField<ParameterChoice> choices_ = new pbc::RepeatedField<ParameterChoice>();
        [global::System.Diagnostics.DebuggerNonUserCode]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public pbc::RepeatedField<ParameterChoice> Choices
        {
            get { return choices_; }
        }

        /// <summary>Field number for the "mode" field.</summary>
        public const int ModeFieldNumber = 8;
        /// <summary>
        /// Starts at the enum's zero value, which counts as unset and is therefore not written,
        /// sized or merged.
        /// </summary>
        private ParameterMode mode_;
        [global::System.Diagnostics.DebuggerNonUserCode]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public ParameterMode Mode
        {
            get { return mode_; }
            set { mode_ = value; }
        }

        /// <summary>
        /// Shared slot for the default oneof; holds an Any, a PerLengthUnitDefaults or a
        /// DataReference, and is only meaningful together with defaultTypeCase_.
        /// </summary>
        private object defaultType_;

        /// <summary>Enum of possible cases for the "default_type" oneof.</summary>
        public enum DefaultTypeOneofCase
        {
            None = 0,
            DefaultValue = 4,
            PerLengthUnitDefaults = 6,
            DefaultSource = 7,
        }

        private DefaultTypeOneofCase defaultTypeCase_ = DefaultTypeOneofCase.None;
        [global::System.Diagnostics.DebuggerNonUserCode]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public DefaultTypeOneofCase DefaultTypeCase
        {
            // Read-only; the case changes only through the three alternative setters,
            // ClearDefaultType, the copy constructor and merging.
            get { return defaultTypeCase_; }
        }

        [global::System.Diagnostics.DebuggerNonUserCode]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public void ClearDefaultType()
        {
            // Resets the case and the slot together so a stale object cannot be read back later
            // under a new case.
            defaultTypeCase_ = DefaultTypeOneofCase.None;
            defaultType_ = null;
        }

        [global::System.Diagnostics.DebuggerNonUserCode]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public override bool Equals(object other)
        {
            // A non-ParameterDeclaration argument becomes null through the as cast and compares
            // unequal.
            return Equals(other as ParameterDeclaration);
        }

        [global::System.Diagnostics.DebuggerNonUserCode]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public bool Equals(ParameterDeclaration other)
        {
            // Null is never equal; the same reference is equal without comparing fields.
            if (ReferenceEquals(other, null))
            {
                return false;
            }
            if (ReferenceEquals(other, this))
            {
                return true;
            }
            // Field-by-field value comparison; inactive alternatives read as null through their
            // getters, so object.Equals matches null with null for them.
            if (Name != other.Name) return false;
            if (Description != other.Description) return false;
            if (!object.Equals(ExpectedType, other.ExpectedType)) return false;
            if (!object.Equals(DefaultValue, other.DefaultValue)) return false;
            if (!object.Equals(PerLengthUnitDefaults, other.PerLengthUnitDefaults)) return false;
            if (!object.Equals(DefaultSource, other.DefaultSource)) return false;
            // The choices must match element by element in the same order, so equal sets listed in
            // a different order are unequal.
            if (!choices_.Equals(other.choices_)) return false;
            if (Mode != other.Mode) return false;
            // The active case is compared explicitly as well as the three alternative values.
            if (DefaultTypeCase != other.DefaultTypeCase) return false;
            // Unrecognised fields take part too, so two messages with the same known fields but
            // different extra wire data are unequal.
            return Equals(_unknownFields, other._unknownFields);
        }

        [global::System.Diagnostics.DebuggerNonUserCode]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public override int GetHashCode()
        {
            // Combines field hashes by XOR starting from 1, skipping fields at their default so
            // unset fields add nothing and equal messages produce equal hashes.
            int hash = 1;
            if (Name.Length != 0) hash ^= Name.GetHashCode();
            if (Description.Length != 0) hash ^= Description.GetHashCode();
            if (expectedType_ != null) hash ^= ExpectedType.GetHashCode();
            // Only the active alternative's hash is folded in, matching Equals, which sees the
            // inactive ones as null.
            if (defaultTypeCase_ == DefaultTypeOneofCase.DefaultValue) hash ^= DefaultValue.GetHashCode();
            if (defaultTypeCase_ == DefaultTypeOneofCase.PerLengthUnitDefaults) hash ^= PerLengthUnitDefaults.GetHashCode();
            if (defaultTypeCase_ == DefaultTypeOneofCase.DefaultSource) hash ^= DefaultSource.GetHashCode();
            hash ^= choices_.GetHashCode();
            if (Mode != default(ParameterMode)) hash ^= Mode.GetHashCode();
            // Folds in the case number; with case None this is XOR with 0 and leaves the hash
            // unchanged.
            hash ^= (int)defaultTypeCase_;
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
            // Renders the message as diagnostic JSON, which is also what the DebuggerDisplay
            // attribute on the class shows.
            return pb::JsonFormatter.ToDiagnosticString(this);
        }

        [global::System.Diagnostics.DebuggerNonUserCode]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public void WriteTo(pb::CodedOutputStream output)
        {
            // WriteRawMessage calls back into InternalWriteTo below, which does the actual
            // encoding.
            output.WriteRawMessage(this);
        }

        [global::System.Diagnostics.DebuggerNonUserCode]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        void pb::IBufferMessage.InternalWriteTo(ref pb::WriteContext output)
        {
            // Each raw tag is (field number << 3) | wire type; for Name, (1 << 3) | 2 = 10 marks
            // field 1 as length-delimited, and an empty name is left out.
            if (Name.Length != 0)
            {
                output.WriteRawTag(10);
                output.WriteString(Name);
            }
            if (Description.Length != 0)
            {
                output.WriteRawTag(18);
                output.WriteString(Description);
            }
            if (expectedType_ != null)
            {
                // Tag 26 = (3 << 3) | 2; WriteMessage prefixes the nested message with its length.
                output.WriteRawTag(26);
                output.WriteMessage(ExpectedType);
            }
            // At most one of the three default branches fires, because the case holds a single
            // value.
            if (defaultTypeCase_ == DefaultTypeOneofCase.DefaultValue)
            {
                output.WriteRawTag(34);
                output.WriteMessage(DefaultValue);
            }
            // Choices (field 5) are written between field 4 and field 6 to keep ascending
            // field-number order; each element gets its own tag 42, and an empty list writes
            // nothing.
            choices_.WriteTo(ref output, _repeated_choices_codec);
            if (defaultTypeCase_ == DefaultTypeOneofCase.PerLengthUnitDefaults)
            {
                output.WriteRawTag(50);
                output.WriteMessage(PerLengthUnitDefaults);
            }
            if (defaultTypeCase_ == DefaultTypeOneofCase.DefaultSource)
            {
                // Tag 58 = (7 << 3) | 2 for the data-reference default.
                output.WriteRawTag(58);
                output.WriteMessage(DefaultSource);
            }
            if (Mode != default(ParameterMode))
            {
                // Tag 64 = (8 << 3) | 0: the mode is a varint, not length-delimited, so its wire
                // type is 0.
                output.WriteRawTag(64);
                output.WriteEnum((int)Mode);
            }
            if (_unknownFields != null)
            {
                // Unrecognised fields go last, after all known fields.
                _unknownFields.WriteTo(ref output);
            }
        }

        [global::System.Diagnostics.DebuggerNonUserCode]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public int CalculateSize()
        {
            // Must add up exactly the bytes InternalWriteTo writes, so any change to one needs the
            // same change in the other.
            int size = 0;
            if (Name.Length != 0)
            {
                // The leading 1 is the tag byte: every field number here is below 16, so each tag
                // fits in one varint byte. ComputeStringSize adds the length prefix and the UTF-8
                // bytes, so Name "abc" costs 1 + (1 + 3) = 5 bytes.
                size += 1 + pb::CodedOutputStream.ComputeStringSize(Name);
            }
            if (Description.Length != 0)
            {
                size += 1 + pb::CodedOutputStream.ComputeStringSize(Description);
            }
            if (expectedType_ != null)
            {
                // ComputeMessageSize counts the nested message plus its length prefix.
                size += 1 + pb::CodedOutputStream.ComputeMessageSize(ExpectedType);
            }
            if (defaultTypeCase_ == DefaultTypeOneofCase.DefaultValue)
            {
                size += 1 + pb::CodedOutputStream.ComputeMessageSize(DefaultValue);
            }
            if (defaultTypeCase_ == DefaultTypeOneofCase.PerLengthUnitDefaults)
            {
                size += 1 + pb::CodedOutputStream.ComputeMessageSize(PerLengthUnitDefaults);
            }
            if (defaultTypeCase_ == DefaultTypeOneofCase.DefaultSource)
            {
                size += 1 + pb::CodedOutputStream.ComputeMessageSize(DefaultSource);
            }
            // Includes one tag byte and one length prefix per choice, so the list adds 0 bytes
            // when empty.
            size += choices_.CalculateSize(_repeated_choices_codec);
            if (Mode != default(ParameterMode))
            {
                // ComputeEnumSize counts the varint of the enum number; a zero mode is skipped, as
                // in writing.
                size += 1 + pb::CodedOutputStream.ComputeEnumSize((int)Mode);
            }
            if (_unknownFields != null)
            {
                size += _unknownFields.CalculateSize();
            }
            return size;
        }

        [global::System.Diagnostics.DebuggerNonUserCode]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public void MergeFrom(ParameterDeclaration other)
        {
            // Merging from null leaves this message unchanged.
            if (other == null)
            {
                return;
            }
            // Scalars follow proto3 merge rules: only non-empty or non-zero values from other
            // overwrite ours, so other cannot reset a field back to its default.
            if (other.Name.Length != 0)
            {
                Name = other.Name;
            }
            if (other.Description.Length != 0)
            {
                Description = other.Description;
            }
            // The nested type spec is merged field by field into ours, creating an empty one first
            // when ours is absent, so fields set only on our side survive.
            if (other.expectedType_ != null)
            {
                if (expectedType_ == null)
                {
                    ExpectedType = new global::Zalsavex.Extension.V1.TypeSpec();
                }
                ExpectedType.MergeFrom(other.ExpectedType);
            }
            // Choices are appended rather than replaced, so merging the same message twice lists
            // its choices twice.
            choices_.Add(other.choices_);
            if (other.Mode != default(ParameterMode))
            {
                Mode = other.Mode;
            }
            // If other's alternative matches our active case, the getter returns our value and the
            // two are merged; otherwise the getter returns null, a new empty instance is assigned,
            // which switches the case and drops our previous alternative. For example, with ours
            // holding DefaultSource and other holding DefaultValue, the result holds only a copy
            // of other's DefaultValue.
            switch (other.DefaultTypeCase)
            {
                case DefaultTypeOneofCase.DefaultValue:
                    if (DefaultValue == null)
                    {
                        DefaultValue = new pbwkt::Any();
                    }
                    DefaultValue.MergeFrom(other.DefaultValue);
                    break;
                case DefaultTypeOneofCase.PerLengthUnitDefaults:
                    if (PerLengthUnitDefaults == null)
                    {
                        PerLengthUnitDefaults = new Types.PerLengthUnitDefaults();
                    }
                    PerLengthUnitDefaults.MergeFrom(other.PerLengthUnitDefaults);
                    break;
                case DefaultTypeOneofCase.DefaultSource:
                    if (DefaultSource == null)
                    {
                        DefaultSource = new global::Zalsavex.Extension.V1.DataReference();
                    }
                    DefaultSource.MergeFrom(other.DefaultSource);
                    break;
            }

            // Unrecognised fields from both sides are combined.
            _unknownFields = pb::UnknownFieldSet.MergeFrom(_unknownFields, other._unknownFields);
        }

        [global::System.Diagnostics.DebuggerNonUserCode]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public void MergeFrom(pb::CodedInputStream input)
        {
            // ReadRawMessage calls back into InternalMergeFrom below; parsing merges into the
            // current contents instead of clearing them first.
            input.ReadRawMessage(this);
        }

        [global::System.Diagnostics.DebuggerNonUserCode]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        void pb::IBufferMessage.InternalMergeFrom(ref pb::ParseContext input)
        {
            uint tag;
            // ReadTag returns 0 at the end of the input or of the current length limit, which ends
            // the loop.
            while ((tag = input.ReadTag()) != 0)
            {
                // Wire type 4 is an end-group marker; returning here hands control back to the
                // caller parsing the enclosing group.
                if ((tag & 7) == 4)
                {
                    return;
                }
                switch (tag)
                {
                    // Tags not listed below are kept as unknown fields instead of being dropped.
                    // The switch is on the whole tag, so a known field sent with another wire type
                    // lands here too: field 1 sent as a varint has tag (1 << 3) | 0 = 8, not 10.
                    default:
                        _unknownFields = pb::UnknownFieldSet.MergeFieldFrom(_unknownFields, ref input);
                        break;
                    case 10:
                    {
                        // A repeated occurrence of a string field overwrites the earlier one, so
                        // the last value read wins.
                        Name = input.ReadString();
                        break;
                    }
                    case 18:
                    {
                        Description = input.ReadString();
                        break;
                    }
                    case 26:
                    {
                        // Repeated occurrences of the expected type merge into the same instance
                        // instead of replacing it.
                        if (expectedType_ == null)
                        {
                            ExpectedType = new global::Zalsavex.Extension.V1.TypeSpec();
                        }
                        input.ReadMessage(ExpectedType);
                        break;
                    }
                    case 34:
                    {
                        // Starts from a copy of the current default value when DefaultValue is
                        // already active, so repeated occurrences merge; when another alternative
                        // is active it starts empty, and the assignment below replaces that
                        // alternative.
                        pbwkt::Any subBuilder = new pbwkt::Any();
                        if (defaultTypeCase_ == DefaultTypeOneofCase.DefaultValue)
                        {
                            subBuilder.MergeFrom(DefaultValue);
                        }
                        input.ReadMessage(subBuilder);
                        // Assigning through the setter is what makes DefaultValue the active case.
                        DefaultValue = subBuilder;
                        break;
                    }
                    case 42:
                    {
                        // Appends each choice read under tag 42; earlier entries are kept.
                        choices_.AddEntriesFrom(ref input, _repeated_choices_codec);
                        break;
                    }
                    case 50:
                    {
                        // Same merge-then-assign pattern as tag 34, for the per-length-unit
                        // alternative.
                        Types.PerLengthUnitDefaults subBuilder = new Types.PerLengthUnitDefaults();
                        if (defaultTypeCase_ == DefaultTypeOneofCase.PerLengthUnitDefaults)
                        {
                            subBuilder.MergeFrom(PerLengthUnitDefaults);
                        }
                        input.ReadMessage(subBuilder);
                        PerLengthUnitDefaults = subBuilder;
                        break;
                    }
                    case 58:
                    {
                        // Same merge-then-assign pattern, for the data-reference alternative.
                        global::Zalsavex.Extension.V1.DataReference subBuilder = new global::Zalsavex.Extension.V1.DataReference();
                        if (defaultTypeCase_ == DefaultTypeOneofCase.DefaultSource)
                        {
                            subBuilder.MergeFrom(DefaultSource);
                        }
                        input.ReadMessage(subBuilder);
                        DefaultSource = subBuilder;
                        break;
                    }
                    case 64:
                    {
                        // The varint is cast without a range check, so numbers not named in
                        // ParameterMode are still stored as their raw value.
                        Mode = (ParameterMode)input.ReadEnum();
                        break;
                    }
                }
            }
        }

        /// <summary>Container for nested types declared in the ParameterDeclaration message type.</summary>
        [global::System.Diagnostics.DebuggerNonUserCode]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public static class Types
        {
            /// <summary>
            /// Eight independent optional Any values, one per length unit with field numbers 1
            /// through 8; a null field is absent, and unlike the outer oneof any combination may be
            /// set at once.
            /// </summary>
            [global::System.Diagnostics.DebuggerDisplay("{ToString(),nq}")]
            public sealed class PerLengthUnitDefaults : pb::IMessage<PerLengthUnitDefaults>, pb::IBufferMessage
            {
                /// <summary>
                /// Backs Parser with a factory for empty instances that parsing then fills.
                /// </summary>
                private static readonly pb::MessageParser<PerLengthUnitDefaults> _parser = new pb::MessageParser<PerLengthUnitDefaults>(() => new PerLengthUnitDefaults());
                /// <summary>
                /// Unrecognised wire fields, null until one arrives, written back after the known
                /// fields.
                /// </summary>
                private pb::UnknownFieldSet _unknownFields;

                [global::System.Diagnostics.DebuggerNonUserCode]
                [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
                public static pb::MessageParser<PerLengthUnitDefaults> Parser { get { return _parser; } }

                [global::System.Diagnostics.DebuggerNonUserCode]
                [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
                public static pbr::MessageDescriptor Descriptor
                {
                    // Descriptor is the first nested type of ParameterDeclaration's descriptor, so
                    // it depends on the outer index being right.
                    get { return ParameterDeclaration.Descriptor.NestedTypes[0]; }
                }

                [global::System.Diagnostics.DebuggerNonUserCode]
                [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
                pbr::MessageDescriptor pb::IMessage.Descriptor
                {
                    get { return Descriptor; }
                }

                [global::System.Diagnostics.DebuggerNonUserCode]
                [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
                public PerLengthUnitDefaults()
                {
                }

                /// <summary>
                /// Deep copy: each non-null unit value is cloned and each null one stays null, so
                /// both copies can be changed independently.
                /// </summary>
                [global::System.Diagnostics.DebuggerNonUserCode]
                [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
                public PerLengthUnitDefaults(PerLengthUnitDefaults other) : this()
                {
                    millimeter_ = other.millimeter_ != null ? other.millimeter_.Clone() : null;
                    centimeter_ = other.centimeter_ != null ? other.centimeter_.Clone() : null;
                    meter_ = other.meter_ != null ? other.meter_.Clone() : null;
                    kilometer_ = other.kilometer_ != null ? other.kilometer_.Clone() : null;
                    inch_ = other.inch_ != null ? other.inch_.Clone() : null;
                    foot_ = other.foot_ != null ? other.foot_.Clone() : null;
                    yard_ = other.yard_ != null ? other.yard_.Clone() : null;
                    mile_ = other.mile_ != null ? other.mile_.Clone() : null;
                    _unknownFields = pb::UnknownFieldSet.Clone(other._unknownFields);
                }

                [global::System.Diagnostics.DebuggerNonUserCode]
                [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
                public PerLengthUnitDefaults Clone()
                {
                    // Returns a deep copy through the copy constructor above.
                    return new PerLengthUnitDefaults(this);
                }

                /// <summary>Field number for the "millimeter" field.</summary>
                public const int MillimeterFieldNumber = 1;
                /// <summary>
                /// Null means no value for this unit; the setter accepts null to clear it. The same
                /// holds for the seven unit fields that follow.
                /// </summary>
                private pbwkt::Any millimeter_;
                [global::System.Diagnostics.DebuggerNonUserCode]
                [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
                public pbwkt::Any Millimeter
                {
                    get { return millimeter_; }
                    set { millimeter_ = value; }
                }

                /// <summary>Field number for the "centimeter" field.</summary>
                public const int CentimeterFieldNumber = 2;
                private pbwkt::Any centimeter_;
                [global::System.Diagnostics.DebuggerNonUserCode]
                [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
                public pbwkt::Any Centimeter
                {
                    get { return centimeter_; }
                    set { centimeter_ = value; }
                }

                /// <summary>Field number for the "meter" field.</summary>
                public const int MeterFieldNumber = 3;
                private pbwkt::Any meter_;
                [global::System.Diagnostics.DebuggerNonUserCode]
                [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
                public pbwkt::Any Meter
                {
                    get { return meter_; }
                    set { meter_ = value; }
                }

                /// <summary>Field number for the "kilometer" field.</summary>
                public const int KilometerFieldNumber = 4;
                private pbwkt::Any kilometer_;
                [global::System.Diagnostics.DebuggerNonUserCode]
                [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
                public pbwkt::Any Kilometer
                {
                    get { return kilometer_; }
                    set { kilometer_ = value; }
                }

                /// <summary>Field number for the "inch" field.</summary>
                public const int InchFieldNumber = 5;
                private pbwkt::Any inch_;
                [global::System.Diagnostics.DebuggerNonUserCode]
                [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
                public pbwkt::Any Inch
                {
                    get { return inch_; }
                    set { inch_ = value; }
                }

                /// <summary>Field number for the "foot" field.</summary>
                public const int FootFieldNumber = 6;
                private pbwkt::Any foot_;
                [global::System.Diagnostics.DebuggerNonUserCode]
                [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
                public pbwkt::Any Foot
                {
                    get { return foot_; }
                    set { foot_ = value; }
                }

                /// <summary>Field number for the "yard" field.</summary>
                public const int YardFieldNumber = 7;
                private pbwkt::Any yard_;
                [global::System.Diagnostics.DebuggerNonUserCode]
                [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
                public pbwkt::Any Yard
                {
                    get { return yard_; }
                    set { yard_ = value; }
                }

                /// <summary>Field number for the "mile" field.</summary>
                public const int MileFieldNumber = 8;
                private pbwkt::Any mile_;
                [global::System.Diagnostics.DebuggerNonUserCode]
                [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
                public pbwkt::Any Mile
                {
                    get { return mile_; }
                    set { mile_ = value; }
                }

                [global::System.Diagnostics.DebuggerNonUserCode]
                [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
                public override bool Equals(object other)
                {
                    // Non-PerLengthUnitDefaults arguments become null through the as cast and
                    // compare unequal.
                    return Equals(other as PerLengthUnitDefaults);
                }

                [global::System.Diagnostics.DebuggerNonUserCode]
                [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
                public bool Equals(PerLengthUnitDefaults other)
                {
                    // Null is never equal; the same reference is equal without further checks.
                    if (ReferenceEquals(other, null))
                    {
                        return false;
                    }
                    if (ReferenceEquals(other, this))
                    {
                        return true;
                    }
                    // Compares all eight units plus unrecognised fields; a unit null on one side
                    // and set on the other makes the messages unequal.
                    if (!object.Equals(Millimeter, other.Millimeter)) return false;
                    if (!object.Equals(Centimeter, other.Centimeter)) return false;
                    if (!object.Equals(Meter, other.Meter)) return false;
                    if (!object.Equals(Kilometer, other.Kilometer)) return false;
                    if (!object.Equals(Inch, other.Inch)) return false;
                    if (!object.Equals(Foot, other.Foot)) return false;
                    if (!object.Equals(Yard, other.Yard)) return false;
                    if (!object.Equals(Mile, other.Mile)) return false;
                    return Equals(_unknownFields, other._unknownFields);
                }

                [global::System.Diagnostics.DebuggerNonUserCode]
                [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
                public override int GetHashCode()
                {
                    // XOR of the hashes of the units that are set, starting from 1; absent units
                    // contribute nothing, so a message with no units set hashes from 1 and any
                    // unknown fields alone.
                    int hash = 1;
                    if (millimeter_ != null) hash ^= Millimeter.GetHashCode();
                    if (centimeter_ != null) hash ^= Centimeter.GetHashCode();
                    if (meter_ != null) hash ^= Meter.GetHashCode();
                    if (kilometer_ != null) hash ^= Kilometer.GetHashCode();
                    if (inch_ != null) hash ^= Inch.GetHashCode();
                    if (foot_ != null) hash ^= Foot.GetHashCode();
                    if (yard_ != null) hash ^= Yard.GetHashCode();
                    if (mile_ != null) hash ^= Mile.GetHashCode();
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
                    // Renders the units as diagnostic JSON.
                    return pb::JsonFormatter.ToDiagnosticString(this);
                }

                [global::System.Diagnostics.DebuggerNonUserCode]
                [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
                public void WriteTo(pb::CodedOutputStream output)
                {
                    // WriteRawMessage calls back into InternalWriteTo below.
                    output.WriteRawMessage(this);
                }

                [global::System.Diagnostics.DebuggerNonUserCode]
                [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
                void pb::IBufferMessage.InternalWriteTo(ref pb::WriteContext output)
                {
                    // Tags run 10, 18, 26 and on up to 66: field n is written as (n << 3) | 2, so
                    // mile, field 8, becomes (8 << 3) | 2 = 66. Units are written in field order
                    // and absent ones are skipped.
                    if (millimeter_ != null)
                    {
                        output.WriteRawTag(10);
                        output.WriteMessage(Millimeter);
                    }
                    if (centimeter_ != null)
                    {
                        output.WriteRawTag(18);
                        output.WriteMessage(Centimeter);
                    }
                    if (meter_ != null)
                    {
                        output.WriteRawTag(26);
                        output.WriteMessage(Meter);
                    }
                    if (kilometer_ != null)
                    {
                        output.WriteRawTag(34);
                        output.WriteMessage(Kilometer);
                    }
                    if (inch_ != null)
                    {
                        output.WriteRawTag(42);
                        output.WriteMessage(Inch);
                    }
                    if (foot_ != null)
                    {
                        output.WriteRawTag(50);
                        output.WriteMessage(Foot);
                    }
                    if (yard_ != null)
                    {
                        output.WriteRawTag(58);
                        output.WriteMessage(Yard);
                    }
                    if (mile_ != null)
                    {
                        output.WriteRawTag(66);
                        output.WriteMessage(Mile);
                    }
                    if (_unknownFields != null)
                    {
                        // Unrecognised fields go last.
                        _unknownFields.WriteTo(ref output);
                    }
                }

                [global::System.Diagnostics.DebuggerNonUserCode]
                [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
                public int CalculateSize()
                {
                    // Must match InternalWriteTo byte for byte; each present unit costs 1 tag
                    // byte, since every field number is below 16, plus its length-prefixed Any.
                    int size = 0;
                    if (millimeter_ != null)
                    {
                        size += 1 + pb::CodedOutputStream.ComputeMessageSize(Millimeter);
                    }
                    if (centimeter_ != null)
                    {
                        size += 1 + pb::CodedOutputStream.ComputeMessageSize(Centimeter);
                    }
                    if (meter_ != null)
                    {
                        size += 1 + pb::CodedOutputStream.ComputeMessageSize(Meter);
                    }
                    if (kilometer_ != null)
                    {
                        size += 1 + pb::CodedOutputStream.ComputeMessageSize(Kilometer);
                    }
                    if (inch_ != null)
                    {
                        size += 1 + pb::CodedOutputStream.ComputeMessageSize(Inch);
                    }
                    if (foot_ != null)
                    {
                        size += 1 + pb::CodedOutputStream.ComputeMessageSize(Foot);
                    }
                    if (yard_ != null)
                    {
                        size += 1 + pb::CodedOutputStream.ComputeMessageSize(Yard);
                    }
                    if (mile_ != null)
                    {
                        size += 1 + pb::CodedOutputStream.ComputeMessageSize(Mile);
                    }
                    if (_unknownFields != null)
                    {
                        size += _unknownFields.CalculateSize();
                    }
                    // Returns 0 for a message with no units and no unknown fields.
                    return size;
                }

                [global::System.Diagnostics.DebuggerNonUserCode]
                [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
                public void MergeFrom(PerLengthUnitDefaults other)
                {
                    // Merging from null leaves this message unchanged.
                    if (other == null)
                    {
                        return;
                    }
                    // Each unit present on other is merged into ours, creating an empty Any first
                    // when ours is absent; units absent on other leave ours untouched. Any's own
                    // MergeFrom copies other's type URL and value only where they are non-empty.
                    if (other.millimeter_ != null)
                    {
                        if (millimeter_ == null)
                        {
                            Millimeter = new pbwkt::Any();
                        }
                        Millimeter.MergeFrom(other.Millimeter);
                    }
                    if (other.centimeter_ != null)
                    {
                        if (centimeter_ == null)
                        {
                            Centimeter = new pbwkt::Any();
                        }
                        Centimeter.MergeFrom(other.Centimeter);
                    }
                    if (other.meter_ != null)
                    {
                        if (meter_ == null)
                        {
                            Meter = new pbwkt::Any();
                        }
                        Meter.MergeFrom(other.Meter);
                    }
                    if (other.kilometer_ != null)
                    {
                        if (kilometer_ == null)
                        {
                            Kilometer = new pbwkt::Any();
                        }
                        Kilometer.MergeFrom(other.Kilometer);
                    }
                    if (other.inch_ != null)
                    {
                        if (inch_ == null)
                        {
                            Inch = new pbwkt::Any();
                        }
                        Inch.MergeFrom(other.Inch);
                    }
                    if (other.foot_ != null)
                    {
                        if (foot_ == null)
                        {
                            Foot = new pbwkt::Any();
                        }
                        Foot.MergeFrom(other.Foot);
                    }
                    if (other.yard_ != null)
                    {
                        if (yard_ == null)
                        {
                            Yard = new pbwkt::Any();
                        }
                        Yard.MergeFrom(other.Yard);
                    }
                    if (other.mile_ != null)
                    {
                        if (mile_ == null)
                        {
                            Mile = new pbwkt::Any();
                        }
                        Mile.MergeFrom(other.Mile);
                    }
                    // Unrecognised fields from both sides are combined.
                    _unknownFields = pb::UnknownFieldSet.MergeFrom(_unknownFields, other._unknownFields);
                }

                [global::System.Diagnostics.DebuggerNonUserCode]
                [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
                public void MergeFrom(pb::CodedInputStream input)
                {
                    // ReadRawMessage calls back into InternalMergeFrom below, merging into the
                    // current contents.
                    input.ReadRawMessage(this);
                }

                [global::System.Diagnostics.DebuggerNonUserCode]
                [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
                void pb::IBufferMessage.InternalMergeFrom(ref pb::ParseContext input)
                {
                    uint tag;
                    // Reads tags until ReadTag returns 0 at the end of input or of the current
                    // length limit.
                    while ((tag = input.ReadTag()) != 0)
                    {
                        // Wire type 4 ends an enclosing group, so control returns to the caller.
                        if ((tag & 7) == 4)
                        {
                            return;
                        }
                        switch (tag)
                        {
                            default:
                                // Tags other than the eight listed, including a known field sent
                                // with a different wire type, are kept as unknown fields.
                                _unknownFields = pb::UnknownFieldSet.MergeFieldFrom(_unknownFields, ref input);
                                break;
                            case 10:
                            {
                                // Repeated occurrences of the same unit merge into one Any instead
                                // of replacing it; cases 18 through 66 repeat this pattern for the
                                // other units.
                                if (millimeter_ == null)
                                {
                                    Millimeter = new pbwkt::Any();
                                }
                                input.ReadMessage(Millimeter);
                                break;
                            }
                            case 18:
                            {
                                if (centimeter_ == null)
                                {
                                    Centimeter = new pbwkt::Any();
                                }
                                input.ReadMessage(Centimeter);
                                break;
                            }
                            case 26:
                            {
                                if (meter_ == null)
                                {
                                    Meter = new pbwkt::Any();
                                }
                                input.ReadMessage(Meter);
                                break;
                            }
                            case 34:
                            {
                                if (kilometer_ == null)
                                {
                                    Kilometer = new pbwkt::Any();
                                }
                                input.ReadMessage(Kilometer);
                                break;
                            }
                            case 42:
                            {
                                if (inch_ == null)
                                {
                                    Inch = new pbwkt::Any();
                                }
                                input.ReadMessage(Inch);
                                break;
                            }
                            case 50:
                            {
                                if (foot_ == null)
                                {
                                    Foot = new pbwkt::Any();
                                }
                                input.ReadMessage(Foot);
                                break;
                            }
                            case 58:
                            {
                                if (yard_ == null)
                                {
                                    Yard = new pbwkt::Any();
                                }
                                input.ReadMessage(Yard);
                                break;
                            }
                            case 66:
                            {
                                // Tag 66 is the mile unit, field 8, the last known field.
                                if (mile_ == null)
                                {
                                    Mile = new pbwkt::Any();
                                }
                                input.ReadMessage(Mile);
                                break;
                            }
                        }
                    }
                }
            }
        }
    }
}
