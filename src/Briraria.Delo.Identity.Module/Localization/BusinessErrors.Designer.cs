namespace Briraria.Delo.Identity.Module.Localization {
    [System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.Build.Tasks.StronglyTypedResourceBuilder", "15.1.0.0")]
    [System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [System.Runtime.CompilerServices.CompilerGeneratedAttribute()]
    public class BusinessErrors {
        
        private static System.Resources.ResourceManager resourceMan;
        
        private static global::System.Globalization.CultureInfo resourceCulture;
        
        [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Performance", "CA1811:AvoidUncalledPrivateCode")]
        internal BusinessErrors() {
        }
        
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        public static global::System.Resources.ResourceManager ResourceManager {
            get {
                if (object.ReferenceEquals(resourceMan, null)) {
                    global::System.Resources.ResourceManager temp = new global::System.Resources.ResourceManager("Briraria.Delo.Identity.Module.Localization.BusinessErrors", typeof(BusinessErrors).Assembly);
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
        
        public static string PASS_MINLEN {
            get {
                return ResourceManager.GetString("PASS_MINLEN", resourceCulture);
            }
        }
        
        public static string PASS_ALF {
            get {
                return ResourceManager.GetString("PASS_ALF", resourceCulture);
            }
        }
        
        public static string PASS_CASE {
            get {
                return ResourceManager.GetString("PASS_CASE", resourceCulture);
            }
        }
        
        public static string PASS_NUM {
            get {
                return ResourceManager.GetString("PASS_NUM", resourceCulture);
            }
        }
        
        public static string PASS_SPEC {
            get {
                return ResourceManager.GetString("PASS_SPEC", resourceCulture);
            }
        }
        
        public static string PASS_OLD {
            get {
                return ResourceManager.GetString("PASS_OLD", resourceCulture);
            }
        }
        
        public static string PASS_LIST {
            get {
                return ResourceManager.GetString("PASS_LIST", resourceCulture);
            }
        }
        
        public static string PASSWORD_POLICY_HEAD {
            get {
                return ResourceManager.GetString("PASSWORD_POLICY_HEAD", resourceCulture);
            }
        }
        
        public static string ANOTHER_SESSION {
            get {
                return ResourceManager.GetString("ANOTHER_SESSION", resourceCulture);
            }
        }
        
        public static string ALREADY_BOUND {
            get {
                return ResourceManager.GetString("ALREADY_BOUND", resourceCulture);
            }
        }
        
        public static string NOT_BOUND {
            get {
                return ResourceManager.GetString("NOT_BOUND", resourceCulture);
            }
        }
        
        public static string ESIA_NAME {
            get {
                return ResourceManager.GetString("ESIA_NAME", resourceCulture);
            }
        }
        
        public static string WRONG_OLD_PASSWORD {
            get {
                return ResourceManager.GetString("WRONG_OLD_PASSWORD", resourceCulture);
            }
        }
        
        public static string WRONG_USER_NAME {
            get {
                return ResourceManager.GetString("WRONG_USER_NAME", resourceCulture);
            }
        }
        
        public static string MISSING_CLAIM {
            get {
                return ResourceManager.GetString("MISSING_CLAIM", resourceCulture);
            }
        }
        
        public static string LOGIN3 {
            get {
                return ResourceManager.GetString("LOGIN3", resourceCulture);
            }
        }
        
        public static string LOGIN8 {
            get {
                return ResourceManager.GetString("LOGIN8", resourceCulture);
            }
        }
    }
}
