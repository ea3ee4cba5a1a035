/*
 * Builds the main window from its XAML, then binds its Left, Top, Width and Height both ways to
 * the WindowLeft, WindowTop, WindowWidth and WindowHeight settings.
 */
using System.Windows;
using System.Windows.Data;

namespace Melmevo.LabSat.Views
{
    public partial class ShellView : Window
    {
        public ShellView()
        {
            // This must run before the bindings below: a binding replaces any Left, Top, Width or
            // Height the XAML set, so the settings decide the first placement.
            InitializeComponent();

            // The window keeps its position and size in the settings.
            SetBinding(LeftProperty, new Binding("WindowLeft") { Source = Properties.Settings.Default, Mode = BindingMode.TwoWay });
            SetBinding(TopProperty, new Binding("WindowTop") { Source = Properties.Settings.Default, Mode = BindingMode.TwoWay });
            SetBinding(WidthProperty, new Binding("WindowWidth") { Source = Properties.Settings.Default, Mode = BindingMode.TwoWay });
            SetBinding(HeightProperty, new Binding("WindowHeight") { Source = Properties.Settings.Default, Mode = BindingMode.TwoWay });
        }
    }
}
