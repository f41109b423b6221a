/*
 * Converts between domain objects and protobuf transport messages. Geometry2dComponentBuilder
 * turns a list of domain curves into a serialized Geometry2d component with one entry per
 * convertible curve. GraphicsGeometryToMeshConverter reads a triangle graphics buffer of float32
 * positions and 16- or 32-bit indices back into a domain mesh. GrpcComponentFactory builds small
 * standalone messages: an isometry from a 16-element matrix, a placement box, foreign properties,
 * an sRGB color and a clamped opacity. Every method signals input it cannot convert by returning
 * null or a default message rather than throwing.
 */
using System;
using System.Collections.Generic;
using Google.Protobuf;
using Zalsavex.Data.Core.V1;
using Zalsavex.Data.Geometry.V1;
using Zalsavex.Data.Model.V1;
using Zalsavex.Data.Style.V1;
using Zalsavex.Plugin.Core.Domain.Geometry;
using Zalsavex.Plugin.Core.Models.Domain;
using Zalsavex.Plugin.Core.Transport.V2.Geometry;
using GrpcComponent = Zalsavex.Api.V1.Component;
using GraphicsGeometry = Zalsavex.Data.Graphics.V1.Geometry;
using GraphicsTopology = Zalsavex.Data.Graphics.V1.Topology;
using GraphicsAttributeDataType = Zalsavex.Data.Graphics.V1.AttributeDataType;
using GraphicsIndexDataType = Zalsavex.Data.Graphics.V1.IndexDataType;
using Color = Zalsavex.Data.Style.V1.Color;

namespace Zalsavex.Plugin.Core.Transport.V2.Converters
{
  internal static class Geometry2dComponentBuilder
  {
    internal static GrpcComponent BuildComponent(IReadOnlyList<DomainCurve> curves)
    {
      var geometry = new Geometry2d();
      // The counter is passed by ref into AddEntry, which hands out its current value and advances
      // it, so entries get 100, 101, 102… in input order.
      uint priority = 100;

      for (int i = 0; i < curves.Count; i++)
      {
        var curve = curves[i];
        var curve2List = ToCurve2List(curve);
        if (curve2List != null)
        {
          // The key is the curve's position in the input list, not the entry count. For example,
          // if curves 0 and 2 convert but curve 1 does not, the keys are "0" (priority 100) and
          // "2" (priority 101).
          AddEntry(geometry, i.ToString(), curve2List, curve.Workplane, ref priority);
        }
      }

      // An empty list, or a list where no curve converts, yields null rather than an empty
      // component.
      if (geometry.Entries.Count == 0)
      {
        return null;
      }

      return new GrpcComponent
      {
        TypeTag = ComponentTypeTags.Geometry2d,
        Value = geometry.ToByteString(),
      };
    }

    /// <summary>
    /// All or nothing: a curve with null or empty Segments gives null. One null segment, or one
    /// that the converter rejects, also discards the whole curve.
    /// </summary>
    private static Curve2List ToCurve2List(DomainCurve curve)
    {
      if (curve.Segments?.Count > 0)
      {
        var curve2List = new Curve2List();
        foreach (var geometry in curve.Segments)
        {
          if (!TryAddCurve(curve2List, geometry, curve.Workplane))
          {
            return null;
          }
        }

        return curve2List;
      }

      return null;
    }

    private static bool TryAddCurve(Curve2List curve2List, DomainCurveGeometry geometry, DomainWorkplane workplane)
    {
      if (geometry == null)
      {
        return false;
      }

      // Each segment is converted relative to the owning curve's workplane, which may be null.
      var curve2 = CurveToModelGeometryConverter.ToGeometryCurve2(geometry, workplane);
      if (curve2 == null)
      {
        return false;
      }

      curve2List.Curves.Add(curve2);
      return true;
    }

