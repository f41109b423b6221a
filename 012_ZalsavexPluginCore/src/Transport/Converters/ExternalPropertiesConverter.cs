using Zalsavex.Plugin.Core.Models.Domain;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Almetia.Core.Model.External;
using Almetia.Core.Model.External.Common;
using Almetia.Core.Model.External.Revit;

namespace Zalsavex.Plugin.Core.Transport.Converters;

public static class ExternalPropertiesConverter
{
    public static DomainExternalProperties ToDomain(ExternalProperties almetia)
    {
        // A null source gives a null result rather than an empty domain object.
        if (almetia == null) return null;

        var del = new DomainExternalProperties
        {
            CommonTopLevelAsset = ToDomainCommonTopLevelAsset(almetia.CommonTopLevelAsset),
            RevitViewMetadata = ToDomainRevitViewMetadataFromObject(almetia.RevitViewMetadata),
            RevitObjectBase = almetia.RevitObjectBase != null ? new DomainRevitObjectBaseData
            {
                ElementId = almetia.RevitObjectBase.ElementId,
                Version = almetia.RevitObjectBase.Version
            } : null,
            RevitSymbolMetadata = almetia.RevitSymbolMetadata != null ? new DomainRevitSymbolMetadataData
            {
                GeometrySymbolId = almetia.RevitSymbolMetadata.GeometrySymbolId
            } : null
        };

        // These members are fetched by name instead of through typed properties. If
        // `ExternalProperties` lacks the named property, `GetAmbProperty` returns null and the
        // domain member stays null.
        del.RevitViewSheetMetadata = ToDomainRevitViewSheetMetadataFromObject(GetAmbProperty(almetia, "RevitViewSheetMetadata"));
        del.RevitViewSheetInstanceMetadata =
            ToDomainRevitViewSheetInstanceMetadataFromObject(GetAmbProperty(almetia, "RevitViewSheetInstanceMetadata"));
        del.RhinoObjectBase = ToDomainRhinoObjectBaseFromObject(GetAmbProperty(almetia, "RhinoObjectBase"));

        return del;
    }
    
    public static ExternalProperties ToAlmetia(DomainExternalProperties domain)
    {
        if (domain == null) return null;

        // The view-metadata helper returns null when the domain value is null or a schema type
        // cannot be found by name, and the cast then yields null.
        var almetia = new ExternalProperties
        {
            CommonTopLevelAsset = ToAlmetiaCommonTopLevelAsset(domain.CommonTopLevelAsset),
            RevitViewMetadata = (RevitViewMetadataSchema)ToAlmetiaRevitViewMetadataFromDomain(domain.RevitViewMetadata),
            RevitObjectBase = domain.RevitObjectBase != null ? new RevitObjectBaseSchema
            {
                ElementId = domain.RevitObjectBase.ElementId,
                Version = domain.RevitObjectBase.Version
            } : null,
            RevitSymbolMetadata = domain.RevitSymbolMetadata != null ? new RevitSymbolMetadataSchema
            {
                GeometrySymbolId = domain.RevitSymbolMetadata.GeometrySymbolId
            } : null
        };

        // Each setter returns without touching `almetia` when its domain value is null, so those
        // properties keep whatever the new instance starts with.
        SetAmbRevitViewSheetMetadata(almetia, domain.RevitViewSheetMetadata);
        SetAmbRevitViewSheetInstanceMetadata(almetia, domain.RevitViewSheetInstanceMetadata);
        SetAmbRhinoObjectBase(almetia, domain.RhinoObjectBase);

        return almetia;
    }

    /// <summary>
    /// Public entry for the view-metadata conversion, typed as `object`. It yields null or an
    /// instance of the schema type looked up by name.
    /// </summary>
    public static object ToAlmetiaRevitViewMetadata(DomainRevitViewMetadata domain) =>
        ToAlmetiaRevitViewMetadataFromDomain(domain);

    #region RhinoObjectBase

    /// <summary>
    /// Returns null unless the runtime type has both `RhinoObjectId` and `Hash`, the id is a `Guid`
    /// and the hash is non-null.
    /// </summary>
    private static DomainRhinoObjectBaseData ToDomainRhinoObjectBaseFromObject(object almetiaRhino)
    {
        if (almetiaRhino == null) return null;

        var type = almetiaRhino.GetType();
        var idProp = type.GetProperty("RhinoObjectId");
        var hashProp = type.GetProperty("Hash");
        if (idProp == null || hashProp == null) return null;

        var id = idProp.GetValue(almetiaRhino);
        var hash = hashProp.GetValue(almetiaRhino);

        // `Convert.ToUInt32` accepts any in-range numeric or numeric string: a boxed long 42
        // becomes 42u, while a negative value throws `OverflowException`.
        if (id is Guid guid && hash != null)
            return new DomainRhinoObjectBaseData { RhinoObjectId = guid, Hash = Convert.ToUInt32(hash) };

        return null;
    }

