/*
 * Chooses at startup between the normal shell window and a command-line conversion. When a file
 * path is passed, a ShellViewModel is set to write LabSat3 output next to that file. It then runs
 * the conversion either silently, with -q or /q, or behind a SimpleView that ends the application
 * once Progress reaches 100.
 */
using System;
using System.IO;
using System.Linq;
using System.Linq.Expressions;
using System.Windows;
using Caliburn.Micro;
using Melmevo.Core;
using Melmevo.LabSatScenarioConverter.ViewModels;
using Melmevo.LabSatScenarioConverter.Views;

namespace Melmevo.LabSatScenarioConverter
{
    public class Bootstrapper : Bootstrapper<ShellViewModel>
    {
        protected override void OnStartup(object sender, StartupEventArgs e)
        {
             var args = Environment.GetCommandLineArgs();
            // args[0] is the program path. SkipWhile drops only leading quiet switches, so both
            // "-q file" and "file -q" yield the file, while a lone "-q" yields null, which
            // File.Exists rejects.
            if (args.Length >= 2)
            {
                // check for -q and /q as command line parameters
                var source = args.Skip(1)
                                 .SkipWhile(a => QuietArguments.Contains(a.ToUpperInvariant()))
                                 .FirstOrDefault();

                if (!File.Exists(source))
                {
                    Application.Shutdown();
                    return;
                }

                var converter = new ShellViewModel { Quiet = true, SourcePath = source, DestinationPath = Path.GetDirectoryName(source), DestinationType = ScenarioType.LabSat3 };

                if (args.Any(a => a.ToUpperInvariant() == "-Q" || a.ToUpperInvariant() == "/Q"))
                {
                    converter.Convert(true);
                    Application.Shutdown();
                    return;
                }

                converter.PropertyChanged += (s, a) =>
                    {
                        if (a.PropertyName == PropertyHelper.GetPropertyName<ShellViewModel>(c => c.Progress) &&
                            converter.Progress >= 100)
                        {
                            Application.Shutdown();
                        }
                    };

                new SimpleView { DataContext = converter }.Show();

                converter.Convert();
                return;
            }

            // With no file argument, Caliburn.Micro's default startup displays the ShellViewModel
            // window.
            base.OnStartup(sender, e);
        }

        static readonly string[] QuietArguments = new[] { "-Q", "/Q" };
    }
}
