/*
 * Orders priorities by an unsigned number where a smaller number means more urgent: High is 0 and
 * Low is 2, so High < Low is true.
 */
using System;

namespace Zalsavex.Plugin.Core.SyncStatus
{
    public class SyncStatusPriority : IComparable<SyncStatusPriority>
    {
        public static readonly SyncStatusPriority High = new(0);
        public static readonly SyncStatusPriority Medium = new(1);
        public static readonly SyncStatusPriority Low = new(2);

        private readonly uint value;

        public SyncStatusPriority(uint priority)
        {
            value = priority;
        }

        /// <summary>
        /// A null other passes null to uint.CompareTo, which returns 1, so any priority sorts after
        /// null.
        /// </summary>
        public int CompareTo(SyncStatusPriority? other) => value.CompareTo(other?.value);

        /// <summary>
        /// Equality is by number, so new SyncStatusPriority(0) equals High and counts as high
        /// priority in the aggregator.
        /// </summary>
        public override bool Equals(object? obj) => obj is SyncStatusPriority priority && value == priority.value;

        public override int GetHashCode() => value.GetHashCode();

        public override string? ToString() => value.ToString();

        /// <summary>
        /// These operators read both operands' values directly, so neither operand may be null.
        /// </summary>
        public static bool operator <(SyncStatusPriority a, SyncStatusPriority b) => a.value < b.value;

        public static bool operator >(SyncStatusPriority a, SyncStatusPriority b) => a.value > b.value;

        public static bool operator <=(SyncStatusPriority a, SyncStatusPriority b)
        => a.value <= b.value;

        public static bool operator >=(SyncStatusPriority a, SyncStatusPriority b) => a.value >= b.value;

        public static bool operator ==(SyncStatusPriority a, SyncStatusPriority b) => a.value == b.value;

        public static bool operator !=(SyncStatusPriority a, SyncStatusPriority b) => a.value != b.value;
    }
}