    /// <summary>
    /// Writes the Rhino member only when `ExternalProperties` has a property of that name whose
    /// type can be built. A created instance lacking `RhinoObjectId` or `Hash` simply has that
    /// value skipped.
    /// </summary>
    private static void SetAmbRhinoObjectBase(ExternalProperties almetia, DomainRhinoObjectBaseData domain)
    {
        if (domain == null) return;

        var almetiaProp = almetia.GetType().GetProperty("RhinoObjectBase");
        // Checking for a public parameterless constructor first keeps `Activator.CreateInstance`
        // from throwing `MissingMethodException` for types it cannot build.
        if (almetiaProp?.PropertyType.GetConstructor(Type.EmptyTypes) == null) return;

        var instance = Activator.CreateInstance(almetiaProp.PropertyType);
        if (instance == null) return;

        var idProp = instance.GetType().GetProperty("RhinoObjectId");
        var hashProp = instance.GetType().GetProperty("Hash");

        idProp?.SetValue(instance, domain.RhinoObjectId);
        hashProp?.SetValue(instance, domain.Hash);
        // The instance is attached only after both fields are set.
        almetiaProp.SetValue(almetia, instance);
    }

    #endregion

    #region Common

    private static DomainCommonTopLevelAsset ToDomainCommonTopLevelAsset(CommonTopLevelAssetSchema almetia)
    {
        if (almetia == null) return null;
        return new DomainCommonTopLevelAsset
        {
            DocumentId = almetia.DocumentId,
            Fingerprint = almetia.Fingerprint
        };
    }

    /// <summary>
    /// Null strings become `string.Empty`, so a domain asset with a null `DocumentId` comes back
    /// from a round trip with "" instead of null.
    /// </summary>
    private static CommonTopLevelAssetSchema ToAlmetiaCommonTopLevelAsset(DomainCommonTopLevelAsset domain)
    {
        if (domain == null) return null;
        return new CommonTopLevelAssetSchema
        {
            DocumentId = domain.DocumentId ?? string.Empty,
            Fingerprint = domain.Fingerprint ?? string.Empty
        };
    }

    #endregion

    #region RevitViewMetadata

    /// <summary>
    /// Reads `DetailLevel` and `Categories` by name. `Convert.ToInt32` also handles a boxed enum,
    /// giving its underlying number.
    /// </summary>
    private static DomainRevitViewMetadata ToDomainRevitViewMetadataFromObject(object almetiaRevitViewMetadata)
    {
        if (almetiaRevitViewMetadata == null) return null;

        var type = almetiaRevitViewMetadata.GetType();
        var detailLevelProp = type.GetProperty("DetailLevel");
        var categoriesProp = type.GetProperty("Categories");

        var domain = new DomainRevitViewMetadata();

        if (detailLevelProp != null)
        {
            var detailLevelValue = detailLevelProp.GetValue(almetiaRevitViewMetadata);
            if (detailLevelValue != null)
                domain.DetailLevel = Convert.ToInt32(detailLevelValue);
        }

        // If `Categories` is missing, null or not enumerable, the result carries only
        // `DetailLevel`.
        if (categoriesProp?.GetValue(almetiaRevitViewMetadata) is not IEnumerable
            almetiaCategoriesObj) return domain;

        // Each item is expected to expose `Key` and `Value`, as `KeyValuePair` entries of a
        // dictionary do. Items without them are skipped.
        var categories = new Dictionary<long, DomainRevitViewCategoryData>();
        foreach (var item in almetiaCategoriesObj)
        {
            if (item == null) continue;
            var itemType = item.GetType();
            var keyProp = itemType.GetProperty("Key");
            var valueProp = itemType.GetProperty("Value");
            if (keyProp == null || valueProp == null) continue;
            // `Convert.ToInt64` turns a null key into 0. A later item with the same key overwrites
            // the earlier one through the indexer.
            var key = Convert.ToInt64(keyProp.GetValue(item));
            var almetiaValue = valueProp.GetValue(item);
            if (almetiaValue == null) continue;
            var almetiaValueType = almetiaValue.GetType();
            var visibilityProp = almetiaValueType.GetProperty("Visibility");
            var detailLevelValueProp = almetiaValueType.GetProperty("DetailLevel");

            // `Visibility` is true only when the property exists and holds boxed true. A missing
            // or null detail level becomes 0.
            categories[key] = new DomainRevitViewCategoryData
            {
                Visibility = visibilityProp?.GetValue(almetiaValue) is bool visibility && visibility,
                DetailLevel = detailLevelValueProp?.GetValue(almetiaValue) != null
                    ? Convert.ToInt32(detailLevelValueProp.GetValue(almetiaValue))
                    : 0
            };
        }

        // A collection that is empty, or whose items were all skipped, leaves `Categories` null
        // rather than an empty dictionary; `ToAlmetia` treats that the same as no categories.
        domain.Categories = categories.Count > 0 ? categories : null;

        return domain;
    }

