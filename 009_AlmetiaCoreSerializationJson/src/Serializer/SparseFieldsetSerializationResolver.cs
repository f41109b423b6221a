/*
 * Builds a reflection-based type resolver that filters object properties at write time against
 * include and exclude field sets, for sparse responses. The sets come from delegates called on
 * every property check, so they can differ per call without rebuilding the resolver.
 */
using System.Text.Json.Serialization.Metadata;

namespace Almetia.Core.Serialization.Json.Serializer;

/// <summary>
/// Helper class to serialize sparce fieldset properties
/// </summary>
public static class SparseFieldsetSerializationResolver
{
    public static IJsonTypeInfoResolver CreateResolver(Func<ISet<string>?> getIncludeFields, Func<ISet<string>?> getExcludeFields)
    {
        if (getIncludeFields == null)
        {
            throw new ArgumentNullException(nameof(getIncludeFields));
        }

        return new DefaultJsonTypeInfoResolver
        {
            Modifiers =
            {
                typeInfo =>
                {
                    if (typeInfo.Kind is not JsonTypeInfoKind.Object)
                    {
                        return;
                    }

                    foreach (var prop in typeInfo.Properties)
                    {
                        // Captured per property, so the closure compares the JSON name, such as
                        // "changesetId" under camelCase.
                        string propertyName = prop.Name;
                        var existing = prop.ShouldSerialize;

                        // Wraps any existing condition. A null value is always dropped, then the
                        // earlier rule is applied, then the field sets.
                        prop.ShouldSerialize = (o, v) =>
                        {
                            // Resource semantics: do NOT emit nulls in sparse responses.
                            if (v is null)
                            {
                                return false;
                            }

                            if (existing is not null && !existing(o, v))
                            {
                                return false;
                            }

                            bool allowed = IsFieldAllowed(propertyName, getIncludeFields, getExcludeFields);

                            return allowed;
                        };
                    }
                }
            }
        };
    }

    internal static bool IsFieldAllowed(
        string propertyName,
        Func<ISet<string>?> getIncludeFieldsLocal,
        Func<ISet<string>?> getExcludeFieldsLocal)
    {
        var include = getIncludeFieldsLocal();
        var exclude = getExcludeFieldsLocal();

        // An empty or missing include set allows every field, and exclude wins over include.
        // Example: include {name, id} with exclude {id} emits only name, while an empty include
        // with exclude {id} emits everything except id.
        bool includeOk = include is null || include.Count == 0 || include.Contains(propertyName);
        bool excludeOk = exclude is null || exclude.Count == 0 || !exclude.Contains(propertyName);

        return includeOk && excludeOk;
    }
}
