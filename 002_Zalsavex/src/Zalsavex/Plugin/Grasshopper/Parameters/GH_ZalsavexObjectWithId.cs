using System;
using Grasshopper.Kernel.Types;
using Zalsavex.Plugin.VisualProgramming.Parameters;
using Zalsavex.Plugin.VisualProgramming.Resources;

namespace Zalsavex.Plugin.Grasshopper.Parameters {
    /// <summary>
    /// Goo for the common id-bearing base. CastFrom gathers every specific Zalsavex wrapper into it so
    /// one input can take assets, boards, texts and the like.
    /// </summary>
    public sealed class GH_ZalsavexObjectWithId : GH_Goo<ZalsavexObjectWithId> {
        public GH_ZalsavexObjectWithId() {
            this.m_value = null;
        }

        public GH_ZalsavexObjectWithId(ZalsavexObjectWithId internal_data) : base(internal_data) {}

        public override bool IsValid {
            get {
                return this.Value != null;
            }
        }

        public override string TypeName {
            get {
                return "Zalsavex Object With Id";
            }
        }

        public override string TypeDescription {
            get {
                return "Zalsavex Object With Id";
            }
        }

        /// <summary>
        /// Throws on a null wrapper. A wrapper holding null converts to null.
        /// </summary>
        public static implicit operator ZalsavexObjectWithId(GH_ZalsavexObjectWithId d) => d.Value;

        public override IGH_Goo Duplicate() => new GH_ZalsavexObjectWithId(Value);

        public override string ToString() {
            if (Value == null) {
                return UIStrings_VP.NullObjectParameter;
            }
            return Value.ToString();
        }

        /// <summary>
        /// Sources are unwrapped to their inner value. A GH_ZalsavexObject converts only when its
        /// value is actually a ZalsavexObjectWithId, otherwise the cast fails.
        /// </summary>
        public override bool CastFrom(object source) {
            ZalsavexObjectWithId result;
            switch (source) {
                case ZalsavexObjectWithId casted:
                    result = casted;
                    break;
                // The `as` is needed because a plain ZalsavexObject need not have an id. A mismatch
                // gives null and the cast returns false.
                case GH_ZalsavexObject shadow:
                    result = shadow.Value as ZalsavexObjectWithId;
                    break;
                // The remaining cases depend on each inner type deriving from ZalsavexObjectWithId,
                // which lets them assign implicitly.
                case GH_AssetInstance shadow:
                    result = shadow.Value;
                    break;
                case GH_Asset shadow:
                    result = shadow.Value;
                    break;
                case GH_Board shadow:
                    result = shadow.Value;
                    break;
                case GH_Comment shadow:
                    result = shadow.Value;
                    break;
                case GH_Container shadow:
                    result = shadow.Value;
                    break;
                case GH_Text shadow:
                    result = shadow.Value;
                    break;
                case GH_ZalsavexObjectWithId shadow:
                    result = shadow.Value;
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
        /// The cast is one-way. It never narrows back to a specific subtype such as asset or text.
        /// </summary>
        public override bool CastTo<Q>(ref Q target) {
            Q result = default;
            if (typeof(Q) == typeof(GH_ZalsavexObjectWithId)) {
                result = (Q)(object)new GH_ZalsavexObjectWithId(Value);
            } else if (typeof(Q) == typeof(ZalsavexObjectWithId)) {
                result = (Q)(object)Value;
            }
            if (result != null) {
                target = result;
            }
            return result != null;
        }
    }
}
