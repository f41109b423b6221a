/*
 * Declares a Grasshopper parameter that carries GH_Comment items and does not appear on the
 * toolbar.
 */
using Grasshopper.Kernel;

namespace Zalsavex.Plugin.Grasshopper.Parameters
{
    public class CommentParam : GH_Param<GH_Comment>
    {
        public CommentParam(string name, string nickname, string description, GH_ParamAccess access) : base(name, nickname, description, "Zalsavex", "Params", access) {}

        public override GH_Exposure Exposure { get { return GH_Exposure.hidden; } }

        public override System.Guid ComponentGuid
        {
            // Saved definitions refer to this parameter type by this GUID, so Grasshopper resolves
            // it on load.
            get { return GlobalIdentifiers.CommentParameterGuid; }
        }
    }
}
