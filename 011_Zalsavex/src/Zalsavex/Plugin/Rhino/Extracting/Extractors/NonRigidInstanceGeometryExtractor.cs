/*
 * Flattens a block instance into standalone geometry. TryExtractObjects feeds each definition
 * object to CollectObjects, which recurses through nested instances while composing their
 * transforms. It keeps transformed copies of meshes and of geometry that converts to a Brep. Every
 * collected object gets a new id, hash zero, the shared name and the caller's parent id.
 */
namespace Zalsavex.Plugin.Rhino.Extracting.Extractors;

internal static class NonRigidInstanceGeometryExtractor
{
    public static ExtractedNonRigidInstanceObjects? TryExtractObjects(
        InstanceObject instance,
        Guid parentId
    )
    {
        instance.ThrowIfNull();

        var definition = instance.InstanceDefinition;
        if (definition is null)
        {
            return null;
        }

        // An empty or null instance name falls back to the definition's asset name.
        var name = !string.IsNullOrEmpty(instance.Name)
            ? instance.Name
            : definition.GetAlmetiaAssetName();

        var objects = new List<ExtractedObject>();
        foreach (var definitionObject in definition.GetObjects())
        {
            CollectObjects(definitionObject, instance.InstanceXform, parentId, name!, objects);
        }

        // An instance whose definition yields nothing meshable returns null rather than an empty
        // result.
        return objects.Count > 0
            ? new ExtractedNonRigidInstanceObjects(instance.Id, 0u, objects)
            : null;
    }

    private static void CollectObjects(
        RhinoObject obj,
        Transform xform,
        Guid parentId,
        string name,
        List<ExtractedObject> objects
    )
    {
        if (obj is InstanceObject instanceObject)
        {
            var instanceDefinition = instanceObject.InstanceDefinition;
            if (instanceDefinition is null)
            {
                return;
            }

            // Outer transform times inner: an outer translation (10,0,0) with a nested (0,5,0)
            // places the leaf at (10,5,0); order matters once rotations or scales are involved.
            var nestedXform = xform * instanceObject.InstanceXform;
            foreach (var nestedObject in instanceDefinition.GetObjects())
            {
                CollectObjects(nestedObject, nestedXform, parentId, name, objects);
            }

            return;
        }

        if (obj.ObjectType == ObjectType.Grip)
        {
            return;
        }

        var duplicatedGeometry = DuplicateMeshableGeometry(obj.Geometry);
        if (duplicatedGeometry is null)
        {
            return;
        }

        // Identity transforms are skipped; a failed transform drops the object.
        if (!xform.IsIdentity && !duplicatedGeometry.Transform(xform))
        {
            return;
        }

        // A negative determinant means a mirroring transform, which turns faces inside out;
        // flipping restores their orientation.
        if (xform.Determinant < 0.0)
        {
            if (duplicatedGeometry is Mesh mesh)
            {
                mesh.Flip(true, true, true);
            }
            else if (duplicatedGeometry is Brep brep)
            {
                brep.Flip();
            }
        }

        var appearance = obj.GetBaseAppearance()!;
        var boundingBox = duplicatedGeometry.GetBoundingBox(accurate: false);
        objects.Add(new ExtractedObject(
            Guid.NewGuid(),
            0u,
            duplicatedGeometry,
            name,
            appearance,
            boundingBox,
            parentId));
    }

    /// <summary>
    /// Returns a copy so Transform and Flip leave the document's geometry untouched; geometry that
    /// Brep.TryConvertBrep cannot convert yields null and is skipped.
    /// </summary>
    private static GeometryBase? DuplicateMeshableGeometry(GeometryBase geometry)
    {
        if (geometry is Mesh mesh)
        {
            return mesh.DuplicateMesh();
        }

        var brep = geometry is not null ? Brep.TryConvertBrep(geometry) : null;

        return brep?.DuplicateBrep();
    }
}
