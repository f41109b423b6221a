using System.Text;

using Autodesk.Revit.DB;

using Microsoft.Extensions.Logging;

using Zalsavex.Plugin.Core;

namespace Zalsavex.Plugin.Revit.Import;

/// <summary>Builds Revit geometry for a prepared mesh body.</summary>
///
/// <remarks>
/// Any-geometry first, aborting when the target can't be built, with the face material and
/// then without it. When none of those yields a result, a mesh build is tried, and finally a
/// salvaging solid build.
///
/// An any-geometry attempt is only accepted when its outcome is a solid; every other outcome,
/// and every attempt that throws, is recorded as a failure (at most <see cref="MaxLoggedFailures"/>)
/// and written to the trace log together with the build issues of that attempt.
/// </remarks>
internal sealed class RevitShapeBuilder
{
    private const int MaxLoggedIssues = 12;
    private const int MaxLoggedFailures = 3;

    private readonly ILogger<RevitShapeBuilder> logger;

    public RevitShapeBuilder(ILogger<RevitShapeBuilder> logger)
    {
        this.logger = logger.ThrowIfNull(nameof(logger));
    }

    /// <summary>Builds Revit geometry for a prepared mesh body, or <c>null</c> when the
    /// mesh was already released or no usable geometry could be built.</summary>
    /// <remarks>
    /// <paramref name="originFeet"/> is the host model's own reference point: each body's
    /// coordinates are shifted by the difference between the body's origin and this point.
    /// The prepared mesh is released once its faces have been shifted.
    /// </remarks>
    public TessellatedShapeBuilderResult? BuildFromPrepared(PreparedMesh prepared, ElementId materialId, XYZ originFeet, string? ownerTag = null)
    {
        prepared = prepared.ThrowIfNull(nameof(prepared));
        originFeet = originFeet.ThrowIfNull(nameof(originFeet));
        if (prepared.IsReleased)
        {
            return null;
        }

        // Counts are read before Release because they are only needed for the trace log
        // afterwards.
        int vertexCount = prepared.VertexCount;
        int triangleCount = prepared.TriangleCount;
        IList<IList<IList<XYZ>>> faces;
        try
        {
            faces = ShiftFaces(prepared, originFeet);
        }
        finally
        {
            // Runs even when ShiftFaces throws, so the prepared mesh is always released after the
            // first call; a second call then returns null from the IsReleased check.
            prepared.Release();
        }

        return BuildFromFaces(faces, vertexCount, triangleCount, materialId, ownerTag);
    }

    private static IList<IList<IList<XYZ>>> ShiftFaces(PreparedMesh mesh, XYZ originFeet)
    {
        double dx = mesh.OriginX - originFeet.X;
        double dy = mesh.OriginY - originFeet.Y;
        double dz = mesh.OriginZ - originFeet.Z;
        IList<IList<IList<XYZ>>> faces = mesh.Faces;

        // With no offset the mesh's own face lists are returned as they are; otherwise every point
        // is copied. For example, mesh origin (10, 0, 0) and host origin (4, 0, 0) give dx = 6, so
        // a point at X = 1 becomes X = 7.
        if (dx == 0 && dy == 0 && dz == 0)
        {
            return faces;
        }

        var shiftedFaces = new List<IList<IList<XYZ>>>(faces.Count);
        foreach (IList<IList<XYZ>> face in faces)
        {
            var shiftedLoops = new List<IList<XYZ>>(face.Count);
            foreach (IList<XYZ> loop in face)
            {
                var shiftedLoop = new List<XYZ>(loop.Count);
                foreach (XYZ point in loop)
                {
                    shiftedLoop.Add(new XYZ(point.X + dx, point.Y + dy, point.Z + dz));
                }

                shiftedLoops.Add(shiftedLoop);
            }

            shiftedFaces.Add(shiftedLoops);
        }

        return shiftedFaces;
    }

