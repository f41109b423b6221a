/*
 * Registers the Revit conversion services in a dependency-injection container: one shared
 * synthetic element id generator and the object converters, each a singleton behind the common
 * converter interface. AddConverters extends IServiceCollection and hands back the same
 * collection, so further registrations can be chained after it.
 */
using Microsoft.Extensions.DependencyInjection;
using Zalsavex.Plugin.Core.Conversions;
using Zalsavex.Plugin.Core.Conversions.Converters;
using Zalsavex.Plugin.Core.Conversions.Interfaces;
using Zalsavex.Plugin.Revit.Conversions.Converters;

namespace Zalsavex.Plugin.Revit.Conversions;

public static class ConversionServices
{
    public static IServiceCollection AddConverters(this IServiceCollection services)
    {
        // Every converter is added under the same service type, so one instance of each is made
        // per service provider. Resolving IEnumerable<IObjectConverter> yields them in the order
        // written here, so where a new converter is inserted fixes its position among the others;
        // RevitElementConverter comes last. The id generator is registered under its own class, so
        // every service that takes it in its constructor shares one counter.
        services
            .AddSingleton<RevitSyntheticElementIdGenerator>()
            .AddSingleton<IObjectConverter, AssetInstanceConverter>()
            .AddSingleton<IObjectConverter, ZalsavexDeletedObjectConverter>()
            .AddSingleton<IObjectConverter, FileConverter>()
            .AddSingleton<IObjectConverter, RevitAssetConverter>()
            .AddSingleton<IObjectConverter, RevitCurtainGridLineConverter>()
            .AddSingleton<IObjectConverter, RevitDocumentAssetConverter>()
            .AddSingleton<IObjectConverter, RevitElementToMeshOrCurveConverter>()
            .AddSingleton<IObjectConverter, RevitFamilyInstanceConverter>()
            .AddSingleton<IObjectConverter, RevitFamilySymbolConverter>()
            .AddSingleton<IObjectConverter, RevitImageTypeConverter>()
            .AddSingleton<IObjectConverter, RevitCADLinkTypeConverter>()
            .AddSingleton<IObjectConverter, RevitCroppedImportInstanceConverter>()
            .AddSingleton<IObjectConverter, RevitCroppedFamilyInstanceConverter>()
            .AddSingleton<IObjectConverter, RevitVoidCutFamilyInstanceConverter>()
            .AddSingleton<IObjectConverter, RevitCroppedLinkInstanceConverter>()
            .AddSingleton<IObjectConverter, RevitLinkInstanceConverter>()
            .AddSingleton<IObjectConverter, RevitLinkTypeConverter>()
            .AddSingleton<IObjectConverter, RevitModelCurveConverter>()
            .AddSingleton<IObjectConverter, RevitMultistoryStairsConverter>()
            .AddSingleton<IObjectConverter, RevitProjectInfoConverter>()
            .AddSingleton<IObjectConverter, RevitReferencePointConverter>()
            .AddSingleton<IObjectConverter, RevitSpatialElementConverter>()
            .AddSingleton<IObjectConverter, RevitSpaceConverter>()
            .AddSingleton<IObjectConverter, RevitLevelConverter>()
            .AddSingleton<IObjectConverter, RevitStairsConverter>()
            .AddSingleton<IObjectConverter, RevitViewConverter>()
            .AddSingleton<IObjectConverter, RevitViewportConverter>()
            .AddSingleton<IObjectConverter, RevitViewAnnotationSymbolConverter>()
            .AddSingleton<IObjectConverter, RevitParametricWallConverter>()
            .AddSingleton<IObjectConverter, RevitWallOpeningConverter>()
            .AddSingleton<IObjectConverter, RevitParametricWallTypeConverter>()
            .AddSingleton<IObjectConverter, RevitBoundarySlabConverter>()
            .AddSingleton<IObjectConverter, RevitBoundarySlabTypeConverter>()
            .AddSingleton<IObjectConverter, GeometryContainerPendingConverter>()
            .AddSingleton<IObjectConverter, RevitElementConverter>();

        // The collection given is returned unchanged so calls can be chained.
        return services;
    }
}
