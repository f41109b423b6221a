using System;
using System.CodeDom.Compiler;
using System.Diagnostics;
using Google.Protobuf;
using Google.Protobuf.Collections;
using Google.Protobuf.Reflection;

namespace Zalsavex.Data.Model.V1
{
    [DebuggerDisplay("{ToString(),nq}")]
    public sealed class ParameterChoice : IMessage<ParameterChoice>, IMessage, IEquatable<ParameterChoice>, IDeepCloneable<ParameterChoice>, IBufferMessage
    {
        private static readonly MessageParser<ParameterChoice> _parser = new MessageParser<ParameterChoice>(() => new ParameterChoice());

        private UnknownFieldSet _unknownFields;

        public const int ValueFieldNumber = 1;
        public const int LabelFieldNumber = 2;

        [DebuggerNonUserCode]
        [GeneratedCode("protoc", null)]
        public static MessageParser<ParameterChoice> Parser => _parser;

        [DebuggerNonUserCode]
        [GeneratedCode("protoc", null)]
        public static MessageDescriptor Descriptor => ModelReflection.Descriptor.MessageTypes[19];

        [DebuggerNonUserCode]
        [GeneratedCode("protoc", null)]
        MessageDescriptor IMessage.Descriptor => Descriptor;

        private string value_ = "";
        private string label_ = "";

        [DebuggerNonUserCode]
        [GeneratedCode("protoc", null)]
        public ParameterChoice()
        {
        }

        [DebuggerNonUserCode]
        [GeneratedCode("protoc", null)]
        public ParameterChoice(ParameterChoice other) : this()
        {
            value_ = other.value_;
            label_ = other.label_;
            _unknownFields = UnknownFieldSet.Clone(other._unknownFields);
        }

        [DebuggerNonUserCode]
        [GeneratedCode("protoc", null)]
        public ParameterChoice Clone() => new ParameterChoice(this);

        [DebuggerNonUserCode]
        [GeneratedCode("protoc", null)]
        public string Value
        {
            get => value_;
            set => value_ = ProtoPreconditions.CheckNotNull(value, "value");
        }

        [DebuggerNonUserCode]
        [GeneratedCode("protoc", null)]
        public string Label
        {
            get => label_;
            set => label_ = ProtoPreconditions.CheckNotNull(value, "value");
        }

        [DebuggerNonUserCode]
        [GeneratedCode("protoc", null)]
        public override bool Equals(object other) => Equals(other as ParameterChoice);

        [DebuggerNonUserCode]
        [GeneratedCode("protoc", null)]
        public bool Equals(ParameterChoice other)
        {
            if (ReferenceEquals(other, null)) return false;
            if (ReferenceEquals(other, this)) return true;
            if (Value != other.Value) return false;
            if (Label != other.Label) return false;
            return Equals(_unknownFields, other._unknownFields);
        }

        [DebuggerNonUserCode]
        [GeneratedCode("protoc", null)]
        public override int GetHashCode()
        {
            int hash = 1;
            if (Value.Length != 0) hash ^= Value.GetHashCode();
            if (Label.Length != 0) hash ^= Label.GetHashCode();
            if (_unknownFields != null) hash ^= _unknownFields.GetHashCode();
            return hash;
        }

        [DebuggerNonUserCode]
        [GeneratedCode("protoc", null)]
        public override string ToString() => JsonFormatter.ToDiagnosticString(this);

        [DebuggerNonUserCode]
        [GeneratedCode("protoc", null)]
        public void WriteTo(CodedOutputStream output)
        {
            output.WriteRawMessage(this);
        }

        [DebuggerNonUserCode]
        [GeneratedCode("protoc", null)]
        void IBufferMessage.InternalWriteTo(ref WriteContext output)
        {
            if (Value.Length != 0)
            {
                output.WriteRawTag(10);
                output.WriteString(Value);
            }
            if (Label.Length != 0)
            {
                output.WriteRawTag(18);
                output.WriteString(Label);
            }
            if (_unknownFields != null)
            {
                _unknownFields.WriteTo(ref output);
            }
        }

