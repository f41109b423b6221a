using System;
using System.Collections.Generic;
using System.Linq;
using Zalsavex.Plugin.Core.Models.Domain;

namespace Zalsavex.Plugin.Core.Transport.Converters;

/// <summary>
/// Converters between domain model and Almetia model for Change operations
/// </summary>
public static class ChangeConverter
{
    /// <summary>
    /// Converts an AlmetiaChange to a DomainChange
    /// </summary>
    /// <param name="almetiaChange">The Almetia change to convert</param>
    /// <returns>Converted domain change, or null if conversion fails</returns>
    public static DomainChange? ToDomain(Almetia.Core.Model.Change? almetiaChange)
    {
        if (almetiaChange == null)
            return null;

        return new DomainChange
        {
            Object = ObjectConverter.ToDomain(almetiaChange.AlmetiaObject),
            ChangeType = ToDomain(almetiaChange.ChangeType)
        };
    }
    /// <summary>
    /// Converts a DomainChange to an Almetia change
    /// </summary>
    /// <param name="domainChange">The domain change to convert</param>
    /// <returns>Converted Almetia change, or null if conversion fails</returns>
    public static Almetia.Core.Model.Change? ToAlmetia(DomainChange? domainChange)
    {
        if (domainChange == null)
            return null;

        // Check if this is a comment deletion - if so, create deleted object instead of full comment
        if (domainChange.ChangeType == DomainChangeType.Delete &&
            domainChange.Object is DomainComment comment &&
            comment.ObjectId != Guid.Empty)
        {
            // Deleting a saved comment sends only a deleted-object marker with its id and parent,
            // not the full comment body. A missing parent becomes Guid.Empty. The 5u is the
            // deleted-object type value written for comments here.
            return new Almetia.Core.Model.Change
            {
                AlmetiaObject = new Almetia.Core.Model.AlmetiaDeletedObject
                {
                    ObjectId = comment.ObjectId,
                    ParentObjectId = comment.ParentObjectId ?? Guid.Empty,
                    DeletedAlmetiaObjectType = 5u
                },
                ChangeType = ToAlmetia(domainChange.ChangeType)
            };
        }

        // A null from the object converter drops the whole change, and the collection overload
        // below filters such nulls out.
        var almetiaObject = ObjectConverter.ToAlmetia(domainChange.Object);
        if (almetiaObject == null)
            return null;

        return new Almetia.Core.Model.Change
        {
            AlmetiaObject = almetiaObject,
            ChangeType = ToAlmetia(domainChange.ChangeType)
        };
    }

    /// <summary>
    /// Converts an Almetia ChangeType to a DomainChangeType
    /// </summary>
    /// <param name="almetiaChangeType">The Almetia change type to convert</param>
    /// <returns>Converted domain change type</returns>
    public static DomainChangeType ToDomain(Almetia.Core.Model.ChangeType almetiaChangeType)
    {
        // Plain numeric cast: both enums must keep identical underlying values, or change types
        // are silently remapped in both directions.
        return (DomainChangeType)almetiaChangeType;
    }

    /// <summary>
    /// Converts a DomainChangeType to an Almetia ChangeType
    /// </summary>
    /// <param name="domainChangeType">The domain change type to convert</param>
    /// <returns>Converted Almetia change type</returns>
    public static Almetia.Core.Model.ChangeType ToAlmetia(DomainChangeType domainChangeType)
    {
        return (Almetia.Core.Model.ChangeType)domainChangeType;
    }

    /// <summary>
    /// Converts a collection of AlmetiaChanges to DomainChanges
    /// </summary>
    public static IEnumerable<DomainChange> ToDomain(IEnumerable<Almetia.Core.Model.Change>? almetiaChanges)
    {
        // Null input gives an empty sequence; null conversions are filtered out, so the result can
        // be shorter than the input. Evaluation is lazy.
        return almetiaChanges?.Select(c => ToDomain(c))?.Where(c => c != null)?.Cast<DomainChange>() ?? Enumerable.Empty<DomainChange>();
    }

    /// <summary>
    /// Converts a collection of DomainChanges to AlmetiaChanges
    /// </summary>
    public static IEnumerable<Almetia.Core.Model.Change> ToAlmetia(IEnumerable<DomainChange>? domainChanges)
    {
        // As above: changes whose object fails to convert are dropped without error.
        return domainChanges?.Select(c => ToAlmetia(c))?.Where(c => c != null)?.Cast<Almetia.Core.Model.Change>() ?? Enumerable.Empty<Almetia.Core.Model.Change>();
    }
}
