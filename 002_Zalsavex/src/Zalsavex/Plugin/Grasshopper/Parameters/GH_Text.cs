/*
 * Wraps a ZalsavexText as Grasshopper goo so text objects can move between components. CastFrom
 * accepts the raw text or another GH_Text, CastTo returns a new GH_Text or the inner text, and the
 * implicit operator unwraps directly. A null Value is the empty state that IsValid, ToString and
 * the casts all test for.
 */
using Grasshopper.Kernel.Types;
using Zalsavex.Plugin.VisualProgramming.Parameters;
using Zalsavex.Plugin.VisualProgramming.Resources;

namespace Zalsavex.Plugin.Grasshopper.Parameters {
    /// <summary>
    /// Goo for ZalsavexText. Duplicate and CastTo wrap the same reference, with no deep copy.
    /// </summary>
    public sealed class GH_Text : GH_Goo<ZalsavexText> {
        /// <summary>
        /// Leaves the goo empty and invalid until a text is supplied.
        /// </summary>
        public GH_Text() {
            this.m_value = null;
        }

        public GH_Text(ZalsavexText internal_data) : base(internal_data) {}

        public override bool IsValid {
            get {
                return this.Value != null;
            }
        }

        public override string TypeName {
            get {
                return "Text";
            }
        }

        public override string TypeDescription {
            get {
                return "Zalsavex text";
            }
        }

        /// <summary>
        /// Yields the inner reference, or null for an empty goo.
        /// </summary>
        public static implicit operator ZalsavexText(GH_Text d) => d.Value;

        public override IGH_Goo Duplicate() => new GH_Text(Value);

        public override string ToString() {
            // An empty goo shows the resource placeholder instead of calling ToString on null.
            if (Value == null) {
                return UIStrings_VP.NullTextParameter;
            }
            return Value.ToString();
        }

        /// <summary>
        /// Only ZalsavexText or GH_Text are accepted. A failure returns false and leaves Value as it
        /// was.
        /// </summary>
        public override bool CastFrom(object source) {
            ZalsavexText result;
            switch (source) {
                case ZalsavexText casted:
                    result = casted;
                    break;
                case GH_Text shadow:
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
            // This branch succeeds even for an empty goo; the ZalsavexText branch returns false
            // when Value is null, leaving target untouched.
            if (typeof(Q) == typeof(GH_Text)) {
                result = (Q)(object)new GH_Text(Value);
            } else if (typeof(Q) == typeof(ZalsavexText)) {
                result = (Q)(object)Value;
            }
            if (result != null) {
                target = result;
            }
            return result != null;
        }
    }
}