        [DebuggerNonUserCode]
        [GeneratedCode("protoc", null)]
        public int CalculateSize()
        {
            int size = 0;
            if (Value.Length != 0) size += 1 + CodedOutputStream.ComputeStringSize(Value);
            if (Label.Length != 0) size += 1 + CodedOutputStream.ComputeStringSize(Label);
            if (_unknownFields != null) size += _unknownFields.CalculateSize();
            return size;
        }

        [DebuggerNonUserCode]
        [GeneratedCode("protoc", null)]
        public void MergeFrom(ParameterChoice other)
        {
            if (other == null) return;
            if (other.Value.Length != 0) Value = other.Value;
            if (other.Label.Length != 0) Label = other.Label;
            _unknownFields = UnknownFieldSet.MergeFrom(_unknownFields, other._unknownFields);
        }

        [DebuggerNonUserCode]
        [GeneratedCode("protoc", null)]
        public void MergeFrom(CodedInputStream input)
        {
            input.ReadRawMessage(this);
        }

        [DebuggerNonUserCode]
        [GeneratedCode("protoc", null)]
        void IBufferMessage.InternalMergeFrom(ref ParseContext input)
        {
            uint tag;
            while ((tag = input.ReadTag()) != 0)
            {
                if ((tag & 7) == 4) return;
                switch (tag)
                {
                    case 10:
                        Value = input.ReadString();
                        break;
                    case 18:
                        Label = input.ReadString();
                        break;
                    default:
                        _unknownFields = UnknownFieldSet.MergeFieldFrom(_unknownFields, ref input);
                        break;
                }
            }
        }
    }

    [DebuggerDisplay("{ToString(),nq}")]
    public sealed class ResolvedParameters : IMessage<ResolvedParameters>, IMessage, IEquatable<ResolvedParameters>, IDeepCloneable<ResolvedParameters>, IBufferMessage
    {
        private static readonly MessageParser<ResolvedParameters> _parser = new MessageParser<ResolvedParameters>(() => new ResolvedParameters());

        private static readonly MapField<string, Google.Protobuf.WellKnownTypes.Any>.Codec _map_values_codec =
            new MapField<string, Google.Protobuf.WellKnownTypes.Any>.Codec(
                FieldCodec.ForString(10, ""),
                FieldCodec.ForMessage(18, Google.Protobuf.WellKnownTypes.Any.Parser),
                10);

        private UnknownFieldSet _unknownFields;

        public const int ValuesFieldNumber = 1;

        [DebuggerNonUserCode]
        [GeneratedCode("protoc", null)]
        public static MessageParser<ResolvedParameters> Parser => _parser;

        [DebuggerNonUserCode]
        [GeneratedCode("protoc", null)]
        public static MessageDescriptor Descriptor => ModelReflection.Descriptor.MessageTypes[20];

        [DebuggerNonUserCode]
        [GeneratedCode("protoc", null)]
        MessageDescriptor IMessage.Descriptor => Descriptor;

        private readonly MapField<string, Google.Protobuf.WellKnownTypes.Any> values_ = new MapField<string, Google.Protobuf.WellKnownTypes.Any>();

        [DebuggerNonUserCode]
        [GeneratedCode("protoc", null)]
        public ResolvedParameters()
        {
        }

        [DebuggerNonUserCode]
        [GeneratedCode("protoc", null)]
        public ResolvedParameters(ResolvedParameters other) : this()
        {
            values_ = other.values_.Clone();
            _unknownFields = UnknownFieldSet.Clone(other._unknownFields);
        }

        [DebuggerNonUserCode]
        [GeneratedCode("protoc", null)]
        public ResolvedParameters Clone() => new ResolvedParameters(this);

        [DebuggerNonUserCode]
        [GeneratedCode("protoc", null)]
        public MapField<string, Google.Protobuf.WellKnownTypes.Any> Values => values_;

