#pragma warning disable 1591

namespace Zalsavex.Plugin.Resources {
    using System.Reflection;
    
    
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Resources.Tools.StronglyTypedResourceBuilder", "17.0.0.0")]
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    public class ErrorMessages {
        
        private static global::System.Resources.ResourceManager resourceMan;
        
        private static global::System.Globalization.CultureInfo resourceCulture;
        
        [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Performance", "CA1811:AvoidUncalledPrivateCode")]
        internal ErrorMessages() {
        }
        
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        public static global::System.Resources.ResourceManager ResourceManager {
            get {
                if ((resourceMan == null)) {
                    global::System.Resources.ResourceManager temp = new global::System.Resources.ResourceManager("Zalsavex.Plugin.Resources.ErrorMessages", typeof(ErrorMessages).GetTypeInfo().Assembly);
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
        
        public static string EnvironmentVariable_InvalidForceCulture {
            get {
                return ResourceManager.GetString("EnvironmentVariable_InvalidForceCulture", resourceCulture);
            }
        }
        
        public static string Exception_CommandError {
            get {
                return ResourceManager.GetString("Exception_CommandError", resourceCulture);
            }
        }
        
        public static string Exception_MethodError {
            get {
                return ResourceManager.GetString("Exception_MethodError", resourceCulture);
            }
        }
        
        public static string Exception_ProjectIdChange {
            get {
                return ResourceManager.GetString("Exception_ProjectIdChange", resourceCulture);
            }
        }
    }
}
