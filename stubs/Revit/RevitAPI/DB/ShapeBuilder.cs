// Stand-in for Revit's API (RevitAPI): building shapes from faces for import (TessellatedShapeBuilder) and units.
// The builder makes a real mesh from the faces it was given (a fan per face); it never makes solids.
// Written from the add-in's calls only.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public enum TessellatedShapeBuilderTarget
    {
        AnyGeometry = 0,
        Solid = 1,
        Mesh = 2,
    }

    public enum TessellatedShapeBuilderFallback
    {
        Mesh = 0,
        Salvage = 1,
        Abort = 2,
    }

    public enum TessellatedShapeBuilderOutcome
    {
        Nothing = 0,
        Mesh = 1,
        Solid = 2,
    }

    public class TessellatedFace
    {
        public TessellatedFace(IList<XYZ> vertices, ElementId materialId)
        {
            Vertices = vertices.ToList();
            MaterialId = materialId;
        }

        /// <summary>A face given as its outer loop followed by hole loops; the stand-in meshes the outer loop.</summary>
        public TessellatedFace(IList<IList<XYZ>> loops, ElementId materialId)
            : this(loops.Count > 0 ? loops[0] : new List<XYZ>(), materialId)
        {
        }

        internal List<XYZ> Vertices { get; }
        internal ElementId MaterialId { get; }
    }

    public class TessellatedBuildIssue
    {
        private readonly string description;

        internal TessellatedBuildIssue(string description)
        {
            this.description = description;
        }

        /// <summary>
        /// These values are fixed in this stub: every issue counts as valid, makes the data
        /// unusable and was met once; Revit reports each issue's own values.
        /// </summary>
        public bool IsValidObject => true;
        public bool MakesDataUnusable() => true;
        public int NumberEncountered => 1;
        public bool IsValidIssue() => true;
        public string GetIssueDescription() => description;
    }

    public class TessellatedShapeBuilderResult
    {
        private readonly List<GeometryObject> objects;
        private readonly List<List<TessellatedBuildIssue>> issues;

        internal TessellatedShapeBuilderResult(TessellatedShapeBuilderOutcome outcome, List<GeometryObject> objects, List<List<TessellatedBuildIssue>> issues)
        {
            Outcome = outcome;
            this.objects = objects;
            this.issues = issues;
        }

        public TessellatedShapeBuilderOutcome Outcome { get; }
        public bool HasInvalidData => issues.Any(set => set.Count > 0);
        public IList<GeometryObject> GetGeometricalObjects() => objects.ToList();
        public int GetNumberOfFaceSets() => issues.Count;
        public IList<TessellatedBuildIssue> GetIssuesForFaceSet(int setIndex) => issues[setIndex].ToList();
    }

    public class TessellatedShapeBuilder : IDisposable
    {
        private readonly List<(bool IsSolid, List<TessellatedFace> Faces)> faceSets = new();
        private TessellatedShapeBuilderResult? result;

        public TessellatedShapeBuilderTarget Target { get; set; }
        public TessellatedShapeBuilderFallback Fallback { get; set; }
        public string LogString { get; set; } = string.Empty;
        public int LogInteger { get; set; }
        public string OwnerInfo { get; set; } = string.Empty;

        public void OpenConnectedFaceSet(bool isSolid) => faceSets.Add((isSolid, new List<TessellatedFace>()));

        public void AddFace(TessellatedFace face)
        {
            if (faceSets.Count == 0)
            {
                throw new Exceptions.InvalidOperationException("No face set is open.");
            }

            faceSets[^1].Faces.Add(face);
        }

        /// <summary>
        /// Empty in this stub, so the last set stays open and later AddFace calls still land in it;
        /// Revit ends the set here and throws on AddFace until another set is opened.
        /// </summary>
        public void CloseConnectedFaceSet()
        {
        }

        /// <summary>
        /// Makes a solid of each closed face set (unless the target is a mesh), else a mesh of it (unless a solid target
        /// aborts instead of falling back to a mesh).
        /// </summary>
        public void Build()
        {
            var issues = faceSets.Select(set => set.Faces.Where(f => f.Vertices.Count < 3).Select(_ => new TessellatedBuildIssue("A face has fewer than three vertices.")).ToList()).ToList();
            var meshAllowed = Target != TessellatedShapeBuilderTarget.Solid || Fallback != TessellatedShapeBuilderFallback.Abort;
            var objects = new List<GeometryObject>();
            var outcome = TessellatedShapeBuilderOutcome.Nothing;
            foreach (var set in faceSets)
            {
                var faces = set.Faces.Where(f => f.Vertices.Count >= 3).ToList();
                if (faces.Count == 0)
                {
                    continue;
                }

                // This stub turns a set opened as solid into a Solid without checking that its
                // faces close, and treats Salvage like Mesh; Revit validates the faces first and
                // handles Salvage differently.
                if (set.IsSolid && Target != TessellatedShapeBuilderTarget.Mesh)
                {
                    objects.Add(new Solid(faces.Select(f => new PlanarFace(f.Vertices, f.MaterialId))));
                    outcome = TessellatedShapeBuilderOutcome.Solid;
                }
                else if (meshAllowed)
                {
                    var vertices = new List<XYZ>();
                    var triangles = new List<(int, int, int)>();
                    foreach (var face in faces)
                    {
                        var first = vertices.Count;
                        vertices.AddRange(face.Vertices);
                        for (var i = 1; i < face.Vertices.Count - 1; i++)
                        {
                            triangles.Add((first, first + i, first + i + 1));
                        }
                    }

                    objects.Add(new Mesh(vertices, triangles) { MaterialElementId = faces[0].MaterialId });
                    outcome = outcome == TessellatedShapeBuilderOutcome.Solid ? outcome : TessellatedShapeBuilderOutcome.Mesh;
                }
            }

            result = new TessellatedShapeBuilderResult(outcome, objects, issues);
        }

        public TessellatedShapeBuilderResult GetBuildResult() =>
            result ?? throw new Exceptions.InvalidOperationException("Build has not been called.");

        public void Clear()
        {
            faceSets.Clear();
            result = null;
        }

        public void Dispose()
        {
        }
    }

    public enum UnitSystem
    {
        Metric = 0,
        Imperial = 1,
    }

    /// <summary>Ids of units and specs, compared by their string id.</summary>
    public static class UnitTypeId
    {
        public static ForgeTypeId Feet { get; } = new("autodesk.unit.unit:feet");
        public static ForgeTypeId Inches { get; } = new("autodesk.unit.unit:inches");
        public static ForgeTypeId FeetFractionalInches { get; } = new("autodesk.unit.unit:feetFractionalInches");
        public static ForgeTypeId FractionalInches { get; } = new("autodesk.unit.unit:fractionalInches");
        public static ForgeTypeId UsSurveyFeet { get; } = new("autodesk.unit.unit:usSurveyFeet");
        public static ForgeTypeId Meters { get; } = new("autodesk.unit.unit:meters");
        public static ForgeTypeId MetersCentimeters { get; } = new("autodesk.unit.unit:metersCentimeters");
        public static ForgeTypeId Centimeters { get; } = new("autodesk.unit.unit:centimeters");
        public static ForgeTypeId Millimeters { get; } = new("autodesk.unit.unit:millimeters");
        public static ForgeTypeId SquareFeet { get; } = new("autodesk.unit.unit:squareFeet");
        public static ForgeTypeId SquareInches { get; } = new("autodesk.unit.unit:squareInches");
        public static ForgeTypeId SquareMeters { get; } = new("autodesk.unit.unit:squareMeters");
        public static ForgeTypeId SquareCentimeters { get; } = new("autodesk.unit.unit:squareCentimeters");
        public static ForgeTypeId SquareMillimeters { get; } = new("autodesk.unit.unit:squareMillimeters");
        public static ForgeTypeId Degrees { get; } = new("autodesk.unit.unit:degrees");
        public static ForgeTypeId DegreesMinutes { get; } = new("autodesk.unit.unit:degreesMinutes");
        public static ForgeTypeId Radians { get; } = new("autodesk.unit.unit:radians");
    }

    public static class SpecTypeId
    {
        public static ForgeTypeId Length { get; } = new("autodesk.spec.aec:length");
        public static ForgeTypeId Area { get; } = new("autodesk.spec.aec:area");
        public static ForgeTypeId Angle { get; } = new("autodesk.spec.aec:angle");
    }

    public class FormatOptions
    {
        private readonly ForgeTypeId unitTypeId;

        public FormatOptions(ForgeTypeId unitTypeId)
        {
            this.unitTypeId = unitTypeId;
        }

        public ForgeTypeId GetUnitTypeId() => unitTypeId;

        /// <summary>Rounding step in display units.</summary>
        public double Accuracy => unitTypeId == UnitTypeId.Degrees ? 0.01 : 0.001;
    }

    /// <summary>The document's display units: imperial (feet, square feet, degrees) or metric (metres, square metres, degrees).</summary>
    public class Units
    {
        private readonly UnitSystem system;

        public Units(UnitSystem unitSystem)
        {
            system = unitSystem;
        }

        /// <summary>
        /// In this stub the unit depends only on the unit system; Revit's Units returns whatever
        /// format options the document has set for each spec.
        /// </summary>
        public FormatOptions GetFormatOptions(ForgeTypeId specTypeId)
        {
            if (specTypeId == SpecTypeId.Area)
            {
                return new FormatOptions(system == UnitSystem.Imperial ? UnitTypeId.SquareFeet : UnitTypeId.SquareMeters);
            }

            if (specTypeId == SpecTypeId.Angle)
            {
                return new FormatOptions(UnitTypeId.Degrees);
            }

            return new FormatOptions(system == UnitSystem.Imperial ? UnitTypeId.Feet : UnitTypeId.Meters);
        }
    }

    public static class UnitFormatUtils
    {
        /// <summary>Formats a value in internal units (feet, square feet, radians) in the document's units.</summary>
        public static string Format(Units units, ForgeTypeId specTypeId, double value, bool forEditing)
        {
            var unit = units.GetFormatOptions(specTypeId).GetUnitTypeId();
            var (factor, suffix) = unit.TypeId switch
            {
                var t when t == UnitTypeId.Meters.TypeId => (0.3048, " m"),
                var t when t == UnitTypeId.SquareMeters.TypeId => (0.09290304, " m²"),
                var t when t == UnitTypeId.SquareFeet.TypeId => (1.0, " SF"),
                var t when t == UnitTypeId.Degrees.TypeId => (180 / Math.PI, "°"),
                _ => (1.0, "'"),
            };
            // This stub always rounds to at most three decimals and ignores both forEditing and
            // the format options' accuracy; Revit rounds to that accuracy.
            return (value * factor).ToString("0.###", System.Globalization.CultureInfo.InvariantCulture) + suffix;
        }
    }
}
