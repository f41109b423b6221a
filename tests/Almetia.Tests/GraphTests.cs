/*
 * Checks the model's containment graph. A board is flattened so that each child becomes a
 * reference, its containment is turned into Edge records whose ids come from EdgeIdGenerator, and
 * a new board built from those edges is resolved back to the same object instances. A second test
 * pins the edge id hash to a fixed value and checks which inputs change it. It also checks that
 * edges compare by id and that Copy passes every id through an IIdMapper.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Almetia.Core.Model;
using Almetia.Core.Model.Geometry;
using Xunit;

namespace Almetia.Tests;

public class GraphTests
{
    [Fact]
    public void BoardFlattensToReferencesAndIsRebuiltFromItsEdges()
    {
        var line = new SketchLine { ObjectId = Guid.NewGuid() };
        var frame = new Frame { ObjectId = Guid.NewGuid(), Name = "Frame A", AlmetiaObjects = new List<IAlmetiaObject> { line } };
        var point = new AlmetiaPoint { ObjectId = Guid.NewGuid(), X = 1 };
        var external = new ExternalPoint("pt-1", ExternalIdType.Rhino) { X = 2 };
        var board = new Board { ObjectId = Guid.NewGuid(), Name = "Plan", ContainedAlmetiaObjects = new List<IAlmetiaObject> { frame, point, external } };
        Assert.True(board.IsUnflat);

        var referables = new List<IReferable>();
        board.Flatten(referables);

        // Nested objects are flattened first; every child is now a reference to its object.
        Assert.True(board.IsFlat);
        // The expected order is line, frame, point, external: the frame's content comes ahead of
        // the frame, and the external point is collected too.
        Assert.Equal(new IReferable[] { line, frame, point, external }, referables);
        // Known objects become AlmetiaReference with the same ObjectId, while the external point
        // becomes an ExternalReference that keeps its external id and id type.
        Assert.Collection(board.ContainedAlmetiaObjects,
            o => Assert.Equal(frame.ObjectId, Assert.IsType<AlmetiaReference>(o).ObjectId),
            o => Assert.Equal(point.ObjectId, Assert.IsType<AlmetiaReference>(o).ObjectId),
            o => Assert.Equal(("pt-1", ExternalIdType.Rhino), (Assert.IsType<ExternalReference>(o).ExternalId, ((ExternalReference)o).ExternalIdType)));
        // The frame object was flattened as well, so its line is now a reference; this matters at
        // the end, when the loaded board hands back this same frame.
        Assert.Equal(line.ObjectId, Assert.IsType<AlmetiaReference>(Assert.Single(frame.AlmetiaObjects)).ObjectId);

        // Store containment as edges with deterministic ids, then load a board from them.
        var edges = new[] { (IComplexObject)board, frame }
            .SelectMany(parent => parent.Edges.OfType<IKnownAlmetiaObject>().Select(child => new Edge
            {
                ObjectId = EdgeIdGenerator.GenerateEdgeId(child.ObjectId, ((IKnownAlmetiaObject)parent).ObjectId, EdgeType.Contains),
                InObjectId = child.ObjectId,
                OutObjectId = ((IKnownAlmetiaObject)parent).ObjectId,
                EdgeType = EdgeType.Contains,
            }))
            .ToList();
        // Three distinct ids are expected: board to frame, board to point and frame to line. The
        // external reference gets no edge, which is why the loaded board below has no external
        // child.
        Assert.Equal(3, edges.Select(e => e.ObjectId).Distinct().Count());

        // Only the id is carried over, so the new board learns its children from the edges alone.
        var loaded = new Board { ObjectId = board.ObjectId };
        // The list also holds the frame-to-line edge, yet the board ends with just frame and point
        // as its children.
        loaded.AddEdges(edges);
        Assert.True(loaded.IsFlat);
        // Each flattened object is keyed by itself; Unflatten resolves the loaded references
        // through this dictionary.
        loaded.Unflatten(referables.ToDictionary(r => r));

        Assert.True(loaded.IsUnflat);
        Assert.Equal(new IAlmetiaObject[] { frame, point }, loaded.ContainedAlmetiaObjects);
        // Unflatten hands back the very instances from the dictionary, not copies.
        Assert.Same(frame, loaded.ContainedAlmetiaObjects[0]);
        // The frame was still flat from the first Flatten, so getting its line back shows that
        // Unflatten also resolves the children of the objects it resolves.
        Assert.Same(line, Assert.Single(frame.AlmetiaObjects));
    }

    [Fact]
    public void EdgeIdsFollowTheHashRules()
    {
        var inId = Guid.Parse("0f8fad5b-d9cb-469f-a165-70867728950e");
        var outId = Guid.Parse("7c9e6679-7425-40de-944b-e07fc1f90ae7");

        // The argument order is in id, out id, then edge type.
        var id = EdgeIdGenerator.GenerateEdgeId(inId, outId, EdgeType.Contains);

        // MurmurHash3 x64 128 over in-id, out-id and the edge type: the same on every machine and run.
        Assert.Equal(Guid.Parse("929e5126-3feb-9e71-5116-1053157b93b9"), id);
        // The overload that takes the type as an int gives the same id, so both overloads hash the
        // same numeric type value.
        Assert.Equal(id, EdgeIdGenerator.GenerateEdgeId(inId, outId, (int)EdgeType.Contains));
        // Direction, type and arity all change the id.
        Assert.NotEqual(id, EdgeIdGenerator.GenerateEdgeId(outId, inId, EdgeType.Contains));
        Assert.NotEqual(id, EdgeIdGenerator.GenerateEdgeId(inId, outId, EdgeType.ViewReference));
        // Leaving out the out id gives a different id from passing Guid.Empty for it.
        Assert.NotEqual(EdgeIdGenerator.GenerateEdgeId(inId, EdgeType.Contains), EdgeIdGenerator.GenerateEdgeId(inId, Guid.Empty, EdgeType.Contains));

        // Edges are equal by id; a copy gets a mapped id and mapped end points.
        var edge = new Edge { ObjectId = id, InObjectId = inId, OutObjectId = outId, EdgeType = EdgeType.Contains };
        // Equality looks at ObjectId alone: an edge with no ends and no type still equals the full
        // one.
        Assert.Equal(edge, new Edge { ObjectId = id });
        // The mapper sends every id to one value, so the result shows that Copy maps the edge's
        // own id and both end ids; any fixed value would show the same.
        var copy = (Edge)edge.Copy(new FixedMapper(Guid.Empty));
        Assert.Equal((Guid.Empty, Guid.Empty, Guid.Empty), (copy.ObjectId, copy.InObjectId, copy.OutObjectId));
    }

    /// <summary>
    /// Maps any id to one fixed value, while a null id stays null in the nullable overload.
    /// </summary>
    private sealed class FixedMapper : IIdMapper
    {
        private readonly Guid newId;
        public FixedMapper(Guid newId) => this.newId = newId;
        public Guid MapId(Guid oldId) => newId;
        public Guid? MapId(Guid? oldId) => oldId.HasValue ? newId : null;
    }
}
