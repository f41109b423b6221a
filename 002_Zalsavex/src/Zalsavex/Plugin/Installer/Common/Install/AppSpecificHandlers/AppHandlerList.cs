using Microsoft.Extensions.Logging;
using Zalsavex.Plugin.Installer.Common.Install.Models;
using Zalsavex.Plugin.Installer.Common.Install.Interfaces;

namespace Zalsavex.Plugin.Installer.Common.Install.AppSpecificHandlers
{
  public class AppHandlerList
  {
    public System.Collections.ObjectModel.Collection<IAppHandler> Handlers { get; private set; }

    public AppHandlerList(ILoggerFactory loggerFactory)
    {
      // Add application handlers, each one handles the format needed to recognize and install plugins to a
      // directory associated with a given application.
      Handlers = new System.Collections.ObjectModel.
        Collection<IAppHandler>() {
          new PluginManagerAppHandler(loggerFactory.CreateLogger<PluginManagerAppHandler>()),
          new RevitAppHandler(loggerFactory.CreateLogger<RevitAppHandler>()),
          new RhinoAppHandler(loggerFactory.CreateLogger<RhinoAppHandler>()),
          new AutocadAppHandler(loggerFactory.CreateLogger<AutocadAppHandler>())
        };
    }
  }
}
