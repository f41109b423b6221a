using Zalsavex.Plugin.Core.Models.Domain;

namespace Zalsavex.Plugin.Core.Transport.Converters;

/// <summary>
/// Converters between domain model and Almetia model for Board
/// </summary>
public static class BoardConverter
{
    /// <summary>
    /// Converts an Almetia.Core.Model.Board to a DomainBoard
    /// </summary>
    public static DomainBoard? ToDomain(Almetia.Core.Model.Board? almetiaBoard)
    {
        if (almetiaBoard == null)
            return null;

        // The creating user is converted only when present, so a board without one keeps a null
        // user instead of a converted empty one.
        return new DomainBoard
        {
            ObjectId = almetiaBoard.ObjectId,
            Name = almetiaBoard.Name,
            CreatedByUser = almetiaBoard.CreatedByUser != null ? UserConverter.ToDomain(almetiaBoard.CreatedByUser) : null,
            CreatedTimestamp = almetiaBoard.CreatedTimestamp,
            ModifiedTimestamp = almetiaBoard.ModifiedTimestamp,
        };
    }

    /// <summary>
    /// Converts a DomainBoard to an Almetia.Core.Model.Board
    /// </summary>
    public static Almetia.Core.Model.Board? ToAlmetia(DomainBoard? domainBoard)
    {
        if (domainBoard == null)
            return null;

        // Same field set as the Almetia-to-domain direction, so a board survives a round trip with
        // id, name, creator and both timestamps intact.
        return new Almetia.Core.Model.Board
        {
            ObjectId = domainBoard.ObjectId,
            Name = domainBoard.Name,
            CreatedByUser = domainBoard.CreatedByUser != null ? UserConverter.ToAlmetia(domainBoard.CreatedByUser) : null,
            CreatedTimestamp = domainBoard.CreatedTimestamp,
            ModifiedTimestamp = domainBoard.ModifiedTimestamp
        };
    }
}
