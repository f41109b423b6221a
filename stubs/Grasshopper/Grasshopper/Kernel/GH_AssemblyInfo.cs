// Stand-in for Grasshopper (stubs/Grasshopper): what a plug-in assembly tells about itself, and the hook that runs
// before its components are loaded.
using System;

namespace Grasshopper.Kernel
{
    public abstract class GH_AssemblyInfo
    {
        public virtual string Name => GetType().Assembly.GetName().Name ?? string.Empty;

        public virtual string Description => string.Empty;

        public virtual Guid Id => Guid.Empty;

        public virtual string AuthorName => string.Empty;

        public virtual string AuthorContact => string.Empty;
    }

    public abstract class GH_AssemblyPriority
    {
        public abstract GH_LoadingInstruction PriorityLoad();
    }
}
