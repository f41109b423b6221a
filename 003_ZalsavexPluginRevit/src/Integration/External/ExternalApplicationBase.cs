using Autodesk.Revit.UI;

namespace Zalsavex.Plugin.Revit.Integration.External;

/// <summary>
/// Base of the add-in's application: Revit calls <see cref="IExternalApplication"/>, which keeps the application,
/// sets up <see cref="RevitContext"/> and runs the parameterless <see cref="OnStartup()"/> and <see cref="OnShutdown()"/>.
/// </summary>
public abstract class ExternalApplicationBase : IExternalApplication
{
    public UIControlledApplication Application { get; private set; } = null!;

    /// <summary>What Revit is told about the start; <see cref="Result.Succeeded"/> unless the add-in sets otherwise.</summary>
    public Result Result { get; set; } = Result.Succeeded;

    public abstract void OnStartup();

    public virtual void OnShutdown()
    {
    }

    Result IExternalApplication.OnStartup(UIControlledApplication application)
    {
        Application = application;
        RevitContext.Initialize(application);
        OnStartup();
        return Result;
    }

    Result IExternalApplication.OnShutdown(UIControlledApplication application)
    {
        Application = application;
        OnShutdown();
        return Result.Succeeded;
    }
}
