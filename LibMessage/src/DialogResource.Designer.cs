namespace MelviRix.Message {
    using System;
    
    
    /// <summary>
    /// Strongly-typed access to DialogResource.resx, in the form the resource designer writes:
    /// the dialog button labels and title texts.
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Resources.Tools.StronglyTypedResourceBuilder", "17.0.0.0")]
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute()]
    internal class DialogResource {
        
        private static global::System.Resources.ResourceManager resourceMan;
        
        private static global::System.Globalization.CultureInfo resourceCulture;
        
        internal DialogResource() {
        }
        
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        public static global::System.Resources.ResourceManager ResourceManager {
            get {
                if (object.ReferenceEquals(resourceMan, null)) {
                    global::System.Resources.ResourceManager temp = new global::System.Resources.ResourceManager("MelviRix.Message.DialogResource", typeof(DialogResource).Assembly);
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
        
        public static string IDS_Cancel {
            get {
                return ResourceManager.GetString("IDS_Cancel", resourceCulture);
            }
        }
        
        public static string IDS_Close {
            get {
                return ResourceManager.GetString("IDS_Close", resourceCulture);
            }
        }
        
        public static string IDS_Error {
            get {
                return ResourceManager.GetString("IDS_Error", resourceCulture);
            }
        }
        
        public static string IDS_Information {
            get {
                return ResourceManager.GetString("IDS_Information", resourceCulture);
            }
        }
        
        public static string IDS_OK {
            get {
                return ResourceManager.GetString("IDS_OK", resourceCulture);
            }
        }
        
        public static string IDS_Warning {
            get {
                return ResourceManager.GetString("IDS_Warning", resourceCulture);
            }
        }
    }
}
