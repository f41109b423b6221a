using System;
using System.Buffers;
using System.Collections.Generic;
using Almetia.UserManagement.Common.Model;


namespace Almetia.Core.Model
{
    /// <summary>
    /// Interface that describes the some of the fields common to a representation
    /// </summary>
    public interface IRepresentation
    {   
        Guid? RepresentationId { get; set; }
        Uri Uri { get; set; }
        string MimeType { get; set; }
        string SignedUri { get; set; }
        Dictionary<string,string> Tags { get; set; }
        User CreatedByUser { get; set; }
        DateTime? CreatedTimestamp { get; set; }
        /// <summary>
        /// Nullable, and a present sequence can still be empty or span several segments. Use
        /// HasByteData and ToDataBytes rather than reading the first segment.
        /// </summary>
        ReadOnlySequence<byte>? Data { get; set; }

        /// <summary>
        /// Get the data from Data property as a byte array
        /// </summary>
        /// <returns>Returns the byte array of data</returns>
        byte[] ToDataBytes();

        /// <summary>
        /// Verify if the Data property has binary data
        /// </summary>
        /// <returns>If true the representation has binary data otherwise false</returns>
        bool HasByteData();
    }
}
