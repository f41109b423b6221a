/*
 * Wraps a ZalsavexAsset as Grasshopper goo so assets can travel through parameters and wires.
 * Incoming data enters through CastFrom, component code reads it back out through CastTo, and the
 * copy constructor, Duplicate and the internal overloads build new wrappers. A null Value is the
 * empty state: IsValid reports false, ToString shows a placeholder string, and every cast out of
 * it fails except the one to GH_Asset itself.
 */
using System;
using Almetia.Core.Model.Assets;
using Grasshopper.Kernel.Types;
using Zalsavex.Plugin.VisualProgramming.Parameters;
using Zalsavex.Plugin.VisualProgramming.Resources;
using Zalsavex.Plugin.VisualProgramming.Wrappers;

namespace Zalsavex.Plugin.Grasshopper.Parameters {
    /// <summary>
    /// Goo wrapper for ZalsavexAsset. It can also unwrap to the concrete static, dynamic or view asset
    /// subtype.
    /// </summary>
    public sealed class GH_Asset : GH_Goo<ZalsavexAsset>, IComparable<GH_Asset> {
        public GH_Asset() {
            // Sets the backing field directly, leaving an empty goo that IsValid reports as
            // invalid.
            this.m_value = null;
        }

        public GH_Asset(GH_Asset other) {
            // Copies only the reference, so the new wrapper and other point at the same
            // ZalsavexAsset; Duplicate relies on this.
            this.Value = other.Value;
        }

        public GH_Asset(ZalsavexAsset value) {
            Value = value;
        }

        /// <summary>
        /// Each internal overload picks the wrapper that matches the asset kind: static assets get
        /// ZalsavexStaticAsset, 3D models get ZalsavexDynamicAsset.
        /// </summary>
        internal GH_Asset(StaticAsset asset, ZalsavexProject project) : base(new ZalsavexStaticAsset(new ZalsavexStaticAssetWrapper(asset), project)) {}
        internal GH_Asset(ThreeDModelDynamicAsset asset, ZalsavexProject project) : base(new ZalsavexDynamicAsset(new ZalsavexThreeDAssetWrapper(asset), project)) {}

        public override bool IsValid {
            get {
                return this.Value != null;
            }
        }

        public override string TypeName {
            get {
                return "Asset.";
            }
        }

        public override string TypeDescription {
            get {
                return "Zalsavex asset.";
            }
        }

        public override IGH_Goo Duplicate() => new GH_Asset(this);

        public override string ToString() {
            if (this.Value == null ) {
                // Checked first so an empty goo shows the resource placeholder instead of calling
                // ToString on a null Value.
                return UIStrings_VP.NullAssetParameter;
            }
            return this.Value.ToString();
        }

        /// <summary>
        /// Only ZalsavexAsset or GH_Asset are accepted. A null inner value counts as failure and Value
        /// is left untouched.
        /// </summary>
        public override bool CastFrom(object source) {
            ZalsavexAsset result;
            switch (source) {
                case ZalsavexAsset casted:
                    result = casted;
                    break;
                case GH_Asset casted:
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

        public override bool CastTo<Q>(ref Q target) {
            Q result = default;
            if (typeof(Q) == typeof(GH_Asset)) {
                // Succeeds even when Value is null, because the new wrapper itself is never null.
                result = (Q)(object)new GH_Asset(this);
            } else if (typeof(Q) == typeof(ZalsavexAsset)) {
                result = (Q)(object)Value;
            } else if (typeof(Q) == typeof(ZalsavexStaticAsset) && Value is ZalsavexStaticAsset staticAsset) {
                result = (Q)(object)staticAsset;
            } else if (typeof(Q) == typeof(ZalsavexDynamicAsset) && Value is ZalsavexDynamicAsset dynamicAsset) {
                result = (Q)(object)dynamicAsset;
            } else if (typeof(Q) == typeof(ZalsavexViewAsset) && Value is ZalsavexViewAsset viewAsset) {
                result = (Q)(object)viewAsset;
            }
            if (result != null) {
                target = result;
            }
            return result != null;
        }

        /// <summary>
        /// Ordering is delegated entirely to ZalsavexAsset.CompareTo on the two inner values.
        /// </summary>
        public int CompareTo(GH_Asset other) => Value.CompareTo(other.Value);
    }
}
