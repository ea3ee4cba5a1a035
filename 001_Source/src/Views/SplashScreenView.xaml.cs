using System.Windows.Controls;

namespace Melmevo.LabSat.Views
{
    public partial class SplashScreenView : UserControl
    {
        public SplashScreenView()
        {
            // Loads the XAML; named elements are null until this has run.
            InitializeComponent();
        }
    }
}
