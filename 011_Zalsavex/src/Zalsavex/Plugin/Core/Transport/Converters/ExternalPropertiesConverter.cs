using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using Almetia.Core.Model.External;
using Almetia.Core.Model.External.Common;
using Almetia.Core.Model.External.Rhino;
using Almetia.Core.Model.External.Revit;
using Zalsavex.Plugin.Core.Models.Domain;

namespace Zalsavex.Plugin.Core.Transport.Converters
{
    /// <summary>
    /// Converts between Almetia library External Properties schemas and shared domain models.
    /// Keeps domain models independent of Almetia.Core; use this at the transport boundary.
    /// </summary>
    public static class ExternalPropertiesConverter
    {
        #region Almetia → Domain

        /// <summary>
        /// Converts Almetia ExternalProperties to domain DomainExternalProperties.
        /// </summary>
        public static DomainExternalProperties ToDomain(Almetia.Core.Model.External.ExternalProperties? almetia)
        {
            // Null input maps straight to null output, so callers can pass an absent properties
            // block through without a check.
            if (almetia == null)
                return null;

            // Each nested domain object is created only when its Almetia counterpart is present,
            // so a null sub-schema stays null.
            var domain = new DomainExternalProperties
            {
                CommonTopLevelAsset = ToDomainCommonTopLevelAsset(almetia.CommonTopLevelAsset),
                RevitObjectBase = almetia.RevitObjectBase != null
                    ? new DomainRevitObjectBaseData
                    {
                        ElementId = almetia.RevitObjectBase.ElementId,
                        Version = almetia.RevitObjectBase.Version
                    }
                    : null,
                RevitSymbolMetadata = almetia.RevitSymbolMetadata != null
                    ? new DomainRevitSymbolMetadataData
                    {
                        GeometrySymbolId = almetia.RevitSymbolMetadata.GeometrySymbolId
                    }
                    : null,
                RevitViewMetadata = ToDomainRevitViewMetadataFromObject(almetia.RevitViewMetadata)
            };

            // Domain-only properties exist on the Almetia library model. Use reflection to extract only these.
            domain.RevitViewSheetMetadata = ToDomainRevitViewSheetMetadataFromObject(GetAmbProperty(almetia, "RevitViewSheetMetadata"));
            // These properties are read by name so that an Almetia version without them returns null
            // here instead of failing to compile.
            domain.RevitViewSheetInstanceMetadata = ToDomainRevitViewSheetInstanceMetadataFromObject(GetAmbProperty(almetia, "RevitViewSheetInstanceMetadata"));
            // This yields null unless the Almetia value exposes both RhinoObjectId and Hash, the
            // id holds a Guid and the hash is non-null.
            domain.RhinoObjectBase = ToDomainRhinoObjectBaseFromObject(GetAmbProperty(almetia, "RhinoObjectBase"));
            return domain;
        }

        #endregion

        #region Domain → Almetia

        /// <summary>
        /// Converts domain DomainExternalProperties to Almetia ExternalProperties for serialization.
        /// </summary>
        public static Almetia.Core.Model.External.ExternalProperties? ToAlmetia(DomainExternalProperties? domain)
        {
            if (domain == null)
                return null;

            // The cast holds because the reflective builder instantiates the type found under this
            // schema's full name in the same assembly.
            var almetia = new Almetia.Core.Model.External.ExternalProperties
            {
                CommonTopLevelAsset = ToAlmetiaCommonTopLevelAsset(domain.CommonTopLevelAsset),
                RevitObjectBase = domain.RevitObjectBase != null
                    ? new RevitObjectBaseSchema
                    {
                        ElementId = domain.RevitObjectBase.ElementId,
                        Version = domain.RevitObjectBase.Version
                    }
                    : null,
                RevitSymbolMetadata = domain.RevitSymbolMetadata != null
                    ? new RevitSymbolMetadataSchema
                    {
                        GeometrySymbolId = domain.RevitSymbolMetadata.GeometrySymbolId
                    }
                    : null,
                RevitViewMetadata = (RevitViewMetadataSchema?)ToAlmetiaRevitViewMetadataFromDomain(domain.RevitViewMetadata)
            };

            // Domain-only properties: set via reflection on the Almetia model
            SetAmbRevitViewSheetMetadata(almetia, domain.RevitViewSheetMetadata);
            // Each reflective setter leaves its Almetia property unset when the domain value is null
            // or the Almetia type lacks the property.
            SetAmbRevitViewSheetInstanceMetadata(almetia, domain.RevitViewSheetInstanceMetadata);
            SetAmbRhinoObjectBase(almetia, domain.RhinoObjectBase);

            return almetia;
        }

