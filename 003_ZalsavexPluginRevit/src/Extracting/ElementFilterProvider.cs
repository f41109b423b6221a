using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Analysis;
using Autodesk.Revit.DB.Architecture;
using Autodesk.Revit.DB.ExtensibleStorage;
using Autodesk.Revit.DB.Structure;
using Microsoft.Extensions.Options;
using Zalsavex.Plugin.Core.Options;
using Zalsavex.Plugin.Revit.Options;
using Zalsavex.Plugin.Revit.Conversions.NativeGeometry;

namespace Zalsavex.Plugin.Revit.Extracting;

using System;
using System.Collections.Generic;

/// <summary>
/// Provides cached element filters that adapt to runtime option changes.
/// </summary>
public class ElementFilterProvider : IDisposable
{
    /// <summary>
    /// Ramps and stairs.
    /// </summary>
    private static readonly ElementFilter categoryFilter = new ElementMulticategoryFilter(
        [BuiltInCategory.OST_Ramps, BuiltInCategory.OST_Stairs]);

    /// <summary>
    /// Area scheme lines are not relevant for our output purposes, and in fact we were
    /// getting uncaught RevitExceptions about "Invalid curve invalid for projection."
    /// and it seemed like this was caused specifically by area scheme lines.
    /// Sure enough, that went away when we excluded Area Scheme Lines as we have here.
    /// </summary>
    private static readonly ElementFilter excludeAreaSchemeLinesFilter = 
        new ElementMulticategoryFilter([BuiltInCategory.OST_AreaSchemeLines], inverted: true);
    
    /// <summary>
    /// Rooms' boundary loops and display coordinates.
    /// </summary>
    private static readonly ElementFilter roomCategoryFilter =
        new ElementMulticategoryFilter([BuiltInCategory.OST_Rooms]);
    
    /// <summary>
    /// This field shares its name with the Revit type; typeof inside the initializer binds to the
    /// Revit ImageType class.
    /// </summary>
    private static readonly Type ImageType = typeof(ImageType);

    /// <summary>
    /// Primary element classes collected by MDE.
    /// </summary>
    private static readonly List<Type> filterTypes =
    [
        typeof(ReferencePoint),
        typeof(CurveElement),
        typeof(CurtainGridLine),
        typeof(MEPCurve),
        typeof(Rebar),
        typeof(RebarInSystem),
        typeof(FabricSheet),
        typeof(Truss),
        typeof(HostObject),
        typeof(DirectShape),
        typeof(Railing),
        typeof(ContinuousRail),
        typeof(Stairs),
        typeof(MultistoryStairs),
        typeof(ModelText),
        typeof(TopographySurface),
        typeof(FabricationPart),
        typeof(RebarCoupler),
        typeof(StructuralConnectionHandler),
        typeof(FamilyInstance),
        typeof(MassLevelData),
        typeof(RevitLinkInstance),
        typeof(ImportInstance),
        typeof(ProjectInfo)
    ];

    /// <summary>
    /// Extended element classes that include types. Used for ModifiedElementIds
    /// so that type modifications are detected.
    /// </summary>
    private static readonly List<Type> modificationFilterTypes =
    [
        ..filterTypes,
        typeof(FamilySymbol),
        typeof(RevitLinkType),
        typeof(CADLinkType)
    ];

    /// <summary>
    /// Project view element classes.
    /// </summary>
    private static readonly ElementFilter viewFilter = new ElementClassFilter(typeof(View));
        
    private readonly IOptionsMonitor<RevitPluginOptions> revitOptionsMonitor;
    private readonly IOptionsMonitor<CorePluginOptions> coreOptionsMonitor;
    /// <summary>
    /// Kept so that only changes to options which affect the filters invalidate the cache.
    /// </summary>
    private RevitPluginOptions previousOptionsSnapshot;
    private bool previousIsZalsavex2;
    private ExtractionFilter? cachedElementsFilter;
    private ExtractionFilter? cachedElementsAndTypesFilter;
    private readonly IDisposable? revitOptionsOnChange;  // Changeable by end user
    private readonly IDisposable? coreOptionsOnChange;  // Changeable by end user

    public static ElementFilter ViewFilter => viewFilter;
    /// <summary>
    /// Built lazily; a change callback sets the field back to null so the next read rebuilds it
    /// from the current options.
    /// </summary>
    public ExtractionFilter ElementsFilter => cachedElementsFilter ??= CreateElementsFilter();
    public ExtractionFilter ElementsAndTypesFilter => cachedElementsAndTypesFilter ??= CreateElementsAndTypesFilter();

