using System.Collections.Generic;
using Zalsavex.Plugin.Core.Models.Domain;

namespace Zalsavex.Plugin.Core.Conversions.Interfaces;

/// <summary>
/// A change waiting to be turned into domain objects, identified by the host app's internal id and
/// type name.
/// </summary>
public interface IPendingConversion
{
    /// <summary>
    /// Converters must set a number to this field.
    /// This field is to control the de/serialization order of the prepared pending conversions before the processing.
    /// List needed here to record the order number for potential second pass conversions.
    /// </summary>
    public List<int> OrderNumber { get; set; }
   

    public string InternalId { get; }

    public string InternalTypeName { get; }

    DomainChangeType ChangeType { get; }

    /// <summary>
    /// Converters can set this flag to true if the conversion cannot be completed so that pending conversion can be deferred to resolve data.
    /// </summary>
    bool CannotContinue { get; }

    bool IsDesignAppObject { get; }

    bool IsAssetClearConversion { get; }
}

/// <summary>
/// Carries conversions that a first pass produced for a later pass.
/// </summary>
public interface IPendingConversionResult
{
    public IEnumerable<IPendingConversion> PendingConversions { get; }
}