        [DebuggerNonUserCode]
        [GeneratedCode("protoc", null)]
        public override bool Equals(object other) => Equals(other as ResolvedParameters);

        [DebuggerNonUserCode]
        [GeneratedCode("protoc", null)]
        public bool Equals(ResolvedParameters other)
        {
            if (ReferenceEquals(other, null)) return false;
            if (ReferenceEquals(other, this)) return true;
            if (!Values.Equals(other.Values)) return false;
            return Equals(_unknownFields, other._unknownFields);
        }

        [DebuggerNonUserCode]
        [GeneratedCode("protoc", null)]
        public override int GetHashCode()
        {
            int hash = 1;
            hash ^= Values.GetHashCode();
            if (_unknownFields != null) hash ^= _unknownFields.GetHashCode();
            return hash;
        }

        [DebuggerNonUserCode]
        [GeneratedCode("protoc", null)]
        public override string ToString() => JsonFormatter.ToDiagnosticString(this);

        [DebuggerNonUserCode]
        [GeneratedCode("protoc", null)]
        public void WriteTo(CodedOutputStream output)
        {
            output.WriteRawMessage(this);
        }

        [DebuggerNonUserCode]
        [GeneratedCode("protoc", null)]
        void IBufferMessage.InternalWriteTo(ref WriteContext output)
        {
            values_.WriteTo(ref output, _map_values_codec);
            if (_unknownFields != null)
            {
                _unknownFields.WriteTo(ref output);
            }
        }

        [DebuggerNonUserCode]
        [GeneratedCode("protoc", null)]
        public int CalculateSize()
        {
            int size = 0;
            size += values_.CalculateSize(_map_values_codec);
            if (_unknownFields != null) size += _unknownFields.CalculateSize();
            return size;
        }

        [DebuggerNonUserCode]
        [GeneratedCode("protoc", null)]
        public void MergeFrom(ResolvedParameters other)
        {
            if (other == null) return;
            values_.MergeFrom(other.values_);
            _unknownFields = UnknownFieldSet.MergeFrom(_unknownFields, other._unknownFields);
        }

        [DebuggerNonUserCode]
        [GeneratedCode("protoc", null)]
        public void MergeFrom(CodedInputStream input)
        {
            input.ReadRawMessage(this);
        }

        [DebuggerNonUserCode]
        [GeneratedCode("protoc", null)]
        void IBufferMessage.InternalMergeFrom(ref ParseContext input)
        {
            uint tag;
            while ((tag = input.ReadTag()) != 0)
            {
                if ((tag & 7) == 4) return;
                if (tag == 10)
                {
                    values_.AddEntriesFrom(ref input, _map_values_codec);
                }
                else
                {
                    _unknownFields = UnknownFieldSet.MergeFieldFrom(_unknownFields, ref input);
                }
            }
        }
    }

    [DebuggerDisplay("{ToString(),nq}")]
    public sealed class ParametricExpression : IMessage<ParametricExpression>, IMessage, IEquatable<ParametricExpression>, IDeepCloneable<ParametricExpression>, IBufferMessage
    {
        private static readonly MessageParser<ParametricExpression> _parser = new MessageParser<ParametricExpression>(() => new ParametricExpression());

        private UnknownFieldSet _unknownFields;

        public const int LiteralFieldNumber = 1;
        public const int BindingFieldNumber = 2;
        public const int BinaryOpFieldNumber = 3;
        public const int ParameterFieldNumber = 4;
        public const int NegFieldNumber = 5;
        public const int SelectFieldNumber = 7;

        private object node_;
        private NodeOneofCase nodeCase_ = NodeOneofCase.None;

        public enum NodeOneofCase
        {
            None = 0,
            Literal = 1,
            Binding = 2,
            BinaryOp = 3,
            Parameter = 4,
            Neg = 5,
            Select = 7,
        }

        [DebuggerNonUserCode]
        [GeneratedCode("protoc", null)]
        public static MessageParser<ParametricExpression> Parser => _parser;

