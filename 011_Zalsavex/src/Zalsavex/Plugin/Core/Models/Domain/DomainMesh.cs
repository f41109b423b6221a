namespace Zalsavex.Plugin.Core.Models.Domain;

/// <summary>
/// A triangle mesh: Vertices holds x, y, z per vertex and Faces three vertex indices per triangle.
/// A large mesh may instead be carried by a glTF property blob representation, with Vertices and
/// Faces cleared.
/// </summary>
public class DomainMesh : DomainObject
{
    public List<double>? Vertices { get; set; }

    public List<int>? Faces { get; set; }

    public DomainBaseColor? BaseColor { get; set; }

    public double Opacity { get; set; } = 1.0;

    public DomainRepresentation[]? PropertyBlobRepresentations { get; set; }
}
