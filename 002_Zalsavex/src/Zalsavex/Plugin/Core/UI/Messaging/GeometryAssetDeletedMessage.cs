using System;

namespace Zalsavex.Plugin.Core.Messaging
{
    /// <summary>
    /// A message that gets sent when a local geometry gets deleted.
    /// </summary>
    public class GeometryAssetDeletedMessage
    {
        /// <summary>
        /// Name and Id of the deleted geometry for receivers to match and report.
        /// </summary>
        public string Name { get; }

        public Guid Id { get; }

        public GeometryAssetDeletedMessage(string name, Guid id)
        {
            Name = name;
            Id = id;
        }
    }
}
