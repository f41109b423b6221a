using System;
using Autodesk.Revit.DB;

namespace Zalsavex.Plugin.Revit.Api;

/// <summary>
/// What to publish and where. The project is found by <see cref="ProjectId"/>, else by <see cref="ProjectName"/>
/// in the organization (created when no project has that name).
/// </summary>
public class ZalsavexPublishOptions
{
  /// <summary>The document to publish; unset, the first open document is taken.</summary>
  public Document? Document { get; set; }

  public Guid OrganizationId { get; set; }

  public long ProjectId { get; set; }

  public string? ProjectName { get; set; }

  /// <summary>The default board of a project that has to be created.</summary>
  public Guid? BoardId { get; set; }

  /// <summary>The asset to publish into; empty for a new asset.</summary>
  public Guid AssetId { get; set; }

  public string? AssetName { get; set; }

  /// <summary>Publish the sheets of <see cref="SheetSetName"/> instead of the 3-D model.</summary>
  public bool Is2d { get; set; }

  public string? SheetSetName { get; set; }

  /// <summary>Replace what the asset holds instead of updating it.</summary>
  public bool Overwrite { get; set; }
}
