/*
 * Supplies the shared plumbing for converters whose work must run on the Revit main thread.
 * CanConvert accepts a pending conversion only when its runtime type is exactly T and the
 * subclass's typed check agrees. Convert then runs the subclass's ConvertCallback through the
 * dispatcher and returns its result. Static helpers build external properties from element id,
 * version, category and family type, and turn an EmptyGeometryException during a Modify into a
 * delete result.
 */
using Autodesk.Revit.DB;
using Microsoft.Extensions.Logging;
using Zalsavex.Plugin.Core;
using Zalsavex.Plugin.Core.Collections;
using Zalsavex.Plugin.Core.Conversions.Interfaces;
using Zalsavex.Plugin.Core.Conversions.Results;
using Zalsavex.Plugin.Core.Exceptions;
using Zalsavex.Plugin.Core.Models.Domain;
using Zalsavex.Plugin.Core.Utilities;
using Zalsavex.Plugin.Core.Conversions.Pending;
using Zalsavex.Plugin.Revit.Conversions.Pending;
using Zalsavex.Plugin.Revit.Extensions;
using Zalsavex.Plugin.UI.Abstractions;
using System;

namespace Zalsavex.Plugin.Revit.Conversions.Converters;

/// <summary>
/// Base class for converters that must run on the Revit main thread; dispatches to the UI thread via <see cref="IMainThreadDispatcher"/>.
/// </summary>
/// <typeparam name="T">
/// The type of the pending conversion.
/// </typeparam>
internal abstract class MainThreadConverterBase<T> : IObjectConverter
    where T : PendingConversionBase
{
    private readonly IMainThreadDispatcher mainThreadDispatcher;
    private readonly ILogger logger;

    protected MainThreadConverterBase(IMainThreadDispatcher mainThreadDispatcher, ILogger logger)
    {
        this.mainThreadDispatcher = mainThreadDispatcher.ThrowIfNull(nameof(mainThreadDispatcher));
        this.logger = logger.ThrowIfNull(nameof(logger));
    }

    public bool CanConvert(IPendingConversion pendingConversion)
    {
        pendingConversion.ThrowIfNull();
        // This is exact type equality, so a subclass of T is rejected here even though the pattern
        // test in Convert would accept it.
        return pendingConversion.GetType() == typeof(T) && this.CanConvert((T)(object)pendingConversion);
    }

    public IConversionResult Convert(IPendingConversion pendingConversion)
    {
        if (pendingConversion is not T elementConversion)
        {
            throw new ConversionException($"Unexpected type of pending conversion: actual {pendingConversion.GetType().FullName}, expected {nameof(T)}");
        }

        // The dispatcher's Invoke hands back the callback's result, so Convert stays synchronous
        // for its caller while the Revit API work runs on the main thread.
        return this.mainThreadDispatcher.Invoke(() => this.ConvertCallback(elementConversion));
    }

    protected abstract IConversionResult ConvertCallback(T pendingConversion);

    /// <summary>
    /// Subclasses override this to add element checks; the base accepts every T.
    /// </summary>
    protected virtual bool CanConvert(T pendingConversion) => true;

    /// <summary>
    /// Version goes into the Revit object base data next to the element id; the logger is passed
    /// only to the category lookup, so a null logger is allowed.
    /// </summary>
    protected static DomainExternalProperties GetExternalProperties(Element element, System.Guid version, ILogger? logger = null)
    {
        element.ThrowIfNull();

        return new DomainExternalProperties
        {
            RevitObjectBase = new DomainRevitObjectBaseData
            {
                ElementId = element.Id.ToLong(),
                Version = version
            },
            RevitCategoryValue = element.ToDomainRevitCategoryValue(logger),
            RevitFamilyType = GetRevitFamilyType(element)
        };
    }

    /// <summary>
    /// Only a Modify turns an EmptyGeometryException into a delete result, so geometry that
    /// vanished from an existing element removes its object; for Create or any other change type
    /// the exception propagates to the caller.
    /// </summary>
    protected static IConversionResult GetResultOrDelete(Func<IConversionResult> convertFunc, RevitElementConversion pendingConversion, Guid parentObjectId)
    {
        try
        {
            return convertFunc.Invoke();
        }
        catch (EmptyGeometryException) when (pendingConversion.ChangeType == DomainChangeType.Modify)
        {
            // if element has EmptyGeometryException, we need to mark it as deleted
            return GetDeletedConversionResult(pendingConversion, parentObjectId);
        }
    }

    protected static IConversionResult GetDeletedConversionResult(RevitElementConversion pendingConversion, Guid parentObjectId)
    {
        // The pending conversion itself is changed as a side effect before the result is built;
        // the delete marker then carries its ZalsavexId and the given parent id.
        pendingConversion.EmptyGeometry = true;
        ElementId elId = pendingConversion.Element.Id;

        DomainDeletedChangeObject domainObject = new DomainDeletedChangeObject
        {
            ObjectId = pendingConversion.ZalsavexId,
            ParentObjectId = parentObjectId,
        };

        pendingConversion.ConversionOptions.AssignParentModel(domainObject);

        return new ConversionResult(
            pendingConversion.OrderNumber,
            new DomainObjects(domainObject),
            pendingConversion.IsDesignAppObject,
            DomainChangeType.Delete,
            null,
            false);
    }

    /// <summary>
    /// Builds a <see cref="DomainRevitFamilyTypeData"/> from the Revit element's family name and ElementType.Name.
    /// Uses the element's type when the element is an <see cref="ElementType"/>, otherwise the element's type from the document.
    /// </summary>
    private static DomainRevitFamilyTypeData? GetRevitFamilyType(Element element)
    {
        // An ElementType is used as is; any other element looks up its type by id, and an element
        // with no type, or one that is not an ElementType, yields null family data.
        ElementType? elementType = element as ElementType ?? element.Document.GetElement(element.GetTypeId()) as ElementType;
        if (elementType is null)
        {
            return null;
        }

        return RevitFamilyTypeMapper.ToDomain(elementType.FamilyName, elementType.Name);
    }
}
