using System.Windows;

namespace Melmevo.LabSatScenarioConverter
{
    /// <summary>
    /// The application; its resources create the Bootstrapper, which starts everything.
    /// </summary>
    public partial class App : Application
    {
    }
}
