using System.Windows;

namespace Melmevo.LabSatScenarioConverter.Views
{
    public partial class ShellView : Window
    {
        public ShellView()
        {
            // Loads the window's XAML; named elements are null before this call.
            InitializeComponent();
        }
    }
}
