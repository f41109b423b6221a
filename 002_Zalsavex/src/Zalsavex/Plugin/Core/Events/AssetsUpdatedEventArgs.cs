using System;
using System.Collections.Generic;
using Almetia.Core.Model.Assets;


namespace Zalsavex.Plugin.Core.Events
{
    public class AssetsUpdatedEventArgs : EventArgs
    {
        /// <summary>
        ///  Contains the Id of the project whose assets were updated.
        /// </summary>
        public long ProjectId { get; }
        
        /// <summary>
        /// Collection of assets that was changed.
        /// </summary> 
        public IEnumerable<ThreeDModelDynamicAsset> Assets { get; }

        /// <summary>
        /// The assets sequence is stored as given, without copying, so a lazy sequence is evaluated
        /// each time it is enumerated.
        /// </summary>
        public AssetsUpdatedEventArgs(long projectId, IEnumerable<ThreeDModelDynamicAsset> assets)
        {
            this.ProjectId = projectId;
            this.Assets = assets;
        }
    }
}
