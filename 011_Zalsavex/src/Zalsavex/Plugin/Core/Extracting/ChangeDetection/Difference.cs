/*
 * Collects items into created, modified and deleted lists; Empty is true only when all three lists
 * hold no entries.
 */
using System.Collections.Generic;

namespace Zalsavex.Plugin.Core.Extracting.ChangeDetection
{
    public sealed class Difference<T>
    {
        public bool Empty => Created.Count == 0 && Modified.Count == 0 && Deleted.Count == 0;

        public List<T> Created { get; } = new List<T>();

        public List<T> Modified { get; } = new List<T>();

        public List<T> Deleted { get; } = new List<T>();
    }
}