    private TessellatedShapeBuilderResult? BuildFromFaces(IList<IList<IList<XYZ>>> faces, int vertexCount, int triangleCount, ElementId materialId, string? ownerTag)
    {
        // The tag only labels log lines and the builder's owner info, so a missing one is shown as
        // "unknown".
        string owner = ownerTag ?? "unknown";
        var solidFailures = new List<SolidFailure>();
        var invalidElement = ElementId.InvalidElementId;

        // Any-geometry first, open and then closed, aborting when the target can't be built.
        TessellatedShapeBuilderResult? result =
            TryBuild(faces, materialId, requireClosed: false, TessellatedShapeBuilderTarget.AnyGeometry, TessellatedShapeBuilderFallback.Abort, owner, solidFailures) ??
            TryBuild(faces, materialId, requireClosed: true, TessellatedShapeBuilderTarget.AnyGeometry, TessellatedShapeBuilderFallback.Abort, owner, solidFailures);

        // Retrying without the face material only makes sense when one was given; with the invalid
        // id the first two attempts already ran without a material.
        if (result == null && materialId != invalidElement)
        {
            result =
                TryBuild(faces, invalidElement, requireClosed: false, TessellatedShapeBuilderTarget.AnyGeometry, TessellatedShapeBuilderFallback.Abort, owner, solidFailures) ??
                TryBuild(faces, invalidElement, requireClosed: true, TessellatedShapeBuilderTarget.AnyGeometry, TessellatedShapeBuilderFallback.Abort, owner, solidFailures);
        }

        if (result != null)
        {
            LogOutcome("Solid", owner, vertexCount, triangleCount, faces.Count, solidFailures);

            return result;
        }

        // Mesh fallback, then a salvaging solid build; the result is null when nothing could be built.
        result = TryBuild(faces, materialId, requireClosed: false, TessellatedShapeBuilderTarget.Mesh, TessellatedShapeBuilderFallback.Mesh, owner, solidFailures);

        if (result == null && materialId != invalidElement)
        {
            result = TryBuild(faces, invalidElement, requireClosed: false, TessellatedShapeBuilderTarget.Mesh, TessellatedShapeBuilderFallback.Mesh, owner, solidFailures);
        }

        // The last resort always runs without a material and salvages what it can, so a partial
        // solid beats returning nothing.
        result ??= TryBuild(faces, invalidElement, requireClosed: false, TessellatedShapeBuilderTarget.Solid, TessellatedShapeBuilderFallback.Salvage, owner, solidFailures);

        // Logged whether or not anything was built; "Nothing" marks the case where every attempt
        // returned null.
        LogOutcome(result?.Outcome.ToString() ?? "Nothing", owner, vertexCount, triangleCount, faces.Count, solidFailures);

        return result;
    }

    /// <summary>Attempts one tessellation, returning <c>null</c> when it produced nothing
    /// usable or threw. Revit's own argument, operation and internal exceptions don't escape.</summary>
    /// <remarks>
    /// For any-geometry attempts every outcome other than a solid, and every caught exception,
    /// is recorded as a failure together with the build result when it can still be read.
    /// </remarks>
    private static TessellatedShapeBuilderResult? TryBuild(IList<IList<IList<XYZ>>> faces, ElementId faceMaterialId, bool requireClosed, TessellatedShapeBuilderTarget target, TessellatedShapeBuilderFallback fallback, string ownerTag, List<SolidFailure> solidFailures)
    {
        TessellatedShapeBuilder? builder = null;
        try
        {
            builder = new TessellatedShapeBuilder
            {
                Target = target,
                Fallback = fallback,
            };

            builder.OpenConnectedFaceSet(requireClosed);
            int faceCount = 0;
            foreach (IList<IList<XYZ>> face in faces)
            {
                // Faces with no loops, or whose first loop has fewer than three points, are
                // skipped silently; only the first loop's size is checked.
                if (face is { Count: > 0 } && face[0] is { Count: >= 3 })
                {
                    builder.AddFace(new TessellatedFace(face, faceMaterialId));
                    faceCount++;
                }
            }

            // The face set is closed before the empty check, so the builder is never left with a
            // set still open.
            builder.CloseConnectedFaceSet();
            // With no usable faces no build is run, and no failure is recorded even for an
            // any-geometry attempt.
            if (faceCount == 0)
            {
                return null;
            }

            builder.LogString = "ZalsavexImport";
            builder.LogInteger = faceCount;
            builder.OwnerInfo = ownerTag;

            builder.Build();

            TessellatedShapeBuilderResult result = builder.GetBuildResult();

            // The result is read before Clear because clearing resets the builder's state.
            builder.Clear();

            // An any-geometry build that only yields a mesh is rejected here so the caller can try
            // the next variant; the mesh target handles meshes later.
            if (target == TessellatedShapeBuilderTarget.AnyGeometry && result.Outcome != TessellatedShapeBuilderOutcome.Solid)
            {
                AddSolidFailure(solidFailures, requireClosed, faceMaterialId != ElementId.InvalidElementId, result, null);

                return null;
            }

            // Mesh and solid targets accept any outcome except Nothing.
            return result.Outcome == TessellatedShapeBuilderOutcome.Nothing ? null : result;
        }
        catch (Exception ex) when (ex is Autodesk.Revit.Exceptions.InternalException or ArgumentException or Autodesk.Revit.Exceptions.ArgumentException or InvalidOperationException or Autodesk.Revit.Exceptions.InvalidOperationException)
        {
            if (target == TessellatedShapeBuilderTarget.AnyGeometry)
            {
                TessellatedShapeBuilderResult? resultAfter = null;
                // Skips reading the result once the failure list is full, since AddSolidFailure
                // would drop it anyway.
                if (builder != null && solidFailures.Count < MaxLoggedFailures)
                {
                    try
                    {
                        resultAfter = builder.GetBuildResult();
                    }
                    catch (Exception)
                    {
                        // The failure is recorded without a build result.
                    }
                }

                AddSolidFailure(solidFailures, requireClosed, faceMaterialId != ElementId.InvalidElementId, resultAfter, ex);
            }

            // Runs for every target; a second failure while clearing must not hide the null
            // return.
            try
            {
                builder?.Clear();
            }
            catch (Exception)
            {
                // Best effort only.
            }

            return null;
        }
    }

