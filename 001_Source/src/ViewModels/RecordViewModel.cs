/*
 * Drives the record screen: the user picks a target file and chooses whether recording runs
 * indefinitely or stops at a time or size limit. Start normalises the path, confirms any
 * overwrite, creates the scenario and recorder, and then hands over to the base Start. Each timer
 * tick first checks the chosen limit and stops the recording once it is reached, then runs the
 * base polling and refreshes length and size. Buffer-level assessment sets the overflow flag and
 * logs at rising severity.
 */
using System;
using System.ComponentModel.Composition;
using System.IO;
using System.Linq;
using System.Text;
using Caliburn.Micro;
using Microsoft.Win32;
using NLog;
using Melmevo.LabSat;
using Melmevo.LabSat.Model;
using MessageBox = System.Windows.MessageBox;
using MessageBoxResult = System.Windows.MessageBoxResult;

namespace Melmevo.LabSat.ViewModels
{
    [Export(typeof(RecordViewModel))]
    public class RecordViewModel : ActionViewModelBase
    {
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

        private RecordLengthType recordLengthType;
        /// <summary>
        /// Starts true, so a new screen records without limit. RecordFor and RecordIndefinitely are
        /// opposite views of this one flag.
        /// </summary>
        private bool recordIndefinitely = true;
        private double recordSize;
        private long recordTime;
        private string scenarioDescription;

        public RecordViewModel()
        {
        }

        public override string FormattedLength
        {
            get
            {
                // Without a loaded scenario this reads "-"; otherwise the base formatting applies.
                if (_currentScenario == null)
                {
                    return "-";
                }
                return base.FormattedLength;
            }
        }

        public override string FormattedSize
        {
            get
            {
                if (_currentScenario == null)
                {
                    return "-";
                }
                return base.FormattedSize;
            }
        }

        public bool RecordFor
        {
            get { return !recordIndefinitely; }
            set
            {
                // Both properties derive from the one flag, so both are notified.
                recordIndefinitely = !value;
                NotifyOfPropertyChange(() => RecordIndefinitely);
                NotifyOfPropertyChange(() => RecordFor);
            }
        }

        public bool RecordForIndefinitely
        {
            get { return recordLengthType == RecordLengthType.Indefinitely; }
            set
            {
                // Only a true assignment changes the type, so bound radio buttons switch it when
                // checked and ignore the false sent to the one being unchecked. These three
                // setters raise no change notification.
                if (value)
                {
                    recordLengthType = RecordLengthType.Indefinitely;
                }
            }
        }

        public bool RecordForSize
        {
            get { return recordLengthType == RecordLengthType.Size; }
            set
            {
                if (value)
                {
                    recordLengthType = RecordLengthType.Size;
                }
            }
        }

        public bool RecordForTime
        {
            get { return recordLengthType == RecordLengthType.Time; }
            set
            {
                if (value)
                {
                    recordLengthType = RecordLengthType.Time;
                }
            }
        }

        public bool RecordIndefinitely
        {
            get { return recordIndefinitely; }
            set
            {
                recordIndefinitely = value;
                NotifyOfPropertyChange(() => RecordIndefinitely);
                NotifyOfPropertyChange(() => RecordFor);
            }
        }

        public RecordLengthType RecordLengthType
        {
            get { return recordLengthType; }
            set
            {
                recordLengthType = value;
                NotifyOfPropertyChange(() => RecordLengthType);
            }
        }

        public double RecordSize
        {
            get { return recordSize; }
            set
            {
                recordSize = value;
                NotifyOfPropertyChange(() => RecordSize);
            }
        }

        public long RecordTime
        {
            get { return recordTime; }
            set
            {
                recordTime = value;
                NotifyOfPropertyChange(() => RecordTime);
            }
        }

        public string ScenarioDescription
        {
            get { return scenarioDescription; }
            set
            {
                scenarioDescription = value;
                NotifyOfPropertyChange(() => ScenarioDescription);
            }
        }

        public override void Browse()
        {
            var builder = new StringBuilder();
            // Extensions and descriptions are parallel arrays indexed together. For one type
            // described as "Scenario" with extension ".abc", the builder holds "Scenario|*.abc|",
            // and the trailing pipe is cut off for the filter.
            for (int i = 0; i < ShellViewModel.CurrentLabSat.AcceptedRecordFileExtensions.Length; i++)
            {
                builder.Append(ShellViewModel.CurrentLabSat.AcceptedRecordFileTypeDescriptions[i]);
                builder.Append("|*");
                builder.Append(ShellViewModel.CurrentLabSat.AcceptedRecordFileExtensions[i]);
                builder.Append("|");
            }

            SaveFileDialog saveFileDialog = new SaveFileDialog
            {
                Filter = builder.ToString(0, builder.Length - 1),
                RestoreDirectory = true,
                OverwritePrompt = false
            };

            bool? dialogResult = saveFileDialog.ShowDialog();
            // ShowDialog returns null or false when cancelled, and the path then stays unchanged.
            if (dialogResult != null && (bool)dialogResult)
            {
                CurrentScenarioPath = saveFileDialog.FileName;
            }
        }

        public override void Start()
        {
            // Appends the default extension when the path has no dot, or when the lower-cased text
            // from the last dot is not an accepted extension. For example, "drive" gains it, and
            // so does "drive.old" if ".old" is not in the list.
            if (CurrentScenarioPath.LastIndexOf('.') < 0 || !ShellViewModel.CurrentLabSat.AcceptedFileExtensions.Contains(CurrentScenarioPath.ToLower().Substring(CurrentScenarioPath.LastIndexOf('.'))))
            {
                CurrentScenarioPath += ShellViewModel.CurrentLabSat.DefaultFileExtension;
            }

            // Relative names are placed in the user's Documents folder (SpecialFolder.Personal).
            if (!Path.IsPathRooted(CurrentScenarioPath))
            {
                CurrentScenarioPath = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.Personal),
                    CurrentScenarioPath);
            }

