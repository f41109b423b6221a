using System;
using System.Collections.Generic;
using System.Linq;
using DomainChange = Zalsavex.Plugin.Core.Models.Domain.DomainChange;
using DomainChangeType = Zalsavex.Plugin.Core.Models.Domain.DomainChangeType;
using DomainComment = Zalsavex.Plugin.Core.Models.Domain.DomainComment;
using AlmetiaChange = Almetia.Core.Model.Change;
using AlmetiaChangeType = Almetia.Core.Model.ChangeType;
using AlmetiaDeletedObject = Almetia.Core.Model.AlmetiaDeletedObject;

namespace Zalsavex.Plugin.Core.Transport.Converters;

/// <summary>
/// Maps single changes and change lists. Changes that convert to null are removed from lists rather
/// than passed on.
/// </summary>
public static class ChangeConverter
{
    public static DomainChange ToDomain(AlmetiaChange almetiaChange)
    {
        return almetiaChange == null
            ? null
            : new DomainChange
              {
                  Object = ObjectConverter.ToDomain(almetiaChange.AlmetiaObject),
                  ChangeType = ToDomain(almetiaChange.ChangeType)
              };
    }

    public static AlmetiaChange ToAlmetia(DomainChange domainChange)
    {
        if (domainChange == null) return null;

        // A deleted comment with a known ObjectId is sent as a tombstone carrying its ids.
        if (domainChange.ChangeType == DomainChangeType.Delete &&
            domainChange.Object is DomainComment dc &&
            dc.ObjectId != Guid.Empty)
        {
            // The parent id lets the server place the tombstone. A comment with no parent sends
            // Guid.Empty.
            return new AlmetiaChange
            {
                AlmetiaObject = new AlmetiaDeletedObject
                {
                    ObjectId = dc.ObjectId,
                    ParentObjectId = dc.ParentObjectId ?? Guid.Empty,
                    DeletedAlmetiaObjectType = 5
                },
                ChangeType = ToAlmetia(domainChange.ChangeType)
            };
        }

        var almetiaObject = ObjectConverter.ToAlmetia(domainChange.Object);
        // An object that ObjectConverter cannot map drops the whole change. List callers then
        // filter it out.
        if (almetiaObject == null) return null;

        return new AlmetiaChange
        {
            AlmetiaObject = almetiaObject,
            ChangeType = ToAlmetia(domainChange.ChangeType)
        };
    }

    public static DomainChangeType ToDomain(AlmetiaChangeType almetiaChangeType)
    {
        // This is a plain numeric cast, so both enums must keep the same numeric values for each
        // member. A value with no matching member passes through unchanged and is not rejected.
        return (DomainChangeType)almetiaChangeType;
    }

    public static AlmetiaChangeType ToAlmetia(DomainChangeType domainChangeType)
    {
        return (AlmetiaChangeType)domainChangeType;
    }

    /// <summary>
    /// Converts a list of Almetia changes to domain changes.
    /// </summary>
    /// <param name="almetiaChanges">The list of Almetia changes to convert.</param>
    /// <returns>A converted list of domain changes.</returns>
    public static IEnumerable<DomainChange> ToDomain(IEnumerable<AlmetiaChange> almetiaChanges)
    {
        // Null changes are filtered out, and so are changes whose conversion returns null. A null
        // list gives an empty sequence.
        return almetiaChanges?.Select(c => ToDomain(c))
            .Where(c => c != null) ?? Enumerable.Empty<DomainChange>();
    }

    /// <summary>
    /// Converts a list of domain changes to Almetia changes.
    /// </summary>
    /// <param name="domainChanges">The list of domain changes to convert.</param>
    /// <returns>A converted list of Almetia changes.</returns>
    public static IEnumerable<AlmetiaChange> ToAlmetia(IEnumerable<DomainChange> domainChanges)
    {
        // Dropped changes vanish silently, so the result can be shorter than the input.
        return domainChanges?.Select(c => ToAlmetia(c))
            .Where(c => c != null) ?? Enumerable.Empty<AlmetiaChange>();
    }
}
