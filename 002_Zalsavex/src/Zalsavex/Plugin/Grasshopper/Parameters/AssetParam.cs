/*
 * Declares a Grasshopper parameter that carries GH_Asset items and is hidden from the component
 * toolbar.
 */
using Grasshopper.Kernel;

namespace Zalsavex.Plugin.Grasshopper.Parameters
{
    public class AssetParam : GH_Param<GH_Asset>
    {
        public AssetParam(string name, string nickname, string description, GH_ParamAccess access) : base(name, nickname, description, "Zalsavex", "Params", access) {}

        public override GH_Exposure Exposure { get { return GH_Exposure.hidden; } }

        public override System.Guid ComponentGuid
        {
            // Grasshopper identifies this parameter type by this GUID when it reads saved
            // definitions.
            get { return GlobalIdentifiers.AssetParameterGuid; }
        }
    }
}
