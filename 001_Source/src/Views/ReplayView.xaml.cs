using System.Windows.Controls;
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
    }
}
