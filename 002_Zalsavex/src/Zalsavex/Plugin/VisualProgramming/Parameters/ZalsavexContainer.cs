/*
 * Abstract base for objects that carry a name, shared by boards and assets; each subclass decides
 * where Name is read from.
 */
using Zalsavex.Plugin.VisualProgramming.Interfaces;

namespace Zalsavex.Plugin.VisualProgramming.Parameters
{
    public abstract class ZalsavexContainer : ZalsavexObjectWithId
    {
        public abstract string Name { get; }

        protected ZalsavexContainer(
            IZalsavexKnownObjectWrapper wrapper,
            ZalsavexProject project)
            : base(wrapper, project)
        {
        }
    }
}
