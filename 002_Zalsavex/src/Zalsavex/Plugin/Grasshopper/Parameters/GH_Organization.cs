/*
 * Wraps a ZalsavexOrganization as Grasshopper goo. Organizations enter already wrapped, as goo, or
 * as a raw Organization that the internal constructor and CastFrom both pass through
 * ZalsavexOrganizationWrapper into a new ZalsavexOrganization. CastTo hands back only the goo or
 * the wrapped ZalsavexOrganization, and a null Value leaves the goo empty and invalid.
 */
using Almetia.UserManagement.Common.Model;
using Zalsavex.AccountManagement.Common.Model;
using Grasshopper.Kernel.Types;
using Zalsavex.Plugin.VisualProgramming.Parameters;
using Zalsavex.Plugin.VisualProgramming.Resources;
using Zalsavex.Plugin.VisualProgramming.Wrappers;

namespace Zalsavex.Plugin.Grasshopper.Parameters {
    /// <summary>
    /// Goo for ZalsavexOrganization. It can also be built from a raw Organization by wrapping it.
    /// </summary>
    public sealed class GH_Organization : GH_Goo<ZalsavexOrganization> {
        /// <summary>
        /// Empty goo; IsValid stays false until a value is assigned.
        /// </summary>
        public GH_Organization() {
            this.m_value = null;
        }

        public GH_Organization(ZalsavexOrganization internal_data) : base(internal_data) {}

        /// <summary>
        /// Uses the same two-step wrapping as the Organization branch of CastFrom.
        /// </summary>
        internal GH_Organization(Organization almetiaOrganization) : base(new ZalsavexOrganization(new ZalsavexOrganizationWrapper(almetiaOrganization))) {}

        public override bool IsValid {
            get {
                return this.Value != null;
            }
        }

        public override string TypeName {
            get {
                return "Organization";
            }
        }

        public override string TypeDescription {
            get {
                return "Zalsavex organization";
            }
        }

        /// <summary>
        /// Shares the inner ZalsavexOrganization with the new goo rather than copying it.
        /// </summary>
        public override IGH_Goo Duplicate() => new GH_Organization(Value);

        public override string ToString() {
            if (Value == null ) {
                return UIStrings_VP.NullOrganizationParameter;
            }
            return Value.ToString();
        }

        /// <summary>
        /// A raw Organization is wrapped in a new ZalsavexOrganization each time, so repeated casts
        /// give distinct objects.
        /// </summary>
        public override bool CastFrom(object source) {
            ZalsavexOrganization result;
            switch (source) {
                // The wrapped type is checked first; a raw Organization falls to the next case,
                // and goo sources are unwrapped last.
                case ZalsavexOrganization casted:
                    result = casted;
                    break;
                case Organization casted:
                    result = new ZalsavexOrganization(new ZalsavexOrganizationWrapper(casted));
                    break;
                case GH_Organization shadow:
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
        /// There is no route back to a raw Organization: only GH_Organization, which succeeds even
        /// when empty, and ZalsavexOrganization, which fails when Value is null.
        /// </summary>
        public override bool CastTo<Q>(ref Q target) {
            Q result = default;
            if (typeof(Q) == typeof(GH_Organization)) {
                result = (Q)(object)new GH_Organization(Value);
            } else if (typeof(Q) == typeof(ZalsavexOrganization)) {
                result = (Q)(object)Value;
            }
            if (result != null) {
                target = result;
            }
            return result != null;
        }
    }
}
