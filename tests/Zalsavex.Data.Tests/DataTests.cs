/*
 * Checks the generated protobuf code in the assembly that defines Entity by reflecting over its
 * types. It confirms that every descriptor holder loads and that its messages map to classes with
 * parsers and field accessors. It confirms that every message class's static Descriptor points
 * back at that class, and that component tags read from message options are unique. It also
 * round-trips entities and changesets through bytes. Finally, it drives the generated persistence
 * gRPC client against a recording CallInvoker, so no server is needed, and compares the recorded
 * calls in order with the service descriptor's methods.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Google.Protobuf;
using Google.Protobuf.Reflection;
using Google.Protobuf.WellKnownTypes;
using Grpc.Core;
using Xunit;
using Zalsavex.Api.V1;

namespace Zalsavex.Data.Tests;

public class DescriptorTests
{
    /// <summary>
    /// Loaded once and shared by both descriptor tests.
    /// </summary>
    private static readonly System.Type[] AllTypes = typeof(Entity).Assembly.GetTypes();

    [Fact]
    public void EveryReflectionDescriptorLoads()
    {
        // Static classes are abstract and sealed, so this keeps the generated static holders whose
        // names end in "Reflection". NotEmpty stops the test from passing on an empty match.
        var holders = AllTypes.Where(t => t.IsAbstract && t.IsSealed && t.Name.EndsWith("Reflection")).ToList();
        Assert.NotEmpty(holders);
        foreach (var holder in holders)
        {
            // Descriptor is a static property, so GetValue gets null as its instance.
            var descriptor = (FileDescriptor)holder.GetProperty("Descriptor")!.GetValue(null)!;
            Assert.NotNull(descriptor);
            foreach (var message in descriptor.MessageTypes)
            {
                // Only top-level messages are listed here; nested ones are reached through the
                // recursion in CheckMessage.
                CheckMessage(message);
            }
        }
    }

    /// <summary>
    /// Every message resolves to a generated class with a parser, and every field to a property
    /// of that class (reflection, JSON and the option readers go through these accessors).
    /// </summary>
    private static void CheckMessage(MessageDescriptor message)
    {
        Assert.NotNull(message.ClrType);
        Assert.NotNull(message.Parser);
        foreach (var field in message.Fields.InDeclarationOrder())
        {
            // The message and field names form the failure text, so a failure names the field that
            // lacks an accessor.
            Assert.True(field.Accessor != null, message.FullName + "." + field.Name);
        }
        // Map fields are carried by synthesized nested entry messages marked MapEntry, which are
        // not checked as classes. Every other nested type is checked recursively.
        foreach (var nested in message.NestedTypes.Where(n => n.GetOptions()?.MapEntry != true))
        {
            CheckMessage(nested);
        }
    }

    [Fact]
    public void EveryMessageClassPointsAtItsOwnDescriptor()
    {
        // A class that takes the wrong index of its file's message list reads and writes another
        // message's schema through reflection and JSON.
        foreach (var type in AllTypes.Where(t => typeof(IMessage).IsAssignableFrom(t) && !t.IsAbstract))
        {
            // The flags restrict the lookup to the public static Descriptor that each generated
            // class declares.
            var descriptor = (MessageDescriptor)type.GetProperty("Descriptor", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static)!.GetValue(null)!;
            // A failure shows the class and the message it resolved to, which makes an index
            // mix-up visible.
            Assert.True(descriptor.ClrType == type, $"{type.FullName} -> {descriptor.FullName}");
        }
    }
}

public class ComponentOptionTests
{
    [Fact]
    public void ComponentTagsAreReadFromTheEncodedMessageOptions()
    {
        // The first-commit style descriptor carries its tags as encoded options; they read back
        // through the options extension written for the missing options descriptor.
        static int Tag(MessageDescriptor d) => d.GetOptions()?.GetExtension(Zalsavex.Extension.V1.OptionsExtensions.Message)?.Component ?? 0;
        // Tag returns 0 when a message has no options or no extension value, so 0 means untagged
        // and is filtered out below.
        Assert.Equal(33, Tag(Zalsavex.Data.Style.V1.Color.Descriptor));
        Assert.Equal(34, Tag(Zalsavex.Data.Style.V1.Opacity.Descriptor));

        // A component is told apart by its tag alone, so no two messages may share one.
        var tagged = typeof(Entity).Assembly.GetTypes()
            .Where(t => t.IsAbstract && t.IsSealed && t.Name.EndsWith("Reflection"))
            .SelectMany(t => ((FileDescriptor)t.GetProperty("Descriptor")!.GetValue(null)!).MessageTypes)
            .Select(m => (m.FullName, Tag: Tag(m)))
            .Where(m => m.Tag != 0)
            .ToList();
        // The tagged list has no zeros, so this fails unless DefaultName carries a tag and its
        // file was reached by the scan.
        Assert.Contains(tagged, m => m.Tag == Tag(Zalsavex.Data.Core.V1.DefaultName.Descriptor));
        // Each tag held by more than one message becomes a comma-joined list of the colliding
        // names, so a failing Assert.Empty prints them. Only top-level messages of each file are
        // scanned.
        var shared = tagged.GroupBy(m => m.Tag).Where(g => g.Count() > 1).Select(g => string.Join(", ", g.Select(m => m.FullName)));
        Assert.Empty(shared);
    }
}

public class MessageTests
{
    /// <summary>
    /// Builds three components. Each payload travels as the serialized bytes of an inner message
    /// under a numeric tag: a Color under 33 (the tag the option test reads for Color), a Curve2
    /// under 7, and a deletion under 9 that sets Deleted instead of Value.
    /// </summary>
    private static Entity SampleEntity()
    {
        var color = new Zalsavex.Data.Style.V1.Color { Srgb = new Zalsavex.Data.Style.V1.Color.Types.Srgb { Red = 64, Green = 128, Blue = 255 } };
        var curve = new Zalsavex.Data.Geometry.V1.Curve2
        {
            Line = new Zalsavex.Data.Geometry.V1.Line2
            {
                Origin = new Zalsavex.Data.Geometry.V1.Point2 { X = 1, Y = 2 },
                Dir = new Zalsavex.Data.Geometry.V1.UnitVector2 { X = 0, Y = 1 },
                Domain = new Zalsavex.Data.Geometry.V1.Domain { Start = 0, End = 5 },
            },
        };
        // A random GUID's 16 bytes, so each call gives a new entity id.
        var entity = new Entity { EntityId = ByteString.CopyFrom(Guid.NewGuid().ToByteArray()) };
        entity.Components.Add(new Component { TypeTag = 33, Value = color.ToByteString() });
        entity.Components.Add(new Component { TypeTag = 7, Value = curve.ToByteString() });
        entity.Components.Add(new Component { TypeTag = 9, Deleted = new Empty() });
        return entity;
    }

    [Fact]
    public void EntityWithComponentsRoundTripsThroughBytes()
    {
        var entity = SampleEntity();
        var parsed = Entity.Parser.ParseFrom(entity.ToByteArray());

        // Generated protobuf messages compare by value, including repeated fields, so this checks
        // every component.
        Assert.Equal(entity, parsed);
        Assert.Equal(3, parsed.Components.Count);
        Assert.NotNull(parsed.Components[2].Deleted);
        // After parsing, a component with Deleted set reports no Value: HasValue tracks presence
        // rather than an empty default.
        Assert.False(parsed.Components[2].HasValue);
        // The payload is opaque bytes; the caller picks the concrete parser, here Curve2 for the
        // component at index 1.
        var curve = Zalsavex.Data.Geometry.V1.Curve2.Parser.ParseFrom(parsed.Components[1].Value);
        Assert.Equal(5, curve.Line.Domain.End);
    }

    [Fact]
    public void ChangesetAndChangesetStreamRoundTripThroughBytes()
    {
        // Both ids are 16-byte values, the length of a GUID.
        var changeset = new Changeset
        {
            ProjectId = ByteString.CopyFrom(new byte[16]),
            ModelId = ByteString.CopyFrom(Enumerable.Repeat((byte)1, 16).ToArray()),
            MaxKnownVersion = 12,
        };
        changeset.Changes.Add(SampleEntity());
        Assert.Equal(changeset, Changeset.Parser.ParseFrom(changeset.ToByteArray()));

        // The payload is a oneof, so setting Batch selects that case; the check below confirms the
        // case survives parsing.
        var batch = new ChangesetStream { Batch = new ChangesetStream.Types.Batch() };
        batch.Batch.Changes.Add(SampleEntity());
        var parsed = ChangesetStream.Parser.ParseFrom(batch.ToByteArray());
        Assert.Equal(ChangesetStream.PayloadOneofCase.Batch, parsed.PayloadCase);
        Assert.Equal(batch, parsed);
    }
}

public class PersistenceClientTests
{
    /// <summary>Records the methods the client calls, and answers nothing.</summary>
    private sealed class RecordingInvoker : CallInvoker
    {
        /// <summary>
        /// Filled in call order; the test zips this list by position with the descriptor's methods.
        /// </summary>
        public readonly List<IMethod> Calls = new();

        public override TResponse BlockingUnaryCall<TRequest, TResponse>(Method<TRequest, TResponse> method, string host, CallOptions options, TRequest request)
        {
            Calls.Add(method);
            // The test never reads the returned call objects, so null is enough.
            return default!;
        }

        public override AsyncUnaryCall<TResponse> AsyncUnaryCall<TRequest, TResponse>(Method<TRequest, TResponse> method, string host, CallOptions options, TRequest request)
        {
            Calls.Add(method);
            return default!;
        }

        public override AsyncServerStreamingCall<TResponse> AsyncServerStreamingCall<TRequest, TResponse>(Method<TRequest, TResponse> method, string host, CallOptions options, TRequest request)
        {
            Calls.Add(method);
            return default!;
        }

        public override AsyncClientStreamingCall<TRequest, TResponse> AsyncClientStreamingCall<TRequest, TResponse>(Method<TRequest, TResponse> method, string host, CallOptions options)
        {
            Calls.Add(method);
            return default!;
        }

        public override AsyncDuplexStreamingCall<TRequest, TResponse> AsyncDuplexStreamingCall<TRequest, TResponse>(Method<TRequest, TResponse> method, string host, CallOptions options)
        {
            Calls.Add(method);
            return default!;
        }
    }

    [Fact]
    public void ClientMethodsMapToTheDescriptorsServiceMethods()
    {
        var invoker = new RecordingInvoker();
        var client = new Persistence.PersistenceClient(invoker);
        // Single also asserts that the proto file declares exactly one service.
        var service = PersistenceReflection.Descriptor.Services.Single();

        // These calls follow the declaration order of the service's methods. The comparison below
        // is positional, so reordering them fails the test.
        client.DeleteModelAsync(new DeleteModelRequest());
        client.UndeleteModelAsync(new UndeleteModelRequest());
        client.ListModelsAsync(new ListModelsRequest());
        client.Query(new QueryRequest());
        client.ApplyChangesetAsync(new Changeset());
        client.ListChangesetsAsync(new ListChangesetRequest());
        client.GetChanges(new GetChangesRequest());
        // Takes no request argument: its requests are written to a stream after the call opens.
        client.ApplyChangesetStream();
        client.RevertToVersionAsync(new RevertToVersionRequest());
        client.RevertOneChangeAsync(new RevertOneChangeRequest());
        client.ModelDetail(new ModelDetailRequest());
        client.EntityDetail(new EntityDetailRequest());

        // Counts are compared first, because Zip stops at the shorter sequence and would hide a
        // missing or extra call.
        Assert.Equal(service.Methods.Count, invoker.Calls.Count);
        foreach (var (method, call) in service.Methods.Zip(invoker.Calls))
        {
            // A gRPC full method name has the form "/package.Service/Method".
            Assert.Equal("/" + service.FullName + "/" + method.Name, call.FullName);
            Assert.Equal(service.FullName, call.ServiceName);
            // Maps the descriptor's two streaming flags to a MethodType: neither gives Unary,
            // server only gives ServerStreaming, client only gives ClientStreaming, and both give
            // DuplexStreaming.
            var expected = method.IsClientStreaming
                ? (method.IsServerStreaming ? MethodType.DuplexStreaming : MethodType.ClientStreaming)
                : (method.IsServerStreaming ? MethodType.ServerStreaming : MethodType.Unary);
            Assert.Equal(expected, call.Type);
        }
    }
}
