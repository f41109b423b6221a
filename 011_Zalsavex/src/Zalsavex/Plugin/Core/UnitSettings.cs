using Zalsavex.Plugin.Core.Extensions;
using Zalsavex.Plugin.Core.Models.Domain;

namespace Zalsavex.Plugin.Core;

/// <summary>
/// The length units of a host document (<see cref="SourceUnit"/>) and of the data sent to the server
/// (<see cref="TargetUnit"/>), with the scale factors between them.
/// </summary>
public class UnitSettings
{
    public UnitSettings(DomainUnit sourceUnit, DomainUnit targetUnit)
        : this(sourceUnit, targetUnit, sourceUnit.GetScaleFactor(DomainUnit.Meter))
    {
    }

    /// <param name="sourceUnitToMeters">Metres per document unit, for document units that <see cref="DomainUnit"/> does not scale.</param>
    public UnitSettings(DomainUnit sourceUnit, DomainUnit targetUnit, double sourceUnitToMeters)
    {
        SourceUnit = sourceUnit;
        TargetUnit = targetUnit;
        ToAlmetiaScale = sourceUnitToMeters * DomainUnit.Meter.GetScaleFactor(targetUnit);
    }

    public DomainUnit SourceUnit { get; }

    public DomainUnit TargetUnit { get; }

    /// <summary>Multiplies a document length into the target unit.</summary>
    public double ToAlmetiaScale { get; }

    /// <summary>Multiplies a target-unit length back into document units.</summary>
    public double ToDocumentScale => 1.0 / ToAlmetiaScale;
}
