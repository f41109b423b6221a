using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using Microsoft.Extensions.Logging;
using Zalsavex.Plugin.Core;
using Zalsavex.Plugin.Core.Models.Domain;
using Zalsavex.Plugin.Revit.Conversions;
using System.Diagnostics.CodeAnalysis;
using System;

namespace Zalsavex.Plugin.Revit.Extensions;

/// <summary>
/// Extension methods for Revit Elements.
/// </summary>
public static class ElementExtensions
{
    /// <summary>
    /// Used in GetParameters to tell the Type parameter apart, so an empty type value can be
    /// replaced by the element name.
    /// </summary>
    private static readonly ElementId typeParamId = new(BuiltInParameter.ELEM_TYPE_PARAM);

    /// <summary>
    /// Built-in parameters added to every dictionary when they have a value, even when they are not
    /// in the ordered, user-visible list.
    /// </summary>
    private static readonly BuiltInParameter[] elementParameters = new[]
    {
        BuiltInParameter.ELEM_FAMILY_PARAM,
        BuiltInParameter.ELEM_TYPE_PARAM,
        BuiltInParameter.ELEM_FAMILY_AND_TYPE_PARAM,
        BuiltInParameter.ELEM_PARTITION_PARAM
    };

    /// <summary>
    /// Extension Method to convert a Revit <see cref="Element"/> to a <see cref="DomainRevitCategoryValueData"/>.
    /// </summary>
    /// <param name="element">The <see cref="Element"/> to convert.</param>
    /// <param name="logger">Optional logger.</param>
    /// <returns>The corresponding <see cref="DomainRevitCategoryValueData"/>.</returns>
    public static DomainRevitCategoryValueData ToDomainRevitCategoryValue(this Element element, ILogger? logger = null)
    {
        element.ThrowIfNull(nameof(element));

        if (element.Category != null)
        {
            // Walks from the element's category up through its parents and returns the first one
            // that maps to a known domain category. A subcategory therefore takes its parent's
            // mapping when it has none of its own.
            for (Category? category = element.Category; category != null; category = category.Parent)
            {
                DomainRevitCategory mapped = category.BuiltInCategory.ToDomain();
                if (mapped != DomainRevitCategory.Unspecified)
                {
                    return new DomainRevitCategoryValueData { Value = mapped };
                }
            }

            // No ancestor mapped cleanly. ImportInstance and the CAD-link type are container elements
            // (the category is a subcategory container), not modelable geometry → Generic Annotation.
            // Everything else falls back to GenericModels.
            DomainRevitCategory fallback = element is ImportInstance || element is CADLinkType ? DomainRevitCategory.GenericAnnotations : DomainRevitCategory.GenericModels;

            if (logger != null)
            {
                logger.LogDebug(
                    "Unmapped Revit category — Name: \"{CategoryName}\", BuiltInCategory: {BuiltInCategory} ({BuiltInCategoryId}), ElementId: {ElementId}. Falling back to {Fallback}.",
                    element.Category.Name,
                    element.Category.BuiltInCategory,
                    (int) element.Category.BuiltInCategory,
                    element.Id,
                    fallback);
            }

            return new DomainRevitCategoryValueData { Value = fallback };
        }

        if (logger != null)
        {
            logger.LogDebug(
                "Element {ElementId} has a null Category. Falling back to {Fallback}.",
                element.Id,
                DomainRevitCategory.GenericModels);
        }

        // An element with no category is always reported as GenericModels.
        return new DomainRevitCategoryValueData { Value = DomainRevitCategory.GenericModels };
    }
    /// <summary>
    /// Produce the human-friendly label shown in the Zalsavex UI for an element.
    /// Priority chain:
    /// 1. Name (when the element is not stairs, has a Type, Name is non-empty, and Name ≠ Type Name).
    /// 2. "Category : Name", or Name without a Category (when the element is not stairs, has no Type, and Name is non-empty).
    /// 3. "FamilyName : TypeName" (when both are available).
    /// 4. TypeName.
    /// 5. FamilyName.
    /// 6. "Category : Mark", or Mark without a Category (when the element has a Mark).
    /// 7. Category.
    /// 8. Revit element Id fallback (when all of the above is unavailable).
    /// </summary>
    /// <param name="element">The element to derive the display label from.</param>
    /// <returns>The human-friendly label for UI node labels and plugin comment element names.</returns>
    public static string GetZalsavexDisplayName(this Element element)
    {
        element.ThrowIfNull(nameof(element));

        // A type id that resolves to nothing or to a non-ElementType leaves type null, and then
        // the name-with-category step can apply.
        ElementType? type = element.Document.GetElement(element.GetTypeId()) as ElementType;
        bool isStairs = element is Autodesk.Revit.DB.Architecture.Stairs or Autodesk.Revit.DB.Architecture.MultistoryStairs;

        Parameter? markParam = element.get_Parameter(BuiltInParameter.ALL_MODEL_MARK);
        // AsValueString gives the displayed text; a mark that has no value is passed on as null.
        string? mark = markParam?.HasValue == true ? markParam.AsValueString() : null;

        return ResolveZalsavexDisplayName(
            element.Name,
            hasType: type != null,
            isStairs: isStairs,
            typeFamilyName: type?.FamilyName,
            typeName: type?.Name,
            mark: mark,
            category: element.Category?.Name,
            elementIdFallback: element.Id.ToString());
    }

