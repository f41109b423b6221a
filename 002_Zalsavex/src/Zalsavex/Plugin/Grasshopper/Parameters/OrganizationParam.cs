/*
 * Declares a hidden Grasshopper parameter carrying GH_Organization items, filed under the Zalsavex
 * Params category.
 */
using Grasshopper.Kernel;

namespace Zalsavex.Plugin.Grasshopper.Parameters
{
    public class OrganizationParam : GH_Param<GH_Organization>
    {
        public OrganizationParam(string name, string nickname, string description, GH_ParamAccess access) : base(name, nickname, description, "Zalsavex", "Params", access) {}

        public override GH_Exposure Exposure { get { return GH_Exposure.hidden; } }

        public override System.Guid ComponentGuid
        {
            // Grasshopper recognises this parameter type by this GUID when it loads saved
            // definitions.
            get { return GlobalIdentifiers.OrganizationParameterGuid; }
        }
    }
}
