/*
 * Wraps a placed instance of an asset. Its name comes from the instance wrapper, while creator,
 * timestamps, object id and project are inherited through the base chain.
 */
using Zalsavex.Plugin.VisualProgramming.Interfaces;
using System.Text;

namespace Zalsavex.Plugin.VisualProgramming.Parameters
{
    public class ZalsavexAssetInstance : ZalsavexObjectWithId
    {
        /// <summary>
        /// This is the same wrapper that is passed to the base, kept here with its narrower type so
        /// that Name can be read.
        /// </summary>
        private readonly IZalsavexAssetInstanceWrapper zalsavexAssetInstance;

        internal IZalsavexAssetInstanceWrapper ZalsavexAssetInstanceImpl => zalsavexAssetInstance;

        public string Name => zalsavexAssetInstance.Name;

        public ZalsavexAssetInstance(
            IZalsavexAssetInstanceWrapper zalsavexAssetInstance,
            ZalsavexProject project)
            : base(zalsavexAssetInstance, project)
        {
            this.zalsavexAssetInstance = zalsavexAssetInstance;
        }

        public override string ToString()
        {
            // Adds the quoted name only when it is non-empty, so an unnamed instance with no
            // creator prints as AssetInstance: followed by the id.
            StringBuilder sb = new StringBuilder("AssetInstance:");
            if (!string.IsNullOrEmpty(Name))
            {
                sb.Append(" \"" + Name + "\"");
            }

            if (CreatedBy != null)
            {
                sb.Append(", created by: " + CreatedBy);
            }

            sb.Append(" " + ObjectId.ToString());
            return sb.ToString();
        }
    }
}
