/*
 * Holds the identifier and display name of a 3D model dynamic asset for UI binding, with each
 * setter going through the base class's SetProperty so bindings can be told of changes.
 */
namespace Zalsavex.Plugin.UI.ViewModels
{
    using System;

    using Zalsavex.Plugin.Core;
    using Zalsavex.Plugin.Core.Models.Domain;

    using Zalsavex.Plugin.Core.Models;

    public class AssetViewModel : NotifyPropertyChangedBase
    {
        /// <summary>
        /// Starts as Guid.Empty until a value is assigned or copied from a domain asset.
        /// </summary>
        private Guid objectId = Guid.Empty;

        public Guid ObjectId
        {
            get
            {
                return this.objectId;
            }

            set
            {
                this.SetProperty(ref this.objectId, value, nameof(this.ObjectId));
            }
        }

        /// <summary>
        /// Starts as an empty string rather than null.
        /// </summary>
        private string name = string.Empty;

        public string Name
        {
            get
            {
                return this.name;
            }

            set
            {
                this.SetProperty(ref this.name, value, nameof(this.Name));
            }
        }

        public AssetViewModel()
        {
        }

        public AssetViewModel(DomainThreeDModelDynamicAsset threeDModelDynamicAsset)
        {
            // A null source is rejected before any of its members are read.
            _ = threeDModelDynamicAsset.ThrowIfNull(nameof(threeDModelDynamicAsset));

            this.ObjectId = threeDModelDynamicAsset.ObjectId;
            this.Name = threeDModelDynamicAsset.Name;
        }
    }
}
