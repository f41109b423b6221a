using Zalsavex.Plugin.Core.Models.Domain;

namespace Zalsavex.Plugin.Core.Conversions;

/// <summary>
/// A renderable portion of a mesh with its own geometry and color. Converters extract parts
/// from host shapes; <see cref="DomainMeshFactory"/> builds one or more <see cref="DomainMesh"/>
/// from a list of parts.
/// </summary>
public sealed class DomainMeshPart
{
    /// <summary>
    /// Vertex coordinates of the part.
    /// </summary>
    public List<double> Vertices { get; }

    /// <summary>
    /// Face indices referencing <see cref="Vertices"/>.
    /// </summary>
    public List<int> Faces { get; }

    /// <summary>
    /// Optional per-part base color.
    /// </summary>
    public DomainBaseColor? BaseColor { get; }

    /// <summary>
    /// Per-part opacity factor (<c>0.0</c> = fully transparent, <c>1.0</c> = fully opaque).
    /// </summary>
    public double Opacity { get; }

    /// <summary>
    /// Initializes a new instance of the <see cref="DomainMeshPart"/> class.
    /// </summary>
    public DomainMeshPart(
        List<double> vertices,
        List<int> faces,
        DomainBaseColor? baseColor = null,
        double opacity = 1.0)
    {
        // Vertices and faces are stored by reference, so later changes to the caller's lists show
        // up in this part and in any mesh built from it.
        Vertices = ThrowIfNull(vertices);
        Faces = ThrowIfNull(faces);
        BaseColor = baseColor;
        // Opacity is not clamped, so values outside the 0 to 1 range pass through unchanged.
        Opacity = opacity;
    }
}
