/*
 * Maps a changeset between the domain and Almetia shapes, copying its ids and user as they are and
 * sending each contained change through ChangeConverter. Changes that convert to null are dropped
 * in both directions, so the result may hold fewer changes than the input.
 */
using System.Collections.Generic;
using System.Linq;
using DomainChangeset = Zalsavex.Plugin.Core.Models.Domain.DomainChangeset;
using AlmetiaChangeset = Almetia.Core.Model.Changeset;

namespace Zalsavex.Plugin.Core.Transport.Converters;

public static class ChangesetConverter
{
    public static DomainChangeset ToDomain(AlmetiaChangeset almetiaChangeset)
    {
        if (almetiaChangeset == null) return null;

        // A null Changes list becomes an empty list, never null, so callers can iterate without
        // checks; ChangeByUser is assigned directly, without going through UserConverter.
        var domainChangeset = new DomainChangeset
        {
            ChangesetId = almetiaChangeset.ChangesetId,
            Changes = almetiaChangeset.Changes?
                          .Select(c => ChangeConverter.ToDomain(c))
                          .Where(c => c != null)
                          .ToList()
                      ?? new List<Models.Domain.DomainChange>(),
            ParentChangesetId = almetiaChangeset.ParentChangesetId,
            ProjectId = almetiaChangeset.ProjectId,
            BoardId = almetiaChangeset.BoardId,
            ChangeByUser = almetiaChangeset.ChangeByUser
        };

        return domainChangeset;
    }

    public static AlmetiaChangeset ToAlmetia(DomainChangeset domainChangeset)
    {
        if (domainChangeset == null)
        {
            return null;
        }

        // ChangeConverter already turns a null input into an empty sequence and drops null
        // results; ToList runs the lazy query once so Changes holds a fixed list.
        var mappedChanges = ChangeConverter
            .ToAlmetia(domainChangeset.Changes)
            .ToList();

        return new AlmetiaChangeset
        {
            ChangesetId = domainChangeset.ChangesetId,
            Changes = mappedChanges,
            ParentChangesetId = domainChangeset.ParentChangesetId,
            ProjectId = domainChangeset.ProjectId,
            BoardId = domainChangeset.BoardId,
            ChangeByUser = domainChangeset.ChangeByUser
        };
    }
}
