// Stand-in for Grasshopper (stubs/Grasshopper): the built-in parameters behind GH_InputParamManager's Add*Parameter
// calls.
using System;
using Grasshopper.Kernel.Types;

namespace Grasshopper.Kernel.Parameters
{
    public sealed class Param_String : GH_Param<GH_String>
    {
        public Param_String(string name, string nickname, string description, GH_ParamAccess access)
            : base(name, nickname, description, "Params", "Primitive", access)
        {
        }

        public override Guid ComponentGuid { get; } = new("5f0b1a0e-7c8e-4e3b-9b1e-3a8d2c6f4e01");
    }

    public sealed class Param_Boolean : GH_Param<GH_Boolean>
    {
        public Param_Boolean(string name, string nickname, string description, GH_ParamAccess access)
            : base(name, nickname, description, "Params", "Primitive", access)
        {
        }

        public override Guid ComponentGuid { get; } = new("5f0b1a0e-7c8e-4e3b-9b1e-3a8d2c6f4e02");
    }
}

namespace Grasshopper.Kernel.Parameters
{
    public sealed class Param_Transform : GH_Param<GH_Transform>
    {
        public Param_Transform(string name, string nickname, string description, GH_ParamAccess access)
            : base(name, nickname, description, "Params", "Primitive", access)
        {
        }

        public override Guid ComponentGuid { get; } = new("5f0b1a0e-7c8e-4e3b-9b1e-3a8d2c6f4e03");
    }
}
