namespace Zalsavex.Plugin.Core.Models.Domain;

/// <summary>
/// A 4x4 transform kept as four lists of four values with the translation in list 3, elements 0-2.
/// Identity is shared, so a transform is never changed in place.
/// </summary>
public class DomainTransform
{
    public static DomainTransform Identity { get; } = new()
    {
        TransformMatrix = new List<IList<double>>
        {
            new List<double> { 1, 0, 0, 0 },
            new List<double> { 0, 1, 0, 0 },
            new List<double> { 0, 0, 1, 0 },
            new List<double> { 0, 0, 0, 1 },
        },
    };

    public IList<IList<double>>? TransformMatrix { get; set; }

    /// <summary>
    /// A copy with the translation multiplied by scale and everything else kept; null when there is
    /// no matrix.
    /// </summary>
    public DomainTransform? ScaleTranslation(double scale)
    {
        if (TransformMatrix == null)
        {
            return null;
        }

        var matrix = TransformMatrix.Select(row => (IList<double>)row.ToList()).ToList();
        for (var i = 0; i < 3; i++)
        {
            matrix[3][i] *= scale;
        }

        return new DomainTransform { TransformMatrix = matrix };
    }

    /// <summary>
    /// The lists joined in order into one flat array, for example 16 values; null when there is no
    /// matrix.
    /// </summary>
    public double[]? ToTransformationMatrix() => TransformMatrix?.SelectMany(row => row).ToArray();
}
