using Grasshopper.Kernel;

namespace Zalsavex.Plugin.Grasshopper.Parameters
{
    /// <summary>
    /// Hidden parameter carrying Zalsavex texts. Its GUID must stay stable.
    /// </summary>
    public class TextParam : GH_Param<GH_Text>
    {
        public TextParam(string name, string nickname, string description, GH_ParamAccess access) : base(name, nickname, description, "Zalsavex", "Params", access) {}

        public override GH_Exposure Exposure { get { return GH_Exposure.hidden; } }

        public override System.Guid ComponentGuid
        {
            get { return GlobalIdentifiers.TextParameterGuid; }
        }
    }
}
