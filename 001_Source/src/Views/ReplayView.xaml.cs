using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Melmevo.LabSat.Plugins;
using Melmevo.LabSat.ViewModels;

namespace Melmevo.LabSat.Views
{
    public partial class ReplayView : ActionViewBase
    {
        public ReplayView()
        {
            InitializeComponent();
            InitialiseActionView(BufferHistory);
        }

        IPluginManager PluginManager
        {
            get { return ((ActionViewModelBase)DataContext).PluginManager; }
        }

        /// <summary>
        /// A recent scenario chosen from the list; the list is refilled whenever a scenario is added, which must not clear the choice.
        /// </summary>
        void ScenarioSelected(object sender, SelectionChangedEventArgs e)
        {
            if (e.AddedItems.Count == 1)
            {
                ((ReplayViewModel)DataContext).CurrentScenarioPath = (string)e.AddedItems[0];
            }
        }

        void PluginLoaded(object sender, RoutedEventArgs e)
        {
            var expander = (Expander)sender;
            expander.IsExpanded = PluginManager.ExpandedReplayPlugins.Contains(expander.DataContext);
        }

        void PluginExpanded(object sender, RoutedEventArgs e)
        {
            if (e.OriginalSource == sender)
            {
                PluginManager.ExpandReplayPlugin((IPlugin)((Expander)sender).DataContext);
            }
        }

        void PluginCollapsed(object sender, RoutedEventArgs e)
        {
            if (e.OriginalSource == sender)
            {
                PluginManager.CollapseReplayPlugin((IPlugin)((Expander)sender).DataContext);
            }
        }
    }
}
