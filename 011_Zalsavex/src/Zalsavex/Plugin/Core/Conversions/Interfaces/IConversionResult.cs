/*
 * Declares the result of a conversion, holding domain objects, artifacts and the change type, and
 * two converter contracts. IConverter converts with cancellation. IObjectConverter pairs a
 * CanConvert check with Convert.
 */
using System.Collections.Generic;
using Zalsavex.Plugin.Core.Collections;
using Zalsavex.Plugin.Core.Models.Domain;

namespace Zalsavex.Plugin.Core.Conversions.Interfaces;

public interface IConversionResult
{
    List<int> OrderNumber { get; }
    
    DomainObjects Objects { get; }
    
    bool IsDesignAppObject { get; }

    List<DomainArtifact> Artifacts { get; }

    bool IsAssetClearConversion { get; }

    /// <summary>
    /// Uses DomainChangeType, so the value is create, modify or delete.
    /// </summary>
    DomainChangeType ChangeType { get; }
}

public interface IConverter
{
    IConversionResult ToAlmetia(IPendingConversion pendingConversion, System.Threading.CancellationToken cancellationToken);
}

public interface IObjectConverter
{
    bool CanConvert(IPendingConversion pendingConversion);

    IConversionResult Convert(IPendingConversion pendingConversion);
}
