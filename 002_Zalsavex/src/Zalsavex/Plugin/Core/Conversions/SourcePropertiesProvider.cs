/*
 * Factory methods for SourceProperties. One sets the given tags, one sets no tags, and one copies
 * an existing instance.
 */
using Almetia.Core.Model;
using System.Linq;

namespace Zalsavex.Plugin.Core.Conversions
{
  public static class SourcePropertiesProvider
  {
    /// <summary>
    /// Overload resolution picks the two-argument overload for calls without tags, so this one runs
    /// only when at least one tag or an explicit array is given. That array is stored as passed.
    /// </summary>
    public static SourceProperties CreateSourceProperties(string sourceId, ExternalIdType? sourceSystem, params SourceTagsType[] sourceTags)
        => new()
        {
          SourceId = sourceId,
          SourceSystem = sourceSystem,
          SourceTags = sourceTags
        };

    public static SourceProperties CreateSourceProperties(string sourceId, ExternalIdType? sourceSystem)
        => new()
        {
          SourceId = sourceId,
          SourceSystem = sourceSystem,
          SourceTags = Enumerable.Empty<SourceTagsType>()
        };

    /// <summary>
    /// The tags are copied into a new array, so later changes to the source's tag sequence do not
    /// reach the copy. A null argument throws NullReferenceException when its fields are read.
    /// </summary>
    public static SourceProperties CreateSourceProperties(SourceProperties sourceProperties)
        => new()
        {
          SourceId = sourceProperties.SourceId,
          SourceSystem = sourceProperties.SourceSystem,
          SourceTags = sourceProperties.SourceTags.ToArray()
        };
  }
}