    /// <summary>
    /// Pure-string priority resolver for Zalsavex display names.
    /// Stairs skip the name-based steps and fall through to FamilyName : TypeName.
    /// </summary>
    /// <param name="elementName">Raw element name.</param>
    /// <param name="hasType">True when the element has an associated type.</param>
    /// <param name="isStairs">True when the element is Stairs or MultistoryStairs.</param>
    /// <param name="typeFamilyName">Type family name, or null when unavailable.</param>
    /// <param name="typeName">Type name, or null when unavailable.</param>
    /// <param name="mark">Instance mark (ALL_MODEL_MARK), or null when unavailable.</param>
    /// <param name="category">Category name, or null when unavailable.</param>
    /// <param name="elementIdFallback">Final entry-point fallback string. Never null.</param>
    /// <returns>The resolved display name.</returns>
    public static string ResolveZalsavexDisplayName(
        string? elementName,
        bool hasType,
        bool isStairs,
        string? typeFamilyName,
        string? typeName,
        string? mark,
        string? category,
        string elementIdFallback)
    {
        // Blank or whitespace-only strings count as unavailable in every step.
        bool nameUsable = !string.IsNullOrWhiteSpace(elementName);
        bool familyUsable = !string.IsNullOrWhiteSpace(typeFamilyName);
        bool typeUsable = !string.IsNullOrWhiteSpace(typeName);
        bool markUsable = !string.IsNullOrWhiteSpace(mark);
        bool categoryUsable = !string.IsNullOrWhiteSpace(category);

        string label;

        // 1. Conditional Name, not for stairs.
        if (!isStairs && hasType && nameUsable && !string.Equals(elementName, typeName, StringComparison.Ordinal))
        {
            label = elementName!;
        }

        // 2. Category : Name when no Type.
        else if (!isStairs && !hasType && nameUsable)
        {
            label = categoryUsable ? category + " : " + elementName! : elementName!;
        }

        // 3. FamilyName : TypeName.
        else if (familyUsable && typeUsable)
        {
            label = typeFamilyName + " : " + typeName!;
        }

        // 4. Type Name alone.
        else if (typeUsable)
        {
            label = typeName!;
        }

        // 5. Family Name alone.
        else if (familyUsable)
        {
            label = typeFamilyName!;
        }

        // 6. Category : Mark.
        else if (markUsable)
        {
            // Example: category "Walls" with mark "W1" gives "Walls : W1".
            label = categoryUsable ? category + " : " + mark : mark!;
        }

        // 7. Category alone.
        else if (categoryUsable)
        {
            label = category!;
        }

        // 8. Element Id fallback.
        else
        {
            label = elementIdFallback;
        }

        return label;
    }

