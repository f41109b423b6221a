/*
 * Translates a changeset between the Almetia model and the domain model in either direction. Ids,
 * project, board and author are copied as they are, and each contained change goes through
 * ChangeConverter. A change that ChangeConverter turns into null is dropped, so the converted list
 * can be shorter than the input.
 */
using System.Collections.Generic;
using System.Linq;
using Zalsavex.Plugin.Core.Models.Domain;

namespace Zalsavex.Plugin.Core.Transport.Converters;

/// <summary>
/// Converters between domain model and Almetia model for Changeset
/// </summary>
public static class ChangesetConverter
{
    /// <summary>
    /// Converts an AlmetiaChangeset to a DomainChangeset
    /// </summary>
    public static DomainChangeset? ToDomain(Almetia.Core.Model.Changeset? almetiaChangeset)
    {
        if (almetiaChangeset == null)
            return null;

        // A null Almetia Changes list becomes an empty list, so the domain changeset always has a
        // non-null list. ChangeByUser is assigned directly in both directions, not passed through
        // UserConverter.
        return new DomainChangeset
        {
            ChangesetId = almetiaChangeset.ChangesetId,
            Changes = almetiaChangeset.Changes?.Select(c => ChangeConverter.ToDomain(c)).Where(c => c != null).Cast<DomainChange>().ToList() ?? new List<DomainChange>(),
            ParentChangesetId = almetiaChangeset.ParentChangesetId,
            ProjectId = almetiaChangeset.ProjectId,
            BoardId = almetiaChangeset.BoardId,
            ChangeByUser = almetiaChangeset.ChangeByUser
        };
    }

    /// <summary>
    /// Converts a DomainChangeset to an AlmetiaChangeset
    /// </summary>
    public static Almetia.Core.Model.Changeset? ToAlmetia(DomainChangeset? domainChangeset)
    {
        if (domainChangeset == null)
            return null;

        // ToList runs the lazy per-change conversion here, so an exception from one change
        // surfaces inside this call. A null domain Changes list gives an empty list.
        var almetiaChanges = ChangeConverter.ToAlmetia(domainChangeset.Changes).ToList();

        return new Almetia.Core.Model.Changeset
        {
            ChangesetId = domainChangeset.ChangesetId,
            Changes = almetiaChanges,
            ParentChangesetId = domainChangeset.ParentChangesetId,
            ProjectId = domainChangeset.ProjectId,
            BoardId = domainChangeset.BoardId,
            ChangeByUser = domainChangeset.ChangeByUser
        };
    }
}
