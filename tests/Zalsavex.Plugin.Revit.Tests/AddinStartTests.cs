using System.Reflection;
using System.Xml.Linq;
using Autodesk.Revit.UI;
using Xunit;

namespace Zalsavex.Plugin.Revit.Tests;

[Collection(nameof(RevitAddinHost))]
public class AddinStartTests(RevitAddinHost host)
{
    /// <summary>
    /// The add-in loaded from its manifest as RevitHost loads it: PluginApplication.OnStartup can't be compiled without
    /// WPF (it takes WPF's dispatcher of the main thread), so its start throws before any of its lines run.
    /// </summary>
    [Fact]
    public void AddinStartFailsWithoutWpf()
    {
        var addIn = XDocument.Load(Path.Combine(AppContext.BaseDirectory, "ZalsavexRevit.addin")).Root!.Element("AddIn")!;
        var assembly = Assembly.LoadFrom(Path.Combine(AppContext.BaseDirectory, addIn.Element("Assembly")!.Value));
        var application = (IExternalApplication)Activator.CreateInstance(assembly.GetType(addIn.Element("FullClassName")!.Value, true)!)!;

        var failure = Assert.Throws<FileNotFoundException>(() => host.OnMainThread(() => application.OnStartup(host.Session.UIControlledApplication)));
        Assert.StartsWith("WindowsBase,", failure.FileName);
    }
}
