/*
 * Turns a pending Rhino object conversion into an exported object for upload. Convert first tries
 * a point, line or polyline schema through TryConvertPrimitives and only meshes the geometry in
 * ConvertGeometryToMesh when that returns null. Both paths fill the exported object with the same
 * ids, properties, unit and external properties. Callers use CanConvert as the type test, since
 * Convert casts without checking.
 */
using Almetia.Core.Model;
using Almetia.Core.Model.External;
using Zalsavex.Plugin.Core;
using Zalsavex.Plugin.Core.Conversions.Interfaces;
using Zalsavex.Plugin.Core.Conversions.Results;
using Zalsavex.Plugin.Core.Exceptions;
using Zalsavex.Plugin.Core.Extensions;
using Zalsavex.Plugin.Core.Models;
using Zalsavex.Plugin.Core.Models.Geometry;
using Zalsavex.Plugin.Core.Utilities;
using Zalsavex.Plugin.Rhino.Conversions.Extensions;
using Zalsavex.Plugin.Rhino.Conversions.Pending;
using Rhino.Geometry;
using Rhino.Geometry.Collections;
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;

namespace Zalsavex.Plugin.Rhino.Conversions.Converters
{
    /// <summary>
    /// Defines the <see cref="RhinoObjectConverter" />.
    /// </summary>
    [Export(typeof(IObjectConverter))]
    public class RhinoObjectConverter : IObjectConverter
    {
        /// <inheritdoc/>
        public bool CanConvert(IPendingConversion pendingConversion)
        {
            pendingConversion.ThrowIfNull(nameof(pendingConversion));

            // Only RhinoObjectConversion instances are accepted. Convert depends on this because
            // its direct cast throws InvalidCastException for any other pending conversion.
            return pendingConversion.IsType<RhinoObjectConversion>();
        }

        /// <inheritdoc/>
        public IConversionResult Convert(IPendingConversion pendingConversion)
        {
            var pendingRhinoObjectConversion = (RhinoObjectConversion)pendingConversion;
            // External properties are built once from the object id and hash, and both result
            // paths share them.
            var externalProperties = pendingRhinoObjectConversion.ObjectId.GetExternalProperties(pendingRhinoObjectConversion.Hash);

            // The ?? fallback meshes only when TryConvertPrimitives returns null, that is, when
            // the geometry is not a point or a curve. A null Properties map becomes an empty
            // dictionary, so the exported object never receives null.
            return TryConvertPrimitives(pendingRhinoObjectConversion, externalProperties) ??
                   new ExportedObjectConversionResult(
                       pendingRhinoObjectConversion.OrderNumber,
                       new ExportedObject(
                           ConvertGeometryToMesh(pendingRhinoObjectConversion),
                           pendingRhinoObjectConversion.ExternalId,
                           pendingRhinoObjectConversion.ExternalIdType,
                           pendingRhinoObjectConversion.Properties ?? new Dictionary<string, string>(),
                           pendingRhinoObjectConversion.ConversionOptions.Units.AlmetiaUnit,
                           externalProperties,
                           pendingRhinoObjectConversion.ParentObjectId),
                       pendingConversion.ChangeType);
        }

        /// <summary>
        /// Try convert primitives.
        /// </summary>
        /// <param name="pendingConversion">Pending Conversion.</param>
        /// <param name="externalProperties">External properties</param>
        /// <returns>A <see cref="ExportedObjectConversionResult"/></returns>
        private static ExportedObjectConversionResult TryConvertPrimitives(
            RhinoObjectConversion pendingConversion,
            ExternalProperties externalProperties)
        {
            var conversionOptions = pendingConversion.ConversionOptions;

            // The switch takes the first arm that matches, so LineCurve has to stay above Curve. A
            // LineCurve is also a Curve and would otherwise be exported as a polyline. Other
            // curves are sampled into a polyline with the meshing parameters, and everything else
            // maps to null.
            IGeometrySchema geometrySchema = pendingConversion.Geometry switch
            {
                Point point => point.Location.ToPointSchema(conversionOptions.Units),
                LineCurve lineCurve => lineCurve.ToLineSchema(conversionOptions.Units),
                Curve curve => curve.ToPolylineSchema(
                    conversionOptions.MeshingParameters,
                    conversionOptions.Units,
                    pendingConversion.InternalId),
                _ => null,
            };

            // Here null tells the caller to fall back to meshing; it is not an error.
            if (geometrySchema is null)
            {
                return null;
            }

            var exportedObject = new ExportedObject(
                geometrySchema,
                pendingConversion.ExternalId,
                pendingConversion.ExternalIdType,
                pendingConversion.Properties ?? new Dictionary<string, string>(),
                conversionOptions.Units.AlmetiaUnit,
                externalProperties,
                pendingConversion.ParentObjectId);

            return new ExportedObjectConversionResult(
                pendingConversion.OrderNumber,
                exportedObject,
                pendingConversion.ChangeType);
        }

        /// <summary>
        /// Converts the provided objectToConvert into a mesh.
        /// </summary>
        /// <param name="pendingConversion">Pending Conversion.</param>
        /// <returns>Mesh <see cref="MeshSchema"/>.</returns>
        /// <exception cref="EmptyGeometryException"></exception>
        private static MeshSchema ConvertGeometryToMesh(RhinoObjectConversion pendingConversion)
        {
            // The options are cast to the Rhino-specific type to reach MeshingParameters, and the
            // cast throws if another options type was set.
            var conversionOptions = (RhinoConversionOptions)pendingConversion.ConversionOptions;
            // A Mesh is used as it is. Any other geometry is meshed with the configured
            // parameters, and that call can yield null.
            var rhinoMesh = (pendingConversion.Geometry as Mesh) ?? pendingConversion.Geometry.RhinoGeometryToMesh(conversionOptions.MeshingParameters);

            // A mesh with no vertices or no faces is handled like a failed meshing and reported
            // with the object's internal id.
            if (rhinoMesh is null || rhinoMesh.Vertices.Count == 0 || rhinoMesh.Faces.Count == 0)
            {
                throw new EmptyGeometryException(pendingConversion.InternalId);
            }

            var scale = conversionOptions.Units.ToAlmetiaScale;
            var baseMaterial = pendingConversion.BaseMaterial;
            var rhinoMeshVertices = rhinoMesh.Vertices;
            // The builder reads vertices by index and scales each one into Almetia units. With a
            // scale of 0.001, a vertex at (2500, 0, 10) becomes (2.5, 0, 0.01).
            var meshBuilder = new MeshBuilder(vertexIndex =>
            {
                var vertex = (Point3f)rhinoMeshVertices[vertexIndex];
                return (vertex.X * scale, vertex.Y * scale, vertex.Z * scale);
            });

            rhinoMesh.Faces.ForEach(face =>
            {
                // Faces with IsTriangle set pass three indices; every other face is added as a
                // quad with four.
                if (face.IsTriangle)
                {
                    meshBuilder.AddTriangle(face.A, face.B, face.C);
                }
                else
                {
                    meshBuilder.AddQuad(face.A, face.B, face.C, face.D);
                }
            });

            // The schema holds a single material, the pending conversion's base material, and a
            // single mesh built from every face.
            return new MeshSchema
            {
                Materials = { baseMaterial },
                Meshes = { meshBuilder.Mesh },
            };
        }
    }
}