    /// <summary>
    /// Returns null if any of the three schema types is absent from the assembly. Otherwise it
    /// always returns an instance, even if the categories cannot be attached.
    /// </summary>
    private static object ToAlmetiaRevitViewMetadataFromDomain(DomainRevitViewMetadata domain)
    {
        if (domain == null) return null;

        var assembly = typeof(ExternalProperties).Assembly;

        var almetiaType = assembly.GetType("Almetia.Core.Model.External.Revit.RevitViewMetadataSchema");
        var almetiaCategoryType = assembly.GetType("Almetia.Core.Model.External.Revit.CategoryData");
        var almetiaDetailLevelType = assembly.GetType("Almetia.Core.Model.External.Revit.DetailLevel");

        if (almetiaType == null || almetiaCategoryType == null || almetiaDetailLevelType == null)
            return null;

        var instance = Activator.CreateInstance(almetiaType);
        if (instance == null) return null;

        var detailLevelProp = almetiaType.GetProperty("DetailLevel");
        if (detailLevelProp != null && domain.DetailLevel.HasValue)
        {
            // `Enum.ToObject` accepts any integer, including one with no named member: 7 yields an
            // enum value of 7.
            var enumValue = Enum.ToObject(almetiaDetailLevelType, domain.DetailLevel.Value);
            detailLevelProp.SetValue(instance, enumValue);
        }

        // Only a non-empty dictionary is copied, so an empty one leaves the schema's `Categories`
        // at its default.
        if (domain.Categories is { Count: > 0 })
        {
            // The dictionary type is closed at runtime because the category type is known only
            // from the by-name lookup.
            var dictType = typeof(Dictionary<,>).MakeGenericType(typeof(long), almetiaCategoryType);
            var dict = Activator.CreateInstance(dictType);
            // If the dictionary or its `Add` method cannot be obtained, the instance is returned
            // without categories.
            if (dict == null) return instance;

            var addMethod = dictType.GetMethod("Add");
            if (addMethod == null) return instance;

            foreach (var kvp in domain.Categories)
            {
                var categorySchema = Activator.CreateInstance(almetiaCategoryType);
                if (categorySchema == null) continue;
                
                var visibilityProp = almetiaCategoryType.GetProperty("Visibility");
                var detailLevelValueProp = almetiaCategoryType.GetProperty("DetailLevel");

                visibilityProp?.SetValue(categorySchema, kvp.Value.Visibility);

                if (detailLevelValueProp != null)
                {
                    var enumValue = Enum.ToObject(almetiaDetailLevelType, kvp.Value.DetailLevel);
                    detailLevelValueProp.SetValue(categorySchema, enumValue);
                }

                // `Add` would throw on a duplicate key, but the keys come from the domain
                // dictionary and are therefore unique.
                addMethod.Invoke(dict, [kvp.Key, categorySchema]);
            }

            almetiaType.GetProperty("Categories")?.SetValue(instance, dict);
        }

        return instance;
    }

    #endregion

    #region RevitViewSheetMetadata

    /// <summary>
    /// Returns null both when the property is absent and when it holds null.
    /// </summary>
    private static object GetAmbProperty(ExternalProperties almetia, string propertyName) =>
        almetia.GetType().GetProperty(propertyName)?.GetValue(almetia);

