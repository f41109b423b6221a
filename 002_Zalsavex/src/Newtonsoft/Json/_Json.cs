/*
 * Declares two attributes: one for classes or interfaces, holding an id through its container base
 * plus a flag for null items, and a data-free marker for constructors.
 */
namespace Newtonsoft.Json {
    [System.AttributeUsage(System.AttributeTargets.Class | System.AttributeTargets.Interface, AllowMultiple = false)]
    public sealed class JsonArrayAttribute : JsonContainerAttribute {
        private bool _allowNullItems;

        public bool AllowNullItems {
            get {
                return this._allowNullItems;
            }
            set {
                this._allowNullItems = value;
            }
        }

        public JsonArrayAttribute() {
        }

        /// <summary>
        /// The id overload leaves this flag false, so combining an id with null items requires also
        /// setting AllowNullItems as a named property.
        /// </summary>
        public JsonArrayAttribute(bool allowNullItems) {
            this._allowNullItems = allowNullItems;
        }

        public JsonArrayAttribute(string id)
         : base(id) {
        }
    }

    [System.AttributeUsage(System.AttributeTargets.Constructor, AllowMultiple = false)]
    public sealed class JsonConstructorAttribute : System.Attribute {
        public JsonConstructorAttribute() {
        }
    }
}
