/*
 * Describes an asset made by a generating service, which is identified by an int. It holds the
 * JSON input properties, the list of input objects, an optional source object and changeset id,
 * the JSON output, and an optional height and width.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;


namespace Almetia.Core.Model
{
    public interface IGeneratedAsset : IPropertyBlobRepresentableObject, IAlmetiaObject, IKnownAlmetiaObject, IReferable
    {
        int GeneratingService { get; set; }
        JsonDocument GeneratingInputProperties { get; set; }
        Guid? SourceReferenceObject { get; set; }
        List<GeneratingInputObject> GeneratingInputObjects { get; set; }
        JsonDocument GeneratedOutputProperties { get; set; }
        Guid? GeneratingChangesetId { get; set; }

        double? Height { get; set; }
        double? Width { get; set; }
    }
}
