/*
 * A container that records its dimensionality and the id of a home view. The home view id comes
 * from a HomeView edge, and Copy gives the board a new name and id.
 */
using Almetia.Core.Model.Assets;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Almetia.Core.Model
{
	public class Board : AContainer
	{
		public BoardDimensionality? Dimensionality { get; set; }
		public Guid? HomeViewId { get; set; }

		public static Board DefaultBoard(Guid? boardId)
        {
			// A null or Guid.Empty id means a new Guid is generated; any other value is used as it
			// is.
			return new Board
			{
				Name = "Default Board",
				ObjectId = boardId.HasValue && boardId != Guid.Empty ? boardId.Value : Guid.NewGuid(),
				ContainedAlmetiaObjects = new List<IAlmetiaObject>(),
				HomeViewId = null
			};
        }

		public override void AddEdges(IEnumerable<Edge> edges)
		{
			base.AddEdges(edges);

			var homeViewEdge = edges.SingleOrDefault(x => x.EdgeType == EdgeType.HomeView && x.OutObjectId == ObjectId);
			// Unlike the view references, HomeViewId is reset to null when no HomeView edge leaves
			// this board. Duplicate edges make SingleOrDefault throw.
			HomeViewId = homeViewEdge?.InObjectId;
		}

		public override IKnownAlmetiaObject Copy(IIdMapper mapper, IKnownAlmetiaObject template = null)
		{
			var templateAsBoard = template as Board;
			// The clone is shallow, so collections such as ContainedAlmetiaObjects stay shared
			// with the original.
			var board = (Board)MemberwiseClone();
			// The template's name and id take precedence when they are present. Otherwise a board
			// named "Site" becomes "Site Copy", and its id comes from the mapper.
			board.Name = templateAsBoard?.Name ?? (Name + " Copy");
			board.ObjectId = templateAsBoard?.ObjectId ?? mapper.MapId(ObjectId);
			return board;
		}
	}
}
