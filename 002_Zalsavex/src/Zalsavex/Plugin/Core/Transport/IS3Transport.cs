/*
 * Uploads a representation's bytes to a URI, with one set of fields describing the representation
 * and another set of form fields. The bytes arrive as a ReadOnlySequence, which may span several
 * segments, and the transport is disposable.
 */
using System;
using System.Buffers;

using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace Zalsavex.Plugin.Core.Transport
{
    public interface IS3Transport : IDisposable
    {
        Task UploadRepresentation(
            string uri,
            IEnumerable<KeyValuePair<string, string>> representationFields,
            IEnumerable<KeyValuePair<string, string>> formFields,
            ReadOnlySequence<byte> bytes,
            CancellationToken cancellationToken);
    }
}
