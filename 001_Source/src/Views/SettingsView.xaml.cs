/*
 * Settings screen code-behind that keeps each plugin check box in line with the plugin manager
 * from the view model. On load, a box shows whether its plugin is enabled. Checking or unchecking
 * the box enables or disables that plugin.
 */
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Melmevo.LabSat.Plugins;
using Melmevo.LabSat.ViewModels;

namespace Melmevo.LabSat.Views
{
    public partial class SettingsView : UserControl
    {
        public SettingsView()
        {
            InitializeComponent();
        }

        IPluginManager PluginManager
        {
            // Assumes the DataContext is a SettingsViewModel; any other context throws
            // InvalidCastException.
            get { return ((SettingsViewModel)DataContext).PluginManager; }
        }

        void PluginLoaded(object sender, RoutedEventArgs e)
        {
            var box = (CheckBox)sender;
            box.IsChecked = PluginManager.EnabledPlugins.Contains(box.DataContext);
        }

        void PluginChecked(object sender, RoutedEventArgs e)
        {
            PluginManager.EnablePlugin((IPlugin)((CheckBox)sender).DataContext);
        }

        void PluginUnchecked(object sender, RoutedEventArgs e)
        {
            PluginManager.DisablePlugin((IPlugin)((CheckBox)sender).DataContext);
        }
    }
}
