#pragma warning disable 1591

namespace Zalsavex.Plugin.Resources {
    using System.Reflection;
    
    
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Resources.Tools.StronglyTypedResourceBuilder", "17.0.0.0")]
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    public class DebugMessages {
        
        private static global::System.Resources.ResourceManager resourceMan;
        
        private static global::System.Globalization.CultureInfo resourceCulture;
        
        [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Performance", "CA1811:AvoidUncalledPrivateCode")]
        internal DebugMessages() {
        }
        
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        public static global::System.Resources.ResourceManager ResourceManager {
            get {
                if ((resourceMan == null)) {
                    global::System.Resources.ResourceManager temp = new global::System.Resources.ResourceManager("Zalsavex.Plugin.Resources.DebugMessages", typeof(DebugMessages).GetTypeInfo().Assembly);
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
        
        public static string Canceled_LatestViewUpdate {
            get {
                return ResourceManager.GetString("Canceled_LatestViewUpdate", resourceCulture);
            }
        }
        
        public static string Conversations_Converted {
            get {
                return ResourceManager.GetString("Conversations_Converted", resourceCulture);
            }
        }
        
        public static string Conversions_DequeuePending {
            get {
                return ResourceManager.GetString("Conversions_DequeuePending", resourceCulture);
            }
        }
        
        public static string Info_BlockToAssetMapUpdated {
            get {
                return ResourceManager.GetString("Info_BlockToAssetMapUpdated", resourceCulture);
            }
        }
        
        public static string Info_CommentsUpdated {
            get {
                return ResourceManager.GetString("Info_CommentsUpdated", resourceCulture);
            }
        }
        
        public static string Info_DebugModeEnabled {
            get {
                return ResourceManager.GetString("Info_DebugModeEnabled", resourceCulture);
            }
        }
        
        public static string Info_DeletedId {
            get {
                return ResourceManager.GetString("Info_DeletedId", resourceCulture);
            }
        }
        
        public static string Info_FileWithouMetadataUploadedToAsset {
            get {
                return ResourceManager.GetString("Info_FileWithouMetadataUploadedToAsset", resourceCulture);
            }
        }
        
        public static string Info_MetadataUpdated {
            get {
                return ResourceManager.GetString("Info_MetadataUpdated", resourceCulture);
            }
        }
        
        public static string Info_Revit_AlmetiaLoaded {
            get {
                return ResourceManager.GetString("Info_Revit_AlmetiaLoaded", resourceCulture);
            }
        }
        
        public static string Literal_Of {
            get {
                return ResourceManager.GetString("Literal_Of", resourceCulture);
            }
        }
        
        public static string Literal_Processed {
            get {
                return ResourceManager.GetString("Literal_Processed", resourceCulture);
            }
        }
        
        public static string Literal_WithContent {
            get {
                return ResourceManager.GetString("Literal_WithContent", resourceCulture);
            }
        }
        
        public static string Status_CommentCreation {
            get {
                return ResourceManager.GetString("Status_CommentCreation", resourceCulture);
            }
        }
        
        public static string Status_CommentDelete {
            get {
                return ResourceManager.GetString("Status_CommentDelete", resourceCulture);
            }
        }
        
        public static string Status_CommentUpdate {
            get {
                return ResourceManager.GetString("Status_CommentUpdate", resourceCulture);
            }
        }
        
        public static string Success_BlockAssetCreated {
            get {
                return ResourceManager.GetString("Success_BlockAssetCreated", resourceCulture);
            }
        }
        
        public static string Success_CreateAsset {
            get {
                return ResourceManager.GetString("Success_CreateAsset", resourceCulture);
            }
        }
        
        public static string Success_ProjectLoaded {
            get {
                return ResourceManager.GetString("Success_ProjectLoaded", resourceCulture);
            }
        }
        
        public static string Success_ProjectSwitch {
            get {
                return ResourceManager.GetString("Success_ProjectSwitch", resourceCulture);
            }
        }
        
        public static string Success_SendChange {
            get {
                return ResourceManager.GetString("Success_SendChange", resourceCulture);
            }
        }
        
        public static string Success_UserChangedTo {
            get {
                return ResourceManager.GetString("Success_UserChangedTo", resourceCulture);
            }
        }
        
        public static string Success_WithAssetID {
            get {
                return ResourceManager.GetString("Success_WithAssetID", resourceCulture);
            }
        }
        
        public static string Success_WithProjectID {
            get {
                return ResourceManager.GetString("Success_WithProjectID", resourceCulture);
            }
        }
    }
}

#pragma warning restore 1591
