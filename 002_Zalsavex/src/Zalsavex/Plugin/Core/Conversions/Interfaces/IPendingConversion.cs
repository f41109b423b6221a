using Almetia.Core.Model;
using System.Collections.Generic;

namespace Zalsavex.Plugin.Core.Conversions.Interfaces
{
    ///<summary>
    /// Represents an object that contains required information to convert between DA objects to AlmetiaObjects
    ///</summary>
    public interface IPendingConversion
    {
        /// <summary>
        /// Represents the order number that is used to create a chronology of the changes on
        /// assets and sets.
        /// Can also define the path on disk of our rhino or revit objects.
        /// Set to null if this pending conversion cannot contribute anything to the order numbers
        /// of its parent.
        /// </summary>
        List<int> OrderNumber { get; set; }

        /// <summary>
        /// Internal ID of object in DA. Used as unique Guid alternative, since we cannot assume
        /// an object (ex, element in revit) will always have a Guid.
        /// </summary>
        string InternalId { get; }

        /// <summary>
        /// String representation of the original DA object type.
        /// </summary>
        string InternalTypeName { get; }

        /// <summary>
        /// Internal representation of conversion change state at a point in time.
        /// </summary>
        ChangeType ChangeType { get; }

        /// <summary>
        /// IPendingConversion that has an instance level error that prevents it's conversion process
        /// from being able to continue.
        /// </summary>
        bool CannotContinue { get; }

        /// <summary>
        /// Boolean to check if IPendingConversion represents a design app object.
        /// </summary>
        bool IsDesignAppObject { get; }

        /// <summary>
        /// Boolean to check if IPendingConversion represents a clear asset object.
        /// </summary>
        bool IsAssetClearConversion { get; }
    }
}