    /// <summary>
    /// Gets the layered material id if the element is wall, roof, or ceiling.
    /// </summary>
    /// <param name="element"></param>
    /// <returns></returns>
    public static ElementId? GetLayeredMaterialId(this Element element)
    {
        // Layered Categories get the layered material override id
        if (element is not Wall && element is not RoofBase && element is not CeilingAndFloor)
        {
            return null;
        }

        // Check for a material id at the start of the layers...
        var cs = (element.Document.GetElement(element.GetTypeId()) as HostObjAttributes)?.GetCompoundStructure();
        var layers = cs?.GetLayers();

        // If the element is a ceiling we check the last layer instead
        CompoundStructureLayer? layerWithMaterial = element is Ceiling
            ? layers?.LastOrDefault()
            : layers?.FirstOrDefault();

        ElementId? materialId = layerWithMaterial?.MaterialId;

        // An invalid id is turned into null, so callers only need a null check.
        if (materialId == ElementId.InvalidElementId)
        {
            return null;
        }

        return materialId;
    }

    /// <summary>
    /// Gets a parameter using a <see cref="BuiltInParameter"/>.
    /// </summary>
    /// <param name="element">The element to obtain the parameter from.</param>
    /// <param name="builtInParameter">Id of the built-in parameter to retrieve.</param>
    /// <param name="parameter">The retrieved parameter if found; otherwise null.</param>
    /// <returns>True if parameter found.</returns>
    public static bool TryGetParameter(this Element element, BuiltInParameter builtInParameter, [NotNullWhen(false)] out Parameter? parameter)
    {
        // Searches only GetOrderedParameters, so a built-in parameter left out of that list is
        // reported as not found even if get_Parameter would return it.
        parameter = element.GetOrderedParameters().FirstOrDefault(p => p.Id.Equals(new ElementId(builtInParameter)));
        return parameter != null;
    }

    /// <summary>
    /// Gets a parameter using a parameter name.
    /// </summary>
    /// <param name="element">The element to obtain the parameter from.</param>
    /// <param name="name">Name of parameter to retrieve.</param>
    /// <param name="parameter">The retrieved parameter if found; otherwise null.</param>
    /// <param name="ignoreCase"></param>
    /// <returns>True if parameter found.</returns>
    public static bool TryGetParameter(this Element element, string name, [NotNullWhen(false)] out Parameter? parameter, bool ignoreCase = false)
    {
        name.ThrowIfNullOrWhiteSpace(nameof(name));

        var comp = ignoreCase ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal;
        // Parameter names are not unique; the first match in display order wins.
        parameter = element.GetOrderedParameters().FirstOrDefault(p => string.Equals(p.Definition.Name, name, comp));
        return parameter != null;
    }

    /// <summary>
    /// Check if the element has a <see cref="Parameter"/> with a specific value.
    /// Value will be cast to param value type.
    /// </summary>
    /// <typeparam name="T">Value type.</typeparam>
    /// <param name="element">Element instance.</param>
    /// <param name="builtInParameter"><see cref="BuiltInParameter"/> to check.</param>
    /// <param name="value">Value with which to check against.</param>
    /// <param name="logger">Optional logger instance.</param>
    /// <returns>True if the value matches; otherwise false.</returns>
    public static bool HasParameterValue<T>(this Element element, BuiltInParameter builtInParameter, T? value, ILogger logger)
    {
        element.ThrowIfNull(nameof(element));

        if (!element.TryGetParameter(builtInParameter, out var parameter))
        {
            logger.LogError("Parameter {BuiltInParameter} not found.", builtInParameter);
            return false;
        }

        return ParameterExtensions.HasValue(parameter, value);
    }

    /// <summary>
    /// Check if the element has a <see cref="Parameter"/> with a specific value.
    /// 1) Parameters obtained using the <see cref="BuiltInParameter" /> based <see cref="Element.GetParameter(BuiltInParameter))"/> method only match Revit parameter internal name.
    /// 2) Parameters names are not unique.
    /// 3) Shared Parameters have no internal name.
    /// Therefore, get the first parameter with a matching name.
    /// Value is boxed to param value type.
    /// </summary>
    /// <typeparam name="T">Value type.</typeparam>
    /// <param name="element">Element instance.</param>
    /// <param name="name">Name of parameter to check.</param>
    /// <param name="value">Value with which to check against.</param>
    /// <returns>True if the value matches; otherwise false.</returns>
    public static bool HasParameterValue<T>(this Element element, string name, T value)
    {
        element.ThrowIfNull(nameof(element));

        return element.TryGetParameter(name, out var parameter) && ParameterExtensions.HasValue(parameter, value);
    }

