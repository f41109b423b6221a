using Autodesk.Revit.UI;

namespace Zalsavex.Plugin.Revit.Integration.External;

/// <summary>Base of the handlers that Revit runs on its main thread when their external event is raised.</summary>
public abstract class ExternalEventHandlerBase : IExternalEventHandler
{
    public abstract void Execute(UIApplication uiApplication);

    public virtual string GetName() => GetType().Name;
}
