using Zalsavex.Plugin.Core;
using Zalsavex.Plugin.Core.Conversions.Interfaces;
using Zalsavex.Plugin.Core.Exceptions;
using Zalsavex.Plugin.Core.Models.Geometry;
using Zalsavex.Plugin.Core.Progress;
using Zalsavex.Plugin.Core.Streaming;
using Zalsavex.Plugin.Rhino.Conversions.Pending;
using Zalsavex.Plugin.Rhino.Conversions;
using Zalsavex.Plugin.VisualProgramming;
using Zalsavex.Plugin.VisualProgramming.Parameters;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace Zalsavex.Plugin.Grasshopper
{
    /// <summary>
    /// Defines the <see cref="Utilities" />.
    /// </summary>
    internal static class Utilities
    {
        /// <summary>
        /// Creates a <see cref="DefaultStreamTask"/> containing the pending conversions assuming it was derived from the project param.
        /// </summary>
        /// <param name="pendingConversions">A collection of pending conversions.</param>
        /// <param name="project">The Zalsavex project.</param>
        /// <param name="token">The cancellation token.</param>
        /// <returns>A <see cref="DefaultStreamTask"/>.</returns>
        internal static DefaultStreamTask CreateStreamTaskFromPendingConversions(IEnumerable<IPendingConversion> pendingConversions, ZalsavexProject project, CancellationToken token)
        {
            // Every Rhino conversion gets the default options, overwriting any options it already
            // had; other conversion types are left untouched.
            pendingConversions.OfType<RhinoConversionBase>().ToList().ForEach(pendingConversion => pendingConversion.ConversionOptions = RhinoConversionOptions.Default);

            // Plugin.Instance is null until PriorityLoad finishes, so this must only run after the
            // plugin has loaded.
            return new DefaultStreamTask(
                project.ToDomainProject(),
                Guid.NewGuid(),
                ConversionType.General,
                pendingConversions,
                Plugin.Instance.Converter,
                Plugin.Instance.StreamProgressReporter,
                Plugin.Instance.Transport,
                Plugin.Instance.S3Transport,
                Plugin.Instance.CoreOptions,
                Plugin.LoggerFactory.GetLogger(typeof(DefaultStreamTask)),
                token);
        }
    }
}
