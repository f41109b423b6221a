using System;

namespace Zalsavex.Plugin.Core.Messaging
{
    /// <summary>
    /// A message that gets sent when a local sheet set gets deleted.
    /// </summary>
    public class SheetSetAssetDeletedMessage
    {
        /// <summary>
        /// Name and Id of the deleted sheet set for receivers to match and report.
        /// </summary>
        public string Name { get; }

        public Guid Id { get; }

        public SheetSetAssetDeletedMessage(string name, Guid id)
        {
            Name = name;
            Id = id;
        }
    }
}
