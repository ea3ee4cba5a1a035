/*
 * Splash screen whose Version text is read from the conducting shell, so its Parent must be a
 * ShellViewModel.
 */
using System.ComponentModel.Composition;
using Caliburn.Micro;

namespace Melmevo.LabSat.ViewModels
{
    [Export(typeof(SplashScreenViewModel))]
    public class SplashScreenViewModel : Screen
    {
        [Import]
        public ShellViewModel ShellViewModel { get; set; }
        
        public string Version
        {
            get
            {
                return ((ShellViewModel)this.Parent).Version;
            }
        }
    }
}