        [DebuggerNonUserCode]
        [GeneratedCode("protoc", null)]
        public static MessageDescriptor Descriptor => ModelReflection.Descriptor.MessageTypes[21];

        [DebuggerNonUserCode]
        [GeneratedCode("protoc", null)]
        MessageDescriptor IMessage.Descriptor => Descriptor;

        [DebuggerNonUserCode]
        [GeneratedCode("protoc", null)]
        public ParametricExpression()
        {
        }

        [DebuggerNonUserCode]
        [GeneratedCode("protoc", null)]
        public ParametricExpression(ParametricExpression other) : this()
        {
            switch (other.NodeCase)
            {
                case NodeOneofCase.Literal:
                    Literal = other.Literal;
                    break;
                case NodeOneofCase.Binding:
                    Binding = other.Binding.Clone();
                    break;
                case NodeOneofCase.BinaryOp:
                    BinaryOp = other.BinaryOp.Clone();
                    break;
                case NodeOneofCase.Parameter:
                    Parameter = other.Parameter;
                    break;
                case NodeOneofCase.Neg:
                    Neg = other.Neg.Clone();
                    break;
                case NodeOneofCase.Select:
                    Select = other.Select.Clone();
                    break;
            }
            _unknownFields = UnknownFieldSet.Clone(other._unknownFields);
        }

        [DebuggerNonUserCode]
        [GeneratedCode("protoc", null)]
        public ParametricExpression Clone() => new ParametricExpression(this);

        [DebuggerNonUserCode]
        [GeneratedCode("protoc", null)]
        public double Literal
        {
            get => HasLiteral ? (double)node_ : 0D;
            set
            {
                node_ = value;
                nodeCase_ = NodeOneofCase.Literal;
            }
        }

        [DebuggerNonUserCode]
        [GeneratedCode("protoc", null)]
        public bool HasLiteral => nodeCase_ == NodeOneofCase.Literal;

        [DebuggerNonUserCode]
        [GeneratedCode("protoc", null)]
        public void ClearLiteral()
        {
            if (HasLiteral) ClearNode();
        }

        [DebuggerNonUserCode]
        [GeneratedCode("protoc", null)]
        public Zalsavex.Extension.V1.DataReference Binding
        {
            get => nodeCase_ == NodeOneofCase.Binding ? (Zalsavex.Extension.V1.DataReference)node_ : null;
            set
            {
                node_ = value;
                nodeCase_ = value == null ? NodeOneofCase.None : NodeOneofCase.Binding;
            }
        }

        [DebuggerNonUserCode]
        [GeneratedCode("protoc", null)]
        public ParametricBinaryOp BinaryOp
        {
            get => nodeCase_ == NodeOneofCase.BinaryOp ? (ParametricBinaryOp)node_ : null;
            set
            {
                node_ = value;
                nodeCase_ = value == null ? NodeOneofCase.None : NodeOneofCase.BinaryOp;
            }
        }

        [DebuggerNonUserCode]
        [GeneratedCode("protoc", null)]
        public string Parameter
        {
            get => HasParameter ? (string)node_ : "";
            set
            {
                node_ = ProtoPreconditions.CheckNotNull(value, "value");
                nodeCase_ = NodeOneofCase.Parameter;
            }
        }

        [DebuggerNonUserCode]
        [GeneratedCode("protoc", null)]
        public bool HasParameter => nodeCase_ == NodeOneofCase.Parameter;

        [DebuggerNonUserCode]
        [GeneratedCode("protoc", null)]
        public void ClearParameter()
        {
            if (HasParameter) ClearNode();
        }

        [DebuggerNonUserCode]
        [GeneratedCode("protoc", null)]
        public ParametricExpression Neg
        {
            get => nodeCase_ == NodeOneofCase.Neg ? (ParametricExpression)node_ : null;
            set
            {
                node_ = value;
                nodeCase_ = value == null ? NodeOneofCase.None : NodeOneofCase.Neg;
            }
        }

