/*
 * Shows one scenario's details in its own window. The scenario comes from the constructor,
 * OnInitialize turns the hosting window into a tool window and sets its title, ScenarioLength
 * formats the length as hh:mm:ss, and Ok closes the screen.
 */
using System.Windows;

using Caliburn.Micro;
using Melmevo.LabSat.Library;

namespace Melmevo.LabSat.ViewModels
{
    public class ScenarioViewModel : Screen
    {
        private IScenario _scenario;
        public ScenarioViewModel(IScenario scenario)
        {
            _scenario = scenario;            
        }

        protected override void OnInitialize()
        {
            base.OnInitialize();
            // If the view is not hosted in a Window, both the style and the title are left
            // unchanged.
            var window = this.GetView() as Window;
            if (window == null)
            {
                return;
            }

            window.WindowStyle = WindowStyle.ToolWindow;
            DisplayName = "Scenario Details";
        }
        public IScenario Scenario
        {
            get
            {
                return _scenario;
            }
            set
            {
                _scenario = value;
                NotifyOfPropertyChange(() => Scenario);
            }
        }
        public string ScenarioLength
        {
            get
            {
                return System.TimeSpan.FromSeconds(Scenario.Length).ToString("c");
            }
        }

        public void Ok()
        {
            TryClose();
        }
    }
}
