using System.Linq.Expressions;

namespace Zalsavex.Plugin.Core.Extensions;

/// <summary>
/// Provides extension methods for <see cref="object"/>.
/// </summary>
public static class ObjectExtensions
{
  /// <summary>
  /// Gets the value of a property with a specific name from an object.
  /// </summary>
  /// <typeparam name="TProperty">The type of the property.</typeparam>
  /// <param name="owner">The object with the property.</param>
  /// <param name="name">The name of the property.</param>
  /// <returns>The property value if it exists, otherwise the default value of <typeparamref name="TProperty"/>.</returns>
  public static TProperty? GetPropertyValue<TProperty>(
    this object? owner,
    string name)
  {
    // A null owner or an empty name returns default without reflection.
    if (owner is null || string.IsNullOrEmpty(name))
    {
      return default;
    }

    try
    {
      var ownerType = owner.GetType();

      var ownerParam = Expression.Parameter(typeof(object), "owner");

      var propAccess = Expression.Property(
        Expression.Convert(ownerParam, ownerType),
        name);

      // A new expression is compiled on every call. Any failure is swallowed, including a missing
      // property, a type mismatch, or the getter throwing, and gives default.
      var result = Expression.Lambda<Func<object, TProperty?>>(
        propAccess,
        ownerParam).Compile().Invoke(owner);

      return result;
    }
    catch
    {
      return default;
    }
  }
}
