/*
 * Immutable name-and-Guid pair that is set once in the constructor and passed as a command
 * parameter.
 */
using System;

namespace Zalsavex.Plugin.UI.Commands
{
    public class ChangeAssetCommandParameter
    {
        public string Name { get; }

        public Guid Id { get; }

        public ChangeAssetCommandParameter(string name, Guid id)
        {
            Name = name;
            Id = id;
        }
    }
}
