/*
 * Builds the fixed set of handlers the scanner tries against each directory. Each handler gets its
 * own typed logger from the shared factory.
 */
using Microsoft.Extensions.Logging;

using Zalsavex.Plugin.Installer.Common.Install.Interfaces;

using System.Collections.ObjectModel;

namespace Zalsavex.Plugin.Installer.Common.Install.AppSpecificHandlers
{
    public class AppHandlerList
    {
        public Collection<IAppHandler> Handlers { get; private set; }

        public AppHandlerList(ILoggerFactory loggerFactory)
        {
            // The scanner tries every handler, in this order, for every directory and does not
            // stop at the first match.
            Handlers = new Collection<IAppHandler>
            {
                new PluginManagerAppHandler(loggerFactory.CreateLogger<PluginManagerAppHandler>()),
                new RevitAppHandler(loggerFactory.CreateLogger<RevitAppHandler>()),
                new RhinoAppHandler(loggerFactory.CreateLogger<RhinoAppHandler>())
            };
        }
    }
}