    /// <summary>
    /// Initializes a new instance of <see cref="ElementFilterProvider"/>.
    /// </summary>
    /// <param name="revitOptionsMonitor">Monitor for Revit plugin options (publish flags).</param>
    /// <param name="coreOptionsMonitor">Monitor for core plugin options (Zalsavex2 mode).</param>
    public ElementFilterProvider(
        IOptionsMonitor<RevitPluginOptions> revitOptionsMonitor,
        IOptionsMonitor<CorePluginOptions> coreOptionsMonitor)
    {
        this.revitOptionsMonitor = revitOptionsMonitor;
        this.coreOptionsMonitor = coreOptionsMonitor;
        previousOptionsSnapshot = this.revitOptionsMonitor.CurrentValue;
        previousIsZalsavex2 = this.coreOptionsMonitor.CurrentValue.IsZalsavex2;

        // The callback may run on another thread. The lines below read and write the snapshot and
        // the cache without a lock.
        revitOptionsOnChange = this.revitOptionsMonitor.OnChange((o, _) =>
        {
            if (previousOptionsSnapshot.PublishRoomBoundaries != o.PublishRoomBoundaries ||
                previousOptionsSnapshot.PublishLinkedImages != o.PublishLinkedImages ||
                previousOptionsSnapshot.NativeGeometryExport != o.NativeGeometryExport)
            {
                InvalidateFilters();
            }

            // The snapshot is updated on every change, not just those that invalidate, so the next
            // comparison is against the latest values.
            previousOptionsSnapshot = o;
        });

        coreOptionsOnChange = this.coreOptionsMonitor.OnChange((o, _) =>
        {
            if (previousIsZalsavex2 != o.IsZalsavex2)
            {
                InvalidateFilters();
            }

            previousIsZalsavex2 = o.IsZalsavex2;
        });
    }

    public void Dispose()
    {
        revitOptionsOnChange?.Dispose();
        coreOptionsOnChange?.Dispose();
        GC.SuppressFinalize(this);
    }

    private void InvalidateFilters()
    {
        cachedElementsFilter = null;
        cachedElementsAndTypesFilter = null;
    }
    
    /// <summary>
    /// Types added to both the main filter and the native filter. The list is empty when both
    /// options are off.
    /// </summary>
    private List<Type> GetAlwaysIncludedTypes()
    {
        var types = new List<Type>();
        if (revitOptionsMonitor.CurrentValue.PublishLinkedImages)
        {
            types.Add(ImageType);
        }

        // Native element types are collected only when Zalsavex2 mode and native geometry export are
        // both on.
        if (coreOptionsMonitor.CurrentValue.IsZalsavex2 && revitOptionsMonitor.CurrentValue.NativeGeometryExport)
        {
            types.AddRange(NativeElementTypes.CollectorTypes);
        }

        return types;
    }

    private ExtractionFilter CreateElementsFilter()
    {
        // Also sets the cache field, so calling this directly fills the cache as well.
        cachedElementsFilter = CreateFilter(filterTypes);
        return cachedElementsFilter;
    }
    
    /// <summary>
    /// Element filter for <see cref="modificationFilterTypes"/>, which also selects type elements.
    /// </summary>
    private ExtractionFilter CreateElementsAndTypesFilter()
    {
        cachedElementsAndTypesFilter = CreateFilter(modificationFilterTypes);
        return cachedElementsAndTypesFilter;
    }

    /// <summary>
    /// Element filter that selects elements of the provided classes & categories
    /// and then additionally:
    /// a) Rooms if the <see cref="RevitPluginOptions.PublishRoomBoundaries"/> option is enabled
    /// b) excludes Area Scheme Lines.
    /// </summary>
    private ExtractionFilter CreateFilter(List<Type> additionalMainTypes)
    {
        var alwaysIncludedTypes = GetAlwaysIncludedTypes();
        var typeFilter =
            new ElementMulticlassFilter([..additionalMainTypes, ..alwaysIncludedTypes]);
        var roomFilter = GetRoomCategoryFilter();
        // A class match or a ramp or stair category match is enough; rooms are added only when
        // their option is on.
        ElementFilter mainFilterCore = new LogicalOrFilter(typeFilter, categoryFilter);
        if (roomFilter is not null)
        {
            mainFilterCore = new LogicalOrFilter(mainFilterCore, roomFilter);
        }

        // The area scheme line exclusion applies to everything selected, including rooms and the
        // always-included types.
        var filter = new LogicalAndFilter(mainFilterCore, excludeAreaSchemeLinesFilter);

        // Native-geometry elements are system instances (Floor, Wall, Ceiling,
        // RoofBase) whose owning document (the main model) is the default scope
        // for every bucket path and must therefore always be collected.
        ElementFilter? nativeFilter = alwaysIncludedTypes.Count > 0
            ? new ElementMulticlassFilter(alwaysIncludedTypes)
            : null;
        // Rooms join the native filter too, so when no always-included types exist the native
        // filter is just the room filter, and null when rooms are off as well.
        if (roomFilter is not null)
        {
            nativeFilter = nativeFilter is null ? roomFilter : new LogicalOrFilter(nativeFilter, roomFilter);
        }

        return new ExtractionFilter(filter, nativeFilter);

    }

    /// <summary>
    /// Room's boundary geometry is useful for cut plane analysis etc. we might do in MDE.
    /// However, excluding Rooms optimizes our app's performance.
    /// </summary>
    /// <returns>Null if we're not interested since we have the Revit option turned off.
    /// Otherwise include the special category for Rooms.</returns>
    private ElementFilter? GetRoomCategoryFilter()
    {
        if (!revitOptionsMonitor.CurrentValue.PublishRoomBoundaries)
        {
            return null;
        }

        return roomCategoryFilter;
    }
}
