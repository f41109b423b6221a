using System;
using ZalsavexRevitCategory = Zalsavex.Data.External.V1.RevitCategory;

namespace Zalsavex.Plugin.Core.Transport.V2.Converters
{
    /// <summary>
    /// Converts between domain and Zalsavex revit category types.
    /// </summary>
    /// <remarks>
    /// The <see cref="Zalsavex.Plugin.Core.Models.Domain.DomainRevitCategory"/> type and the Zalsavex
    /// <see cref="ZalsavexRevitCategory"/> proto enum are intentionally defined with matching integer
    /// values for all defined categories, making conversion a direct cast.
    /// </remarks>
    public static class DomainRevitCategoryToZalsavexMapper
    {
        /// <summary>
        /// Values with no matching proto member fall back to Unspecified instead of being cast to
        /// an undefined enum value.
        /// </summary>
        public static ZalsavexRevitCategory ToZalsavex(Models.Domain.DomainRevitCategory category)
        {
            if (!Enum.IsDefined(typeof(ZalsavexRevitCategory), (int)category))
                return ZalsavexRevitCategory.Unspecified;

            return (ZalsavexRevitCategory)category;
        }

        /// <summary>
        /// Values with no matching domain member fall back to Unspecified.
        /// </summary>
        public static Models.Domain.DomainRevitCategory ToDomain(ZalsavexRevitCategory category)
        {
            if (!Enum.IsDefined(typeof(Models.Domain.DomainRevitCategory), (int)category))
                return Models.Domain.DomainRevitCategory.Unspecified;

            return (Models.Domain.DomainRevitCategory)category;
        }
    }
}
