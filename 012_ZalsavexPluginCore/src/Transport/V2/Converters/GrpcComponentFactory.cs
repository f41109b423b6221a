using Google.Protobuf;
using Cv1 = Zalsavex.Data.Core.V1;
using Gv1 = Zalsavex.Data.Geometry.V1;
using Sv1 = Zalsavex.Data.Style.V1;
using Domain = Zalsavex.Plugin.Core.Models.Domain;

namespace Zalsavex.Plugin.Core.Transport.V2.Converters;

/// <summary>
/// Factory methods to create gRPC components from domain models.
/// </summary>
public static class GrpcComponentFactory
{
  /// <summary>
  /// Create a gRPC isometry from a 4x4 transform matrix. The translation is expected at indices 12, 13, 14.
  /// Returns the identity transformation if the matrix is null or invalid.
  /// </summary>
  /// <param name="matrix">The 16-element transformation matrix.</param>
  /// <returns>
  /// A gRPC isometry containing translation and optionally rotation. Returns identity if matrix is null or invalid.
  /// </returns>
  public static Cv1.Isometry CreateIsometry(double[]? matrix)
  {
    // With a missing matrix or one not of length 16, the result is zero translation and no
    // rotation.
    var tx = 0.0;
    var ty = 0.0;
    var tz = 0.0;
    var rx = 0.0;
    var ry = 0.0;
    var rz = 0.0;

    if (matrix != null && matrix.Length == 16)
    {
      tx = matrix[12];
      ty = matrix[13];
      tz = matrix[14];

      // The rotation angle comes from the trace: cos θ = (trace − 1) / 2, clamped so that rounding
      // cannot push Acos outside [-1, 1].
      var trace = matrix[0] + matrix[5] + matrix[10];
      var cosTheta = (trace - 1.0) * 0.5;
      var theta = Math.Acos(cosTheta < -1.0 ? -1.0 : cosTheta > 1.0 ? 1.0 : cosTheta);
      if (theta >= 1e-9)
      {
        var sinTheta = Math.Sin(theta);
        if (Math.Abs(sinTheta) >= 1e-9)
        {
          // Axis-angle vector from the off-diagonal differences. For a 90° turn about Z, where
          // m[4] − m[1] = −2, this gives rz = −2 · (−(π/2) / 2) = π/2.
          var scale = -theta / (2.0 * sinTheta);
          rx = (matrix[9] - matrix[6]) * scale;
          ry = (matrix[2] - matrix[8]) * scale;
          rz = (matrix[4] - matrix[1]) * scale;
        }
        else
        {
          // Near 180° the sine vanishes, so the axis is taken from the largest diagonal term
          // instead. Its sign is ambiguous, which does not matter at θ = π.
          var diag0 = matrix[0] + 1.0;
          var diag1 = matrix[5] + 1.0;
          var diag2 = matrix[10] + 1.0;

          if (diag0 >= diag1 && diag0 >= diag2 && diag0 > 1e-9)
          {
            rx = Math.Sqrt(diag0 * 0.5);
            ry = (matrix[1] + matrix[4]) / (4.0 * rx);
            rz = (matrix[2] + matrix[8]) / (4.0 * rx);
          }
          else if (diag1 >= diag2 && diag1 > 1e-9)
          {
            ry = Math.Sqrt(diag1 * 0.5);
            rx = (matrix[1] + matrix[4]) / (4.0 * ry);
            rz = (matrix[6] + matrix[9]) / (4.0 * ry);
          }
          else if (diag2 > 1e-9)
          {
            rz = Math.Sqrt(diag2 * 0.5);
            rx = (matrix[2] + matrix[8]) / (4.0 * rz);
            ry = (matrix[6] + matrix[9]) / (4.0 * rz);
          }

          var norm = Math.Sqrt(rx * rx + ry * ry + rz * rz);
          if (norm > 1e-9)
          {
            var axisNorm = theta / norm;
            rx *= axisNorm;
            ry *= axisNorm;
            rz *= axisNorm;
          }
        }
      }
    }

    var isometry = new Cv1.Isometry
    {
      Translation = new Gv1.Vector3 { X = tx, Y = ty, Z = tz }
    };

    // The rotation is left unset for (near) identity, so a zero vector is never sent.
    if (rx * rx + ry * ry + rz * rz > 1e-18)
    {
      isometry.Rotation = new Gv1.AxisAngle { X = rx, Y = ry, Z = rz };
    }

    return isometry;
  }

  /// <summary>
  /// Create a gRPC 2D placement (bounding box) from width and height.
  /// Returns null if width or height are null or non-positive.
  /// </summary>
  /// <param name="width">The width of the placement box.</param>
  /// <param name="height">The height of the placement box.</param>
  /// <returns>A gRPC Placement2d with origin at zero, or null if dimensions are invalid.</returns>
  public static Cv1.Placement2d? CreatePlacement2d(double? width, double? height)
  {
    // Returns null for missing, zero or negative sizes, so no zero-area box is created.
    if (width is not double w || height is not double h || w <= 0 || h <= 0)
    {
      return null;
    }

    return new Cv1.Placement2d
    {
      Placement = new Gv1.Box2d
      {
        Origin = new Gv1.Point3 { X = 0, Y = 0, Z = 0 },
        Size = new Gv1.Size2 { Width = w, Height = h }
      }
    };
  }

  /// <summary>
  /// Create gRPC foreign properties from a dictionary of string key-value pairs.
  /// Returns an empty foreign properties object if the dictionary is null.
  /// </summary>
  /// <param name="properties">The dictionary of properties or null.</param>
  /// <returns>A gRPC ForeignProperties object with string-valued properties.</returns>
  public static Cv1.ForeignProperties CreateForeignProperties(Dictionary<string, string>? properties)
  {
    var fp = new Cv1.ForeignProperties();
    if (properties != null)
    {
      foreach (var kv in properties)
      {
        // Null values become empty strings; a later key overwrites one already set.
        fp.Properties[kv.Key] = new Cv1.ScalarValue { StringValue = kv.Value ?? string.Empty };
      }
    }
    return fp;
  }

  /// <summary>
  /// Create a gRPC Color from a DomainBaseColor (RGB in [0..1]), falling back to medium gray (#808080)
  /// if the input is null. Scales each channel to [0..255].
  /// </summary>
  /// <param name="baseColor">The domain color or null.</param>
  /// <returns>A gRPC Color with Srgb values in range [0..255].</returns>
  public static Sv1.Color CreateColor(Models.Domain.DomainBaseColor? baseColor)
  {
    if (baseColor == null)
    {
      return new Sv1.Color { Srgb = new Sv1.Color.Types.Srgb { Red = 128, Green = 128, Blue = 128 } };
    }

    return new Sv1.Color
    {
      Srgb = new Sv1.Color.Types.Srgb
      {
        Red = (uint)Math.Round(baseColor.R * 255.0),
        Green = (uint)Math.Round(baseColor.G * 255.0),
        Blue = (uint)Math.Round(baseColor.B * 255.0)
      }
    };
  }

  /// <summary>
  /// Create a gRPC Opacity value from a 0..1 double, clamping out-of-range values to 0 or 1.
  /// </summary>
  /// <param name="opacity">The opacity value in range [0..1].</param>
  /// <returns>A gRPC Opacity with clamped float value.</returns>
  public static Sv1.Opacity CreateOpacity(double opacity)
  {
    // Clamp to the valid range; out-of-range values fall back to the end stops.
    float f = (float)(opacity < 0 ? 0 : opacity > 1.0 ? 1.0 : opacity);
    return new Sv1.Opacity { Value = f };
  }
}
