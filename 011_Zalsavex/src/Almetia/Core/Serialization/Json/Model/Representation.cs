/*
 * One stored representation of an object, described by MIME type and tags, with both a SignedUri
 * and a Base64Data field for its content, each optional.
 */
using System;
using System.Collections.Generic;


namespace Almetia.Core.Serialization.Json.Model
{
    public sealed class Representation
    {
        public Guid? RepresentationId { get; set; }
        public string MimeType { get; set; }
        public Dictionary<string, string> Tags { get; set; }
        public string SignedUri { get; set; }
        public string Base64Data { get; set; }
        public string Author { get; set; }
        public string CreatedBy { get; set; }
        public DateTime? CreatedTimestamp { get; set; }
    }
}
