/*
 * Defines two protocol buffer message classes for event notifications: an envelope carrying an
 * event id, an optional timestamp and a payload that is at most one of an access-control or
 * content notification, and the access-control notification itself, whose scope is at most one of
 * four scope messages. Each class stores its oneof as one object field plus a case enum, so
 * setting one member displaces another, and getters return null unless their case is active.
 * Writing goes from WriteTo into InternalWriteTo, which CalculateSize must match byte for byte.
 * Parsing goes from the static Parser or MergeFrom(CodedInputStream) into InternalMergeFrom, which
 * reads tags until the input ends. Fields the classes do not recognise are kept in _unknownFields
 * and written back after the known ones, so a round trip preserves them.
 */
#pragma warning disable 1591, 0612, 3021, 8981
#region Designer generated code

using pb = global::Google.Protobuf;
using pbc = global::Google.Protobuf.Collections;
using pbr = global::Google.Protobuf.Reflection;
using scg = global::System.Collections.Generic;
namespace Zalsavex.Events.V1 {

  #region Messages
  [global::System.Diagnostics.DebuggerDisplayAttribute("{ToString(),nq}")]
  public sealed partial class NotificationEnvelope : pb::IMessage<NotificationEnvelope>
      , pb::IBufferMessage
  {
    /// <summary>
    /// Shared parser whose factory hands each parse a fresh empty envelope, so parsed messages
    /// never share state through it.
    /// </summary>
    private static readonly pb::MessageParser<NotificationEnvelope> _parser = new pb::MessageParser<NotificationEnvelope>(() => new NotificationEnvelope());
    /// <summary>
    /// Holds fields read from the wire whose tags are not handled below; it stays null until one is
    /// seen, and every use below checks for null first.
    /// </summary>
    private pb::UnknownFieldSet _unknownFields;

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public static pb::MessageParser<NotificationEnvelope> Parser { get { return _parser; } }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public static pbr::MessageDescriptor Descriptor {
      // Index 0 picks this message's descriptor from the schema file's message list, while
      // AccessControlNotification uses index 1, so these indexes must follow the order of messages
      // in that file.
      get { return global::Zalsavex.Events.V1.EventsReflection.Descriptor.MessageTypes[0]; }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    pbr::MessageDescriptor pb::IMessage.Descriptor {
      get { return Descriptor; }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public NotificationEnvelope() {
      OnConstruction();
    }

    /// <summary>
    /// Partial hook called by each constructor; the copy constructor reaches it through this(), so
    /// it runs before any field is copied, and without an implementing declaration the call does
    /// nothing.
    /// </summary>
    partial void OnConstruction();

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public NotificationEnvelope(NotificationEnvelope other) : this() {
      // Strings are immutable, so the id is shared rather than copied, while the timestamp and
      // payload below are cloned so the copy can be changed without touching the source.
      eventId_ = other.eventId_;
      occurredAt_ = other.occurredAt_ != null ? other.occurredAt_.Clone() : null;
      // Only the active payload member is cloned; with case None neither branch runs and the copy
      // has no payload.
      switch (other.PayloadCase) {
        case PayloadOneofCase.AccessControl:
          AccessControl = other.AccessControl.Clone();
          break;
        case PayloadOneofCase.Content:
          Content = other.Content.Clone();
          break;
      }

      // Unknown fields are cloned too, so a copy serializes to the same bytes as its source.
      _unknownFields = pb::UnknownFieldSet.Clone(other._unknownFields);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public NotificationEnvelope Clone() {
      return new NotificationEnvelope(this);
    }

    /// <summary>Field number for the "event_id" field.</summary>
    public const int EventIdFieldNumber = 1;
    /// <summary>
    /// Starts as the empty string, not null; an empty id counts as absent and is neither written,
    /// hashed nor merged.
    /// </summary>
    private string eventId_ = "";
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public string EventId {
      get { return eventId_; }
      set {
        // Rejects null with an ArgumentNullException, keeping the never-null rule that the Length
        // checks elsewhere depend on.
        eventId_ = pb::ProtoPreconditions.CheckNotNull(value, "value");
      }
    }

    /// <summary>Field number for the "occurred_at" field.</summary>
    public const int OccurredAtFieldNumber = 2;
    private global::Google.Protobuf.WellKnownTypes.Timestamp occurredAt_;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public global::Google.Protobuf.WellKnownTypes.Timestamp OccurredAt {
      get { return occurredAt_; }
      set {
        // Unlike EventId, null is accepted here and means the timestamp is absent; the value is
        // stored by reference.
        occurredAt_ = value;
      }
    }

    /// <summary>Field number for the "access_control" field.</summary>
    public const int AccessControlFieldNumber = 10;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public global::Zalsavex.Events.V1.AccessControlNotification AccessControl {
      // Returns null whenever another member or no member is active, even though payload_ may then
      // hold an object of a different type.
      get { return payloadCase_ == PayloadOneofCase.AccessControl ? (global::Zalsavex.Events.V1.AccessControlNotification) payload_ : null; }
      set {
        payload_ = value;
        // Assigning null clears the whole oneof whichever member was active, and assigning a value
        // discards any Content payload.
        payloadCase_ = value == null ? PayloadOneofCase.None : PayloadOneofCase.AccessControl;
      }
    }

    /// <summary>Field number for the "content" field.</summary>
    public const int ContentFieldNumber = 11;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public global::Zalsavex.Events.V1.ContentNotification Content {
      get { return payloadCase_ == PayloadOneofCase.Content ? (global::Zalsavex.Events.V1.ContentNotification) payload_ : null; }
      set {
        payload_ = value;
        // Assigning a value discards any AccessControl payload; assigning null resets the case to
        // None.
        payloadCase_ = value == null ? PayloadOneofCase.None : PayloadOneofCase.Content;
      }
    }

    /// <summary>
    /// Single slot shared by both payload members; its content only has meaning together with
    /// payloadCase_.
    /// </summary>
    private object payload_;
    /// <summary>Enum of possible cases for the "payload" oneof.</summary>
    public enum PayloadOneofCase {
      /// <summary>
      /// Case values equal the members' field numbers, 10 and 11, and None means no payload is set.
      /// </summary>
      None = 0,
      AccessControl = 10,
      Content = 11,
    }
    private PayloadOneofCase payloadCase_;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public PayloadOneofCase PayloadCase {
      get { return payloadCase_; }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public void ClearPayload() {
      // Dropping the stored reference as well as the case lets the old payload object be
      // collected.
      payloadCase_ = PayloadOneofCase.None;
      payload_ = null;
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public override bool Equals(object other) {
      // The as-cast yields null for any other type, which the typed overload treats as unequal.
      return Equals(other as NotificationEnvelope);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public bool Equals(NotificationEnvelope other) {
      if (ReferenceEquals(other, null)) {
        return false;
      }
      if (ReferenceEquals(other, this)) {
        return true;
      }
      // String inequality here is an ordinal comparison.
      if (EventId != other.EventId) return false;
      if (!object.Equals(OccurredAt, other.OccurredAt)) return false;
      // Because getters return null for inactive members, an envelope holding AccessControl never
      // equals one holding Content: one side of this check is then null.
      if (!object.Equals(AccessControl, other.AccessControl)) return false;
      if (!object.Equals(Content, other.Content)) return false;
      if (PayloadCase != other.PayloadCase) return false;
      // Unknown fields take part in equality, so messages with the same known fields but different
      // unrecognised data are unequal.
      return Equals(_unknownFields, other._unknownFields);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public override int GetHashCode() {
      // Starts at 1 and XORs in the hash of each present field; absent fields, such as an empty
      // id, add nothing, matching what Equals compares.
      int hash = 1;
      if (EventId.Length != 0) hash ^= EventId.GetHashCode();
      if (occurredAt_ != null) hash ^= OccurredAt.GetHashCode();
      if (payloadCase_ == PayloadOneofCase.AccessControl) hash ^= AccessControl.GetHashCode();
      if (payloadCase_ == PayloadOneofCase.Content) hash ^= Content.GetHashCode();
      // Folding in the case number separates payload members: an AccessControl payload XORs in 10
      // here.
      hash ^= (int) payloadCase_;
      if (_unknownFields != null) {
        hash ^= _unknownFields.GetHashCode();
      }
      return hash;
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public override string ToString() {
      // Renders the message as JSON for debugging, which is also what the DebuggerDisplay
      // attribute on the class shows.
      return pb::JsonFormatter.ToDiagnosticString(this);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public void WriteTo(pb::CodedOutputStream output) {
      // Hands the work to InternalWriteTo through the buffer-based writer.
      output.WriteRawMessage(this);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    void pb::IBufferMessage.InternalWriteTo(ref pb::WriteContext output) {
      // Each tag byte is the field number shifted left three bits ORed with wire type 2
      // (length-delimited): field 1 gives 10, field 2 gives 18, field 10 gives 82, field 11 gives
      // 90. Fields go out in field-number order and defaults are skipped.
      if (EventId.Length != 0) {
        output.WriteRawTag(10);
        output.WriteString(EventId);
      }
      if (occurredAt_ != null) {
        output.WriteRawTag(18);
        output.WriteMessage(OccurredAt);
      }
      if (payloadCase_ == PayloadOneofCase.AccessControl) {
        output.WriteRawTag(82);
        output.WriteMessage(AccessControl);
      }
      if (payloadCase_ == PayloadOneofCase.Content) {
        output.WriteRawTag(90);
        output.WriteMessage(Content);
      }
      if (_unknownFields != null) {
        // Unknown fields are written last, after every known field, so re-serialized output keeps
        // them.
        _unknownFields.WriteTo(ref output);
      }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public int CalculateSize() {
      // Every tag used here fits in one byte, hence the 1 added per field; the Compute calls add
      // the length prefix and body. An id of 36 ASCII characters costs 1 + 1 + 36 = 38 bytes.
      int size = 0;
      if (EventId.Length != 0) {
        size += 1 + pb::CodedOutputStream.ComputeStringSize(EventId);
      }
      if (occurredAt_ != null) {
        size += 1 + pb::CodedOutputStream.ComputeMessageSize(OccurredAt);
      }
      if (payloadCase_ == PayloadOneofCase.AccessControl) {
        size += 1 + pb::CodedOutputStream.ComputeMessageSize(AccessControl);
      }
      if (payloadCase_ == PayloadOneofCase.Content) {
        size += 1 + pb::CodedOutputStream.ComputeMessageSize(Content);
      }
      if (_unknownFields != null) {
        size += _unknownFields.CalculateSize();
      }
      return size;
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public void MergeFrom(NotificationEnvelope other) {
      if (other == null) {
        return;
      }
      // An empty id in the source is treated as unset and leaves this id unchanged; a non-empty
      // one overwrites it.
      if (other.EventId.Length != 0) {
        EventId = other.EventId;
      }
      // The timestamp is merged field by field into this message's own instance, created first if
      // absent, rather than shared by reference.
      if (other.occurredAt_ != null) {
        if (occurredAt_ == null) {
          OccurredAt = new global::Google.Protobuf.WellKnownTypes.Timestamp();
        }
        OccurredAt.MergeFrom(other.OccurredAt);
      }
      // When the source's payload member matches ours the two merge; when it differs our getter
      // returns null, so a new object replaces our payload and the old member is lost. A source
      // with no payload leaves ours untouched.
      switch (other.PayloadCase) {
        case PayloadOneofCase.AccessControl:
          if (AccessControl == null) {
            AccessControl = new global::Zalsavex.Events.V1.AccessControlNotification();
          }
          AccessControl.MergeFrom(other.AccessControl);
          break;
        case PayloadOneofCase.Content:
          if (Content == null) {
            Content = new global::Zalsavex.Events.V1.ContentNotification();
          }
          Content.MergeFrom(other.Content);
          break;
      }

      // Adds the source's unknown fields to this message's set.
      _unknownFields = pb::UnknownFieldSet.MergeFrom(_unknownFields, other._unknownFields);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public void MergeFrom(pb::CodedInputStream input) {
      // Parses into this instance, merging with its current contents rather than clearing them
      // first.
      input.ReadRawMessage(this);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    void pb::IBufferMessage.InternalMergeFrom(ref pb::ParseContext input) {
      uint tag;
      // ReadTag returns 0 at the end of the input or of the current length-limited message, which
      // ends the loop.
      while ((tag = input.ReadTag()) != 0) {
        // Wire type 4 marks an end group; returning hands control back to the reader of the
        // enclosing group.
        if ((tag & 7) == 4) {
          // Abort on any end group tag.
          return;
        }
        switch(tag) {
          default:
            // Any tag not listed below, including a known field number sent with an unexpected
            // wire type, is kept as an unknown field instead of failing the parse.
            _unknownFields = pb::UnknownFieldSet.MergeFieldFrom(_unknownFields, ref input);
            break;
          case 10: {
            // A repeated id tag overwrites the earlier value, so the last one wins.
            EventId = input.ReadString();
            break;
          }
          case 18: {
            // Repeated timestamp tags merge into the same object instead of replacing it.
            if (occurredAt_ == null) {
              OccurredAt = new global::Google.Protobuf.WellKnownTypes.Timestamp();
            }
            input.ReadMessage(OccurredAt);
            break;
          }
          case 82: {
            // A fresh object is filled with any existing AccessControl payload and then the new
            // bytes, so repeated field 10 entries merge, while an earlier Content payload is
            // replaced when the setter switches the case.
            global::Zalsavex.Events.V1.AccessControlNotification subBuilder = new global::Zalsavex.Events.V1.AccessControlNotification();
            if (payloadCase_ == PayloadOneofCase.AccessControl) {
              subBuilder.MergeFrom(AccessControl);
            }
            input.ReadMessage(subBuilder);
            AccessControl = subBuilder;
            break;
          }
          case 90: {
            // Same pattern for field 11: a later Content entry displaces an AccessControl payload
            // parsed earlier.
            global::Zalsavex.Events.V1.ContentNotification subBuilder = new global::Zalsavex.Events.V1.ContentNotification();
            if (payloadCase_ == PayloadOneofCase.Content) {
              subBuilder.MergeFrom(Content);
            }
            input.ReadMessage(subBuilder);
            Content = subBuilder;
            break;
          }
        }
      }
    }
  }

  [global::System.Diagnostics.DebuggerDisplayAttribute("{ToString(),nq}")]
  public sealed partial class AccessControlNotification : pb::IMessage<AccessControlNotification>
      , pb::IBufferMessage
  {
    /// <summary>
    /// Parser for the access-control message, creating a new empty instance for each parse.
    /// </summary>
    private static readonly pb::MessageParser<AccessControlNotification> _parser = new pb::MessageParser<AccessControlNotification>(() => new AccessControlNotification());
    private pb::UnknownFieldSet _unknownFields;

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public static pb::MessageParser<AccessControlNotification> Parser { get { return _parser; } }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public static pbr::MessageDescriptor Descriptor {
      // Second entry in the schema file's descriptor list, matching this message's position there.
      get { return global::Zalsavex.Events.V1.EventsReflection.Descriptor.MessageTypes[1]; }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    pbr::MessageDescriptor pb::IMessage.Descriptor {
      get { return Descriptor; }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public AccessControlNotification() {
      OnConstruction();
    }

    partial void OnConstruction();

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public AccessControlNotification(AccessControlNotification other) : this() {
      // Clones only the active scope member; a message with no scope copies as empty apart from
      // its unknown fields.
      switch (other.ScopeCase) {
        case ScopeOneofCase.Organization:
          Organization = other.Organization.Clone();
          break;
        case ScopeOneofCase.Project:
          Project = other.Project.Clone();
          break;
        case ScopeOneofCase.Model:
          Model = other.Model.Clone();
          break;
        case ScopeOneofCase.Global:
          Global = other.Global.Clone();
          break;
      }

      _unknownFields = pb::UnknownFieldSet.Clone(other._unknownFields);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public AccessControlNotification Clone() {
      return new AccessControlNotification(this);
    }

    /// <summary>Field number for the "organization" field.</summary>
    public const int OrganizationFieldNumber = 1;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public global::Zalsavex.Events.V1.OrganizationAccessControl Organization {
      // Returns null unless Organization is the active scope, so a null check on this getter also
      // tests the case.
      get { return scopeCase_ == ScopeOneofCase.Organization ? (global::Zalsavex.Events.V1.OrganizationAccessControl) scope_ : null; }
      set {
        scope_ = value;
        // Setting any scope member replaces whichever of the four was set; null resets the scope
        // to None.
        scopeCase_ = value == null ? ScopeOneofCase.None : ScopeOneofCase.Organization;
      }
    }

    /// <summary>Field number for the "project" field.</summary>
    public const int ProjectFieldNumber = 2;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public global::Zalsavex.Events.V1.ProjectAccessControl Project {
      get { return scopeCase_ == ScopeOneofCase.Project ? (global::Zalsavex.Events.V1.ProjectAccessControl) scope_ : null; }
      set {
        scope_ = value;
        scopeCase_ = value == null ? ScopeOneofCase.None : ScopeOneofCase.Project;
      }
    }

    /// <summary>Field number for the "model" field.</summary>
    public const int ModelFieldNumber = 3;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public global::Zalsavex.Events.V1.ModelAccessControl Model {
      get { return scopeCase_ == ScopeOneofCase.Model ? (global::Zalsavex.Events.V1.ModelAccessControl) scope_ : null; }
      set {
        scope_ = value;
        scopeCase_ = value == null ? ScopeOneofCase.None : ScopeOneofCase.Model;
      }
    }

    /// <summary>Field number for the "global" field.</summary>
    public const int GlobalFieldNumber = 4;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public global::Zalsavex.Events.V1.GlobalAccessControl Global {
      get { return scopeCase_ == ScopeOneofCase.Global ? (global::Zalsavex.Events.V1.GlobalAccessControl) scope_ : null; }
      set {
        scope_ = value;
        scopeCase_ = value == null ? ScopeOneofCase.None : ScopeOneofCase.Global;
      }
    }

    /// <summary>
    /// Holds the one active scope message; read it only through the typed getters, which check
    /// scopeCase_ before casting.
    /// </summary>
    private object scope_;
    /// <summary>Enum of possible cases for the "scope" oneof.</summary>
    public enum ScopeOneofCase {
      /// <summary>
      /// Case values equal the scope members' field numbers 1 to 4.
      /// </summary>
      None = 0,
      Organization = 1,
      Project = 2,
      Model = 3,
      Global = 4,
    }
    private ScopeOneofCase scopeCase_;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public ScopeOneofCase ScopeCase {
      get { return scopeCase_; }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public void ClearScope() {
      // After clearing, all four getters return null and nothing is written for the scope.
      scopeCase_ = ScopeOneofCase.None;
      scope_ = null;
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public override bool Equals(object other) {
      return Equals(other as AccessControlNotification);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public bool Equals(AccessControlNotification other) {
      if (ReferenceEquals(other, null)) {
        return false;
      }
      if (ReferenceEquals(other, this)) {
        return true;
      }
      // When the other message holds a different scope, its getter for our member returns null, so
      // messages with differing scopes are never equal.
      if (!object.Equals(Organization, other.Organization)) return false;
      if (!object.Equals(Project, other.Project)) return false;
      if (!object.Equals(Model, other.Model)) return false;
      if (!object.Equals(Global, other.Global)) return false;
      if (ScopeCase != other.ScopeCase) return false;
      return Equals(_unknownFields, other._unknownFields);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public override int GetHashCode() {
      int hash = 1;
      // Only the active member is hashed, then the case number: a Model scope gives 1 XOR Model's
      // hash XOR 3, then the unknown fields' hash if any.
      if (scopeCase_ == ScopeOneofCase.Organization) hash ^= Organization.GetHashCode();
      if (scopeCase_ == ScopeOneofCase.Project) hash ^= Project.GetHashCode();
      if (scopeCase_ == ScopeOneofCase.Model) hash ^= Model.GetHashCode();
      if (scopeCase_ == ScopeOneofCase.Global) hash ^= Global.GetHashCode();
      hash ^= (int) scopeCase_;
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
      // Tags are field number times 8 plus wire type 2, giving 10, 18, 26 and 34 for fields 1 to
      // 4; at most one of these branches runs.
      if (scopeCase_ == ScopeOneofCase.Organization) {
        output.WriteRawTag(10);
        output.WriteMessage(Organization);
      }
      if (scopeCase_ == ScopeOneofCase.Project) {
        output.WriteRawTag(18);
        output.WriteMessage(Project);
      }
      if (scopeCase_ == ScopeOneofCase.Model) {
        output.WriteRawTag(26);
        output.WriteMessage(Model);
      }
      if (scopeCase_ == ScopeOneofCase.Global) {
        output.WriteRawTag(34);
        output.WriteMessage(Global);
      }
      if (_unknownFields != null) {
        _unknownFields.WriteTo(ref output);
      }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public int CalculateSize() {
      int size = 0;
      // One tag byte plus the length-prefixed size of the single active scope; a message with no
      // scope and no unknown fields has size 0.
      if (scopeCase_ == ScopeOneofCase.Organization) {
        size += 1 + pb::CodedOutputStream.ComputeMessageSize(Organization);
      }
      if (scopeCase_ == ScopeOneofCase.Project) {
        size += 1 + pb::CodedOutputStream.ComputeMessageSize(Project);
      }
      if (scopeCase_ == ScopeOneofCase.Model) {
        size += 1 + pb::CodedOutputStream.ComputeMessageSize(Model);
      }
      if (scopeCase_ == ScopeOneofCase.Global) {
        size += 1 + pb::CodedOutputStream.ComputeMessageSize(Global);
      }
      if (_unknownFields != null) {
        size += _unknownFields.CalculateSize();
      }
      return size;
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public void MergeFrom(AccessControlNotification other) {
      if (other == null) {
        return;
      }
      // Matching scopes merge; a different scope in the source replaces ours, because our getter
      // for that member returns null and a new instance is created. A source without a scope
      // leaves ours as is.
      switch (other.ScopeCase) {
        case ScopeOneofCase.Organization:
          if (Organization == null) {
            Organization = new global::Zalsavex.Events.V1.OrganizationAccessControl();
          }
          Organization.MergeFrom(other.Organization);
          break;
        case ScopeOneofCase.Project:
          if (Project == null) {
            Project = new global::Zalsavex.Events.V1.ProjectAccessControl();
          }
          Project.MergeFrom(other.Project);
          break;
        case ScopeOneofCase.Model:
          if (Model == null) {
            Model = new global::Zalsavex.Events.V1.ModelAccessControl();
          }
          Model.MergeFrom(other.Model);
          break;
        case ScopeOneofCase.Global:
          if (Global == null) {
            Global = new global::Zalsavex.Events.V1.GlobalAccessControl();
          }
          Global.MergeFrom(other.Global);
          break;
      }

      // Adds the source's unknown fields to this message's set.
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
      // Reads until ReadTag returns 0, at the end of the input or of this message's length limit.
      while ((tag = input.ReadTag()) != 0) {
        if ((tag & 7) == 4) {
          // Abort on any end group tag.
          return;
        }
        switch(tag) {
          default:
            // Unrecognised tags, such as a scope field this class lacks, are kept rather than
            // dropped, so they survive re-serialization.
            _unknownFields = pb::UnknownFieldSet.MergeFieldFrom(_unknownFields, ref input);
            break;
          case 10: {
            // Merging any existing Organization into a fresh object before reading lets repeated
            // field 1 entries merge; if another scope was active, assigning Organization replaces
            // it.
            global::Zalsavex.Events.V1.OrganizationAccessControl subBuilder = new global::Zalsavex.Events.V1.OrganizationAccessControl();
            if (scopeCase_ == ScopeOneofCase.Organization) {
              subBuilder.MergeFrom(Organization);
            }
            input.ReadMessage(subBuilder);
            Organization = subBuilder;
            break;
          }
          case 18: {
            // Same merge-then-assign pattern for field 2, which displaces any other active scope.
            global::Zalsavex.Events.V1.ProjectAccessControl subBuilder = new global::Zalsavex.Events.V1.ProjectAccessControl();
            if (scopeCase_ == ScopeOneofCase.Project) {
              subBuilder.MergeFrom(Project);
            }
            input.ReadMessage(subBuilder);
            Project = subBuilder;
            break;
          }
          case 26: {
            // Same pattern for field 3, the Model scope.
            global::Zalsavex.Events.V1.ModelAccessControl subBuilder = new global::Zalsavex.Events.V1.ModelAccessControl();
            if (scopeCase_ == ScopeOneofCase.Model) {
              subBuilder.MergeFrom(Model);
            }
            input.ReadMessage(subBuilder);
            Model = subBuilder;
            break;
          }
          case 34: {
            // Same pattern for field 4, the Global scope.
            global::Zalsavex.Events.V1.GlobalAccessControl subBuilder = new global::Zalsavex.Events.V1.GlobalAccessControl();
            if (scopeCase_ == ScopeOneofCase.Global) {
              subBuilder.MergeFrom(Global);
            }
            input.ReadMessage(subBuilder);
            Global = subBuilder;
            break;
          }
        }
      }
    }
  }

  #endregion

}

#endregion Designer generated code
