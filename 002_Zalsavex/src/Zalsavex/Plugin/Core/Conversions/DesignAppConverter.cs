using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using Zalsavex.Plugin.Core.Conversions.Interfaces;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace Zalsavex.Plugin.Core.Conversions;

/// <summary>
/// As a set of converters, handles the conversion of pending objects to the Almetia format.
/// </summary>
public class DesignAppConverter : IConverter
{
  private readonly ILogger logger;
  private readonly IEnumerable<IObjectConverter> converters;

  public DesignAppConverter(IEnumerable<IObjectConverter> converters, ILogger logger = default)
  {
    this.converters = converters;
    this.logger = logger ?? NullLogger.Instance;
  }

  /// <summary>
  /// Converts pending conversion into Almetia format by the first converter that can handle it.
  /// </summary>
  public IConversionResult ToAlmetia(IPendingConversion pendingConversion, CancellationToken cancellationToken)
  {
    // Cancellation is checked only before conversion starts. A converter that is already running
    // is not interrupted.
    cancellationToken.ThrowIfCancellationRequested();
    pendingConversion.ThrowIfNull(nameof(pendingConversion));
    var converter = GetConverter(pendingConversion);
    return converter.Convert(pendingConversion);
  }

  /// <summary>
  /// Converters are tried in enumeration order, and the first one whose CanConvert returns true
  /// wins. If none matches, First throws InvalidOperationException. That exception is logged as
  /// critical and rethrown unchanged.
  /// </summary>
  private IObjectConverter GetConverter(IPendingConversion pendingConversion)
  {
    try
    {
      var converter = converters.First(c => c.CanConvert(pendingConversion));
      return converter;
    }
    catch (System.Exception exception)
    {
      logger.LogCritical(exception, "Failed to get suitable converter for {TypeName} {Id}", pendingConversion.InternalTypeName, pendingConversion.InternalId);
      throw;
    }
  }
}