    /// <summary>
    /// Sets the Value of a built-in parameter.
    /// </summary>
    /// <typeparam name="T">Type of value to set.</typeparam>
    /// <param name="element">The parameter's element.</param>
    /// <param name="builtInParameter">The built-in parameter's ID.</param>
    /// <param name="value">The value to set.</param>
    /// <param name="logger">Optional logger instance.</param>
    /// <returns>True if the parameter was found and its value was set; otherwise false.</returns>
    public static bool SetParameterValue<T>(this Element element, BuiltInParameter builtInParameter, T? value, ILogger logger)
    {
        element.ThrowIfNull(nameof(element));

        if (!element.TryGetParameter(builtInParameter, out var parameter))
        {
            logger.LogError("Parameter {BuiltInParameter} not found.", builtInParameter);
            return false;
        }

        // Check if value has already been set...
        if (ParameterExtensions.HasValue(parameter, value))
        {
            return false;
        }

        // Set the value or fail...
        if (!parameter.SetValue<T>(value))
        {
            logger.LogError("Parameter {BuiltInParameter} was not set.", builtInParameter);
            return false;
        }

        return true;
    }

    /// <summary>
    /// Sets the Value of a parameter by its name.
    /// </summary>
    /// <typeparam name="T">Type of value to set.</typeparam>
    /// <param name="element">The parameter's element.</param>
    /// <param name="name">The parameter's name.</param>
    /// <param name="value">The value to set.</param>
    /// <param name="logger">Optional logger instance.</param>
    /// <returns>True if the parameter was found and its value was set; otherwise false.</returns>
    public static bool SetParameterValue<T>(this Element element, string name, T? value, ILogger logger)
    {
        element.ThrowIfNull(nameof(element));

        if (!element.TryGetParameter(name, out var parameter))
        {
            logger.LogError("Parameter {Name} not found.", name);
            return false;
        }

        // Cannot modify a reading only parameter...
        // Check if value has already been set...
        if (parameter.IsReadOnly || ParameterExtensions.HasValue(parameter, value))
        {
            return false;
        }

        // Set the value or fail...
        if (!parameter.SetValue(value))
        {
            logger.LogError("Parameter {Name} was not set.", name);
            return false;
        }

        return true;
    }

    /// <summary>
    /// Gets parameters on an element by defining a predicate filter.
    /// </summary>
    /// <param name="element">The element to retrieve parameters from.</param>
    /// <param name="predicate">Filter for parameters.</param>
    /// <returns>Collection of parameters.</returns>
    public static IEnumerable<Parameter> GetParametersByPredicate(this Element element, Func<Parameter, bool>? predicate = null)
    {
        element.ThrowIfNull(nameof(element));

        var parameters = element.GetOrderedParameters();

        return predicate == null ? parameters : parameters.Where(p => predicate(p));
    }

    /// <summary>
    /// Gets all parameters for the given element.
    /// </summary>
    /// <param name="element">Revit element.</param>
    /// <param name="logger">Class logger instance.</param>
    /// <param name="userVisibleOnly"></param>
    /// <returns></returns>
    /// <remarks>Overloads that do not have limitations on things like user visible, or built-in only</remarks>
    public static Dictionary<string, string> GetAllParameters(this Element element, ILogger logger, bool userVisibleOnly = true)
    {
        element.ThrowIfNull(nameof(element));

        try
        {
            // Order parameters and create an Id to parameter dictionary...
            var orderedParameters = userVisibleOnly ? element.GetOrderedParameters() : element.Parameters.Cast<Parameter>().ToList();

            // Try again to fill in the missing parameters above and not forcing to skip built in parameters not "UserVisibile" such as the Type and Family..
            return GetParameters(element, orderedParameters, elementParameters);
        }
        catch (Exception e)
        {
            logger.LogError(e, "Failed to convert parameters on element \"{ElementId}\" to a dictionary form.", element.Id);
        }

        return new Dictionary<string, string>();
    }

