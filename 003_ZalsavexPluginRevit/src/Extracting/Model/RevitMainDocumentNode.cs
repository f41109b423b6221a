#nullable enable
using Autodesk.Revit.DB;
using Zalsavex.Plugin.Revit.Models;

namespace Zalsavex.Plugin.Revit.Extracting.Model;

/// <summary>
/// Represents the top-most level of an open Revit Document.
/// </summary>
public sealed class RevitMainDocumentNode : RevitDocumentNodeBase
{
    /// <summary>
    /// Outline is set once at construction and shared, not copied, by the copy constructor.
    /// </summary>
    public Outline Outline { get; }

    public CategoriesState CategoriesState { get; }

    /// <param name="document">The Revit Document</param>
    /// <param name="geometryElementCache">The geometry element instance cache.</param>
    /// <param name="categoriesState">The category state of the document.</param>
    /// <param name="outline">The document outline.</param>
    public RevitMainDocumentNode(
        Document document,
        GeometryElementCache geometryElementCache,
        CategoriesState categoriesState,
        Outline outline)
        : base(document, geometryElementCache)
    {
        Outline = outline;
        CategoriesState = categoriesState;
    }

    /// <summary>
    /// Copies share the source's outline and category state instances, so changes through one node
    /// are visible through the other.
    /// </summary>
    public RevitMainDocumentNode(RevitMainDocumentNode source) : base(source)
    {
        Outline = source.Outline;
        CategoriesState = source.CategoriesState;
    }
}
