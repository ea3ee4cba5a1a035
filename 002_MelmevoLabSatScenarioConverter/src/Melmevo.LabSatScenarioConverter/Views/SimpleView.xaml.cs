using System.Windows;

namespace Melmevo.LabSatScenarioConverter.Views
{
    /// <summary>
    /// The progress of a conversion started from the command line; its DataContext is the ShellViewModel.
    /// </summary>
    public partial class SimpleView : Window
    {
        public SimpleView()
        {
            // Loads the XAML; its named elements exist only after this call.
            InitializeComponent();
        }
    }
}
