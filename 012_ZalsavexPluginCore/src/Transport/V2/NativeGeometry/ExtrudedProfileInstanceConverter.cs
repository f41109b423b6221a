/*
 * Base for instances whose geometry is an extruded closed profile. Subclasses supply the loops,
 * workplane and numeric values; this class encodes the loops into a single-region
 * MultiClosedRegion2D and writes bindings under the same parameter names the slab asset declares.
 * CreateBindings returns null, creating no bindings, whenever the profile or the workplane cannot
 * be built. AddBindings runs last, so subclasses can add keys or overwrite ones already set.
 */
using Google.Protobuf;
using Google.Protobuf.WellKnownTypes;
using Zalsavex.Api.V1;
using Zalsavex.Data.Geometry.V1;
using Zalsavex.Data.Model.V1;
using Zalsavex.Plugin.Core.Models.Domain;
using Zalsavex.Plugin.Core.Transport.V2.Converters;
using Zalsavex.Plugin.Resources;
using System;
using System.Collections.Generic;

namespace Zalsavex.Plugin.Core.Transport.V2.NativeGeometry;

public abstract class ExtrudedProfileInstanceConverter<TInstance> : NativeInstanceConverter<TInstance>
    where TInstance : DomainObject
{
    protected abstract IReadOnlyList<IReadOnlyList<DomainCurveGeometry>>? GetProfileLoops(TInstance instance);

    protected abstract Domain.Geometry.DomainWorkplane? GetCurveWorkplane(TInstance instance);

    /// <summary>
    /// Returns the message that provides the extruded profile frame. It is bound to the
    /// "workplane" parameter; when null, no bindings are created.
    /// </summary>
    protected abstract IMessage? CreateWorkplane(TInstance instance);

    protected abstract double GetThicknessMeters(TInstance instance);

    protected abstract double GetBaseOffsetMeters(TInstance instance);

    protected abstract bool GetFlipExtrudeDirection(TInstance instance);

    protected abstract Guid GetBaseLevelEntityId(TInstance instance);

    /// <summary>
    /// Falls back to the localized untitled string when the instance has no name.
    /// </summary>
    protected override string GetName(TInstance instance) => instance.Name ?? UIStrings.Untitled;

    protected override ParameterBindingsBehavior? CreateBindings(TInstance instance)
    {
        // The profile is built first and the workplane second; a null from either returns before
        // any binding is created.
        MultiClosedRegion2D? profile = CreateProfile(GetProfileLoops(instance), GetCurveWorkplane(instance));
        if (profile is null)
        {
            return null;
        }

        IMessage? workplane = CreateWorkplane(instance);
        if (workplane is null)
        {
            return null;
        }

        ParameterBindingsBehavior behavior = CreateBindingsHeader(GetReferenceAssetId(instance));
        behavior.Bindings["workplane"] = Literal(Any.Pack(workplane));
        behavior.Bindings["profile"] = Literal(Any.Pack(profile));
        behavior.Bindings["thickness"] = LiteralDouble(GetThicknessMeters(instance));
        behavior.Bindings["base_offset"] = LiteralDouble(GetBaseOffsetMeters(instance));
        behavior.Bindings["flip_extrude_direction"] = Literal(Any.Pack(new BoolValue
        {
            Value = GetFlipExtrudeDirection(instance)
        }));
        // Base level elevation is bound through the level entity, while the other values are
        // literals.
        behavior.Bindings["base_level_elev"] = LevelElevation(GetBaseLevelEntityId(instance));
        AddBindings(behavior, instance);
        return behavior;
    }

    protected virtual void AddBindings(ParameterBindingsBehavior behavior, TInstance instance)
    {
    }

    // When true, invalid curves and hole loops are skipped instead of rejecting the whole profile.
    protected virtual bool SkipInvalidCurves => false;

    /// <summary>
    /// The first loop is the exterior and the remaining loops become holes in one region. A failed
    /// exterior always rejects the profile, even when SkipInvalidCurves is true; a failed hole is
    /// skipped or rejects, depending on that flag.
    /// </summary>
    private MultiClosedRegion2D? CreateProfile(
        IReadOnlyList<IReadOnlyList<DomainCurveGeometry>>? loops,
        Domain.Geometry.DomainWorkplane? workplane)
    {
        if (loops is null || loops.Count == 0)
        {
            return null;
        }

        Curve2List? exterior = EncodeLoop(loops[0], workplane);
        if (exterior is null)
        {
            return null;
        }

        var region = new ClosedRegion2D { Exterior = exterior };
        for (int i = 1; i < loops.Count; i++)
        {
            Curve2List? interior = EncodeLoop(loops[i], workplane);
            if (interior is null)
            {
                if (SkipInvalidCurves)
                {
                    continue;
                }
                return null;
            }

            region.Interiors.Add(interior);
        }

        return new MultiClosedRegion2D { Regions = { region } };
    }

    /// <summary>
    /// Each curve is converted against the workplane. With skipping enabled, a loop whose curves
    /// all fail still returns null, because the final count is 0.
    /// </summary>
    private Curve2List? EncodeLoop(
        IReadOnlyList<DomainCurveGeometry>? loop,
        Domain.Geometry.DomainWorkplane? workplane)
    {
        if (loop is null || loop.Count == 0)
        {
            return null;
        }

        var curves = new Curve2List();
        foreach (DomainCurveGeometry curve in loop)
        {
            Zalsavex.Data.Geometry.V1.Curve2? encoded = CurveToModelGeometryConverter.ToGeometryCurve2(curve, workplane);
            if (encoded is null)
            {
                if (SkipInvalidCurves)
                {
                    continue;
                }
                return null;
            }

            curves.Curves.Add(encoded);
        }

        return curves.Curves.Count > 0 ? curves : null;
    }
}
