/*
 * Pairs a streaming outcome status with the formatted text entities that describe it. The
 * constructor passes the message through ThrowIfNull before storing it.
 */
using System.Collections.Generic;
using Zalsavex.Plugin.Core.Text;

namespace Zalsavex.Plugin.Core.Progress
{
    public class StreamResult
    {
        public StreamResultStatus Status { get; }
        public IEnumerable<TextEntity> Message { get; }

        public StreamResult(StreamResultStatus status, IEnumerable<TextEntity> message)
        {
            Status = status;
            Message = message.ThrowIfNull();
        }
    }
}
