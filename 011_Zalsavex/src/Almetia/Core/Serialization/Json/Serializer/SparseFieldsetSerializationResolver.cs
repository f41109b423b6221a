using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Metadata;

namespace Almetia.Core.Serialization.Json.Serializer
{
    /// <summary>
    /// Helper class that uses a serialization resolver to implement a sparse fieldset for any json object.
    /// </summary>
    public static class SparseFieldsetSerializationResolver
    {
        /// <summary>
        /// Creates a modifier (resolver) for JsonSerializers that can filter properties based on inclusion/exclusion sets.
        /// </summary>
        /// <param name="getIncludeFields">Function that returns names of properties to include, or null to include all.</param>
        /// <param name="getExcludeFields">Function that returns names of properties to exclude, or null to exclude none.</param>
        /// <remarks>With this also null properties are removed. </remarks>
        public static IJsonTypeInfoResolver CreateResolver(Func<ISet<string>?> getIncludeFields, Func<ISet<string>?> getExcludeFields)
        {
            // Only the include function is checked here; a null exclude function would fail later,
            // the first time a property is filtered.
            if (getIncludeFields is null) throw new ArgumentNullException(nameof(getIncludeFields));

            var resolver = new DefaultJsonTypeInfoResolver();
            resolver.Modifiers.Add(typeInfo =>
            {
                // Only object contracts carry properties to filter; collections and primitives
                // pass unchanged.
                if (typeInfo.Kind != JsonTypeInfoKind.Object) return;

                foreach (var prop in typeInfo.Properties)
                {
                    var propertyName = prop.Name;

                    // Capture the existing ShouldSerialize delegate if any
                    var existing = prop.ShouldSerialize;

                    // Compose the rule: 
                    // If fields are returning null, default to allowing serialization for all.
                    // If fields are returning something, only serialize if property name is included and not explicitly excluded.

                    prop.ShouldSerialize = (parent, value) =>
                    {
                        // Null values are never written, whatever the field filters say.
                        if (value is null)
                            return false;

                        // The filter functions run on each property write, so the sets they return
                        // can change between serializations without rebuilding the resolver.
                        bool allowedByFields = CheckIfInFilters(propertyName, getIncludeFields, getExcludeFields);

                        // Also preserve the existing behavior
                        return existing?.Invoke(parent, value) != false && allowedByFields;
                    };
                }
            });

            return resolver;
        }

        private static bool CheckIfInFilters(string propertyName,
                          Func<ISet<string>?> getIncludeFieldsLocal,
                          Func<ISet<string>?> getExcludeFieldsLocal)
        {
            // An empty or null set means no filtering on that side; a name in both sets is
            // excluded.
            var includeFields = getIncludeFieldsLocal();
            var excludeFields = getExcludeFieldsLocal();
            var forExclusion = excludeFields is null || excludeFields.Count == 0 || !excludeFields.Contains(propertyName);
            var forInclusion = includeFields is null || includeFields.Count == 0 || includeFields.Contains(propertyName);
            return forExclusion && forInclusion;
        }
    }
}
