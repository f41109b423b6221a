using Zalsavex.Plugin.Core.Conversions.Interfaces;
using Zalsavex.Plugin.Core.Models.Domain;

namespace Zalsavex.Plugin.Core.Conversions.Pending;

/// <summary>
/// Base class for pending conversions that contains common conversion parameters.
/// </summary>
public abstract class PendingConversionBase : IPendingConversion
{
    public List<int> OrderNumber { get; set; } = [];

    public string InternalId { get; }

    public string InternalTypeName { get; }

    public abstract bool IsDesignAppObject { get; }

    public DomainChangeType ChangeType { get; }

    public bool CannotContinue { get; protected set; }

    public Dictionary<string, string>? Properties { get; set; }

    public virtual bool IsAssetClearConversion { get; }

    protected PendingConversionBase(string internalId, string internalTypeName, DomainChangeType changeType)
    {
        // Only Create, Modify and Delete are accepted; any other enum value, including an
        // undefined cast, throws.
        if (changeType is not (DomainChangeType.Create or DomainChangeType.Modify or DomainChangeType.Delete))
            throw new ArgumentException($"Change type is not supported.", nameof(changeType));

        // The id and type name are not checked for null; they are used in log messages and
        // converter matching.
        InternalId = internalId;
        InternalTypeName = internalTypeName;
        ChangeType = changeType;
    }
}
