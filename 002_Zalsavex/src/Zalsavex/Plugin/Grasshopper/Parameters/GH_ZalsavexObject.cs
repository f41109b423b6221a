/*
 * Wraps the general ZalsavexObject as Grasshopper goo. Values arrive through the constructor or
 * CastFrom and leave through CastTo or the implicit operator, and Duplicate creates a new goo
 * around the same object. A null Value is the empty state, reported as invalid and shown with the
 * resource placeholder.
 */
using System;
using Grasshopper.Kernel.Types;
using Zalsavex.Plugin.VisualProgramming.Parameters;
using Zalsavex.Plugin.VisualProgramming.Resources;

namespace Zalsavex.Plugin.Grasshopper.Parameters {
    /// <summary>
    /// Goo for ZalsavexObject. It accepts only ZalsavexObject or GH_ZalsavexObject, not other goo types, so
    /// those must be wired through explicit conversion.
    /// </summary>
    public sealed class GH_ZalsavexObject : GH_Goo<ZalsavexObject> {
        /// <summary>
        /// Starts empty; IsValid reports false until a value is set.
        /// </summary>
        public GH_ZalsavexObject() {
            this.m_value = null;
        }

        public GH_ZalsavexObject(ZalsavexObject internal_data) : base(internal_data) {}

        public override bool IsValid {
            get {
                return this.Value != null;
            }
        }

        public override string TypeName {
            get {
                return "Zalsavex Object";
            }
        }

        public override string TypeDescription {
            get {
                return "Zalsavex Object";
            }
        }

        /// <summary>
        /// Returns the inner reference, which is null when the goo is empty.
        /// </summary>
        public static implicit operator ZalsavexObject(GH_ZalsavexObject d) => d.Value;

        /// <summary>
        /// Shares the inner object rather than copying it.
        /// </summary>
        public override IGH_Goo Duplicate() => new GH_ZalsavexObject(Value);

        public override string ToString() {
            if (Value == null) {
                return UIStrings_VP.NullObjectParameter;
            }
            return Value.ToString();
        }

        public override bool CastFrom(object source) {
            ZalsavexObject result;
            switch (source) {
                case ZalsavexObject casted:
                    result = casted;
                    break;
                case GH_ZalsavexObject shadow:
                    result = shadow.Value;
                    break;
                default:
                    result = null;
                    break;
            }
            // A GH_ZalsavexObject holding null yields a null result, so the cast fails and the
            // current Value is kept.
            if (result != null) {
                Value = result;
            }
            return result != null;
        }

        public override bool CastTo<Q>(ref Q target) {
            Q result = default;
            if (typeof(Q) == typeof(GH_ZalsavexObject)) {
                // Returns true even when empty; the ZalsavexObject branch below fails on a null
                // Value.
                result = (Q)(object)new GH_ZalsavexObject(Value);
            } else if (typeof(Q) == typeof(ZalsavexObject)) {
                result = (Q)(object)Value;
            }
            if (result != null) {
                target = result;
            }
            return result != null;
        }
    }
}
