using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace Zalsavex.Plugin.Revit.Integration.External;

/// <summary>
/// Base of the add-in's commands: keeps Revit's command data, runs the parameterless <see cref="Execute()"/> and hands
/// its <see cref="Result"/> and <see cref="ErrorMessage"/> back to Revit.
/// </summary>
public abstract class ExternalCommandBase : IExternalCommand
{
    public ExternalCommandData ExternalCommandData { get; private set; } = null!;

    public string? ErrorMessage { get; set; }

    public Result Result { get; set; } = Result.Succeeded;

    public abstract void Execute();

    Result IExternalCommand.Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
    {
        ExternalCommandData = commandData;
        RevitContext.Initialize(commandData.Application);
        Execute();
        if (ErrorMessage != null)
        {
            message = ErrorMessage;
        }

        return Result;
    }
}
