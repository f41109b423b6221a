/*
 * Shared equality and flatten/unflatten logic for the model types. Known objects compare and hash
 * by ObjectId alone, so a reference and the full object it points to match as dictionary keys.
 * Flattening swaps a full child for a reference and collects the full object. Unflattening looks
 * the reference up in a dictionary keyed that way and puts the full object back. Both directions
 * descend into nested complex objects first.
 */
using Almetia.Core.Model.Geometry2;
using System.Diagnostics.CodeAnalysis;

namespace Almetia.Core.Model;

public static class AlmetiaObjectExtensions
{
    /// <summary>
    /// Callers here match the value to IReferable before calling, so this only separates full
    /// objects from references.
    /// </summary>
    public static bool IsReferable([NotNullWhen(true)] this IReferable? referable) => referable is not IReference;
    public static int AlmetiaObjectGetHashCode(this IKnownAlmetiaObject known) => known.ObjectId.GetHashCode();
    /// <summary>
    /// Type is ignored, so an AlmetiaReference and a Frame with the same ObjectId are equal.
    /// </summary>
    public static bool AlmetiaObjectEquals(this IKnownAlmetiaObject known, object? obj) => obj is IKnownAlmetiaObject other && known.ObjectId.Equals(other.ObjectId);

    public static int AlmetiaObjectGetHashCode(this IExternalObject external) => HashCode.Combine(external.ExternalId.GetHashCode(), external.ExternalIdType.GetHashCode());
    /// <summary>
    /// Equal only when obj is an ExternalReference with the same ExternalId and ExternalIdType.
    /// </summary>
    public static bool AlmetiaObjectEquals(this IExternalObject external, object? obj) => (obj is ExternalReference o) && external.ExternalId.Equals(o.ExternalId) && external.ExternalIdType.Equals(o.ExternalIdType);

    public static void ComplexObjectUnflatten(this IComplexObject self, ref IAlmetiaObject? target, IDictionary<IReferable, IReferable> references)
    {
        // A reference carrying this object's own ObjectId is left as it is, so the object is never
        // nested inside itself.
        if (target is IReference reference && self is IKnownAlmetiaObject selfKnown && reference is IKnownAlmetiaObject refKnown && selfKnown.ObjectId == refKnown.ObjectId)
            // prevent self referential complex object containment
            return;

        IAlmetiaObject obj = target!;

        // A null target matches no case and reaches the default branch, which throws.
        switch (obj)
        {
            case IKnownAlmetiaObject known:
                // The lookup uses the ObjectId equality, so a reference finds the full object;
                // when nothing matches, target becomes null.
                references.TryGetValue(known, out var referable);
                target = referable;
                if (target is IComplexObject complex)
                    // Recursively descend into complex object look for nested complex object references
                    complex.Unflatten(references);
                break;
            case IExternalObject:
                // target is an external reference, skip these because external references don't need to be un-flattened.
                break;
            default:
                throw new InvalidOperationException("Unexpected target data type during complex object unflattening ");            
        }
    }

    public static IComplexObject ComplexObjectFlatten(this IComplexObject thisComplex, ref IAlmetiaObject target, ICollection<IReferable> objs)
    {
        // Only full objects are replaced; references and values that are not referable stay as
        // they are.
        if (target is IReferable referableObject && IsReferable(referableObject))
        {
            // Nested objects are flattened first, so the object added to objs already holds
            // references.
            if(target is IComplexObject complex)
                // Descend into the complex object to find any nested complex objects
                complex.Flatten(objs);

            // The known case is tested first, so a type that is both known and external becomes an
            // AlmetiaReference.
            target = target switch
            {
                IKnownAlmetiaObject known => new AlmetiaReference { ObjectId = known.ObjectId },
                IExternalObject external => new ExternalReference { ExternalId = external.ExternalId, ExternalIdType = external.ExternalIdType },
                _ => throw new InvalidOperationException("Expected type " + nameof(IKnownAlmetiaObject) + " or " + nameof(IExternalObject)),
            };

            // Add to the edges collection.
            objs.Add(referableObject);
        }
        return thisComplex;
    }
}
