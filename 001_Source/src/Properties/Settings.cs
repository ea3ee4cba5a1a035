/*
 * Completes the application settings class with an empty constructor and two handlers, for
 * setting-changing and settings-saving events, whose bodies do nothing.
 */
using System.Configuration;
using System.ComponentModel;
using System.Xml.Serialization;

namespace Melmevo.LabSat.Properties {
    internal sealed partial class Settings {

        public Settings() {
        }
        
        private void SettingChangingEventHandler(object sender, SettingChangingEventArgs e) {
        }
        
        private void SettingsSavingEventHandler(object sender, CancelEventArgs e) {
        }
    }
}
