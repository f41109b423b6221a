using System;

namespace Zalsavex.Plugin.Core.Events
{
    /// <summary>
    /// Event data wrapping a single value of type T.
    /// </summary>
    public class EventArgs<T> : EventArgs
    {
        public T Value { get; private set; }

        /// <summary>
        /// Null values are accepted and stored as they are.
        /// </summary>
        public EventArgs(T value)
        {
            Value = value;
        }

        /// <summary>
        /// Performs a conveniency cast from <see cref="T"/> to <see cref="EventArgs{T}"/>
        /// This allows any EventArgs{T} consumer to pass in a value directly, and it gets wrapped up in an EventArgs{T} instance automatically.
        /// </summary>
        /// <param name="value"> The value to wrap up in an instance of EventArgs{T}</param>
        public static implicit operator EventArgs<T>(T value) => new EventArgs<T>(value);

        /// <summary>
        /// Performs a conveniency cast from <see cref="EventArgs{T}"/> to <see cref="T"/>
        /// This allows you to pass an EventArgs{T} instance to any consumer expecting the wrapped T value type, and the wrapped value will be passed in automatically.
        /// </summary>
        /// <param name="value"> The EventArgs{T} value to pass the wrapped instance of.</param>
        public static explicit operator T(EventArgs<T> value)
        {
            // Casting a null wrapper throws rather than returning default(T).
            value.ThrowIfNull(nameof(value));

            return value.Value;
        }
    }
}
