// Stand-in for Grasshopper (stubs/Grasshopper): the built-in parameters behind GH_InputParamManager's Add*Parameter
// calls.
using System;
using System.Linq;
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

namespace Grasshopper.Kernel.Parameters
{
    /// <summary>Any geometry: a geometry item, or the text one of them reads (see GH_GeometricGoo).</summary>
    public sealed class Param_Geometry : GH_Param<IGH_GeometricGoo>
    {
        public Param_Geometry(string name, string nickname, string description, GH_ParamAccess access)
            : base(name, nickname, description, "Params", "Geometry", access)
        {
        }

        public override Guid ComponentGuid { get; } = new("5f0b1a0e-7c8e-4e3b-9b1e-3a8d2c6f4e04");

        /// <summary>
        /// Grasshopper's Param_Geometry takes curves, surfaces, meshes, breps and more. This stub
        /// turns a value into geometry only by trying point, line, circle, arc and rectangle goo,
        /// in that order, keeping the first that casts.
        /// </summary>
        public override bool TryConvert(object? value, out IGH_Goo? goo)
        {
            goo = value as IGH_GeometricGoo;
            if (value == null || goo != null)
            {
                return true;
            }

            goo = new IGH_GeometricGoo[] { new GH_Point(), new GH_Line(), new GH_Circle(), new GH_Arc(), new GH_Rectangle() }
                .FirstOrDefault(item => item.CastFrom(value));
            return goo != null;
        }
    }
}
