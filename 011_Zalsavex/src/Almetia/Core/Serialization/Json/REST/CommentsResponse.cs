/*
 * Response listing comments as polymorphic IAlmetiaObject values, plus Guid-keyed maps to lists of
 * asset instance ids and board ids.
 */
using Almetia.Core.Serialization.Json.Model;
using System;
using System.Collections.Generic;

namespace Almetia.Core.Serialization.Json.REST
{
    public class CommentsResponse
    {
        public IEnumerable<IAlmetiaObject>? Comments { get; set; }
        public IDictionary<Guid, List<Guid>>? CommentAssetInstanceIds { get; set; }

        public IDictionary<Guid, List<Guid>>? CommentBoardIds { get; set; }
    }
}