        /// <summary>
        /// Converts domain DomainRevitViewMetadata to Almetia.Core.Model.External.Revit.RevitViewMetadataSchema (as object).
        /// </summary>
        public static object? ToAlmetiaRevitViewMetadata(DomainRevitViewMetadata? domain)
        {
            // This returns object so callers need no compile-time reference to the Almetia schema
            // type. The result is either null or a RevitViewMetadataSchema instance.
            return ToAlmetiaRevitViewMetadataFromDomain(domain);
        }

        #endregion

        #region Private Conversion Helpers

        /// <summary>
        /// Reads the Rhino object base purely by property name. Convert.ToUInt32 turns a boxed hash
        /// such as int 42 into 42u, but throws OverflowException for a negative or too-large value
        /// such as -1.
        /// </summary>
        private static DomainRhinoObjectBaseData? ToDomainRhinoObjectBaseFromObject(object? almetiaRhino)
        {
            if (almetiaRhino == null)
                return null;

            var type = almetiaRhino.GetType();
            var idProp = type.GetProperty("RhinoObjectId");
            var hashProp = type.GetProperty("Hash");
            if (idProp == null || hashProp == null)
                return null;

            var id = idProp.GetValue(almetiaRhino);
            var hash = hashProp.GetValue(almetiaRhino);
            // A null Guid? boxes to null and fails this pattern, so a missing id yields null
            // rather than Guid.Empty.
            if (id is Guid guid && hash != null)
            {
                return new DomainRhinoObjectBaseData
                {
                    RhinoObjectId = guid,
                    Hash = Convert.ToUInt32(hash)
                };
            }

            return null;
        }

        private static void SetAmbRhinoObjectBase(Almetia.Core.Model.External.ExternalProperties almetia, DomainRhinoObjectBaseData? domain)
        {
            if (domain == null)
                return;

            var almetiaProp = almetia.GetType().GetProperty("RhinoObjectBase");
            // Reflection is used so that this still compiles and runs against an Almetia build that
            // lacks the property. With no property, or no parameterless constructor, the value is
            // skipped silently.
            if (almetiaProp?.PropertyType?.GetConstructor(Type.EmptyTypes) == null)
                return;

            // The constructor check above ensures a parameterless constructor exists before this
            // call.
            var schema = Activator.CreateInstance(almetiaProp.PropertyType);
            if (schema == null)
                return;

            // A missing RhinoObjectId or Hash property is skipped, and the schema is still
            // attached with that member left at its default.
            var idProp = schema.GetType().GetProperty("RhinoObjectId");
            var hashProp = schema.GetType().GetProperty("Hash");
            idProp?.SetValue(schema, domain.RhinoObjectId);
            // SetValue requires the Almetia Hash property to accept the domain hash type. A type
            // mismatch throws here instead of being skipped.
            hashProp?.SetValue(schema, domain.Hash);

            // The schema is assigned only after it has been filled, so the Almetia object never holds
            // a half-built value.
            almetiaProp.SetValue(almetia, schema);
        }

        /// <summary>
        /// Straight field copy; there is no defaulting in this direction.
        /// </summary>
        private static DomainCommonTopLevelAsset? ToDomainCommonTopLevelAsset(CommonTopLevelAssetSchema? almetia)
        {
            if (almetia == null)
                return null;

            return new DomainCommonTopLevelAsset
            {
                DocumentId = almetia.DocumentId,
                Fingerprint = almetia.Fingerprint
            };
        }

        private static CommonTopLevelAssetSchema? ToAlmetiaCommonTopLevelAsset(DomainCommonTopLevelAsset? domain)
        {
            if (domain == null)
                return null;

            return new CommonTopLevelAssetSchema
            {
                DocumentId = domain.DocumentId ?? string.Empty,
                Fingerprint = domain.Fingerprint ?? string.Empty
            };
        }

