#pragma warning disable 1591

namespace Zalsavex.Plugin.Resources {
    using System.Reflection;
    
    
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Resources.Tools.StronglyTypedResourceBuilder", "17.0.0.0")]
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    public class Constants {
        
        private static global::System.Resources.ResourceManager resourceMan;
        
        private static global::System.Globalization.CultureInfo resourceCulture;
        
        [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Performance", "CA1811:AvoidUncalledPrivateCode")]
        internal Constants() {
        }
        
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        public static global::System.Resources.ResourceManager ResourceManager {
            get {
                if ((resourceMan == null)) {
                    global::System.Resources.ResourceManager temp = new global::System.Resources.ResourceManager("Zalsavex.Plugin.Resources.Constants", typeof(Constants).GetTypeInfo().Assembly);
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
        
        public static string ProtocolHandler_Protocol {
            get {
                return ResourceManager.GetString("ProtocolHandler_Protocol", resourceCulture);
            }
        }
        
        public static string RhinoPluginID {
            get {
                return ResourceManager.GetString("RhinoPluginID", resourceCulture);
            }
        }
        
        public static string RhinoPluginRegistry_Address {
            get {
                return ResourceManager.GetString("RhinoPluginRegistry_Address", resourceCulture);
            }
        }
        
        public static string RhinoPluginRegistry_Country {
            get {
                return ResourceManager.GetString("RhinoPluginRegistry_Country", resourceCulture);
            }
        }
        
        public static string RhinoPluginRegistry_EMail {
            get {
                return ResourceManager.GetString("RhinoPluginRegistry_EMail", resourceCulture);
            }
        }
        
        public static string RhinoPluginRegistry_EnglishNameBase {
            get {
                return ResourceManager.GetString("RhinoPluginRegistry_EnglishNameBase", resourceCulture);
            }
        }
        
        public static string RhinoPluginRegistry_NameBase {
            get {
                return ResourceManager.GetString("RhinoPluginRegistry_NameBase", resourceCulture);
            }
        }
        
        public static string RhinoPluginRegistry_Organization {
            get {
                return ResourceManager.GetString("RhinoPluginRegistry_Organization", resourceCulture);
            }
        }
        
        public static string RhinoPluginRegistry_WebSite {
            get {
                return ResourceManager.GetString("RhinoPluginRegistry_WebSite", resourceCulture);
            }
        }
    }
}
