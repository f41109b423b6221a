using System.Reflection;
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace Zalsavex.Plugin.Revit.Integration;

/// <summary>
/// The running Revit session as the add-in's code reaches it from anywhere: the UI application, the application,
/// the active UI document and document. Set up once, when Revit starts the add-in (<see cref="External.ExternalApplicationBase"/>).
/// </summary>
public static class RevitContext
{
    private static UIApplication? uiApplication;

    /// <summary>Null until Revit starts the add-in, and in headless runs that have no Revit UI.</summary>
    public static UIApplication UiApplication => uiApplication!;

    public static Application Application => uiApplication?.Application!;

    public static UIDocument? ActiveUiDocument => uiApplication?.ActiveUIDocument;

    public static Document? ActiveDocument => ActiveUiDocument?.Document;

    /// <summary>
    /// Takes the UI application that Revit keeps inside the application handed to OnStartup: Revit's API gives it
    /// to commands and events only, so it is read from the object's field of that type.
    /// </summary>
    internal static void Initialize(UIControlledApplication application)
    {
        var field = typeof(UIControlledApplication)
            .GetFields(BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public)
            .First(f => f.FieldType == typeof(UIApplication));
        uiApplication = (UIApplication)field.GetValue(application)!;
    }

    internal static void Initialize(UIApplication application)
    {
        uiApplication = application;
    }
}