    /// <summary>
    /// This one instance is assigned as the Frame of every entry whose curve has no workplane.
    /// </summary>
    private static readonly CoordinateSystem3 identityFrame = new CoordinateSystem3
    {
      Origin = new Point3 { X = 0, Y = 0, Z = 0 },
      XAxis = new UnitVector3 { X = 1, Y = 0, Z = 0 },
      ZAxis = new UnitVector3 { X = 0, Y = 0, Z = 1 },
    };

    private static void AddEntry(Geometry2d geometry2d, string key, Curve2List curves, DomainWorkplane workplane, ref uint priority)
    {
      var frame = workplane != null
        ? Curve2SketchPlanePlacement.ToCoordinateSystem3Component(workplane).CoordinateSystem
        : identityFrame;

      geometry2d.Entries.Add(key, new Geometry2dEntry
      {
        Type = Geometry2dEntryType.Model,
        Priority = priority++,
        Status = Geometry2dEntryStatus.Succeeded,
        Frame = frame,
        Curves = curves,
      });
    }
  }

  public static class GraphicsGeometryToMeshConverter
  {
    public static DomainMesh ToDomain(GraphicsGeometry geometry)
    {
      // Only triangle topology with at least one vertex is read. Any other case returns null, as
      // do all later checks.
      if (geometry == null || geometry.Topology != GraphicsTopology.Triangles || geometry.NumVertices == 0)
      {
        return null;
      }

      if (geometry.AttributeMetadata == null || geometry.AttributeMetadata.Count == 0 || geometry.IndexMetadata == null)
      {
        return null;
      }

      // The first attribute must be the float32 position
      var positionAttribute = geometry.AttributeMetadata[0];
      if (positionAttribute.DataType != GraphicsAttributeDataType.Float32 || positionAttribute.Dimension != 3)
      {
        return null;
      }

      // The checks below test offsets against this copied array's length.
      var dataBytes = geometry.Data.ToByteArray();
      long positionOffset = positionAttribute.Offset;
      long positionStride = positionAttribute.Stride;
      long vertexCount = geometry.NumVertices;
      const int positionSize = 3 * sizeof(float);

      // Every vertex holds three float32 values and the last one must end inside the buffer
      if (positionStride < positionSize || positionOffset + (vertexCount - 1) * positionStride + positionSize > dataBytes.Length)
      {
        return null;
      }

      // The bounds check limits vertexCount to roughly buffer length / 12, so the narrowing cast
      // keeps its value. Example: offset 0, stride 12 and 4 vertices need 0 + 3·12 + 12 = 48
      // bytes.
      int numVertices = (int)vertexCount;

      // Read vertices — stride handles interleaving with other attributes
      var vertices = new double[numVertices * 3];
      for (int i = 0; i < numVertices; i++)
      {
        // The stride skips any interleaved attributes. With stride 24, vertex 2 starts at offset +
        // 48, and only its first 12 bytes are read.
        int offset = (int)(positionOffset + i * positionStride);
        vertices[i * 3] = BitConverter.ToSingle(dataBytes, offset);
        vertices[i * 3 + 1] = BitConverter.ToSingle(dataBytes, offset + 4);
        vertices[i * 3 + 2] = BitConverter.ToSingle(dataBytes, offset + 8);
      }

      // Read indices
      var indexInfo = geometry.IndexMetadata;
      // The size is 2 or 4 bytes per index. Any other index type gives 0, which the next check
      // rejects.
      long indexSize = indexInfo.DataType == GraphicsIndexDataType.Uint16 ? 2
        : indexInfo.DataType == GraphicsIndexDataType.Uint32 ? 4
        : 0;
      // The casts to long keep offset + count·size from wrapping before the comparison.
      if (indexSize == 0 || (long)indexInfo.Offset + (long)indexInfo.NumIndices * indexSize > dataBytes.Length)
      {
        return null;
      }

      int indexOffset = (int)indexInfo.Offset;
      int numIndices = (int)indexInfo.NumIndices;
      var indices = new List<int>(numIndices);

      if (indexInfo.DataType == GraphicsIndexDataType.Uint16)
      {
        for (int i = 0; i < numIndices; i++)
        {
          int offset = indexOffset + i * 2;
          if (offset + 2 > dataBytes.Length)
          {
            return null;
          }

          indices.Add(BitConverter.ToUInt16(dataBytes, offset));
        }
      }
      else if (indexInfo.DataType == GraphicsIndexDataType.Uint32)
      {
        for (int i = 0; i < numIndices; i++)
        {
          int offset = indexOffset + i * 4;
          if (offset + 4 > dataBytes.Length)
          {
            return null;
          }

          indices.Add((int)BitConverter.ToUInt32(dataBytes, offset));
        }
      }
      else
      {
        return null;
      }

      // Fewer than three indices cannot form a triangle.
      if (indices.Count < 3)
      {
        return null;
      }

      // Convert triangle indices to domain mesh face format:
      // [3, v0, v1, v2, 3, v0, v1, v2, ...] where 3 = triangle vertex count
      var faces = new List<int>(indices.Count / 3 * 4);
      // The loop stops at the last complete triple, so 1 or 2 trailing indices are dropped. For
      // example, 7 indices give 2 faces and 8 face entries.
      for (int i = 0; i + 2 < indices.Count; i += 3)
      {
        faces.Add(3);
        faces.Add(indices[i]);
        faces.Add(indices[i + 1]);
        faces.Add(indices[i + 2]);
      }

      return new DomainMesh
      {
        Vertices = vertices,
        Faces = faces,
      };
    }
  }

