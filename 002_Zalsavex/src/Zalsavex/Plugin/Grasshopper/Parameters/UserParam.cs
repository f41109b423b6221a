/*
 * Declares a Grasshopper parameter for GH_User items that is kept off the component toolbar.
 */
using Grasshopper.Kernel;

namespace Zalsavex.Plugin.Grasshopper.Parameters
{
    public class UserParam : GH_Param<GH_User>
    {
        public UserParam(string name, string nickname, string description, GH_ParamAccess access) : base(name, nickname, description, "Zalsavex", "Params", access) {}

        public override GH_Exposure Exposure { get { return GH_Exposure.hidden; } }

        public override System.Guid ComponentGuid
        {
            // Saved definitions identify this parameter type through this GUID when Grasshopper
            // reads them.
            get { return GlobalIdentifiers.UserParameterGuid; }
        }
    }
}
