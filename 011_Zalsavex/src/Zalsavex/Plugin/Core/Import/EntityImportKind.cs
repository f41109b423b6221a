namespace Zalsavex.Plugin.Core.Import;

/// <summary>
/// Identifies which role an entity will fill when inserted into the active document.
/// </summary>
public enum EntityImportKind
{
    /// <summary>Whole-model import attached as a RootCollection at the world origin (Rhino) - provides the cross-engine transform handshake target.</summary>
    Root,

    /// <summary>Model subtree at an authored level of detail (Rhino).</summary>
    Level,

    /// <summary>Geometry-only instance (Revit FileImportInstance, Rhino mesh, AutoCAD block-container attachment).</summary>
    Mesh,

    /// <summary>Semantic instance of a host-app type (Revit FamilyInstance / AssetReference).</summary>
    Asset,

    /// <summary>Semantic collection of typed children (AssetInstanceCollection / ModelReference).</summary>
    Instance,

    /// <summary>Unrecognized content (e.g. Rhino EmbeddedFile - untyped binary attached via AsTrustedCollection).</summary>
    Unknown,
}