  public static class GrpcComponentFactory
  {
    /// <summary>
    /// Creates Isometry (rotation + translation) from a 4x4 transformation matrix.
    /// </summary>
    public static Isometry CreateIsometry(double[] matrix)
    {
      // A null matrix, or one whose length is not 16, leaves everything at zero: zero translation
      // and no Rotation.
      double tx = 0, ty = 0, tz = 0;
      double ax = 0, ay = 0, az = 0;

      if (matrix != null && matrix.Length == 16)
      {
        // Translation is read from elements 12–14, and rotation from the upper-left 3×3 using the
        // element pairs below.
        tx = matrix[12];
        ty = matrix[13];
        tz = matrix[14];

        // Extract rotation axis-angle from rotation part of matrix
        double trace = matrix[0] + matrix[5] + matrix[10];
        // cos θ = (trace − 1) / 2, clamped so rounding cannot push Acos out of range. Identity
        // gives trace 3 and θ = 0. A 90° turn about Z gives trace 1 and θ = π/2.
        double cosAngle = (trace - 1) * 0.5;
        double angle = Math.Acos(cosAngle < -1 ? -1 : cosAngle > 1 ? 1 : cosAngle);

        if (angle >= 1e-9)
        {
          double sinAngle = Math.Sin(angle);
          // Near 180° the sine is about zero, so the general formula below would divide by almost
          // nothing. Here the axis is recovered from the diagonal instead.
          if (Math.Abs(sinAngle) < 1e-9)
          {
            // Rotation near 180 degrees — pick a stable axis from the dominant diagonal
            double dx = matrix[0] + 1, dy = matrix[5] + 1, dz = matrix[10] + 1;
            if (dx >= dy && dx >= dz && dx > 1e-9)
            {
              ax = Math.Sqrt(dx * 0.5);
              ay = (matrix[1] + matrix[4]) / (4 * ax);
              az = (matrix[2] + matrix[8]) / (4 * ax);
            }
            else if (dy >= dz && dy > 1e-9)
            {
              ay = Math.Sqrt(dy * 0.5);
              ax = (matrix[1] + matrix[4]) / (4 * ay);
              az = (matrix[6] + matrix[9]) / (4 * ay);
            }
            else if (dz > 1e-9)
            {
              az = Math.Sqrt(dz * 0.5);
              ax = (matrix[2] + matrix[8]) / (4 * az);
              ay = (matrix[6] + matrix[9]) / (4 * az);
            }

            // The axis is normalized and then scaled by the angle, so the result is axis·θ. For
            // the 180°-about-Z case that gives (0, 0, π).
            double mag = Math.Sqrt(ax * ax + ay * ay + az * az);
            if (mag > 1e-9)
            {
              double scale = angle / mag;
              ax *= scale;
              ay *= scale;
              az *= scale;
            }
          }
          else
          {
            // Worked example, 90° about Z: elements 1 and 4 are 1 and −1, and k = −π/4. That gives
            // az = (−1 − 1)·(−π/4) = π/2, with ax = ay = 0.
            double k = -angle / (2 * sinAngle);
            ax = (matrix[9] - matrix[6]) * k;
            ay = (matrix[2] - matrix[8]) * k;
            az = (matrix[4] - matrix[1]) * k;
          }
        }
      }

      // Only include Rotation when it has meaningful magnitude
      var isometry = new Isometry
      {
        Translation = new Vector3 { X = tx, Y = ty, Z = tz },
      };
      double axisSqMag = ax * ax + ay * ay + az * az;
      // This threshold equals a magnitude of 1e-9. Below it Rotation stays unset, which covers
      // both the null-matrix and no-rotation cases.
      if (axisSqMag > 1e-18)
      {
        isometry.Rotation = new AxisAngle { X = ax, Y = ay, Z = az };
      }

      return isometry;
    }

