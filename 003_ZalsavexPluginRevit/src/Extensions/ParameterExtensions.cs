/*
 * Parameter helpers write boxed or copied values into Revit parameters, read a parameter's display
 * unit, and build a string key for it. SetValue and CopyFrom choose the typed SetValue<T> overload
 * from the value's runtime type or from the StorageType, return its success flag, and fall back to
 * false for anything unmatched. TypeToStorageType gives the storage kind a CLR type corresponds
 * to.
 */
namespace Zalsavex.Plugin.Revit.Extensions
{
    using System;
    using Core;
    using Autodesk.Revit.DB;
    using Autodesk.Revit.UI;

    public static partial class ParameterExtensions
    {
        /// <summary>
        /// A null value clears the parameter and then reaches the default branch, so it returns
        /// false. DateTime is written as text via DateTime.ToString(), which formats with the
        /// current culture.
        /// </summary>
        public static bool SetValue(this Parameter parameter, object value)
        {
            parameter.ThrowIfNull();

            if (value == null)
                parameter.ClearValue();

            bool result;

            switch (value)
            {
                case bool b:
                    result = SetValue<bool>(parameter, b);
                    break;
                case int i:
                    result = SetValue<int>(parameter, i);
                    break;
                case double d:
                    result = SetValue<double>(parameter, d);
                    break;
                case ElementId eid:
                    result = SetValue<ElementId>(parameter, eid);
                    break;
                case string s:
                    result = SetValue<string>(parameter, s);
                    break;
                case DateTime dt:
                    result = SetValue<string>(parameter, dt.ToString());
                    break;
                default:
                    result = false;
                    break;
            }

            return result;
        }

        public static bool CopyFrom(this Parameter target, Parameter source)
        {
            target.ThrowIfNull();
            source.ThrowIfNull();

            // Copying needs matching storage types and a writable target; otherwise nothing is
            // written and false is returned. StorageType.None also ends in false.
            bool result = target.StorageType == source.StorageType && !target.IsReadOnly;

            if (result)
            {
                switch (source.StorageType)
                {
                    case StorageType.Double:
                        result = SetValue<double>(target, source.AsDouble());
                        break;
                    case StorageType.ElementId:
                        result = SetValue<ElementId>(target, source.AsElementId());
                        break;
                    case StorageType.Integer:
                        result = SetValue<int>(target, source.AsInteger());
                        break;
                    case StorageType.String:
                        result = SetValue<string>(target, source.AsString());
                        break;
                    default:
                        result = false;
                        break;
                }
            }

            return result;
        }

        /// <summary>
        /// Looks up the document-level format options for the parameter's data type and returns
        /// their unit id.
        /// </summary>
        public static ForgeTypeId GetUnitType(this Parameter parameter, Document document)
        {
            parameter.ThrowIfNull();
            document.ThrowIfNull();

            return document.GetUnits()
                .GetFormatOptions(parameter.Definition.GetDataType()).GetUnitTypeId();
        }

        /// <summary>
        /// The key format is aod:revit/{type id}/{group label}/{definition name}, where the group
        /// part is the display label from LabelUtils.
        /// </summary>
        public static string GetUniqueName(this Parameter parameter)
        {
            parameter.ThrowIfNull();

            return $"aod:revit/{parameter.GetTypeId().TypeId}/{LabelUtils.GetLabelForGroup(parameter.Definition.GetGroupTypeId())}/{parameter.Definition.Name}";
        }

        /// <summary>
        /// bool maps to Integer storage, since Revit stores yes/no values as integers, and enums
        /// map to String. Any other type yields StorageType.None.
        /// </summary>
        private static StorageType TypeToStorageType(Type type)
        {
            if (type == typeof(int) || type == typeof(bool))
                return StorageType.Integer;

            if (type == typeof(double))
                return StorageType.Double;

            if (type == typeof(string) || type.IsEnum)
                return StorageType.String;

            if (type == typeof(ElementId))
                return StorageType.ElementId;

            return StorageType.None;
        }
    }
}