        /// <summary>
        /// Builds domain view metadata by reflection. It returns a non-null object whenever the
        /// input is non-null, even if neither DetailLevel nor Categories exists. Convert.ToInt32
        /// turns a boxed enum into its underlying number, so an enum member numbered 2 becomes 2.
        /// </summary>
        private static DomainRevitViewMetadata? ToDomainRevitViewMetadataFromObject(object? almetiaRevitViewMetadata)
        {
            if (almetiaRevitViewMetadata == null)
                return null;

            var type = almetiaRevitViewMetadata.GetType();
            var detailLevelProp = type.GetProperty("DetailLevel");
            var categoriesProp = type.GetProperty("Categories");
            var domain = new DomainRevitViewMetadata();

            if (detailLevelProp != null)
            {
                var dl = detailLevelProp.GetValue(almetiaRevitViewMetadata);
                if (dl != null)
                    domain.DetailLevel = Convert.ToInt32(dl);
            }

            // Any IEnumerable is accepted; each item is read as a key/value pair through its Key
            // and Value properties, as a dictionary's KeyValuePair provides. A missing or null
            // Categories leaves domain.Categories at its default.
            if (categoriesProp?.GetValue(almetiaRevitViewMetadata) is IEnumerable categoriesEnumerable)
            {
                var categoryDictionary = new Dictionary<long, DomainRevitViewCategoryData>();
                foreach (var item in categoriesEnumerable)
                {
                    if (item == null)
                        continue;

                    var itemType = item.GetType();
                    var keyProp = itemType.GetProperty("Key");
                    var valueProp = itemType.GetProperty("Value");
                    if (keyProp == null || valueProp == null)
                        continue;

                    // A numeric key of any integral type is widened to long. A key that Convert
                    // cannot turn into a number throws here.
                    var key = Convert.ToInt64(keyProp.GetValue(item));
                    var value = valueProp.GetValue(item);

                    if (value == null)
                        continue;

                    var valueType = value.GetType();
                    var visibilityProp = valueType.GetProperty("Visibility");
                    var viewDetailLevelProp = valueType.GetProperty("DetailLevel");

                    // The indexer lets a repeated key overwrite the earlier entry instead of
                    // throwing. Visibility is true only when the value is a boxed true; a missing
                    // or null DetailLevel becomes 0.
                    categoryDictionary[key] = new DomainRevitViewCategoryData
                    {
                        Visibility = visibilityProp?.GetValue(value) is bool visibility && visibility,
                        DetailLevel = viewDetailLevelProp?.GetValue(value) != null ? Convert.ToInt32(viewDetailLevelProp.GetValue(value)) : 0
                    };
                }

                // An empty or fully skipped collection becomes null, so it reads the same as a
                // missing one.
                domain.Categories = categoryDictionary.Count > 0 ? categoryDictionary : null;
            }

            return domain;
        }

        private static object? ToAlmetiaRevitViewMetadataFromDomain(DomainRevitViewMetadata? domain)
        {
            if (domain == null)
                return null;

            // All three types are looked up by full name in the assembly that defines
            // ExternalProperties.
            var asm = typeof(Almetia.Core.Model.External.ExternalProperties).Assembly;
            var almetiaSchemaType = asm.GetType("Almetia.Core.Model.External.Revit.RevitViewMetadataSchema");
            var almetiaCategoryDataType = asm.GetType("Almetia.Core.Model.External.Revit.CategoryData");
            var almetiaDetailLevelType = asm.GetType("Almetia.Core.Model.External.Revit.DetailLevel");
            // If any of the three Almetia types cannot be found by name, the whole view metadata is
            // omitted (null) rather than partly filled.
            if (almetiaSchemaType == null || almetiaCategoryDataType == null || almetiaDetailLevelType == null)
                return null;

            // Activator.CreateInstance(Type) needs a parameterless constructor and throws rather
            // than returning null when there is none.
            var almetiaSchema = Activator.CreateInstance(almetiaSchemaType);
            if (almetiaSchema == null)
                return null;

