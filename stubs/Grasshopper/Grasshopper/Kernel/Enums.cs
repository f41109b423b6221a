// Stand-in for Grasshopper (stubs/Grasshopper): the kernel enums the components use.
using System;

namespace Grasshopper.Kernel
{
    public enum GH_ParamAccess
    {
        item = 0,
        list = 1,
    }

    [Flags]
    public enum GH_Exposure
    {
        hidden = -1,
        primary = 2,
        secondary = 4,
        tertiary = 8,
    }

    public enum GH_RuntimeMessageLevel
    {
        Warning = 10,
        Error = 20,
    }

    public enum GH_LoadingInstruction
    {
        Proceed = 0,
    }
}
