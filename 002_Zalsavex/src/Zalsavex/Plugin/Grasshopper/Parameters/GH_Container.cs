/*
 * Wraps a ZalsavexContainer as Grasshopper goo and acts as a meeting point for container-like
 * data: CastFrom accepts raw containers, GH_Container, GH_Asset and GH_Board, while CastTo only
 * produces GH_Container or ZalsavexContainer. The copy constructor and Duplicate share the inner
 * reference, and a null Value marks the goo as empty and invalid.
 */
using Grasshopper.Kernel.Types;
using Zalsavex.Plugin.VisualProgramming.Parameters;
using Zalsavex.Plugin.VisualProgramming.Resources;

namespace Zalsavex.Plugin.Grasshopper.Parameters {
    /// <summary>
    /// Goo for ZalsavexContainer. Assets and boards are also accepted, since their values are assigned
    /// as containers.
    /// </summary>
    public sealed class GH_Container : GH_Goo<ZalsavexContainer> {
        public GH_Container() {
            this.m_value = null;
        }

        /// <summary>
        /// Copies the reference only; Duplicate goes through here, so copies share one container.
        /// </summary>
        public GH_Container(GH_Container other) {
            this.Value = other.Value;
        }

        public GH_Container(ZalsavexContainer value) {
            this.Value = value;
        }

        public override bool IsValid {
            get {
                return this.Value != null;
            }
        }

        public override string TypeName {
            get {
                return "Container.";
            }
        }

        public override string TypeDescription {
            get {
                return "Zalsavex container.";
            }
        }

        public override IGH_Goo Duplicate() => new GH_Container(this);

        public override string ToString() {
            if (Value == null) {
                return UIStrings_VP.NullContainerParameter;
            }
            return Value.ToString();
        }

        /// <summary>
        /// Each branch unwraps to the inner value, so asset or board data can be cast into a
        /// container parameter as well as container data.
        /// </summary>
        public override bool CastFrom(object source) {
            ZalsavexContainer result;
            switch (source) {
                case ZalsavexContainer casted:
                    result = casted;
                    break;
                case GH_Container shadow:
                    result = shadow.Value;
                    break;
                // Relies on ZalsavexAsset being assignable to ZalsavexContainer, and the same holds for
                // the board value below.
                case GH_Asset shadow:
                    result = shadow.Value;
                    break;
                case GH_Board shadow:
                    result = shadow.Value;
                    break;
                default:
                    result = null;
                    break;
            }
            // A GH_Board whose Value is null yields a null result here, so the method returns
            // false and the previous container stays in place.
            if (result != null) {
                Value = result;
            }
            return result != null;
        }

        public override bool CastTo<Q>(ref Q target) {
            Q result = default;
            if (typeof(Q) == typeof(GH_Container)) {
                // No branch converts back to GH_Asset or GH_Board, and this one returns true even
                // when Value is null.
                result = (Q)(object)new GH_Container(this);
            } else if (typeof(Q) == typeof(ZalsavexContainer)) {
                result = (Q)(object)Value;
            }
            if (result != null) {
                target = result;
            }
            return result != null;
        }
    }
}
