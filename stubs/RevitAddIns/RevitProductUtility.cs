// Stand-in for the product listing of Autodesk's RevitAddInUtility.dll (Autodesk.RevitAddIns), which
// is not served. Only what the installer calls: GetAllInstalledRevitProducts with each product's
// Product and Version. An installed Revit version is one whose add-ins folder exists, i.e.
// <ApplicationData or CommonApplicationData>/Autodesk/Revit/Addins/<year>, which each Revit version
// (or the Revit stand-in) creates when it is installed.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Autodesk.RevitAddIns;

public enum ProductType
{
    Revit,
}

/// <summary>A Revit release; its text is "Revit" followed by the year, e.g. "Revit2024".</summary>
public readonly struct RevitVersion
{
    private readonly int year;

    public RevitVersion(int year)
    {
        this.year = year;
    }

    public override string ToString() => "Revit" + year;
}

public sealed class RevitProduct
{
    internal RevitProduct(ProductType product, RevitVersion version)
    {
        Product = product;
        Version = version;
    }

    public ProductType Product { get; }

    public RevitVersion Version { get; }
}

public static class RevitProductUtility
{
    public static List<RevitProduct> GetAllInstalledRevitProducts()
    {
        var roots = new[] { Environment.SpecialFolder.ApplicationData, Environment.SpecialFolder.CommonApplicationData }
            .Select(folder => Path.Combine(Environment.GetFolderPath(folder), "Autodesk", "Revit", "Addins"))
            .Where(Directory.Exists);

        return roots
            .SelectMany(Directory.GetDirectories)
            .Select(Path.GetFileName)
            .Where(name => name!.Length == 4 && name.All(char.IsAsciiDigit))
            .Select(int.Parse)
            .Distinct()
            .OrderBy(year => year)
            .Select(year => new RevitProduct(ProductType.Revit, new RevitVersion(year)))
            .ToList();
    }
}
