/*
 * Shared base for instances made by extruding a closed profile. Subclasses supply the loops,
 * workplane, thickness, offset, flip flag and base level, and CreateBindings turns them into
 * literal or referenced values for the parameters the asset declares. The profile is encoded first
 * and the workplane second; if either fails, the whole instance is unconvertible.
 * SkipInvalidCurves switches the encoder between dropping bad curves and holes and rejecting the
 * profile.
 */
using System;
using System.Collections.Generic;
using Google.Protobuf;
using Google.Protobuf.WellKnownTypes;
using Zalsavex.Data.Geometry.V1;
using Zalsavex.Data.Model.V1;
using Zalsavex.Plugin.Core.Domain.Geometry;
using Zalsavex.Plugin.Core.Models.Domain;
using Zalsavex.Plugin.Core.Transport.V2.Converters;
using Zalsavex.Plugin.Resources;

namespace Zalsavex.Plugin.Core.Transport.V2.NativeGeometry;

public abstract class ExtrudedProfileInstanceConverter<TInstance>
    : NativeInstanceConverter<TInstance>
    where TInstance : DomainObject
{
    protected abstract IReadOnlyList<IReadOnlyList<DomainCurveGeometry>> GetProfileLoops(
        TInstance instance
    );

    protected abstract DomainWorkplane? GetCurveWorkplane(TInstance instance);
    protected abstract IMessage? CreateWorkplane(TInstance instance);
    protected abstract double GetThicknessMeters(TInstance instance);
    protected abstract double GetBaseOffsetMeters(TInstance instance);
    protected abstract bool GetFlipExtrudeDirection(TInstance instance);
    protected abstract Guid GetBaseLevelEntityId(TInstance instance);

    protected override string GetName(TInstance instance)
    {
        return instance.Name ?? UIStrings.Untitled;
    }

    protected override ParameterBindingsBehavior? CreateBindings(TInstance instance)
    {
        // A null profile or workplane returns null, which Convert turns into a null entity.
        var profile = CreateProfile(GetProfileLoops(instance), GetCurveWorkplane(instance));
        if (profile is null)
        {
            return null;
        }

        var workplane = CreateWorkplane(instance);
        if (workplane is null)
        {
            return null;
        }

        // Binding keys must match the parameter names declared on the referenced asset.
        var behavior = CreateBindingsHeader(GetReferenceAssetId(instance));
        behavior.Bindings["workplane"] = Literal(Any.Pack(workplane));
        behavior.Bindings["profile"] = Literal(Any.Pack(profile));
        behavior.Bindings["thickness"] = LiteralDouble(GetThicknessMeters(instance));
        behavior.Bindings["base_offset"] = LiteralDouble(GetBaseOffsetMeters(instance));
        behavior.Bindings["flip_extrude_direction"] = Literal(Any.Pack(new BoolValue
        {
            Value = GetFlipExtrudeDirection(instance),
        }));
        // Bound by reference to the level's relative elevation field rather than as a literal.
        behavior.Bindings["base_level_elev"] = LevelElevation(GetBaseLevelEntityId(instance));
        // Runs after the standard bindings, so a subclass that writes one of these keys replaces
        // its value.
        AddBindings(behavior, instance);
        return behavior;
    }

    protected virtual void AddBindings(ParameterBindingsBehavior behavior, TInstance instance)
    {
    }

    protected virtual bool SkipInvalidCurves => false;

    private MultiClosedRegion2D? CreateProfile(
        IReadOnlyList<IReadOnlyList<DomainCurveGeometry>>? loops,
        DomainWorkplane? workplane
    )
    {
        // A null or empty loop list gives no profile. loops[0] is the exterior and must encode
        // even when SkipInvalidCurves is on.
        if (loops is not { Count: > 0 })
        {
            return null;
        }

        var exterior = EncodeLoop(loops[0], workplane);
        if (exterior is null)
        {
            return null;
        }

        var region = new ClosedRegion2D { Exterior = exterior };
        // Each later loop becomes a hole. With skipping on, a hole that fails to encode is
        // dropped; otherwise the whole profile fails.
        for (var i = 1; i < loops.Count; i++)
        {
            var interior = EncodeLoop(loops[i], workplane);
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

        // All loops go into a single region.
        return new MultiClosedRegion2D { Regions = { region } };
    }

    private Curve2List? EncodeLoop(
        IReadOnlyList<DomainCurveGeometry>? loop,
        DomainWorkplane? workplane
    )
    {
        if (loop is not { Count: > 0 })
        {
            return null;
        }

        var curve2List = new Curve2List();
        foreach (var curve in loop)
        {
            var geometryCurve = CurveToModelGeometryConverter.ToGeometryCurve2(curve, workplane);
            if (geometryCurve is null)
            {
                if (SkipInvalidCurves)
                {
                    continue;
                }

                return null;
            }

            curve2List.Curves.Add(geometryCurve);
        }

        // Example: four curves with one unconvertible give three curves when skipping and null
        // otherwise. A loop whose every curve is skipped also returns null.
        return curve2List.Curves.Count > 0 ? curve2List : null;
    }
}
