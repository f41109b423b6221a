using Autodesk.Revit.DB;

namespace Zalsavex.Plugin.Revit.Extensions
{
    /// <summary>
    /// Extension methods for ElementId.
    /// </summary>
    internal static class ElementIdExtensions
    {
        /// <summary>
        /// Convert ElementId to long.
        /// This is safe to use versus Revit 2024 IntegerValue , which throws a precision exception when the value exceeds int.MaxValue.
        /// </summary>
        /// <param name="elementId"></param>
        public static long ToLong(this ElementId elementId)
        {
            Core.ValidationExtensions.ThrowIfNull(elementId, nameof(elementId));

            // Value is a 64-bit id, so ids above int.MaxValue come back intact.
            return elementId.Value;
        }

        /// <summary>
        /// Convert long to an ElementId.
        /// </summary>
        /// <param name="elementId"></param>
        public static ElementId ToElementId(this long elementId)
        {
            // Any long is accepted without a range or existence check; a value that names no
            // element still yields an ElementId.
            return new ElementId(elementId);
        }
    }
}
