#pragma warning disable 1591

namespace Zalsavex.Plugin.Resources {
    using System.Reflection;
    
    
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Resources.Tools.StronglyTypedResourceBuilder", "17.0.0.0")]
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    public class Icons {
        
        private static global::System.Resources.ResourceManager resourceMan;
        
        private static global::System.Globalization.CultureInfo resourceCulture;
        
        [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Performance", "CA1811:AvoidUncalledPrivateCode")]
        internal Icons() {
        }
        
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        public static global::System.Resources.ResourceManager ResourceManager {
            get {
                if ((resourceMan == null)) {
                    global::System.Resources.ResourceManager temp = new global::System.Resources.ResourceManager("Zalsavex.Plugin.Resources.Icons", typeof(Icons).GetTypeInfo().Assembly);
                    resourceMan = temp;
                }
                return resourceMan;
            }
        }
        
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        public static global::System.Globalization.CultureInfo Culture {
            get {
                return resourceCulture;
            }
            set {
                resourceCulture = value;
            }
        }
        
        public static byte[] almetiaComment20 {
            get {
                object obj = ResourceManager.GetObject("almetiaComment20", resourceCulture);
                return ((byte[])(obj));
            }
        }
        
        public static byte[] almetiaResolvedComment20 {
            get {
                object obj = ResourceManager.GetObject("almetiaResolvedComment20", resourceCulture);
                return ((byte[])(obj));
            }
        }
        
        public static byte[] zalsavexIcon {
            get {
                object obj = ResourceManager.GetObject("zalsavexIcon", resourceCulture);
                return ((byte[])(obj));
            }
        }
        
        public static byte[] zalsavexIcon16 {
            get {
                object obj = ResourceManager.GetObject("zalsavexIcon16", resourceCulture);
                return ((byte[])(obj));
            }
        }
        
        public static byte[] zalsavexIcon32 {
            get {
                object obj = ResourceManager.GetObject("zalsavexIcon32", resourceCulture);
                return ((byte[])(obj));
            }
        }
    }
}