    private static void AddSolidFailure(List<SolidFailure> failures, bool requireClosed, bool hasMaterial, TessellatedShapeBuilderResult? result, Exception? error)
    {
        // Caps recorded failures so the trace line stays short; later failures are dropped, not
        // counted.
        if (failures.Count >= MaxLoggedFailures)
        {
            return;
        }

        failures.Add(new SolidFailure(requireClosed, hasMaterial, result, error));
    }

    /// <summary>Logs one build at <c>Trace</c> level: summary plus any recorded failures
    /// with their issues.</summary>
    private void LogOutcome(string outcome, string owner, int vertexCount, int triangleCount, int faceCount, IReadOnlyList<SolidFailure> solidFailures)
    {
        // Checked first so the message is never assembled when trace logging is off.
        if (!logger.IsEnabled(LogLevel.Trace))
        {
            return;
        }

        var message = new StringBuilder();
        message.Append("outcome=").Append(outcome);
        message.Append("; owner=").Append(owner);
        message.Append("; verts=").Append(vertexCount);
        message.Append("; tris=").Append(triangleCount);
        message.Append("; faces=").Append(faceCount);
        AppendFailures(message, solidFailures);

        logger.LogTrace("Zalsavex import tessellate {Message}.", message.ToString());
    }

    private static void AppendFailures(StringBuilder message, IReadOnlyList<SolidFailure> failures)
    {
        if (failures.Count == 0)
        {
            return;
        }

        message.Append(" | ");
        for (int i = 0; i < failures.Count; i++)
        {
            if (i > 0)
            {
                message.Append(" || ");
            }

            AppendFailure(message, failures[i]);
        }
    }

    private static void AppendFailure(StringBuilder message, SolidFailure failure)
    {
        if (failure.Error != null)
        {
            message.Append("error=").Append(failure.Error.GetType().Name).Append(": ").Append(failure.Error.Message);
        }
        else if (failure.Result != null)
        {
            message.Append("outcome=").Append(failure.Result.Outcome.ToString());
        }

        message.Append("; closed=").Append(failure.RequireClosed ? "True" : "False");
        message.Append("; material=").Append(failure.HasMaterial ? "yes" : "none");
        message.Append("; ");
        AppendIssues(message, failure.Result);
    }

    private static void AppendIssues(StringBuilder message, TessellatedShapeBuilderResult? result)
    {
        if (result == null)
        {
            message.Append("issues=unavailable");
            return;
        }

        // Remembers where this section starts, so the summary can be inserted in front of the
        // issues and a partial section can be cut back on error.
        int start = message.Length;
        try
        {
            int issueCount = result.GetNumberOfFaceSets();
            int written = 0;
            int total = 0;
            // GetNumberOfFaceSets counts face sets, not issues; each set's issues are read
            // separately.
            for (int i = 0; i < issueCount; i++)
            {
                IList<TessellatedBuildIssue>? issues = result.GetIssuesForFaceSet(i);
                if (issues == null)
                {
                    continue;
                }

                foreach (TessellatedBuildIssue issue in issues)
                {
                    // Null, invalid or non-issue entries are neither written nor counted in total.
                    if (issue == null || !issue.IsValidObject || !issue.IsValidIssue())
                    {
                        continue;
                    }

                    total++;
                    // Issues past the cap are still counted, so the summary shows the true total.
                    // For example, 15 valid issues write 12 and report issues=15 with a trailing
                    // ellipsis.
                    if (written >= MaxLoggedIssues)
                    {
                        continue;
                    }

                    string description = issue.GetIssueDescription() ?? string.Empty;

                    message.Append("; [").Append(i).Append("] ");
                    message.Append(description);
                    message.Append(" x").Append(issue.NumberEncountered);
                    if (issue.MakesDataUnusable())
                    {
                        message.Append(" (unusable)");
                    }

                    written++;
                }
            }

            if (total > MaxLoggedIssues)
            {
                message.Append("; …");
            }

            message.Insert(start, $"issues={total}; faceSets={issueCount}; hasInvalidData={result.HasInvalidData}");
        }
        catch (Exception ex)
        {
            // Drops whatever this section wrote before the exception, so no half-written issue
            // list is left in the message.
            message.Length = start;
            message.Append("issues=error:").Append(ex.GetType().Name);
        }
    }

    /// <summary>
    /// Only the first MaxLoggedFailures failed any-geometry attempts of one body are held in this
    /// form for the trace log.
    /// </summary>
    private readonly struct SolidFailure(bool requireClosed, bool hasMaterial, TessellatedShapeBuilderResult? result, Exception? error)
    {
        public bool RequireClosed { get; } = requireClosed;

        public bool HasMaterial { get; } = hasMaterial;

        public TessellatedShapeBuilderResult? Result { get; } = result;

        public Exception? Error { get; } = error;
    }
}
