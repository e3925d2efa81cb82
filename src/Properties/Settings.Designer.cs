namespace Melmeto.CloudSignatureUpdateAgent.Properties {
    
    
    [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute()]
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.VisualStudio.Editors.SettingsDesigner.SettingsSingleFileGenerator", "16.2.0.0")]
    internal sealed partial class Settings : global::System.Configuration.ApplicationSettingsBase {
        
        private static Settings defaultInstance = ((Settings)(global::System.Configuration.ApplicationSettingsBase.Synchronized(new Settings())));

        public static Settings Default {
            get {
                return defaultInstance;
            }
        }
        
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("#{Parameter.GeoLocateDataUrl}")]
        public string GeoLocateDataUrl {
            get {
                return ((string)(this["GeoLocateDataUrl"]));
            }
        }
        
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("#{Parameter.GeoLocateDataUrlGermany}")]
        public string GeoLocateDataUrlGermany {
            get {
                return ((string)(this["GeoLocateDataUrlGermany"]));
            }
        }
        
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("#{Parameter.CloudSignatureUpdateAgent_AzureApplicationId}")]
        public string AzureApplicationId {
            get {
                return ((string)(this["AzureApplicationId"]));
            }
        }
        
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("#{Parameter.CloudSignatureUpdateAgent_AzureApplicationRedirectUri}")]
        public string AzureApplicationRedirectUri {
            get {
                return ((string)(this["AzureApplicationRedirectUri"]));
            }
        }
        
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("#{Parameter.CloudSignatureUpdateAgent_AzureApplicationIdGermany}")]
        public string AzureApplicationIdGermany {
            get {
                return ((string)(this["AzureApplicationIdGermany"]));
            }
        }
        
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("#{Parameter.CloudSignatureUpdateAgent_AzureApplicationRedirectUriGermany}")]
        public string AzureApplicationRedirectUriGermany {
            get {
                return ((string)(this["AzureApplicationRedirectUriGermany"]));
            }
        }
        
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("False")]
        public bool IncludeAdditionalMailboxes {
            get {
                return ((bool)(this["IncludeAdditionalMailboxes"]));
            }
        }
        
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("5")]
        public int SilentAuthRetryAttempts {
            get {
                return ((int)(this["SilentAuthRetryAttempts"]));
            }
        }
        
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("00:00:05")]
        public global::System.TimeSpan SilentAuthRetryDelay {
            get {
                return ((global::System.TimeSpan)(this["SilentAuthRetryDelay"]));
            }
        }
        
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("00:01:00")]
        public global::System.TimeSpan LoginDialogSilentAuthDelay {
            get {
                return ((global::System.TimeSpan)(this["LoginDialogSilentAuthDelay"]));
            }
        }
        
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("3")]
        public int LoginDialogSilentAuthAttempts {
            get {
                return ((int)(this["LoginDialogSilentAuthAttempts"]));
            }
        }
    }
}
