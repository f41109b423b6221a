/*
 * Sends a pending conversion to the first injected IObjectConverter whose CanConvert accepts it
 * and returns that converter's result. Because the first match wins, the order of the injected
 * sequence decides which converter runs when several could accept the same item. Without a logger,
 * a NullLogger is used, so calls to it do nothing.
 */
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using Zalsavex.Plugin.Core.Conversions.Interfaces;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace Zalsavex.Plugin.Core.Conversions
{
    public class DesignAppConverter : IConverter
    {
        private readonly ILogger logger;
        private readonly IEnumerable<IObjectConverter> converters;

        public DesignAppConverter(
            IEnumerable<IObjectConverter> converters,
            ILogger<DesignAppConverter>? logger = null)
        {
            this.converters = converters;
            this.logger = logger ?? NullLogger<DesignAppConverter>.Instance;
        }

        public IConversionResult ToAlmetia(IPendingConversion pendingConversion, CancellationToken cancellationToken)
        {
            // Cancellation is checked only once, before a converter is chosen; the token is not
            // handed to Convert.
            cancellationToken.ThrowIfCancellationRequested();
            pendingConversion.ThrowIfNull(nameof(pendingConversion));
            logger.LogTrace("Conversion starting for {TypeName} {Id}.", pendingConversion.InternalTypeName, pendingConversion.InternalId);

            var converter = GetConverter(pendingConversion);
            return converter.Convert(pendingConversion);
        }

        private IObjectConverter GetConverter(IPendingConversion pendingConversion)
        {
            try
            {
                // First throws when no converter matches. The catch also sees exceptions thrown by
                // CanConvert, logs them as critical and rethrows them with the original stack.
                return converters.First(c => c.CanConvert(pendingConversion));
            }
            catch (Exception e)
            {
                logger.LogCritical(e, "Failed to get suitable converter for {TypeName} {Id}", pendingConversion.InternalTypeName, pendingConversion.InternalId);
                throw;
            }
        }

    }
}
