using Grasshopper.Kernel;
using System;

namespace Zalsavex.Plugin.Grasshopper.Parameters
{
    /// <summary>
    /// Defines the <see cref="AssetInstanceParam" />.
    /// </summary>
    public class AssetInstanceParam : GH_Param<GH_AssetInstance>
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="AssetInstanceParam"/> class.
        /// </summary>
        /// <param name="name">The parameter name.</param>
        /// <param name="nickname">The parameter nickname.</param>
        /// <param name="description">The parameter description.</param>
        /// <param name="access">The parameter access.</param>
        public AssetInstanceParam(
            string name,
            string nickname,
            string description,
            GH_ParamAccess access)
            : base(
                  name,
                  nickname,
                  description,
                  "Zalsavex",
                  "Params",
                  access)
        {
        }

        /// <summary>
        /// Gets the exposure of the Param.
        /// </summary>
        public override GH_Exposure Exposure => GH_Exposure.hidden;

        /// <inheritdoc/>
        public override Guid ComponentGuid => GlobalIdentifiers.AssetInstanceParameterGuid;
    }
}
