using Microsoft.Extensions.DependencyInjection;
using Zalsavex.Plugin.Core.Conversions.Converters;
using Zalsavex.Plugin.Core.Conversions.Interfaces;
using Zalsavex.Plugin.Rhino.Conversions.Converters;

namespace Zalsavex.Plugin.Rhino.Conversions;

/// <summary>
/// Provides methods for registering conversion services in the dependency injection container.
/// </summary>
public static class ConversionServices
{
    /// <summary>
    /// Registers converter services and core conversion infrastructure in the specified service collection.
    /// </summary>
    /// <remarks>
    /// <para>Registers the following components as singletons:
    /// <list type="bullet">
    /// <item><description>Core converters:
    /// <see cref="AssetInstanceConverter"/>,
    /// <see cref="ZalsavexDeletedObjectConverter"/>,
    /// <see cref="FileConverter"/>
    /// </description></item>
    /// <item><description>Rhino converters:
    /// <see cref="RhinoAssetConverter"/>,
    /// <see cref="RhinoAssetInstanceConverter"/>,
    /// <see cref="RhinoBlockConverter"/>,
    /// <see cref="RhinoObjectConverter"/>,
    /// <see cref="RhinoPictureFrameConverter"/>,
    /// <see cref="RhinoPictureFrameInstanceConverter"/>
    /// </description></item>
    /// </list>
    /// </para>
    /// <para>All converters are registered through the <see cref="IObjectConverter"/> interface, allowing them to be resolved together via dependency injection.</para>
    /// <para>Example usage:</para>
    /// <code language="csharp">
    /// var services = new ServiceCollection();
    /// services.AddConverters();
    /// </code>
    /// </remarks>
    /// <param name="services">The service collection to register converters in.</param>
    /// <returns>The same service collection instance, enabling method chaining.</returns>
    public static IServiceCollection AddConverters(this IServiceCollection services)
    {
        // All converters share the IObjectConverter service type, so resolving
        // IEnumerable<IObjectConverter> returns them in this registration order. A single resolve
        // returns only the last one registered.
        services.AddSingleton<IObjectConverter, AssetInstanceConverter>();
        services.AddSingleton<IObjectConverter, ZalsavexDeletedObjectConverter>();
        services.AddSingleton<IObjectConverter, FileConverter>();
        services.AddSingleton<IObjectConverter, RhinoAssetConverter>();
        services.AddSingleton<IObjectConverter, RhinoAssetInstanceConverter>();
        services.AddSingleton<IObjectConverter, RhinoBlockConverter>();
        services.AddSingleton<IObjectConverter, RhinoObjectConverter>();
        services.AddSingleton<IObjectConverter, RhinoPictureFrameConverter>();
        services.AddSingleton<IObjectConverter, RhinoPictureFrameInstanceConverter>();
        return services;
    }
}
