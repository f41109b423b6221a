/*
 * Holds the per-run state shared by all extractors. It carries the registry used to look up child
 * extractors, the IsZalsavex2 flag, the assets collected by id, and the set of ids already
 * extracted, which extractors use to skip repeats.
 */
using Zalsavex.Plugin.Rhino.Comments;

namespace Zalsavex.Plugin.Rhino.Extracting;

internal class ExtractorParameters(CommonObject commonObject, Guid parentId = default)
{
  public CommonObject CommonObject { get; } = commonObject;
  public Guid ParentId { get; } = parentId;
}

internal class ExtractorContext(ExtractorsRegistry extractorsRegistry, bool isZalsavex2 = false)
{
  public ExtractorsRegistry ExtractorsRegistry { get; } = extractorsRegistry;
  public bool IsZalsavex2 { get; } = isZalsavex2;

  public Dictionary<Guid, IExtractedAsset> Assets { get; } = new();
  public HashSet<Guid> ExtractedIds { get; } = new();

  public static Func<CommonObject, bool> IsExtractableFilter => o =>
    !IsNotExtractableFunc(o);

  public Func<CommonObject, bool> IsNotExtractable { get; } = IsNotExtractableFunc;

  /// <summary>
  /// Comments and Light-type objects are never extracted; every other object passes.
  /// </summary>
  private static bool IsNotExtractableFunc(CommonObject commonObject)
  {
    if (commonObject is CommentRhinoObject)
      return true;

    if (commonObject is RhinoObject ro)
      return ro.ObjectType == ObjectType.Light;

    return false;
  }
}
