using System.Buffers;
using System.Drawing;
using Autodesk.Revit.DB;
using Xunit;
using Zalsavex.Plugin.Core;
using Zalsavex.Plugin.Core.Conversions;
using Zalsavex.Plugin.Core.Models;
using Zalsavex.Plugin.Core.Models.Domain;
using Zalsavex.Plugin.Revit.Conversions;
using Zalsavex.Plugin.Revit.Conversions.Pending;
using Zalsavex.Plugin.Revit.Conversions.Results;

namespace Zalsavex.Plugin.Revit.Tests;

[Collection(nameof(RevitAddinHost))]
public class SheetTests(RevitAddinHost host)
{
    /// <summary>
    /// A sheet of a sheet set as its publish converts it (the sheet set itself is collected into SheetAssets, which
    /// hold WPF sizes): the sheet's view exported at 150 DPI and read back as a PNG, and the sheet asset in metres.
    /// </summary>
    [Fact]
    public void SheetIsExportedAsAnImageAndConverted()
    {
        var document = host.Open("office.json");
        var conversion = new RevitViewConversion(new ElementId(200), DomainChangeType.Create,
            new RevitSheetConversionOptions(document, Guid.NewGuid(), Guid.NewGuid(), new UnitSettings(DomainUnit.Foot, DomainUnit.Meter), SheetResolution.DPI_150),
            Guid.NewGuid());

        var result = (ImageConversionResult)host.Get<DesignAppConverter>().ToAlmetia(conversion, CancellationToken.None);

        var sheet = Assert.IsType<DomainSheet>(Assert.Single(result.Objects));
        Assert.Equal("A101 - Ground Floor", sheet.Name);
        Assert.Equal(2.76 * 0.3048, sheet.Width!.Value, 6);
        Assert.Equal(1.95 * 0.3048, sheet.Height!.Value, 6);
        using var image = Image.FromStream(new MemoryStream(result.ImageBytes.ToArray()));
        // 2.76 ft by 1.95 ft at 150 dots per inch.
        Assert.Equal((4968, 3510), (image.Width, image.Height));
        Assert.Equal(new Size(image.Width, image.Height), result.Size);
    }
}
