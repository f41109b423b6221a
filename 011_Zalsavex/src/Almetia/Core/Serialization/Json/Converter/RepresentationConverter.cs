/*
 * Converts representations between REST create requests, the JSON model and the core model, with
 * binary data carried as a Base64 string on the JSON side.
 */
using System;
using System.Collections.Generic;
using Almetia.Core.Model;
using Almetia.Core.Serialization.Json.Model;

namespace Almetia.Core.Serialization.Json.Converter;

public class RepresentationConverter
{
    /// <summary>
    /// Each entry in the request's Data is converted by the single-request overload below, and the
    /// result is a fresh list in request order.
    /// </summary>
    public static IEnumerable<IRepresentation> Convert(
        Serialization.Json.REST.RepresentationCreateRequest representationRequest)
    {
        var coreList = new List<IRepresentation>();
        foreach (var representation in representationRequest.Data)
            coreList.Add(Convert(representation));
        return coreList;
    }

    /// <summary>
    /// Only mime type and tags are taken from a create request; id, timestamp and data are left
    /// unset.
    /// </summary>
    public static IRepresentation Convert(REST.RepresentationRequest representation)
    {
        var core = new Core.Model.Representation()
        {
            MimeType = representation.MimeType,
            Tags = representation.Tags
        };

        return core;
    }
    
    public static IRepresentation Convert(Serialization.Json.Model.Representation representation)
    {
        var coreModelRepresentation = new Core.Model.Representation()
        {
            RepresentationId = representation.RepresentationId,
            MimeType = representation.MimeType,
            CreatedTimestamp = representation.CreatedTimestamp,
            Tags = representation.Tags
        };

        // A null or empty Base64 string leaves Data unset. A malformed string makes
        // FromBase64String throw FormatException.
        if (!string.IsNullOrEmpty(representation.Base64Data))
        {
            var dataBytes = System.Convert.FromBase64String(representation.Base64Data);
            coreModelRepresentation.Data = new System.Buffers.ReadOnlySequence<byte>(dataBytes);
        }

        return coreModelRepresentation;
    }

    /// <summary>
    /// A null array gives null rather than an empty list.
    /// </summary>
    public static List<Json.Model.Representation> Convert(IRepresentation[] representations)
    {
        if (representations == null)
            return null;
        
        var jsonModelReps = new List<Json.Model.Representation>();
        foreach (var representation in representations)
            jsonModelReps.Add(Convert(representation));

        return jsonModelReps;
    }

    public static Serialization.Json.Model.Representation Convert(IRepresentation representation)
    {
        var dataBytes = representation.ToDataBytes();

        // An empty byte result yields a null Base64Data instead of an empty string, which matches
        // the decoder above, since it skips null and empty alike.
        var base64Data = dataBytes.Length == 0 ? null : System.Convert.ToBase64String(dataBytes);

        // Author and CreatedBy both take the creating user's display name, and both are null when
        // the user object is null.
        var jsonModelRepresentation = new Serialization.Json.Model.Representation
        {
            RepresentationId = representation.RepresentationId,
            MimeType = representation.MimeType,
            Tags = representation.Tags,
            Author = representation.CreatedByUser?.DisplayName,
            CreatedBy = representation.CreatedByUser?.DisplayName,
            CreatedTimestamp = representation.CreatedTimestamp,
            SignedUri = representation.SignedUri,
            Base64Data = base64Data
        };

        return jsonModelRepresentation;
    }
}
