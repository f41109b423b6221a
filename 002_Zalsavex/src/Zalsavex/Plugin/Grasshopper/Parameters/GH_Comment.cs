/*
 * Wraps a ZalsavexComment as Grasshopper goo. CastFrom takes a raw comment or another GH_Comment,
 * CastTo gives out either a fresh GH_Comment or the inner comment, and the implicit operator lets
 * component code use the goo where a ZalsavexComment is expected. An empty goo holds a null Value
 * and is reported invalid.
 */
using Grasshopper.Kernel.Types;
using Zalsavex.Plugin.VisualProgramming.Parameters;
using Zalsavex.Plugin.VisualProgramming.Resources;

namespace Zalsavex.Plugin.Grasshopper.Parameters {
    /// <summary>
    /// Goo for ZalsavexComment. Copies share the underlying comment object.
    /// </summary>
    public sealed class GH_Comment : GH_Goo<ZalsavexComment> {
        public GH_Comment() {
            // Empty goo: Value stays null until CastFrom or a constructor supplies a comment.
            this.m_value = null;
        }

        public GH_Comment(ZalsavexComment internal_data) : base(internal_data) {}

        public override bool IsValid {
            get {
                return this.Value != null;
            }
        }

        public override string TypeName {
            get {
                return "Comment";
            }
        }

        public override string TypeDescription {
            get {
                return "Zalsavex comment";
            }
        }

        /// <summary>
        /// Returns the shared inner reference, which is null for an empty goo.
        /// </summary>
        public static implicit operator ZalsavexComment(GH_Comment d) => d.Value;

        /// <summary>
        /// Builds the copy from the inner reference, so no separate copy constructor is needed.
        /// </summary>
        public override IGH_Goo Duplicate() => new GH_Comment(Value);

        public override string ToString() {
            if (Value == null) {
                return UIStrings_VP.NullCommentParameter;
            }
            return Value.ToString();
        }

        /// <summary>
        /// Only ZalsavexComment or GH_Comment are accepted. Null or other input leaves Value unchanged
        /// and returns false.
        /// </summary>
        public override bool CastFrom(object source) {
            ZalsavexComment result;
            switch (source) {
                case ZalsavexComment casted:
                    result = casted;
                    break;
                case GH_Comment shadow:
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

        public override bool CastTo<Q>(ref Q target) {
            Q result = default;
            if (typeof(Q) == typeof(GH_Comment)) {
                // Returns true even for an empty goo, while the ZalsavexComment branch fails when
                // Value is null.
                result = (Q)(object)new GH_Comment(Value);
            } else if (typeof(Q) == typeof(ZalsavexComment)) {
                result = (Q)(object)Value;
            }
            if (result != null) {
                target = result;
            }
            return result != null;
        }
    }
}
