using System.Configuration;
using System.Diagnostics;
using System.ComponentModel;
using System.CodeDom.Compiler;


namespace MiteVex.Properties
{
    [GeneratedCodeAttribute("Microsoft.VisualStudio.Editors.SettingsDesigner.SettingsSingleFileGenerator", "11.0.0.0")]
    sealed internal class Settings : ApplicationSettingsBase
    {
        public Settings()
        {
        }

        private static Settings defaultInstance = ((Settings)(SettingsBase.Synchronized(new Settings())));

        private void SettingChangingEventHandler(object sender, SettingChangingEventArgs e)
        {
        }

        private void SettingsSavingEventHandler(object sender, CancelEventArgs e)
        {
        }

        public static Settings Default
        {
            get
            {
                return Settings.defaultInstance;
            }
        }
        [DebuggerNonUserCode]        
        [UserScopedSetting()]
        [DefaultSettingValue("")]
        public string LaunchCommandWorkingDirectory
        {
            get
            {
                return ((string)(this["LaunchCommandWorkingDirectory"]));
            }
            
            set
            {
                this["LaunchCommandWorkingDirectory"] = value;
            }
        }
        
        [DebuggerNonUserCode]
        [DefaultSettingValue("False")]
        [UserScopedSetting()]
        public bool LaunchCommandAtStartup
        {
            get
            {
                return ((bool)(this["LaunchCommandAtStartup"]));
            }
            set
            {
                this["LaunchCommandAtStartup"] = value;
            }
        }
        [DefaultSettingValue("c:\\Python27\\Python.exe track.py")]
        [DebuggerNonUserCode]
        [UserScopedSetting()]
        public string LaunchProgramWithOptions
        {
            get
            {
                return ((string)(this["LaunchProgramWithOptions"]));
            }
            set
            {
                this["LaunchProgramWithOptions"] = value;
            }
        }
    }
}
