/*
 * Reads a named property from any object by building and compiling an expression tree for the
 * object's runtime type, returning default when the owner is null, the name is empty, or any step
 * fails.
 */
using System.Linq.Expressions;

namespace Zalsavex.Plugin.Core.Extensions;

public static class ObjectExtensions
{
    public static TProperty? GetPropertyValue<TProperty>(this object owner, string name)
    {
        if (owner is null || string.IsNullOrEmpty(name))
        {
            return default;
        }

        try
        {
            Type targetType = owner.GetType();

            ParameterExpression param = Expression.Parameter(typeof(object), "owner");

            UnaryExpression cast = Expression.Convert(param, targetType);

            MemberExpression property = Expression.Property(cast, name);

            // The lambda is compiled anew on every call; nothing is cached.
            Func<object, TProperty?> invoker = Expression.Lambda<Func<object, TProperty?>>(property, param)
                .Compile();

            return invoker(owner);
        }
        catch
        {
            return default;
        }
    }
}
