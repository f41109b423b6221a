/*
 * Declares a hidden Grasshopper parameter for GH_ZalsavexObjectWithId items, so one input can
 * receive any id-bearing Zalsavex object.
 */
using Grasshopper.Kernel;

namespace Zalsavex.Plugin.Grasshopper.Parameters
{
    public class ZalsavexObjectWithIdParam : GH_Param<GH_ZalsavexObjectWithId>
    {
        public ZalsavexObjectWithIdParam(string name, string nickname, string description, GH_ParamAccess access) : base(name, nickname, description, "Zalsavex", "Params", access) {}

        public override GH_Exposure Exposure { get { return GH_Exposure.hidden; } }

        public override System.Guid ComponentGuid
        {
            // Grasshopper resolves this parameter type from saved definitions by this GUID.
            get { return GlobalIdentifiers.ZalsavexObjectWithIdParameterGuid; }
        }
    }
}
