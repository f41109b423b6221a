/*
 * An ordered priority value in which a smaller number means a higher priority. Equality, hashing,
 * comparison and the relational operators all work on the wrapped uint, so two separately created
 * instances with the same number are equal.
 */
using System;

namespace Zalsavex.Plugin.Core.UI.SyncStatus
{
    public class SyncStatusPriority : IComparable<SyncStatusPriority>
    {
        private readonly uint value;

        /// <summary>
        /// High is 0, so High &lt; Low is true and sorting by CompareTo in ascending order puts
        /// High first.
        /// </summary>
        public static readonly SyncStatusPriority High = new SyncStatusPriority(0);
        public static readonly SyncStatusPriority Medium = new SyncStatusPriority(1);
        public static readonly SyncStatusPriority Low = new SyncStatusPriority(2);

        public SyncStatusPriority(uint priority)
        {
            value = priority;
        }

        public int CompareTo(SyncStatusPriority other)
        {
            // A null argument throws NullReferenceException rather than sorting first.
            return value.CompareTo(other.value);
        }

        public override bool Equals(object obj)
        {
            var other = obj as SyncStatusPriority;
            // Returns false for null or for a non-priority object.
            return !ReferenceEquals(other, null) &&
                   value == other.value;
        }

        public override int GetHashCode()
        {
            // Hashes the same uint that Equals compares, so equal priorities hash alike.
            return value.GetHashCode();
        }

        public override string ToString()
        {
            return value.ToString();
        }
        public static bool operator <(SyncStatusPriority a, SyncStatusPriority b)
        {
            return a.value < b.value;
        }

        public static bool operator >(SyncStatusPriority a, SyncStatusPriority b)
        {
            return a.value > b.value;
        }

        public static bool operator <=(SyncStatusPriority a, SyncStatusPriority b)
        {
            return a.value <= b.value;
        }

        public static bool operator >=(SyncStatusPriority a, SyncStatusPriority b)
        {
            return a.value >= b.value;
        }

        public static bool operator ==(SyncStatusPriority a, SyncStatusPriority b)
        {
            // Both operands are dereferenced, so comparing with null, as in p == null, throws
            // NullReferenceException. Use ReferenceEquals for null checks.
            return a.value == b.value;
        }

        public static bool operator !=(SyncStatusPriority a, SyncStatusPriority b)
        {
            return a.value != b.value;
        }
    }
}
