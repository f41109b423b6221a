/*
 * Registers the plugin's object converters with the dependency-injection container, so that the
 * container shares one singleton of each and callers can resolve them together as
 * IObjectConverter.
 */
namespace Zalsavex.Plugin.Rhino.Conversions
{
    using Microsoft.Extensions.DependencyInjection;
    using Zalsavex.Plugin.Core.Conversions.Converters;
    using Zalsavex.Plugin.Core.Conversions.Interfaces;
    using Zalsavex.Plugin.Rhino.Conversions.Converters;

    /// <summary>
    /// Conversion services extensions.
    /// </summary>
    public static class ConversionServices
    {
        /// <summary>
        /// Add converters.
        /// </summary>
        /// <param name="services">Service collection.</param>
        public static IServiceCollection AddConverters(this IServiceCollection services)
        {
            // Each call adds another IObjectConverter registration rather than replacing the
            // previous one. Resolving IEnumerable<IObjectConverter> therefore yields all of them
            // in this order, while resolving a single IObjectConverter yields only the last.
            _ = services
                .AddSingleton<IObjectConverter, AssetInstanceConverter>()
                .AddSingleton<IObjectConverter, ZalsavexDeletedObjectConverter>()
                .AddSingleton<IObjectConverter, FileConverter>()
                .AddSingleton<IObjectConverter, RhinoAssetConverter>()
                .AddSingleton<IObjectConverter, RhinoAssetInstanceConverter>()
                .AddSingleton<IObjectConverter, RhinoBlockConverter>()
                .AddSingleton<IObjectConverter, RhinoObjectConverter>()
                .AddSingleton<IObjectConverter, RhinoPictureFrameConverter>()
                .AddSingleton<IObjectConverter, RhinoPictureFrameInstanceConverter>();

            return services;
        }
    }
}
