/*
 * Uploads representation bytes to a URI, together with representation fields and form fields, with
 * cancellation. The bytes are given as a ReadOnlySequence, which may span several segments.
 */
using System.Buffers;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace Zalsavex.Plugin.Core.Transport;

public interface IS3Transport
{
    Task UploadRepresentation(
        string uri,
        IEnumerable<KeyValuePair<string, string>> representationFields,
        IEnumerable<KeyValuePair<string, string>> formFields,
        ReadOnlySequence<byte> bytes,
        CancellationToken cancellationToken
    );
}
