using Almetia.Core.Serialization.Json.Model;
using System;
using System.Collections.Generic;

namespace Almetia.Core.Serialization.Json.REST
{
    public sealed class RepresentationCreateRequest
    {
        public RepresentationRequest[]? Data { get; set; }
    }

    public sealed class RepresentationRequest
    {
        public string? MimeType { get; set; }
        public Dictionary<string, string>? Tags { get; set; }
    }

    /// <summary>
    /// Representations created in bulk plus the presigned POST data used to upload their content.
    /// </summary>
    public sealed class RepresentationBulkCreateResponse
    {
        /// <summary>
        /// Contains the representations requested
        /// </summary>
        public IEnumerable<Representation>? Representations { get; set; }

        /// <summary>
        /// Represents a dictionary consisting of the Representation guid as the key and the corresponding Presigned Post data form fields as the values 
        /// </summary>
        /// <remarks> If the environment allocating mode is set to not external, this value can be null </remarks>
        public Dictionary<Guid, Dictionary<string, string>>? RepresentationPostFields { get; set; }

        /// <summary>
        /// The Presigned Post data.
        /// </summary>
        public PresignedPostResponse? PresignedPost { get; set; }
    }

    public sealed class PresignedPostResponse
    {
        /// <summary>
        /// The target URI of the location of where the post request is supposed to be redirected.
        /// </summary>
        public Uri? Uri { get; set; }

        /// <summary>
        /// The formfields that need to be send with the POST request.
        /// </summary>
        public IDictionary<string, string>? DataFormFields { get; set; }
    }

    public sealed class BulkSceneStateRequest
    {
        /// <summary>
        /// Defaults to an empty array so a body without AssetIds never yields null.
        /// </summary>
        public Guid[] AssetIds { get; set; } = [];
    }
}