    /// <summary>
    /// Creates Placement2d from width and height dimensions.
    /// </summary>
    public static Placement2d CreatePlacement2d(double? width, double? height)
    {
      // A missing, zero or negative dimension produces no placement at all.
      if (!width.HasValue || !height.HasValue || width.Value <= 0 || height.Value <= 0)
      {
        return null;
      }

      return new Placement2d
      {
        Placement = new Box2d
        {
          Origin = new Point3 { X = 0, Y = 0, Z = 0 },
          Size = new Size2 { Width = width.Value, Height = height.Value },
        },
      };
    }

    /// <summary>
    /// Creates ForeignProperties from dictionary.
    /// </summary>
    public static ForeignProperties CreateForeignProperties(Dictionary<string, string> properties)
    {
      // Always returns a message. A null dictionary gives one with no properties.
      var foreignProperties = new ForeignProperties();
      if (properties != null)
      {
        foreach (var kvp in properties)
        {
          foreignProperties.Properties[kvp.Key] = new ScalarValue
          {
            StringValue = kvp.Value ?? string.Empty,
          };
        }
      }

      return foreignProperties;
    }

    /// <summary>
    /// Creates Color from DomainBaseColor.
    /// </summary>
    public static Color CreateColor(DomainBaseColor baseColor)
    {
      // A null color falls back to mid-gray (128, 128, 128).
      if (baseColor == null)
      {
        return new Color
        {
          Srgb = new Color.Types.Srgb { Red = 128, Green = 128, Blue = 128 },
        };
      }

      return new Color
      {
        Srgb = new Color.Types.Srgb
        {
          Red = (uint)Math.Round(baseColor.R * 255.0),
          Green = (uint)Math.Round(baseColor.G * 255.0),
          Blue = (uint)Math.Round(baseColor.B * 255.0),
        },
      };
    }

    /// <summary>
    /// Creates Opacity from double value.
    /// </summary>
    public static Opacity CreateOpacity(double opacity)
    {
      // The value is clamped to [0, 1] before narrowing to float. For example, 1.2 becomes 1 and
      // −0.1 becomes 0.
      float clampedOpacity = (float)(opacity < 0.0 ? 0.0 : opacity > 1.0 ? 1.0 : opacity);
      return new Opacity
      {
        Value = clampedOpacity,
      };
    }
  }
}
