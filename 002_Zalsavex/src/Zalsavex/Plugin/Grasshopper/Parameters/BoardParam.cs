/*
 * Declares a hidden Grasshopper parameter for GH_Board items, placed under the Zalsavex Params
 * category.
 */
using Grasshopper.Kernel;

namespace Zalsavex.Plugin.Grasshopper.Parameters
{
    public class BoardParam : GH_Param<GH_Board>
    {
        public BoardParam(string name, string nickname, string description, GH_ParamAccess access) : base(name, nickname, description, "Zalsavex", "Params", access) {}

        public override GH_Exposure Exposure { get { return GH_Exposure.hidden; } }

        public override System.Guid ComponentGuid
        {
            // Grasshopper uses this GUID to recognise the parameter type when it loads a saved
            // definition.
            get { return GlobalIdentifiers.BoardParameterGuid; }
        }
    }
}
