/*
 * Immutable name-and-Guid pair that is set once in the constructor and passed as a command
 * parameter.
 */
using System;

namespace Zalsavex.Plugin.Core.UI.Commands
{
    public class ChangeProjectBoardCommandParameter
    {
        public string Name { get; }

        public Guid Id { get; }

        public ChangeProjectBoardCommandParameter(string name, Guid id)
        {
            Name = name;
            Id = id;
        }
    }
}
