using System;

namespace Zalsavex.Plugin.Core.Messaging
{
    /// <summary>
    /// A message that gets sent when a local board gets deleted.
    /// </summary>
    public class BoardDeletedMessage
    {
        /// <summary>
        /// Identifies the deleted board for receivers; Id is the key they should match on.
        /// </summary>
        public string Name { get; }

        public Guid Id { get; }

        public BoardDeletedMessage(string name, Guid id)
        {
            Name = name;
            Id = id;
        }
    }
}
