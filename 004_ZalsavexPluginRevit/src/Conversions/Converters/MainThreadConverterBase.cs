/*
 * Base for converters whose work must run through the main-thread dispatcher. CanConvert selects a
 * single pending type T, and Convert hands ConvertCallback to the dispatcher and returns whatever
 * that callback produces. Derived classes narrow the selection by overriding the typed CanConvert.
 * They can build Revit external properties with the shared helpers. They can also turn an
 * empty-geometry failure on a changed element into a deletion result.
 */
using Autodesk.Revit.DB;
using Microsoft.Extensions.Logging;
using Zalsavex.Plugin.Core;
using Zalsavex.Plugin.Core.Conversions.Interfaces;
using Zalsavex.Plugin.Core.Conversions.Pending;
using Zalsavex.Plugin.Core.Conversions.Results;
using Zalsavex.Plugin.Core.Exceptions;
using Zalsavex.Plugin.Core.Models.Domain;
using Zalsavex.Plugin.Revit.Conversions.Pending;
using Zalsavex.Plugin.Revit.Conversions.Results;
using Zalsavex.Plugin.Revit.Extensions;
using Zalsavex.Plugin.Core.Utilities;
using Zalsavex.Plugin.UI.Abstractions;
using System;

namespace Zalsavex.Plugin.Revit.Conversions.Converters;

internal abstract class MainThreadConverterBase<T> : IObjectConverter where T : PendingConversionBase
{
    private readonly IMainThreadDispatcher mainThreadDispatcher;
    private readonly ILogger logger;

    protected MainThreadConverterBase(IMainThreadDispatcher mainThreadDispatcher, ILogger logger)
    {
        this.mainThreadDispatcher = mainThreadDispatcher.ThrowIfNull();
        this.logger = logger.ThrowIfNull();
    }

    public bool CanConvert(IPendingConversion pendingConversion)
    {
        pendingConversion.ThrowIfNull();

        // The type must equal T exactly, so a subclass of T is rejected here even though the `is
        // T` test in Convert would accept it.
        return pendingConversion.GetType() == typeof(T) && CanConvert((T)pendingConversion);
    }

    public IConversionResult Convert(IPendingConversion pendingConversion)
    {
        if (pendingConversion is T elementConversion)
        {
            // The dispatcher's Invoke result becomes the conversion result, and exceptions from
            // the callback propagate to the caller.
            return mainThreadDispatcher.Invoke(() => ConvertCallback(elementConversion));
        }

        throw new ConversionException(
            "Unexpected type of pending conversion: actual " + pendingConversion.GetType().FullName + ", expected T");
    }

    protected virtual bool CanConvert(T pendingConversion)
    {
        return true;
    }

    protected static DomainExternalProperties GetExternalProperties(Autodesk.Revit.DB.Element element, Guid version,
        ILogger? logger = null)
    {
        element.ThrowIfNull();

        return new DomainExternalProperties()
        {
            RevitObjectBase = new DomainRevitObjectBaseData()
            {
                ElementId = element.Id.ToLong(),
                Version = version
            },
            RevitCategoryValue = element.ToDomainRevitCategoryValue(logger),
            RevitFamilyType = GetRevitFamilyType(element)
        };
    }

    /// <summary>
    /// The EmptyGeometryException filter applies only to Changed elements, which become deletions
    /// because their earlier geometry has to be removed. For any other change type the exception is
    /// rethrown to the caller.
    /// </summary>
    protected static IConversionResult GetResultOrDelete(Func<IConversionResult> convertFunc,
        RevitElementConversion pendingConversion, Guid parentObjectId)
    {
        try
        {
            return convertFunc();
        }
        catch (EmptyGeometryException) when (pendingConversion.ChangeType == DomainChangeType.Changed)
        {
            return GetDeletedConversionResult(pendingConversion, parentObjectId);
        }
    }

    protected abstract IConversionResult ConvertCallback(T pendingConversion);

    protected static IConversionResult GetDeletedConversionResult(RevitElementConversion pendingConversion, Guid parentObjectId)
    {
        // The flag is set on the pending conversion itself, so callers holding it can see that the
        // element ended up empty.
        pendingConversion.EmptyGeometry = true;
        DomainDeletedChangeObject deletedObject = new()
        {
            ObjectId = pendingConversion.ZalsavexId,
            ParentObjectId = parentObjectId
        };

        pendingConversion.ConversionOptions.AssignParentModel(deletedObject);

        return new ConversionResult(pendingConversion.OrderNumber, new(deletedObject),
            pendingConversion.IsDesignAppObject, DomainChangeType.Deleted);
    }

    private static DomainRevitFamilyTypeData? GetRevitFamilyType(Autodesk.Revit.DB.Element element)
    {
        // An element that is itself a type is used directly; for any other element, its type is
        // looked up through GetTypeId. When neither gives an ElementType, the result is null and
        // the family type is left unset.
        var elementType = element as ElementType
                          ?? element.Document.GetElement(element.GetTypeId()) as ElementType;

        if (elementType is null)
        {
            return null;
        }

        return RevitFamilyTypeMapper.ToDomain(elementType.FamilyName, elementType.Name);
    }
}
