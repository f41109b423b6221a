using Almetia.Core.Model.Assets;
using Grasshopper.Kernel.Types;
using Zalsavex.Plugin.VisualProgramming.Parameters;
using Zalsavex.Plugin.VisualProgramming.Resources;
using Zalsavex.Plugin.VisualProgramming.Wrappers;

namespace Zalsavex.Plugin.Grasshopper.Parameters {
    /// <summary>
    /// Grasshopper goo wrapper that lets a ZalsavexAssetInstance flow through wires. Null Value is
    /// allowed and makes the item invalid rather than throwing.
    /// </summary>
    public sealed class GH_AssetInstance : GH_Goo<ZalsavexAssetInstance> {
        public GH_AssetInstance() {
            this.m_value = null;
        }

        internal GH_AssetInstance(ZalsavexAssetInstance internal_data) : base(internal_data) {}

        /// <summary>
        /// Shares the same ZalsavexAssetInstance reference as other, so Duplicate gives a new wrapper
        /// around the same object.
        /// </summary>
        public GH_AssetInstance(GH_AssetInstance other) {
            this.Value = other.Value;
        }

        internal GH_AssetInstance(AlmetiaAssetInstance assetInstance, ZalsavexProject project) : base(new ZalsavexAssetInstance(new ZalsavexAssetInstanceWrapper(assetInstance), project)) {}

        public override bool IsValid {
            get {
                return this.Value != null;
            }
        }

        public override string TypeName {
            get {
                return "Asset instance.";
            }
        }

        public override string TypeDescription {
            get {
                return "Zalsavex asset instance.";
            }
        }

        public override IGH_Goo Duplicate() => new GH_AssetInstance(this);

        public override string ToString() {
            if (this.Value == null ) {
                return UIStrings_VP.NullAssetParameter;
            }
            return this.Value.ToString();
        }

        /// <summary>
        /// Accepts only a raw ZalsavexAssetInstance or another GH_AssetInstance. Any other source, or
        /// a null inner value, returns false and leaves Value unchanged.
        /// </summary>
        public override bool CastFrom(object source) {
            ZalsavexAssetInstance result;
            switch (source) {
                case ZalsavexAssetInstance casted:
                    result = casted;
                    break;
                case GH_AssetInstance casted:
                    result = casted.Value;
                    break;
                default:
                    result = null;
                    break;
            }
            if (result != null) {
                Value = result;
            }
            return result != null;
        }

        /// <summary>
        /// A null Value yields no result, so the cast reports false and target keeps its prior
        /// content.
        /// </summary>
        public override bool CastTo<Q>(ref Q target) {
            Q result = default;
            if (typeof(Q) == typeof(GH_AssetInstance)) {
                // The result wraps the same value through the internal constructor.
                result = (Q)(object)new GH_AssetInstance(Value);
            } else if (typeof(Q) == typeof(ZalsavexAssetInstance)) {
                result = (Q)(object)Value;
            }
            if (result != null) {
                target = result;
            }
            return result != null;
        }
    }
}