        [DebuggerNonUserCode]
        [GeneratedCode("protoc", null)]
        public ParametricSelect Select
        {
            get => nodeCase_ == NodeOneofCase.Select ? (ParametricSelect)node_ : null;
            set
            {
                node_ = value;
                nodeCase_ = value == null ? NodeOneofCase.None : NodeOneofCase.Select;
            }
        }

        [DebuggerNonUserCode]
        [GeneratedCode("protoc", null)]
        public NodeOneofCase NodeCase => nodeCase_;

        [DebuggerNonUserCode]
        [GeneratedCode("protoc", null)]
        public void ClearNode()
        {
            nodeCase_ = NodeOneofCase.None;
            node_ = null;
        }

        [DebuggerNonUserCode]
        [GeneratedCode("protoc", null)]
        public override bool Equals(object other) => Equals(other as ParametricExpression);

        [DebuggerNonUserCode]
        [GeneratedCode("protoc", null)]
        public bool Equals(ParametricExpression other)
        {
            if (ReferenceEquals(other, null)) return false;
            if (ReferenceEquals(other, this)) return true;
            if (!ProtobufEqualityComparers.BitwiseDoubleEqualityComparer.Equals(Literal, other.Literal)) return false;
            if (!Equals(Binding, other.Binding)) return false;
            if (!Equals(BinaryOp, other.BinaryOp)) return false;
            if (Parameter != other.Parameter) return false;
            if (!Equals(Neg, other.Neg)) return false;
            if (!Equals(Select, other.Select)) return false;
            if (NodeCase != other.NodeCase) return false;
            return Equals(_unknownFields, other._unknownFields);
        }

        [DebuggerNonUserCode]
        [GeneratedCode("protoc", null)]
        public override int GetHashCode()
        {
            int hash = 1;
            if (HasLiteral) hash ^= ProtobufEqualityComparers.BitwiseDoubleEqualityComparer.GetHashCode(Literal);
            if (nodeCase_ == NodeOneofCase.Binding) hash ^= Binding.GetHashCode();
            if (nodeCase_ == NodeOneofCase.BinaryOp) hash ^= BinaryOp.GetHashCode();
            if (HasParameter) hash ^= Parameter.GetHashCode();
            if (nodeCase_ == NodeOneofCase.Neg) hash ^= Neg.GetHashCode();
            if (nodeCase_ == NodeOneofCase.Select) hash ^= Select.GetHashCode();
            hash ^= (int)nodeCase_;
            if (_unknownFields != null) hash ^= _unknownFields.GetHashCode();
            return hash;
        }

        [DebuggerNonUserCode]
        [GeneratedCode("protoc", null)]
        public override string ToString() => JsonFormatter.ToDiagnosticString(this);

        [DebuggerNonUserCode]
        [GeneratedCode("protoc", null)]
        public void WriteTo(CodedOutputStream output)
        {
            output.WriteRawMessage(this);
        }

        [DebuggerNonUserCode]
        [GeneratedCode("protoc", null)]
        void IBufferMessage.InternalWriteTo(ref WriteContext output)
        {
            if (HasLiteral)
            {
                output.WriteRawTag(9);
                output.WriteDouble(Literal);
            }
            if (nodeCase_ == NodeOneofCase.Binding)
            {
                output.WriteRawTag(18);
                output.WriteMessage(Binding);
            }
            if (nodeCase_ == NodeOneofCase.BinaryOp)
            {
                output.WriteRawTag(26);
                output.WriteMessage(BinaryOp);
            }
            if (HasParameter)
            {
                output.WriteRawTag(34);
                output.WriteString(Parameter);
            }
            if (nodeCase_ == NodeOneofCase.Neg)
            {
                output.WriteRawTag(42);
                output.WriteMessage(Neg);
            }
            if (nodeCase_ == NodeOneofCase.Select)
            {
                output.WriteRawTag(58);
                output.WriteMessage(Select);
            }
            if (_unknownFields != null)
            {
                _unknownFields.WriteTo(ref output);
            }
        }

