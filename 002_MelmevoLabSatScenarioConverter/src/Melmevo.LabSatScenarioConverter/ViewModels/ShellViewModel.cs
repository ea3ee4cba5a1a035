using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Caliburn.Micro;
using Melmevo.LabSatScenarioConverter.Models;

namespace Melmevo.LabSatScenarioConverter.ViewModels
{
    /// <summary>
    /// Converts a scenario between LabSat 1 .bin, LabSat 2 .ls2 and LabSat 3 .ls3.
    /// </summary>
    public class ShellViewModel : Screen
    {
        string sourcePath;
        string destinationPath;
        ScenarioType destinationType = ScenarioType.LabSat3;
        int progress;

        public ShellViewModel()
        {
            DisplayName = "LabSat Scenario Converter";
        }

        public string SourcePath
        {
            get
            {
                return sourcePath;
            }

            set
            {
                sourcePath = value;
                NotifyOfPropertyChange(() => SourcePath);
            }
        }

        public string DestinationPath
        {
            get
            {
                return destinationPath;
            }

            set
            {
                destinationPath = value;
                NotifyOfPropertyChange(() => DestinationPath);
            }
        }

        public ScenarioType DestinationType
        {
            get
            {
                return destinationType;
            }

            set
            {
                destinationType = value;
                NotifyOfPropertyChange(() => DestinationType);
            }
        }

        /// <summary>Failures are only logged, not shown.</summary>
        public bool Quiet { get; set; }

        /// <summary>Percent done, 0 to 100.</summary>
        public int Progress
        {
            get
            {
                return progress;
            }

            set
            {
                progress = value;
                NotifyOfPropertyChange(() => Progress);
            }
        }

        public void Convert()
        {
            Convert(false);
        }

        /// <summary>
        /// Runs the converter that the source and the destination call for on a background worker.
        /// </summary>
        /// <param name="wait">Return only once the conversion has ended.</param>
        public void Convert(bool wait)
        {
            // Convert(true) blocks on this until DoWork ends; the worker disposes it when nobody
            // waits, the caller after WaitOne otherwise.
            var ended = new ManualResetEvent(false);
            var worker = new BackgroundWorker { WorkerReportsProgress = true, WorkerSupportsCancellation = true };
            worker.DoWork += (sender, e) =>
            {
                try
                {
                    GetConverter(worker, e).Convert();
                }
                catch (Exception ex)
                {
                    Trace.TraceError("Converting {0} failed: {1}", SourcePath, ex);
                    // A non-null Result marks the run as failed for the completed handler.
                    e.Result = ex.Message;
                }
                finally
                {
                    // Set in finally so a waiting caller is released even when the conversion
                    // throws.
                    ended.Set();
                    if (!wait)
                    {
                        ended.Dispose();
                    }
                }
            };
            worker.ProgressChanged += (sender, e) => Progress = e.ProgressPercentage;
            worker.RunWorkerCompleted += (sender, e) =>
            {
                Progress = 100;
                // Cancelled is tested first because reading Result of a cancelled run throws.
                if (!Quiet && !e.Cancelled && e.Result != null)
                {
                    ShowError((string)e.Result);
                }
            };

            // Reset so the 100 left by an earlier run does not show.
            Progress = 0;
            worker.RunWorkerAsync();
            if (wait)
            {
                // Returns once DoWork ends, which can be before the completed handler sets
                // Progress to 100 or shows the error.
                ended.WaitOne();
                ended.Dispose();
            }
        }

        /// <summary>
        /// The extension is compared case-insensitively: .bin goes to any destination but LabSat 1,
        /// .ls2 or .ls3 to LabSat 1, and .ls2 and .ls3 to each other. The same format or any other
        /// extension throws NotSupportedException, which DoWork reports as a failure.
        /// </summary>
        IConverter GetConverter(BackgroundWorker worker, DoWorkEventArgs e)
        {
            var extension = (Path.GetExtension(SourcePath) ?? string.Empty).ToLowerInvariant();
            if (extension == ".bin" && DestinationType != ScenarioType.LabSat1)
            {
                return new IfToIqConverter(SourcePath, DestinationType, DestinationPath, worker, e);
            }

            if ((extension == ".ls2" || extension == ".ls3") && DestinationType == ScenarioType.LabSat1)
            {
                return new IqToIfConverter(SourcePath, DestinationType, DestinationPath, worker, e);
            }

            if ((extension == ".ls2" && DestinationType == ScenarioType.LabSat3) || (extension == ".ls3" && DestinationType == ScenarioType.LabSat2))
            {
                return new Ls2ToLs3Converter(SourcePath, DestinationType, DestinationPath, worker, e);
            }

            throw new NotSupportedException(string.Format("{0} cannot be converted to {1}", Path.GetFileName(SourcePath), DestinationType));
        }

        static void ShowError(string message)
        {
            System.Windows.MessageBox.Show(message, "LabSat Scenario Converter");
        }
    }
}
