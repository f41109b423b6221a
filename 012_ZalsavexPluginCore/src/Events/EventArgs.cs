/*
 * Event arguments that carry a single typed value, with an implicit conversion from the value and
 * an explicit conversion back to it.
 */
using System;

namespace Zalsavex.Plugin.Core.Events
{
    public class EventArgs<T> : EventArgs
    {
        public T Value { get; private set; }
        public EventArgs(T value)
        {
            this.Value = value;
        }

        public static implicit operator EventArgs<T>(T value)
        {
            return new EventArgs<T>(value);
        }

        public static explicit operator T(EventArgs<T> value)
        {
            // The explicit conversion checks for a null wrapper before reading Value.
            value.ThrowIfNull(nameof(value));
            return value.Value;
        }
    }
}