            if (File.Exists(CurrentScenarioPath))
            {
                // Declining keeps the existing file and returns without starting. Accepting closes
                // any loaded scenario before deleting the file.
                MessageBoxResult dialogResult = MessageBox.Show(
                    "Scenario already exists, replace?", "Overwrite scenario?", System.Windows.MessageBoxButton.YesNo);

                if (dialogResult ==  MessageBoxResult.Yes)
                {
                    if (CurrentScenario != null)
                    {
                        CurrentScenario.Close();
                    }

                    File.Delete(CurrentScenarioPath);
                }
                else
                {
                    return;
                }
            }

            try
            {
                // Setting CurrentScenario sends ScenarioLoaded. The description applies only to an
                // ILabSat2Scenario, and an InvalidOperationException from its setter is ignored so
                // recording still starts.
                CurrentScenario = ShellViewModel.CurrentLabSat.GetScenario(CurrentScenarioPath);
                var v2Scenario = CurrentScenario as ILabSat2Scenario;
                if (v2Scenario != null)
                {
                    try
                    {
                        v2Scenario.Description = ScenarioDescription;
                    }
                    catch (InvalidOperationException) { }
                }

                // The recorder must be in _action before base.Start, which subscribes to it and
                // starts it.
                _action = ShellViewModel.CurrentLabSat.GetRecorder(CurrentScenario);
                base.Start();
            }
            catch (UnauthorizedAccessException)
            {
                // A permission failure from creating the scenario or recorder, or from starting,
                // reports the path and returns before the recently-used list, so only started
                // recordings are added to it.
                MessageBox.Show(string.Format("You do not have permission to write to {0}, please choose a different path", CurrentScenarioPath),
                                "Unauthorised Access");
                return;
            }
            var recentlyUsed = new MostRecentlyUsed();
            recentlyUsed.AddFile(CurrentScenarioPath);
        }

        public override void TimerTick(object state)
        {
            // The limit is checked before the base tick, so the stop happens ahead of this tick's
            // progress report.
            if (_currentScenario != null && _action != null && RecordingOverLimit())
            {
                Stop();
            }

            base.TimerTick(state);

            // Length and size grow while recording, so they are refreshed on every tick.
            NotifyOfPropertyChange(() => FormattedLength);
            NotifyOfPropertyChange(() => FormattedSize);
        }

        protected override void LogBufferLevel(int bufferLevel)
        {
            if (_currentScenario == null || _action == null)
            {
                return;
            }

            if (ShellViewModel.CurrentLabSat.Version == 1)
            {
                // On version 1 devices the overflow flag follows a peak level above 250 on every
                // call, so it can also be cleared here. A current level of 100 then forces it
                // true.
                BufferOverflow = ShellViewModel.CurrentLabSat.PeakBufferLevel > 250;

                // The thresholds are 100 for Error plus overflow, above 75 for Warn, and above 50
                // for Info. The enabled check is part of each else-if, so a level of 80 with Warn
                // disabled but Info enabled falls through and logs at Info.
                if (bufferLevel == 100)
                {
                    BufferOverflow = true;
                    if (Logger.IsErrorEnabled)
                    {
                        Logger.Error("Buffer level = {0}%", bufferLevel);
                    }
                }
                else if (bufferLevel > 75 && Logger.IsWarnEnabled)
                {
                    Logger.Warn("Buffer level = {0}%", bufferLevel);
                }
                else if (bufferLevel > 50 && Logger.IsInfoEnabled)
                {
                    Logger.Info("Buffer level = {0}%", bufferLevel);
                }
            }
            else
            {
                // Version 2 devices only ever set the flag here; it stays set until Start or
                // BufferOverflowReset clears it.
                if (bufferLevel == 100)
                {
                    BufferOverflow = true;
                    if (Logger.IsErrorEnabled)
                    {
                        Logger.Error("Buffer level = {0}%", bufferLevel);
                    }
                }
                else if (bufferLevel > 75 && Logger.IsWarnEnabled)
                {
                    Logger.Warn("Buffer level = {0}%", bufferLevel);
                }
                else if (bufferLevel > 50 && Logger.IsInfoEnabled)
                {
                    Logger.Info("Buffer level = {0}%", bufferLevel);
                }
            }
        }

        protected override void OnActivate()
        {
            // The base call creates the polling timer first, even when no device is present.
            base.OnActivate();
            if (ShellViewModel.CurrentLabSat == null)
                return;
            ShellViewModel.CurrentLabSat.Mode = LabSatMode.Record;

            var labsat2 = ShellViewModel.CurrentLabSat as ILabSat2;
            if (labsat2 != null)
            {
                // Assigning through the property setter writes the device's current mode back and
                // raises the change notification, so the view shows it.
                ChannelMode = labsat2.ChannelMode;
            }
        }

        protected bool RecordingOverLimit()
        {
            if (_currentScenario == null)
            {
                return false;
            }

            // Time compares the scenario's elapsed seconds with RecordTime. Size treats RecordSize
            // as gigabytes of 1024^3 bytes, so for example 1.5 means 1610612736 bytes.
            // Indefinitely, and any other type, never reports the limit as reached.
            switch (recordLengthType)
            {
                case RecordLengthType.Time:
                    return _currentScenario.CurrentSeconds >= recordTime;
                case RecordLengthType.Size:
                    return _currentScenario.CurrentBytes >= recordSize * 1024 * 1024 * 1024;
                default:
                    return false;
            }
        }
    }
}
