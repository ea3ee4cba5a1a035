using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Melmevo.LabSat.Plugins;
using Melmevo.LabSat.ViewModels;

namespace Melmevo.LabSat.Views
{
    public partial class RecordView : ActionViewBase
    {
        public RecordView()
        {
            InitializeComponent();
            InitialiseActionView(BufferHistory);
        }

        IPluginManager PluginManager
        {
            get { return ((ActionViewModelBase)DataContext).PluginManager; }
        }

        void PluginLoaded(object sender, RoutedEventArgs e)
        {
            var expander = (Expander)sender;
            expander.IsExpanded = PluginManager.ExpandedRecordPlugins.Contains(expander.DataContext);
        }

        void PluginExpanded(object sender, RoutedEventArgs e)
        {
            if (e.OriginalSource == sender)
            {
                PluginManager.ExpandRecordPlugin((IPlugin)((Expander)sender).DataContext);
            }
        }

        void PluginCollapsed(object sender, RoutedEventArgs e)
        {
            if (e.OriginalSource == sender)
            {
                PluginManager.CollapseRecordPlugin((IPlugin)((Expander)sender).DataContext);
            }
        }
    }
}
