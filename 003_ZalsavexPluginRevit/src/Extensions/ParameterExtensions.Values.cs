namespace Zalsavex.Plugin.Revit.Extensions
{
    using System;
    using Core;
    using Autodesk.Revit.DB;

    /// <summary>
    /// Typed value access of a parameter: bool is stored as an Integer (0/1), an enum as its name in a String,
    /// <see cref="ElementId"/> as an ElementId, int, double and string as themselves.
    /// </summary>
    public static partial class ParameterExtensions
    {
        /// <summary>
        /// Writes the value when its type fits the parameter's storage type. A null value clears the parameter.
        /// Returns false for a read-only parameter or a value of another storage type.
        /// </summary>
        public static bool SetValue<T>(this Parameter parameter, T? value)
        {
            parameter.ThrowIfNull();

            if (parameter.IsReadOnly)
                return false;

            if (value == null)
                return parameter.ClearValue();

            if (TypeToStorageType(value.GetType()) != parameter.StorageType)
                return false;

            return value switch
            {
                bool b => parameter.Set(b ? 1 : 0),
                int i => parameter.Set(i),
                double d => parameter.Set(d),
                string s => parameter.Set(s),
                Enum e => parameter.Set(e.ToString()),
                ElementId id => parameter.Set(id),
                _ => false,
            };
        }

        /// <summary>
        /// True when the parameter holds the value: null matches a parameter without value; doubles are compared
        /// with the add-in's tolerance.
        /// </summary>
        public static bool HasValue<T>(this Parameter parameter, T? value)
        {
            parameter.ThrowIfNull();

            if (value == null)
                return !parameter.HasValue;

            if (!parameter.HasValue || TypeToStorageType(value.GetType()) != parameter.StorageType)
                return false;

            return value switch
            {
                bool b => parameter.AsInteger() == (b ? 1 : 0),
                int i => parameter.AsInteger() == i,
                double d => parameter.AsDouble().IsEqualTo(d),
                string s => parameter.AsString() == s,
                Enum e => parameter.AsString() == e.ToString(),
                ElementId id => parameter.AsElementId() == id,
                _ => false,
            };
        }
    }
}
