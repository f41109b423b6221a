/*
 * Immutable payload for one published changeset: a count, the conversion type, the status and an
 * optional changeset id that stays null unless the caller supplies one.
 */
using System;

namespace Zalsavex.Plugin.Core.Progress
{
    public class ChangesetPublishedEventArgs : EventArgs
    {
        /// <summary>
        /// ReportChangesetPublished fills Count with its index argument.
        /// </summary>
        public int Count { get; }
        public ConversionType ConversionType { get; }
        public ConversionStatus ConversionStatus { get; }
        public Guid? ChangesetId { get; }

        public ChangesetPublishedEventArgs(
            int count,
            ConversionType conversionType,
            ConversionStatus conversionStatus,
            Guid? changesetId = null)
        {
            Count = count;
            ConversionType = conversionType;
            ConversionStatus = conversionStatus;
            ChangesetId = changesetId;
        }
    }
}