    /// <summary>
    /// Gets family parameters.
    /// </summary>
    /// <param name="familyInstance">The family's element.</param>
    /// <param name="logger">Optional logger instance.</param>
    /// <returns>A dictionary with key value pairs of family parameters.</returns>
    public static Dictionary<string, string> GetFamilyParameters(this FamilyInstance familyInstance, ILogger logger)
    {
        familyInstance.ThrowIfNull(nameof(familyInstance));

        try
        {
            // Order parameters and create an Id to parameter dictionary...
            var orderedParameters = familyInstance.Symbol.Family.GetOrderedParameters();

            // Gather the family instance elementParameters...
            var parameters = GetParameters(familyInstance.Symbol, orderedParameters, elementParameters);

            // Gather elementType parameters...
            foreach (var parameter in familyInstance.Symbol.GetOrderedParameters())
            {
                // Add only if hasn't been added before (promote to type level)...
                var name = parameter.GetUniqueName();
                if (!parameters.ContainsKey(name))
                {
                    parameters.Add(name, parameter.AsValueString()!);
                }
            }

            return parameters;
        }
        catch (Exception e)
        {
            logger.LogError(e, "Failed to convert parameters on familyInstance \"{ElementId}\" to a dictionary form.", familyInstance.Id);
        }

        return new Dictionary<string, string>();
    }

    /// <summary>
    /// Gets the real geometric orientation transform of the family instance.
    /// </summary>
    /// <param name="familyInstance"></param>
    /// <remarks>
    /// This method is needed because `FacingOrientation` and `HandedOrientation` can
    /// resolve to negative opposites of the real values returned by get_TotalTransform ( or Instance.GetTotalTransform )."
    /// </remarks>
    /// <returns>The transformation.</returns>
    public static Transform GetTrueTransform(this FamilyInstance familyInstance)
    {
        familyInstance.ThrowIfNull(nameof(familyInstance));

        // Keeps the total transform's origin and BasisZ and overwrites only X and Y with the hand
        // and facing vectors.
        var transformNew = familyInstance.GetTotalTransform();
        transformNew.BasisX = familyInstance.HandOrientation;
        transformNew.BasisY = familyInstance.FacingOrientation;

        return transformNew;
    }

    /// <summary>
    /// Gets a parameter dictionary of names to values from a given set of parameters and optional predefined parameters.
    /// </summary>
    /// <param name="element">The element for which parameters will be derived.</param>
    /// <param name="parameters">An ordered collection of <see cref="Parameter"/>.</param>
    /// <param name="optionalParameters">Any additional optional <see cref="BuiltInParameter"/>.</param>
    /// <returns></returns>
    private static Dictionary<string, string> GetParameters(Element element, IList<Parameter> parameters, IEnumerable<BuiltInParameter>? optionalParameters = null)
    {
        // Check for each optional parameter and add it to the parameters collection.
        if (optionalParameters != null)
        {
            // We are taking the optional built-in parameters and making sure we add them to the parameters collection when not already present
            // iff the parameter has a value.
#pragma warning disable CA1851
            foreach (var parameter in optionalParameters.Select(builtInParameter => element.get_Parameter(builtInParameter)).Where(p => p?.HasValue == true))
            {
                if (!parameters.Any(existing => existing.Id == parameter.Id))
                {
                    parameters.Add(parameter);
                }
            }
#pragma warning restore CA1851
        }

        // ToDictionary throws on a repeated unique name, which callers catch and turn into an
        // empty result. Parameters with no Definition are dropped.
        return parameters.Where(p => p.Definition != null).ToDictionary(p => p.GetUniqueName(),
            p => p.Id == typeParamId && string.IsNullOrEmpty(p.AsValueString()) && !string.IsNullOrEmpty(element.Name) ? element.Name : p.AsValueString());
    }
}