            var detailLevelProperty = almetiaSchemaType.GetProperty("DetailLevel");
            if (detailLevelProperty != null && domain.DetailLevel.HasValue)
            {
                // Detail level is kept as an int in the domain and mapped to the Almetia enum by its
                // numeric value, so both enums must share the same numbering.
                var enumValue = Enum.ToObject(almetiaDetailLevelType, domain.DetailLevel.Value);
                // Enum.ToObject does not check that the number names a defined member, so an
                // out-of-range int is stored as that raw value.
                detailLevelProperty.SetValue(almetiaSchema, enumValue);
            }

            if (domain.Categories != null && domain.Categories.Count > 0)
            {
                // The Almetia category dictionary is built as Dictionary<long, CategoryData> by
                // reflection. Its key type must stay long to match the domain keys passed to Add.
                var dictType = typeof(Dictionary<,>).MakeGenericType(typeof(long), almetiaCategoryDataType);
                var categoriesDict = Activator.CreateInstance(dictType);
                if (categoriesDict != null)
                {
                    var addMethod = dictType.GetMethod("Add");
                    if (addMethod != null)
                    {
                        foreach (var kv in domain.Categories)
                        {
                            // Each domain entry gets its own CategoryData instance, so no two keys
                            // share one object.
                            var catInstance = Activator.CreateInstance(almetiaCategoryDataType);
                            if (catInstance == null)
                                continue;

                            var visibilityProperty = almetiaCategoryDataType.GetProperty("Visibility");
                            var viewDetailLevelProperty = almetiaCategoryDataType.GetProperty("DetailLevel");

                            visibilityProperty?.SetValue(catInstance, kv.Value.Visibility);

                            if (viewDetailLevelProperty != null)
                            {
                                // The per-category detail level is always written, so 0 becomes
                                // the enum member numbered 0.
                                var viewDetailValue = Enum.ToObject(almetiaDetailLevelType, kv.Value.DetailLevel);
                                viewDetailLevelProperty.SetValue(catInstance, viewDetailValue);
                            }

                            // Add is invoked reflectively; a repeated key would make it throw,
                            // surfacing as TargetInvocationException.
                            addMethod.Invoke(categoriesDict, new object[] { kv.Key, catInstance });
                        }

                        // If the schema has no Categories property, the filled dictionary is
                        // dropped and the schema is returned without categories.
                        var categoriesProperty = almetiaSchemaType.GetProperty("Categories");
                        categoriesProperty?.SetValue(almetiaSchema, categoriesDict);
                    }
                }
            }

            return almetiaSchema;
        }

        /// <summary>
        /// Returns null both when the property is missing and when it holds null, so callers treat
        /// the two cases alike. GetType() uses the runtime type, so a property declared on a
        /// subclass is found too.
        /// </summary>
        private static object? GetAmbProperty(Almetia.Core.Model.External.ExternalProperties almetia, string propertyName)
        {
            return almetia.GetType().GetProperty(propertyName)?.GetValue(almetia);
        }

        /// <summary>
        /// Each of the four geometry values is flattened into a double array independently. The
        /// result is non-null even when all four arrays come back null.
        /// </summary>
        private static DomainRevitViewSheetMetadata? ToDomainRevitViewSheetMetadataFromObject(object? almetiaObj)
        {
            if (almetiaObj == null)
                return null;

            var type = almetiaObj.GetType();
            var modelToProjectionTransform = GetPropertyValueAsDoubleArray(type.GetProperty("ModelToProjectionTransform"), almetiaObj);
            var sizeBoardUnits = GetPropertyValueAsDoubleArray(type.GetProperty("SizeBoardUnits"), almetiaObj);
            var viewDirection = GetPropertyValueAsDoubleArray(type.GetProperty("ViewDirection"), almetiaObj);
            var viewOutline = GetPropertyValueAsDoubleArray(type.GetProperty("ViewOutline"), almetiaObj);

            return new DomainRevitViewSheetMetadata
            {
                ModelToProjectionTransform = modelToProjectionTransform,
                SizeBoardUnits = sizeBoardUnits,
                ViewDirection = viewDirection,
                ViewOutline = viewOutline
            };
        }

