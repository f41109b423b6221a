using Grasshopper.Kernel;

namespace Zalsavex.Plugin.Grasshopper.Parameters
{
    /// <summary>
    /// Hidden parameter for the most general Zalsavex object. Its GUID must stay fixed for saved
    /// definitions.
    /// </summary>
    public class ZalsavexObjectParam : GH_Param<GH_ZalsavexObject>
    {
        public ZalsavexObjectParam(string name, string nickname, string description, GH_ParamAccess access) : base(name, nickname, description, "Zalsavex", "Params", access) {}

        public override GH_Exposure Exposure { get { return GH_Exposure.hidden; } }

        public override System.Guid ComponentGuid
        {
            get { return GlobalIdentifiers.ZalsavexObjectParameterGuid; }
        }
    }
}
