/*
 * Maps a board between the plugin's DomainBoard and Almetia's Board in both directions by copying
 * id, name and timestamps field by field.
 */
using DomainBoard = Zalsavex.Plugin.Core.Models.Domain.DomainBoard;
using AlmetiaBoard = Almetia.Core.Model.Board;

namespace Zalsavex.Plugin.Core.Transport.Converters;

public static class BoardConverter
{
    public static DomainBoard ToDomain(AlmetiaBoard almetiaBoard)
    {
        // A null board gives null, and the creating user is passed to UserConverter only when
        // present, so a board without a creator keeps a null CreatedByUser.
        return almetiaBoard == null ? null : new DomainBoard
        {
            ObjectId = almetiaBoard.ObjectId,
            Name = almetiaBoard.Name,
            CreatedByUser = almetiaBoard.CreatedByUser != null ? UserConverter.ToDomain(almetiaBoard.CreatedByUser) : null,
            CreatedTimestamp = almetiaBoard.CreatedTimestamp,
            ModifiedTimestamp = almetiaBoard.ModifiedTimestamp
        };
    }

    public static AlmetiaBoard ToAlmetia(DomainBoard domainBoard)
    {
        return domainBoard == null
            ? null
            : new AlmetiaBoard
            {
                ObjectId = domainBoard.ObjectId,
                Name = domainBoard.Name,
                CreatedByUser = domainBoard.CreatedByUser != null
                    ? UserConverter.ToAlmetia(domainBoard.CreatedByUser)
                    : null,
                CreatedTimestamp = domainBoard.CreatedTimestamp,
                ModifiedTimestamp = domainBoard.ModifiedTimestamp
            };
    }
}