        /// <summary>
        /// Flattens one level of nesting in row order, so a jagged matrix {{1,0},{0,1}} becomes
        /// [1,0,0,1]. A rectangular double[,] enumerates its elements in row-major order and
        /// flattens the same way. Each element is parsed from its ToString text, and non-numeric
        /// items are skipped silently.
        /// </summary>
        private static double[]? GetPropertyValueAsDoubleArray(PropertyInfo? prop, object? obj)
        {
            // A null PropertyInfo, a null value or a non-enumerable value all give null.
            if (prop?.GetValue(obj) is not IEnumerable enumerable)
                return null;

            var values = new List<double>();
            foreach (var item in enumerable)
            {
                if (item is IEnumerable nested)
                {
                    foreach (var nestedItem in nested)
                    {
                        if (nestedItem != null && double.TryParse(nestedItem.ToString(), out var val))
                        {
                            values.Add(val);
                        }
                    }
                    continue;
                }
                if (item != null && double.TryParse(item.ToString(), out var v))
                    values.Add(v);
            }

            // An enumerable that yields no parseable numbers gives null instead of an empty array.
            return values.Count > 0 ? values.ToArray() : null;
        }

        /// <summary>
        /// A missing or null RowIndex becomes 0. Convert.ToInt32 throws OverflowException for a
        /// value outside the int range, such as a long above int.MaxValue.
        /// </summary>
        private static DomainRevitViewSheetInstanceMetadata? ToDomainRevitViewSheetInstanceMetadataFromObject(object? almetiaObj)
        {
            if (almetiaObj == null)
                return null;

            var type = almetiaObj.GetType();
            var rowIndexProp = type.GetProperty("RowIndex");
            var rowIndex = rowIndexProp?.GetValue(almetiaObj) != null ? Convert.ToInt32(rowIndexProp.GetValue(almetiaObj)) : 0;

            return new DomainRevitViewSheetInstanceMetadata { RowIndex = rowIndex };
        }

        /// <summary>
        /// Follows the same create, fill, then assign order as SetAmbRhinoObjectBase; each array is
        /// written only when its target property exists.
        /// </summary>
        private static void SetAmbRevitViewSheetMetadata(Almetia.Core.Model.External.ExternalProperties almetia, DomainRevitViewSheetMetadata? domain)
        {
            if (domain == null)
                return;

            var almetiaProp = almetia.GetType().GetProperty("RevitViewSheetMetadata");
            if (almetiaProp?.PropertyType?.GetConstructor(Array.Empty<Type>()) == null)
                return;

            var schema = Activator.CreateInstance(almetiaProp.PropertyType);
            if (schema == null)
                return;

            // Each array is written only when the target property type is exactly double[]. Any
            // other shape, such as a nested array, is left unset, and the flattened data is not
            // rebuilt into it.
            SetPropertyFromDoubleArray(schema, "ModelToProjectionTransform", domain.ModelToProjectionTransform);
            SetPropertyFromDoubleArray(schema, "SizeBoardUnits", domain.SizeBoardUnits);
            SetPropertyFromDoubleArray(schema, "ViewDirection", domain.ViewDirection);
            SetPropertyFromDoubleArray(schema, "ViewOutline", domain.ViewOutline);

            almetiaProp.SetValue(almetia, schema);
        }


        private static void SetPropertyFromDoubleArray(object schema, string name, double[]? value)
        {
            if (value == null)
                return;

            var prop = schema.GetType().GetProperty(name);
            if (prop != null && prop.PropertyType == typeof(double[]))
                prop.SetValue(schema, value);
        }

        /// <summary>
        /// The RowIndex property must accept an int; a different property type makes SetValue throw
        /// instead of skipping.
        /// </summary>
        private static void SetAmbRevitViewSheetInstanceMetadata(Almetia.Core.Model.External.ExternalProperties almetia, DomainRevitViewSheetInstanceMetadata? domain)
        {
            if (domain == null)
                return;

            var almetiaProp = almetia.GetType().GetProperty("RevitViewSheetInstanceMetadata");
            if (almetiaProp?.PropertyType?.GetConstructor(Array.Empty<Type>()) == null)
                return;

            var schema = Activator.CreateInstance(almetiaProp.PropertyType);
            if (schema == null)
                return;

            var rowIndexProp = schema.GetType().GetProperty("RowIndex");
            rowIndexProp?.SetValue(schema, domain.RowIndex);

            // As with the other setters, the schema is attached only after RowIndex has been
            // written.
            almetiaProp.SetValue(almetia, schema);
        }

        #endregion
    }
}
