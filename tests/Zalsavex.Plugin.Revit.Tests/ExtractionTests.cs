using System.Collections.Immutable;
using Autodesk.Revit.DB;
using Xunit;
using Zalsavex.Plugin.Core;
using Zalsavex.Plugin.Core.Conversions;
using Zalsavex.Plugin.Core.Models.Domain;
using Zalsavex.Plugin.Core.Progress;
using Zalsavex.Plugin.Revit.Streaming;

namespace Zalsavex.Plugin.Revit.Tests;

[Collection(nameof(RevitAddinHost))]
public class ExtractionTests(RevitAddinHost host)
{
    [Fact]
    public async Task DocumentIsExtractedAndConvertedToDomainObjects()
    {
        var document = host.Session.OpenAndActivate(RevitAddinHost.DocumentPath("office.json")).Document;
        var view = (View3D)document.GetElement(new ElementId(30));

        var creation = await host.Get<GeometryPublishingService>().CreatePublishTask(
            document, null, 1, Guid.Empty, "Office", view, new UnitSettings(DomainUnit.Foot, DomainUnit.Meter),
            host.Get<StreamProgressReporter>(), ImmutableHashSet<ElementId>.Empty, CancellationToken.None);

        var converter = host.Get<DesignAppConverter>();
        var objects = creation.StreamTask.PendingConversions
            .Select(p => converter.ToAlmetia(p, CancellationToken.None))
            .SelectMany(r => r.Objects)
            .ToList();
        foreach (var o in objects) Console.WriteLine($"{o.GetType().Name} {o.ObjectId}");
        Assert.NotEmpty(objects);
    }
}
