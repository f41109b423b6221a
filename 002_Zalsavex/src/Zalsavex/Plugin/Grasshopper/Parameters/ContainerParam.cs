/*
 * Declares a hidden Grasshopper parameter whose items are GH_Container goo, under the Zalsavex
 * Params category.
 */
using Grasshopper.Kernel;

namespace Zalsavex.Plugin.Grasshopper.Parameters
{
    public class ContainerParam : GH_Param<GH_Container>
    {
        public ContainerParam(string name, string nickname, string description, GH_ParamAccess access) : base(name, nickname, description, "Zalsavex", "Params", access) {}

        public override GH_Exposure Exposure { get { return GH_Exposure.hidden; } }

        public override System.Guid ComponentGuid
        {
            // Grasshopper matches this parameter type by this GUID when it deserializes a saved
            // definition.
            get { return GlobalIdentifiers.ContainerParameterGuid; }
        }
    }
}
