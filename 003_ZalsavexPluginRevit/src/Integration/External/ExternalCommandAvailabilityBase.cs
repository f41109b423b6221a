using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace Zalsavex.Plugin.Revit.Integration.External;

/// <summary>Base of the classes that tell Revit whether a ribbon command is enabled.</summary>
public abstract class ExternalCommandAvailabilityBase : IExternalCommandAvailability
{
    public abstract bool IsCommandAvailableImplementation(UIApplication applicationData, CategorySet selectedCategories);

    bool IExternalCommandAvailability.IsCommandAvailable(UIApplication applicationData, CategorySet selectedCategories) =>
        IsCommandAvailableImplementation(applicationData, selectedCategories);
}
