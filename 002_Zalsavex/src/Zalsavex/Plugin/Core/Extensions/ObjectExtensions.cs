/*
 * Reads a property by name at run time by compiling an expression-tree getter for the owner's
 * actual runtime type, on every call with no caching. A null owner, an empty name, a missing
 * property, a type not assignable to TProperty or any thrown exception yield default(TProperty)
 * instead of an error.
 */
using System;
using System.Linq.Expressions;
using Microsoft.Extensions.Logging;

namespace Zalsavex.Plugin.Core.Extensions
{
    public static class ObjectExtensions
    {
        public static TProperty GetPropertyValue<TProperty>(this object owner, string name)
        {
            if (owner == null || string.IsNullOrEmpty(name))
                return default;

            try
            {
                var ownerType = owner.GetType();
                var param = Expression.Parameter(typeof(object), "owner");
                var cast = Expression.Convert(param, ownerType);
                var getter = Expression.Property(cast, name);
                var call = Expression.Lambda<Func<object, TProperty>>(getter, param);
                var func = call.Compile();
                return func.Invoke(owner);
            }
            catch
            {
                return default(TProperty);
            }
        }
    }
}
