/*
 * Wraps one value as event data. The implicit conversion lets a raw T stand in for EventArgs<T>,
 * and the explicit one unwraps it, throwing on null.
 */
using System;

namespace Zalsavex.Plugin.Core.Events;

public class EventArgs<T> : EventArgs
{
    public T Value { get; private set; }

    public EventArgs(T value)
    {
        Value = value;
    }

    public static implicit operator EventArgs<T>(T value)
    {
        return new EventArgs<T>(value);
    }

    public static explicit operator T(EventArgs<T> value)
    {
        ValidationExtensions.ThrowIfNull(value, nameof(value));
            
        return value.Value;
    }    
}
