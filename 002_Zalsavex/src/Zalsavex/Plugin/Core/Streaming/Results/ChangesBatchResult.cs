using Almetia.Core.Model;
using System.Collections.Generic;

namespace Zalsavex.Plugin.Core.Streaming.Results
{
    /// <summary>
    /// Batch of change results that will be sent at once.
    /// </summary>
    public class ChangesBatchResult
    {
        /// <summary>
        /// Almetia SDK data that we use to create Board's change request.
        /// </summary>
        public IEnumerable<Change> Changes { get; }

        public ChangesBatchResult(IEnumerable<Change> changes)
        {
            // A null change sequence is rejected. An empty one is allowed.
            changes.ThrowIfNull(nameof(changes));

            Changes = changes;
        }
    }
}
