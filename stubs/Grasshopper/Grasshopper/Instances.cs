// Stand-in for Grasshopper (stubs/Grasshopper): the application-wide singletons the plug-ins reach.
using Grasshopper.Kernel;

namespace Grasshopper
{
    public static class Instances
    {
        public static GH_ComponentServer ComponentServer { get; } = new GH_ComponentServer();
    }
}
