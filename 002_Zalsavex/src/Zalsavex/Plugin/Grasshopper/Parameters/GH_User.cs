/*
 * Wraps a ZalsavexUser as Grasshopper goo. CastFrom takes an already wrapped user, a raw User that
 * it wraps through ZalsavexUserWrapper, or another GH_User, and CastTo returns either a new
 * GH_User or the inner ZalsavexUser. A null Value means an empty, invalid goo.
 */
using Almetia.UserManagement.Common.Model;
using Grasshopper.Kernel.Types;
using Zalsavex.Plugin.VisualProgramming.Parameters;
using Zalsavex.Plugin.VisualProgramming.Resources;
using Zalsavex.Plugin.VisualProgramming.Wrappers;

namespace Zalsavex.Plugin.Grasshopper.Parameters {
    /// <summary>
    /// Goo for ZalsavexUser. CastFrom also wraps a raw User.
    /// </summary>
    public sealed class GH_User : GH_Goo<ZalsavexUser> {
        public GH_User() {
            this.m_value = null;
        }

        /// <summary>
        /// Stores the given reference as is; null produces an empty goo.
        /// </summary>
        public GH_User(ZalsavexUser internal_data) : base(internal_data) {}

        public override bool IsValid {
            get {
                return this.Value != null;
            }
        }

        public override string TypeName {
            get {
                return "User";
            }
        }

        public override string TypeDescription {
            get {
                return "Zalsavex user";
            }
        }

        /// <summary>
        /// The copy shares the same ZalsavexUser object.
        /// </summary>
        public override IGH_Goo Duplicate() => new GH_User(Value);

        public override string ToString() {
            if (Value == null ) {
                return UIStrings_VP.NullUserParameter;
            }
            return Value.ToString();
        }

        public override bool CastFrom(object source) {
            ZalsavexUser result;
            switch (source) {
                case ZalsavexUser casted:
                    result = casted;
                    break;
                case User casted:
                    // A new wrapper is built on every call, so casting the same User twice gives
                    // two distinct ZalsavexUser objects.
                    result = new ZalsavexUser(new ZalsavexUserWrapper(casted));
                    break;
                case GH_User shadow:
                    result = shadow.Value;
                    break;
                default:
                    result = null;
                    break;
            }
            // Failure leaves the current user in place and returns false.
            if (result != null) {
                Value = result;
            }
            return result != null;
        }

        public override bool CastTo<Q>(ref Q target) {
            Q result = default;
            if (typeof(Q) == typeof(GH_User)) {
                // Succeeds even for an empty goo; the ZalsavexUser branch fails when Value is
                // null.
                result = (Q)(object)new GH_User(Value);
            } else if (typeof(Q) == typeof(ZalsavexUser)) {
                result = (Q)(object)Value;
            }
            if (result != null) {
                target = result;
            }
            return result != null;
        }
    }
}
