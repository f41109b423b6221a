using Almetia.Core.Model;
using System.Collections.Generic;

namespace Zalsavex.Plugin.Core.Conversions.Interfaces
{
    /// <summary>
    /// Output of converting one pending conversion, carrying the mapped objects, artifacts and
    /// ordering.
    /// </summary>
    public interface IConversionResult
    {
        /// <summary>
        /// Sequential number assigned to identify changeset.
        /// </summary>
        List<int> OrderNumber { get; }

        /// <summary>
        /// Mapped Almetia objects.
        /// </summary>
        Collections.AlmetiaObjects AlmetiaObjects { get; }

        /// <summary>
        /// Boolean to check if ConversionResult represents a design app object.
        /// </summary>
        bool IsDesignAppObject { get; }

        /// <summary>
        /// Mapped Almetia artifacts.
        /// </summary>
        List<Artifact> Artifacts { get; }

        /// <summary>
        /// Boolean to check if ConversionResult represents a clear asset conversion.
        /// </summary>
        bool IsAssetClearConversion { get; }
        /// <summary>
        /// Internal representation of conversion change state at a point in time.
        /// </summary>
        ChangeType ChangeType { get; }
    }
}
