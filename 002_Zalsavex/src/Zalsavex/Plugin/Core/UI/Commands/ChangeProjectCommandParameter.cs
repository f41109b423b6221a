namespace Zalsavex.Plugin.Core.UI.Commands
{
    public class ChangeProjectCommandParameter
    {
        public string Name { get; }

        public long Id { get; }

        /// <summary>
        /// Name and long Id of the project to switch to.
        /// </summary>
        public ChangeProjectCommandParameter(string name, long id)
        {
            Name = name;
            Id = id;
        }
    }
}
