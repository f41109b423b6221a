using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using Zalsavex.Plugin.Core.Conversions.Interfaces;

namespace Zalsavex.Plugin.Core.Conversions;

/// <summary>
/// Provides conversions of rhino objects into design app domain objects.
/// </summary>
public class DesignAppConverter : IConverter
{
    private readonly ILogger logger;
    private readonly IEnumerable<IObjectConverter> converters;

    /// <summary>
    /// Initializes a new instance of the <see cref="DesignAppConverter"/> class.
    /// </summary>
    /// <param name="converters">The converters to use.</param>
    /// <param name="logger">A logger.</param>
    public DesignAppConverter(IEnumerable<IObjectConverter> converters, ILogger<DesignAppConverter>? logger = null)
    {
        this.converters = converters;
        this.logger = logger ?? NullLogger<DesignAppConverter>.Instance;
    }

    /// <summary>
    /// Turns the pending conversion into an Asset Model Representation.
    /// </summary>
    public IConversionResult ToAlmetia(IPendingConversion pendingConversion, CancellationToken cancellationToken)
    {
        // Cancellation is checked once before conversion starts; the chosen converter is not
        // handed the token.
        cancellationToken.ThrowIfCancellationRequested();
        ThrowIfNull(pendingConversion);

        logger.LogTrace("Conversion starting for {TypeName} {Id}.", pendingConversion.InternalTypeName, pendingConversion.InternalId);
        return GetConverter(pendingConversion).Convert(pendingConversion);
    }

    private IObjectConverter GetConverter(IPendingConversion pendingConversion)
    {
        try
        {
            // Converters are tried in enumeration order and the first whose CanConvert returns
            // true wins, so register more specific converters ahead of general ones.
            return converters.First(c => c.CanConvert(pendingConversion));
        }
        catch (Exception ex)
        {
            // First throws InvalidOperationException when no converter matches; it is logged here
            // with the item's type and id and then rethrown unchanged.
            logger.LogCritical(ex, "Failed to get suitable converter for {TypeName} {Id}", pendingConversion.InternalTypeName, pendingConversion.InternalId);
            throw;
        }
    }
}
