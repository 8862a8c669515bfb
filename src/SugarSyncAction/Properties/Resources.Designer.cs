namespace SugarSyncAction.Properties {
    /// <summary>
    ///   A strongly-typed resource class, for looking up localized strings, etc.
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Resources.Tools.StronglyTypedResourceBuilder", "4.0.0.0")]
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    internal class Resources {
        
        private static global::System.Resources.ResourceManager resourceMan;
        
        private static global::System.Globalization.CultureInfo resourceCulture;
        
        [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Performance", "CA1811:AvoidUncalledPrivateCode")]
        internal Resources() {
        }
        
        /// <summary>
        ///   Returns the cached ResourceManager instance used by this class.
        /// </summary>
        internal static global::System.Resources.ResourceManager GetResourceManager() {
            if (object.ReferenceEquals(resourceMan, null)) {
                global::System.Resources.ResourceManager temp = new global::System.Resources.ResourceManager("SugarSyncAction.Properties.Resources", typeof(Resources).Assembly);
                resourceMan = temp;
            }
            return resourceMan;
        }
        
        /// <summary>
        ///   Gets the culture used for resource lookups.
        /// </summary>
        internal static global::System.Globalization.CultureInfo GetCulture() {
            return resourceCulture;
        }
        
        /// <summary>
        ///   Overrides the current thread's CurrentUICulture property for all
        ///   resource lookups using this strongly typed resource class.
        /// </summary>
        internal static void SetCulture(global::System.Globalization.CultureInfo culture) {
            resourceCulture = culture;
        }
        
        internal static string GetFileExistsMessage() {
            return GetResourceManager().GetString("CannotOverwriteTheExistingFile", resourceCulture);
        }

        internal static string GetGenericErrorMessage() {
            return GetResourceManager().GetString("RegisteredInformationChanges", resourceCulture);
        }
        
        internal static string GetLoginErrorMessage() {
            return GetResourceManager().GetString("SugarSyncNotLoginInfo", resourceCulture);
        }
    }
}