    /// <summary>
    /// A non-null input always gives a non-null result, even when every array comes back null.
    /// </summary>
    private static DomainRevitViewSheetMetadata ToDomainRevitViewSheetMetadataFromObject(object almetiaObj)
    {
        if (almetiaObj == null) return null;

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
    /// Flattens one level of nesting, keeping only elements that parse as doubles: [[1,0],[0,1]]
    /// gives [1,0,0,1]. Unparseable items are dropped, which shifts later positions. A string item
    /// is itself enumerable, so "12" contributes 1 and 2 as separate values.
    /// </summary>
    private static double[] GetPropertyValueAsDoubleArray(PropertyInfo? prop, object obj)
    {
        if (prop?.GetValue(obj) is not IEnumerable enumerable) return null;

        var list = new List<double>();

        foreach (var item in enumerable)
        {
            switch (item)
            {
                case IEnumerable nested:
                {
                    foreach (var sub in nested)
                        if (sub != null && double.TryParse(sub.ToString(), out var val))
                            list.Add(val);
                    break;
                }
                default:
                {
                    if (item != null && double.TryParse(item.ToString(), out var val))
                        list.Add(val);
                    break;
                }
            }
        }

        // An empty result becomes null, so a source array of length zero does not survive a round
        // trip as empty.
        return list.Count > 0 ? list.ToArray() : null;
    }

    #endregion

    #region RevitViewSheetInstanceMetadata

    /// <summary>
    /// A missing or null `RowIndex` becomes 0, so any non-null input gives an object.
    /// </summary>
    private static DomainRevitViewSheetInstanceMetadata ToDomainRevitViewSheetInstanceMetadataFromObject(
        object almetiaObj)
    {
        if (almetiaObj == null) return null;
        var type = almetiaObj.GetType();
        var rowIndexProp = type.GetProperty("RowIndex");
        var rowIndex = rowIndexProp?.GetValue(almetiaObj) != null ? Convert.ToInt32(rowIndexProp.GetValue(almetiaObj)) : 0;
        return new DomainRevitViewSheetInstanceMetadata
        {
            RowIndex = rowIndex
        };
    }

    /// <summary>
    /// Assigns each array by reference, so the schema and the domain object share the same arrays
    /// afterwards.
    /// </summary>
    private static void SetAmbRevitViewSheetMetadata(ExternalProperties almetia, DomainRevitViewSheetMetadata domain)
    {
        if (domain == null) return;

        var almetiaProp = almetia.GetType().GetProperty("RevitViewSheetMetadata");
        if (almetiaProp?.PropertyType.GetConstructor(Type.EmptyTypes) == null) return;
        var schemaInstance = Activator.CreateInstance(almetiaProp.PropertyType);
        if (schemaInstance == null) return;
        SetPropertyFromDoubleArray(schemaInstance, "ModelToProjectionTransform", domain.ModelToProjectionTransform);
        SetPropertyFromDoubleArray(schemaInstance, "SizeBoardUnits", domain.SizeBoardUnits);
        SetPropertyFromDoubleArray(schemaInstance, "ViewDirection", domain.ViewDirection);
        SetPropertyFromDoubleArray(schemaInstance, "ViewOutline", domain.ViewOutline);
        almetiaProp.SetValue(almetia, schemaInstance);
    }

    private static void SetPropertyFromDoubleArray(object schema, string name, double[] value)
    {
        if (value == null) return;
        var prop = schema.GetType().GetProperty(name);
        // A property of any type other than `double[]`, such as a `List<double>`, is left
        // untouched without error.
        if (prop != null && prop.PropertyType == typeof(double[]))
            prop.SetValue(schema, value);
    }

    /// <summary>
    /// Follows the same pattern as the sheet-metadata setter: build the schema instance, copy
    /// `RowIndex` if present, then attach it.
    /// </summary>
    private static void SetAmbRevitViewSheetInstanceMetadata(ExternalProperties almetia,
        DomainRevitViewSheetInstanceMetadata domain)
    {
        if (domain == null) return;

        var almetiaProp = almetia.GetType().GetProperty("RevitViewSheetInstanceMetadata");
        if (almetiaProp?.PropertyType.GetConstructor(Type.EmptyTypes) == null) return;

        var schemaInstance = Activator.CreateInstance(almetiaProp.PropertyType);
        if (schemaInstance == null) return;

        var rowIndexProp = schemaInstance.GetType().GetProperty("RowIndex");
        rowIndexProp?.SetValue(schemaInstance, domain.RowIndex);

        almetiaProp.SetValue(almetia, schemaInstance);
    }

    #endregion
}