        [DebuggerNonUserCode]
        [GeneratedCode("protoc", null)]
        public int CalculateSize()
        {
            int size = 0;
            if (HasLiteral) size += 1 + 8;
            if (nodeCase_ == NodeOneofCase.Binding) size += 1 + CodedOutputStream.ComputeMessageSize(Binding);
            if (nodeCase_ == NodeOneofCase.BinaryOp) size += 1 + CodedOutputStream.ComputeMessageSize(BinaryOp);
            if (HasParameter) size += 1 + CodedOutputStream.ComputeStringSize(Parameter);
            if (nodeCase_ == NodeOneofCase.Neg) size += 1 + CodedOutputStream.ComputeMessageSize(Neg);
            if (nodeCase_ == NodeOneofCase.Select) size += 1 + CodedOutputStream.ComputeMessageSize(Select);
            if (_unknownFields != null) size += _unknownFields.CalculateSize();
            return size;
        }

        [DebuggerNonUserCode]
        [GeneratedCode("protoc", null)]
        public void MergeFrom(ParametricExpression other)
        {
            if (other == null) return;
            switch (other.NodeCase)
            {
                case NodeOneofCase.Literal:
                    Literal = other.Literal;
                    break;
                case NodeOneofCase.Binding:
                    if (Binding == null) Binding = new Zalsavex.Extension.V1.DataReference();
                    Binding.MergeFrom(other.Binding);
                    break;
                case NodeOneofCase.BinaryOp:
                    if (BinaryOp == null) BinaryOp = new ParametricBinaryOp();
                    BinaryOp.MergeFrom(other.BinaryOp);
                    break;
                case NodeOneofCase.Parameter:
                    Parameter = other.Parameter;
                    break;
                case NodeOneofCase.Neg:
                    if (Neg == null) Neg = new ParametricExpression();
                    Neg.MergeFrom(other.Neg);
                    break;
                case NodeOneofCase.Select:
                    if (Select == null) Select = new ParametricSelect();
                    Select.MergeFrom(other.Select);
                    break;
            }
            _unknownFields = UnknownFieldSet.MergeFrom(_unknownFields, other._unknownFields);
        }

        [DebuggerNonUserCode]
        [GeneratedCode("protoc", null)]
        public void MergeFrom(CodedInputStream input)
        {
            input.ReadRawMessage(this);
        }

        [DebuggerNonUserCode]
        [GeneratedCode("protoc", null)]
        void IBufferMessage.InternalMergeFrom(ref ParseContext input)
        {
            uint tag;
            while ((tag = input.ReadTag()) != 0)
            {
                if ((tag & 7) == 4) return;
                switch (tag)
                {
                    case 9:
                        Literal = input.ReadDouble();
                        break;
                    case 18:
                    {
                        var binding = new Zalsavex.Extension.V1.DataReference();
                        if (nodeCase_ == NodeOneofCase.Binding) binding.MergeFrom(Binding);
                        input.ReadMessage(binding);
                        Binding = binding;
                        break;
                    }
                    case 26:
                    {
                        var binaryOp = new ParametricBinaryOp();
                        if (nodeCase_ == NodeOneofCase.BinaryOp) binaryOp.MergeFrom(BinaryOp);
                        input.ReadMessage(binaryOp);
                        BinaryOp = binaryOp;
                        break;
                    }
                    case 34:
                        Parameter = input.ReadString();
                        break;
                    case 42:
                    {
                        var neg = new ParametricExpression();
                        if (nodeCase_ == NodeOneofCase.Neg) neg.MergeFrom(Neg);
                        input.ReadMessage(neg);
                        Neg = neg;
                        break;
                    }
                    case 58:
                    {
                        var select = new ParametricSelect();
                        if (nodeCase_ == NodeOneofCase.Select) select.MergeFrom(Select);
                        input.ReadMessage(select);
                        Select = select;
                        break;
                    }
                    default:
                        _unknownFields = UnknownFieldSet.MergeFieldFrom(_unknownFields, ref input);
                        break;
                }
            }
        }
    }
}
