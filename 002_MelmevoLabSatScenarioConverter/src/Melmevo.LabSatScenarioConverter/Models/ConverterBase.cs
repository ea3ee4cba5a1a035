using System.ComponentModel;
using Melmevo.LabSatScenarioConverter.ViewModels;

namespace Melmevo.LabSatScenarioConverter.Models
{
    /// <summary>
    /// A converter base for common functionality of If to IQ, IQ to IF and LS2 to LS3 converters.
    /// </summary>
    public abstract class ConverterBase : IConverter
    {
        protected ConverterBase(string sourcePath, ScenarioType destinationType, string destinationPath, BackgroundWorker backgroundWorker, DoWorkEventArgs doWorkEventArgs)
        {
            SourcePath = sourcePath;
            DestinationType = destinationType;
            DestinationPath = destinationPath;
            BackgroundWorker = backgroundWorker;
            DoWorkEventArgs = doWorkEventArgs;
        }

        public BackgroundWorker BackgroundWorker { get; set; }

        public string DestinationPath { get; set; }

        public ScenarioType DestinationType { get; set; }

        public DoWorkEventArgs DoWorkEventArgs { get; set; }

        public string SourcePath { get; set; }

        /// <summary>
        /// Converts the stored source to a LabSat format
        /// </summary>
        public abstract void Convert();
    }
}
