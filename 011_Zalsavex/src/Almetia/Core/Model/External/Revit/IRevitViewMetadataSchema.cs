/*
 * Revit view metadata: a view-wide detail level, plus per-category entries keyed by a long id,
 * each giving that category's visibility and detail level.
 */
using System.Collections.Generic;
using Almetia.Core.Model.External.Schema;
using Almetia.Core.Serialization.Json.Serializer;
using System.Text.Json.Serialization;

namespace Almetia.Core.Model.External.Revit
{
    /// <summary>
    /// Add needed metadata to serialized view files.
    /// </summary>
    public class RevitViewMetadataSchema : IRevitViewMetadataSchema
    {
        public Dictionary<long, CategoryData> Categories { get; set; }
        public DetailLevel DetailLevel { get; set; }
    }

    public class CategoryData
    {
        public bool Visibility { get; set; }
        public DetailLevel DetailLevel { get; set; }
    }
}
