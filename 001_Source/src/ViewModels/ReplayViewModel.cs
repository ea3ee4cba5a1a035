/*
 * Runs the replay screen. The user picks a scenario file, by browsing or from the recent-files
 * list, and the connected LabSat loads it. The user then sets a playback selection, channel mode,
 * mutes, attenuation and repeat options, and starts a replayer action through the base class.
 * Loading a scenario runs on a thread-pool worker under scenarioLock, where LabSat 2 bands and
 * channel mode are matched to the file. Position is always clamped to the selection. TimerTick
 * stops playback past the selection end, and ActionCompleted either rewinds or arms a one-shot
 * timer that calls Start again.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using Caliburn.Micro;
using Microsoft.Win32;
using MessageBox = System.Windows.MessageBox;
using NLog;
using Melmevo.LabSat.Library;
using Melmevo.LabSat.Model;
using Melmevo.LabSat.Plugins.Messages;
using Melmevo.LabSat.Properties;

namespace Melmevo.LabSat.ViewModels
{
    /// <summary>
    /// Exported to MEF under its concrete type, so it can be imported as a ReplayViewModel.
    /// </summary>
    [Export(typeof(ReplayViewModel))]
    public class ReplayViewModel : ActionViewModelBase
    {
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// When true, a change to either channel's attenuation or mute is mirrored onto the other
        /// channel.
        /// </summary>
        private bool attenuationLinked;

        private bool channelAEnabled;

        private bool channelBEnabled;

        /// <summary>
        /// Mode handed to each new replayer in Start.
        /// </summary>
        private ChannelMode channelMode;

        /// <summary>
        /// Time the current repeat countdown began; DateTime.MinValue means no restart is pending,
        /// which CanStop and FormattedRepeatCount rely on.
        /// </summary>
        private DateTime delayStart = DateTime.MinValue;

        /// <summary>
        /// Recent-files list; it is replaced on every activation, and AddFile and
        /// PopulateScenariosCombo create it if it is still null.
        /// </summary>
        private MostRecentlyUsed mru;

        private bool muteChannelA;

        private bool muteChannelB;

        private bool repeat;

        /// <summary>
        /// Completed playbacks in the current repeat run; Stop resets it to zero, and so does the
        /// end of a run.
        /// </summary>
        private int repeatCount;

        /// <summary>
        /// Seconds to wait between the end of one playback and the next start.
        /// </summary>
        private int repeatDelay;

        /// <summary>
        /// One-shot timer that calls Start after the repeat delay; it is null when no restart is
        /// scheduled.
        /// </summary>
        private Timer repeatDelayTimer;

        private RepeatTimesType repeatMode;

        /// <summary>
        /// Latest value passed to the CurrentScenario setter; background work queued for any older
        /// value sees the mismatch and skips.
        /// </summary>
        private IScenario requestedScenario;

        private readonly object scenarioLock = new object();

        /// <summary>
        /// Count compared against repeatCount in XTimes mode to decide whether another playback
        /// follows.
        /// </summary>
        private int repeatTimes;

        /// <summary>
        /// Selection bounds in seconds within the scenario.
        /// </summary>
        private long selectionEnd;

        private long selectionStart;

        private IObservableCollection<string> scenarios = new BindableCollection<string>();

        #region Public properties

        public float Attenuation
        {
            get
            {
                // The getter tolerates a missing shell or device and shows 0, but the setter
                // expects a connected LabSat.
                if (ShellViewModel != null && ShellViewModel.CurrentLabSat != null)
                {
                    return ShellViewModel.CurrentLabSat.Attenuation;
                }

                return 0f;
            }

            set
            {
                ShellViewModel.CurrentLabSat.Attenuation = value;
                NotifyOfPropertyChange(() => Attenuation);
            }
        }

        public decimal AttenuationChannelA
        {
            get
            {
                // Devices that are not ILabSat2 have no per-channel attenuation, so 0 is shown.
                if (!(ShellViewModel.CurrentLabSat is ILabSat2))
                {
                    return 0;
                }

                return (ShellViewModel.CurrentLabSat as ILabSat2).ChannelAAttenuation;
            }

            set
            {
                if (ShellViewModel.CurrentLabSat is ILabSat2)
                {
                    var labSat = ShellViewModel.CurrentLabSat as ILabSat2;
                    // Keeps linked channels a fixed distance apart: with A at 2 and B at 4 linked,
                    // setting A to 5 gives a difference of 3 and moves B to 7.
                    var difference = value - labSat.ChannelAAttenuation;
                    labSat.ChannelAAttenuation = value;
                    if (AttenuationLinked)
                    {
                        labSat.ChannelBAttenuation += difference;
                    }
                }

                // Raised even when the device is not ILabSat2, so the view re-reads the value and
                // falls back to 0.
                NotifyOfPropertyChange(() => AttenuationChannelA);
                if (AttenuationLinked)
                {
                    NotifyOfPropertyChange(() => AttenuationChannelB);
                }
            }
        }

        public bool AttenuationChannelAEnabled
        {
            get
            {
                // Attenuation is editable only for an unmuted channel; the MuteChannelA setter
                // raises this property's change.
                return !MuteChannelA;
            }
        }

        public decimal AttenuationChannelB
        {
            get
            {
                if (!(ShellViewModel.CurrentLabSat is ILabSat2))
                {
                    return 0;
                }

                return (ShellViewModel.CurrentLabSat as ILabSat2).ChannelBAttenuation;
            }

            set
            {
                if (ShellViewModel.CurrentLabSat is ILabSat2)
                {
                    var labSat = ShellViewModel.CurrentLabSat as ILabSat2;
                    var difference = value - labSat.ChannelBAttenuation;
                    labSat.ChannelBAttenuation = value;
                    if (AttenuationLinked)
                    {
                        labSat.ChannelAAttenuation += difference;
                    }
                }

                NotifyOfPropertyChange(() => AttenuationChannelB);
                if (AttenuationLinked)
                {
                    NotifyOfPropertyChange(() => AttenuationChannelA);
                }
            }
        }

        public bool AttenuationChannelBEnabled
        {
            get
            {
                return !MuteChannelB;
            }
        }

        public bool AttenuationLinked
        {
            get
            {
                return attenuationLinked;
            }

            set
            {
                if (value)
                {
                    // Both channels are equalised before the flag is set, so these assignments do
                    // not pass a difference to each other. The assignment to B runs first, and
                    // with A at 3 and B at 5 both end at 5.
                    AttenuationChannelA = AttenuationChannelB = Math.Max(AttenuationChannelA, AttenuationChannelB);
                }

                attenuationLinked = value;
                NotifyOfPropertyChange(() => AttenuationLinked);
            }
        }

        public override int Buffer
        {
            get
            {
                return base.Buffer;
            }

            set
            {
                // For devices above version 1, 100 minus the input is stored, so 30 becomes 70.
                // The getter does not undo this, and LogBufferLevel treats a low level as near
                // overflow on these devices.
                if (ShellViewModel.CurrentLabSat != null && ShellViewModel.CurrentLabSat.Version > 1)
                {
                    base.Buffer = 100 - value;
                }
                else
                {
                    base.Buffer = value;
                }
            }
        }

        public bool CanInfo
        {
            get
            {
                return CanStart || CanStop;
            }
        }

        public bool CanRewind
        {
            get
            {
                return Position > SelectionStart;
            }
        }

        public override bool CanStop
        {
            get
            {
                // Stop stays available during a repeat countdown, so the scheduled restart can be
                // cancelled.
                return base.CanStop || delayStart > DateTime.MinValue;
            }
        }

        public bool ChannelAEnabled
        {
            get
            {
                return channelAEnabled;
            }

            set
            {
                // Enabling a channel unmutes it. The mute setter also updates a running replayer
                // and, when attenuation is linked, the other channel.
                channelAEnabled = value;
                MuteChannelA = !channelAEnabled;
            }
        }

        public bool ChannelBEnabled
        {
            get
            {
                return channelBEnabled;
            }

            set
            {
                channelBEnabled = value;
                MuteChannelB = !channelBEnabled;
            }
        }

        public override ChannelMode ChannelMode
        {
            get
            {
                return channelMode;
            }

            set
            {
                channelMode = value;
                NotifyOfPropertyChange(() => ChannelMode);
                // A new mode re-derives which channels are enabled, and that in turn updates the
                // mutes.
                SetChannelsEnabled();
            }
        }

        public ChannelMode[] ChannelModeOptions
        {
            get
            {
                // Modes offered in the view: none without a scenario or device, only ChannelA on
                // devices that are not ILabSat2, the device's own options when auto-configuration
                // is off, and otherwise the modes the scenario supports.
                if (CurrentScenario == null || ShellViewModel.CurrentLabSat == null)
                {
                    return new ChannelMode[0];
                }

                if (!(ShellViewModel.CurrentLabSat is ILabSat2))
                {
                    return new[] { ChannelMode.ChannelA };
                }

                if (!Settings.Default.AutoConfigureLS2Enabled)
                {
                    return (ShellViewModel.CurrentLabSat as ILabSat2).ChannelModeOptions;
                }

                return (CurrentScenario as ILabSat2Scenario).ChannelModeOptions;
            }
        }

        public override IScenario CurrentScenario
        {
            get
            {
                return base.CurrentScenario;
            }

            set
            {
                // Busy is raised at once. Only the worker for the most recent request clears it in
                // its finally block, so a quick series of selections keeps the shell busy until
                // the last one is done.
                ShellViewModel.IsBusy = true;
                _currentScenario = value; // read at once by Start, before the work below has run
                requestedScenario = value;
                // The work below runs on a thread-pool thread, so the setter returns before
                // base.CurrentScenario, the selection or the channel mode have changed.
                ThreadPool.QueueUserWorkItem(
                    obj =>
                    {
                        Monitor.Enter(scenarioLock); // one scenario's work at a time
                        try
                        {
                            if (value != requestedScenario)
                            {
                                return; // a newer scenario was set: its own work follows
                            }

                            base.CurrentScenario = value;
                            // The selection is reset to the whole scenario: start 0, and end equal
                            // to its length in seconds.
                            SelectionStart = 0;
                            SelectionEnd = _currentScenario == null ? 0 : _currentScenario.Length;
                            var labSat2 = ShellViewModel.CurrentLabSat as ILabSat2;
                            var scenario = _currentScenario as ILabSat2Scenario;
                            if (labSat2 != null && scenario != null)
                            {
                                if (Settings.Default.AutoConfigureLS2Enabled)
                                {
                                    try
                                    {
                                        // A scenario recorded in one channel's satellite
                                        // configuration can leave the other band NotValid. That
                                        // band is filled from the recorded one, so both device
                                        // bands can be set from the file.
                                        if (scenario.ChannelMode == ChannelMode.ChannelASatelliteConfiguration && scenario.RecorderUserConfiguration.ChannelBBand == ChannelBand.NotValid)
                                        {
                                            scenario.RecorderUserConfiguration.ChannelBBand = scenario.RecorderUserConfiguration.ChannelABand;
                                        }

                                        if (scenario.ChannelMode == ChannelMode.ChannelBSatelliteConfiguration && scenario.RecorderUserConfiguration.ChannelABand == ChannelBand.NotValid)
                                        {
                                            scenario.RecorderUserConfiguration.ChannelABand = scenario.RecorderUserConfiguration.ChannelBBand;
                                        }

                                        // Only bands that differ are written to the device.
                                        if (labSat2.UserConfiguration.ChannelABand != scenario.RecorderUserConfiguration.ChannelABand)
                                        {
                                            labSat2.UserConfiguration.ChannelABand = scenario.RecorderUserConfiguration.ChannelABand;
                                        }

                                        if (labSat2.UserConfiguration.ChannelBBand != scenario.RecorderUserConfiguration.ChannelBBand)
                                        {
                                            labSat2.UserConfiguration.ChannelBBand = scenario.RecorderUserConfiguration.ChannelBBand;
                                        }

                                        // Setting the mode through the property also re-derives
                                        // the channel enables and notifies the view.
                                        if (ChannelMode != scenario.ChannelMode)
                                        {
                                            ChannelMode = scenario.ChannelMode;
                                        }
                                    }
                                    catch (Exception)
                                    {
                                        // Any failure while configuring clears the scenario. That
                                        // assignment sets requestedScenario to null and queues
                                        // another work item, so this item's finally leaves IsBusy
                                        // to the later one. The path reset and the message box run
                                        // on the UI thread.
                                        CurrentScenario = null;
                                        Execute.OnUIThread(
                                            () =>
                                            {
                                                CurrentScenarioPath = null;
                                                MessageBox.Show(
                                                    "The connected LabSat cannot be configured to replay this scenario.  Please choose another scenario for replay.");
                                            });
                                    }
                                }
                                else if (!scenario.ChannelModeOptions.Contains(ChannelMode))
                                {
                                    // Without auto-configuration, a mode the scenario cannot
                                    // replay is replaced by its first supported mode, or by the
                                    // enum default if the list is empty.
                                    ChannelMode = scenario.ChannelModeOptions.FirstOrDefault();
                                }
                            }

                            SetChannelsEnabled();
                            // An empty property name makes the view re-read every binding.
                            NotifyOfPropertyChange(string.Empty);
                        }
                        finally
                        {
                            if (value == requestedScenario)
                            {
                                ShellViewModel.IsBusy = false;
                            }

                            Monitor.Exit(scenarioLock);
                        }
                    });
            }
        }

        public override string CurrentScenarioPath
        {
            get
            {
                return base.CurrentScenarioPath;
            }

            set
            {
                // Only a changed path has any effect. The path goes to the recent list only when
                // it is non-empty and the device accepts its extension, but it is stored either
                // way.
                if (value != _currentScenarioPath)
                {
                    if (string.IsNullOrEmpty(value)
                        || (ShellViewModel != null && ShellViewModel.CurrentLabSat != null
                            && ShellViewModel.CurrentLabSat.AcceptedFileExtensions.Contains(Path.GetExtension(value))))
                    {
                        if (!string.IsNullOrEmpty(value))
                        {
                            AddFile(value);
                        }
                    }

                    base.CurrentScenarioPath = value;
                    // A path to a missing file leaves no scenario loaded; otherwise the device
                    // parses the file and the setter configures it in the background.
                    CurrentScenario = File.Exists(CurrentScenarioPath) ? ShellViewModel.CurrentLabSat.GetScenario(CurrentScenarioPath) : null;
                }
            }
        }

        public decimal DigitalNoise
        {
            get
            {
                if (ShellViewModel != null && ShellViewModel.CurrentLabSat is ILabSat2)
                {
                    return (ShellViewModel.CurrentLabSat as ILabSat2).DigitalNoise;
                }

                return 0;
            }

            set
            {
                // The value is saved before the device check, so it is kept without an ILabSat2
                // device and reapplied by OnActivate.
                Settings.Default.DigitalNoise = value;

                if (ShellViewModel == null || ShellViewModel.CurrentLabSat == null || !(ShellViewModel.CurrentLabSat is ILabSat2))
                {
                    return;
                }

                (ShellViewModel.CurrentLabSat as ILabSat2).DigitalNoise = value;
                NotifyOfPropertyChange(() => DigitalNoise);
            }
        }

        public override string FormattedLength
        {
            get
            {
                if (_currentScenario == null)
                {
                    return "-";
                }

                // The "c" format gives [d.]hh:mm:ss, so 3725 seconds shows as 01:02:05.
                return TimeSpan.FromSeconds(_currentScenario.Length).ToString("c");
            }
        }

        public string FormattedPosition
        {
            get
            {
                if (_currentScenario == null)
                {
                    return "-";
                }

                return TimeSpan.FromSeconds(_currentScenario.CurrentSeconds).ToString("c");
            }
        }

        public string FormattedRepeatCount
        {
            get
            {
                if (!repeat)
                {
                    return string.Empty;
                }

                if (delayStart > DateTime.MinValue)
                {
                    // Shows the seconds left in the delay: with a 5 s delay and 1.6 s elapsed, 3.4
                    // is formatted as 3.
                    return string.Format("Repeat: {0} Restarting in {1:0}s", repeatCount, repeatDelay - DateTime.Now.Subtract(delayStart).TotalSeconds);
                }

                return string.Format("Repeat: {0}", repeatCount);
            }
        }

        public string FormattedSelectionEnd
        {
            get
            {
                return TimeSpan.FromSeconds(SelectionEnd).ToString("c");
            }
        }

        public string FormattedSelectionStart
        {
            get
            {
                return TimeSpan.FromSeconds(SelectionStart).ToString("c");
            }
        }

        public long Length
        {
            get
            {
                if (_currentScenario != null)
                {
                    return _currentScenario.Length;
                }

                return 0;
            }
        }

        public bool MuteChannelA
        {
            get
            {
                return muteChannelA;
            }

            set
            {
                muteChannelA = value;
                // A replayer that already exists gets the new state directly, so muting also works
                // during playback.
                if (_action != null)
                {
                    _action.ChannelAEnabled = !muteChannelA;
                }

                // When linked, the other channel follows. Its setter then finds both values equal
                // and does not call back, which ends the recursion.
                if (AttenuationLinked && muteChannelB != value)
                {
                    MuteChannelB = value;
                }

                NotifyOfPropertyChange(() => MuteChannelA);
                NotifyOfPropertyChange(() => AttenuationChannelAEnabled);
            }
        }

        public bool MuteChannelB
        {
            get
            {
                return muteChannelB;
            }

            set
            {
                muteChannelB = value;
                if (_action != null)
                {
                    _action.ChannelBEnabled = !muteChannelB;
                }

                if (AttenuationLinked && muteChannelA != value)
                {
                    MuteChannelA = value;
                }

                NotifyOfPropertyChange(() => MuteChannelB);
                NotifyOfPropertyChange(() => AttenuationChannelBEnabled);
            }
        }

        /// <summary>
        /// Gets the percentage (position relative to selection length)
        /// </summary>
        public double Percentage
        {
            get
            {
                if (_currentScenario != null && SelectionLength != 0)
                {
                    // Measured within the selection: at 30 s, with a selection starting at 10 s
                    // and lasting 40 s, (30 - 10) / 40 * 100 gives 50.
                    return 1d * (_currentScenario.CurrentSeconds - SelectionStart) / SelectionLength * 100.0;
                }

                return 0.0;
            }
        }

        public long Position
        {
            get
            {
                if (_currentScenario != null)
                {
                    return _currentScenario.CurrentSeconds;
                }

                return 0;
            }

            set
            {
                // The requested position is clamped into the selection: with a selection from 10
                // to 40, 50 becomes 40 and 5 becomes 10.
                if (value < SelectionStart)
                {
                    value = SelectionStart;
                }

                if (value > SelectionEnd)
                {
                    value = SelectionEnd;
                }

                // With no scenario there is nothing to seek, so no notification is raised either.
                if (_currentScenario == null)
                {
                    return;
                }

                _currentScenario.CurrentSeconds = value;
                NotifyOfPropertyChange(() => Position);
                NotifyOfPropertyChange(() => FormattedPosition);

                // Timer to update the player after a 1 second delay (to give the player time to update the buffer)
                var timer = new Timer((obj =>
                {
                    ((Timer)obj).Dispose();
                    if (_action != null && _action.IsAlive)
                    {
                        if (_action.Mode == LabSatMode.Record)
                        {
                            Messenger.Send(new RecordStarted());
                        }
                        else
                        {
                            Messenger.Send(new ReplayStarted());
                        }
                    }
                }));

                // Armed for one second. The single-argument Timer constructor passes the timer
                // itself as the state, and the callback disposes it first, so it fires only once.
                timer.Change(1000, 1000);
            }
        }

        public bool Repeat
        {
            get
            {
                return repeat;
            }

            set
            {
                repeat = value;
                NotifyOfPropertyChange("Repeat");
                // FormattedRepeatCount is empty whenever Repeat is false, so it has to be
                // refreshed as well.
                NotifyOfPropertyChange("FormattedRepeatCount");
            }
        }

        public int RepeatDelay
        {
            get
            {
                return repeatDelay;
            }

            set
            {
                repeatDelay = value;
                NotifyOfPropertyChange(() => RepeatDelay);
            }
        }

        public bool RepeatIndefinitely
        {
            get
            {
                return repeatMode == RepeatTimesType.Indefinitely;
            }

            set
            {
                // Only the mode field changes here. Unlike the RepeatMode setter, this raises no
                // notification and leaves Repeat unchanged.
                repeatMode = value ? RepeatTimesType.Indefinitely : RepeatTimesType.XTimes;
            }
        }

        public RepeatTimesType RepeatMode
        {
            get
            {
                return repeatMode;
            }

            set
            {
                repeatMode = value;
                // Any mode other than None turns repeating on.
                Repeat = repeatMode != RepeatTimesType.None;
                NotifyOfPropertyChange(() => RepeatMode);
                NotifyOfPropertyChange(() => RepeatIndefinitely);
                NotifyOfPropertyChange(() => RepeatXTimes);
            }
        }

        public int RepeatTimes
        {
            get
            {
                return repeatTimes;
            }

            set
            {
                repeatTimes = value;
                NotifyOfPropertyChange(() => RepeatTimes);
            }
        }

        public bool RepeatXTimes
        {
            get
            {
                return repeatMode == RepeatTimesType.XTimes;
            }

            set
            {
                repeatMode = value ? RepeatTimesType.XTimes : RepeatTimesType.Indefinitely;
            }
        }

        public IObservableCollection<string> Scenarios
        {
            get
            {
                return scenarios;
            }

            set
            {
                scenarios = value;
                NotifyOfPropertyChange(() => Scenarios);
            }
        }

        public long SelectionEnd
        {
            get
            {
                // An end of zero or less means no explicit end, so the scenario's full length is
                // used.
                if (selectionEnd > 0)
                {
                    return selectionEnd;
                }

                if (_currentScenario != null)
                {
                    return _currentScenario.Length;
                }

                return 0;
            }

            set
            {
                // Each setting* flag is true only while its own selection setter runs. The
                // cross-adjustments below are skipped while another selection setter is active.
                settingSelectionEnd = true;
                selectionEnd = value;
                if (!settingSelectionStart && !settingSelectionLength)
                {
                    // Keeps the start at or before the end: moving the end to 5 with the start at
                    // 10 pulls the start down to 5. The position is then clamped to the new end.
                    if (selectionEnd < selectionStart)
                    {
                        selectionStart = selectionEnd;
                    }

                    if (Position > selectionEnd)
                    {
                        Position = selectionEnd;
                    }
                }

                NotifyOfPropertyChange(string.Empty);
                settingSelectionEnd = false;
            }
        }

        public long SelectionLength
        {
            get
            {
                // Reads the backing fields, not the getters, so the Length fallback of
                // SelectionEnd does not apply here.
                return selectionEnd - selectionStart;
            }

            set
            {
                settingSelectionLength = true;
                if (!settingSelectionStart && !settingSelectionEnd)
                {
                    // The end is the start plus the requested length, capped at the scenario
                    // length: start 10, length 100 and a 60 s scenario give an end of 60.
                    selectionEnd = selectionStart + value;
                    if (selectionEnd > Length)
                    {
                        selectionEnd = Length;
                    }

                    if (Position > selectionEnd)
                    {
                        Position = selectionEnd;
                    }
                }

                NotifyOfPropertyChange(string.Empty);
                settingSelectionLength = false;
            }
        }
        public long SelectionLengthMaximum
        {
            get
            {
                // Longest selection possible from the current start: 60 - 10 gives 50.
                return Length - selectionStart;
            }
        }
        public long SelectionStart
        {
            get
            {
                // A negative start reads as 0.
                if (selectionStart > 0)
                {
                    return selectionStart;
                }

                return 0;
            }

            set
            {
                settingSelectionStart = true;
                selectionStart = value;
                if (!settingSelectionEnd && !settingSelectionLength)
                {
                    // A start past the end drags the end along, so the length never goes negative.
                    // A position before the new start is moved up to it.
                    if (selectionStart > selectionEnd)
                    {
                        selectionEnd = selectionStart;
                    }

                    if (Position < selectionStart)
                    {
                        Position = SelectionStart;
                    }
                }

                NotifyOfPropertyChange(() => SelectionLengthMaximum);
                NotifyOfPropertyChange(() => SelectionStart);
                NotifyOfPropertyChange(() => SelectionEnd);
                NotifyOfPropertyChange(() => SelectionLength);
                NotifyOfPropertyChange(string.Empty);
                settingSelectionStart = false;
            }
        }

        #endregion

        #region Public methods

        public override void ActionCompleted(object sender, EventArgs e)
        {
            // After the base handling the buffer is reset to 100; on devices above version 1 the
            // Buffer setter stores this as 0.
            base.ActionCompleted(sender, e);
            Buffer = 100;
            if (repeat)
            {
                // The count includes the playback just finished. With RepeatTimes at 2,
                // completions 1 and 2 restart and completion 3 ends the run, so the scenario plays
                // three times in all.
                repeatCount++;
                // A user stop ends the run even in Indefinitely mode.
                if (!stopPressed && (repeatMode == RepeatTimesType.Indefinitely || repeatCount <= repeatTimes))
                {
                    if (_currentScenario != null)
                    {
                        // The scenario is rewound directly rather than through Position, which
                        // would arm the one-second started-message timer, so the view is notified
                        // by hand.
                        _currentScenario.CurrentSeconds = SelectionStart;
                    }

                    NotifyOfPropertyChange(() => Position);
                    NotifyOfPropertyChange(() => FormattedPosition);
                    delayStart = DateTime.Now;
                    // Due after repeatDelay seconds with an infinite period, so it fires once.
                    // Start then runs on a thread-pool thread and clears delayStart.
                    repeatDelayTimer = new Timer(
                        (obj) =>
                        {
                            Start();
                        },
                        null,
                        repeatDelay * 1000,
                        Timeout.Infinite);
                }
                else
                {
                    // End of the run: the count is reset and any pending restart is disarmed.
                    repeatCount = 0;
                    if (repeatDelayTimer != null)
                    {
                        repeatDelayTimer.Change(Timeout.Infinite, Timeout.Infinite);
                    }

                    repeatDelayTimer = null;
                }
            }
            else
            {
                // Without repeat, playback returns to the selection start.
                Position = SelectionStart;
            }
        }

        /// <summary>
        /// Guards AddFile against being entered again while it is still running.
        /// </summary>
        private bool addingFile;

        public void AddFile(string fileName)
        {
            if (addingFile)
            {
                return;
            }

            if (!string.IsNullOrEmpty(fileName))
            {
                addingFile = true;
                if (mru == null)
                {
                    mru = new MostRecentlyUsed();
                }

                lock (mru)
                {
                    mru.AddFile(fileName);
                }
            }

            // The combo is rebuilt even when fileName is empty.
            PopulateScenariosCombo();
            addingFile = false;
        }

        public override void Browse()
        {
            // Builds an OpenFileDialog filter by pairing each accepted extension with the
            // description at the same index. With descriptions D1 and D2 and extensions .a and .b,
            // the result after the trailing bar is cut is D1|*.a|D2|*.b.
            var filter = new StringBuilder();
            for (int i = 0; i < ShellViewModel.CurrentLabSat.AcceptedFileExtensions.Length; i++)
            {
                filter.Append(ShellViewModel.CurrentLabSat.AcceptedFileTypeDescriptions[i]);
                filter.Append("|*");
                filter.Append(ShellViewModel.CurrentLabSat.AcceptedFileExtensions[i]);
                filter.Append("|");
            }

            var dlg = new OpenFileDialog
            {
                Filter = filter.ToString(0, filter.Length - 1),
                RestoreDirectory = true
            };

            bool? result = dlg.ShowDialog();
            // Only a false result returns here. Otherwise the file is added to the recent list and
            // then loaded through CurrentScenarioPath.
            if (result == false)
            {
                return;
            }

            AddFile(dlg.FileName);
            CurrentScenarioPath = dlg.FileName;
        }

        public void Info()
        {
            // Opens a separate details window for the loaded scenario.
            ShellViewModel.WindowManager.ShowWindow(new ScenarioViewModel(CurrentScenario));
        }

        public void Rewind()
        {
            // Position does the clamping; the full refresh also updates CanRewind and the
            // selection texts.
            Position = SelectionStart;
            NotifyOfPropertyChange(string.Empty);
        }

        public override void Start()
        {
            try
            {
                // delayStart is cleared first, which ends the countdown text and CanStop's
                // countdown case, also when the repeat timer runs Start.
                delayStart = DateTime.MinValue;
                if (CurrentScenario == null)
                {
                    // Loads the scenario from the stored path if none is loaded yet; the setter's
                    // background configuration may still be running when the replayer is created
                    // below.
                    CurrentScenario = ShellViewModel.CurrentLabSat.GetScenario(CurrentScenarioPath);
                }

                // A new replayer is created on every start and gets the mode and the mutes before
                // base.Start runs it. Later mute changes reach it through the MuteChannel setters.
                _action = ShellViewModel.CurrentLabSat.GetReplayer(CurrentScenario);
                _action.ChannelMode = channelMode;
                if (MuteChannelA)
                {
                    _action.ChannelAEnabled = false;
                }

                if (MuteChannelB)
                {
                    _action.ChannelBEnabled = false;
                }

                // Cleared so that ActionCompleted treats the next completion as natural and can
                // repeat.
                stopPressed = false;
                base.Start();
            }
            catch (Exception e)
            {
                // Any exception is logged and shown to the user, not rethrown.
                Logger.ErrorException("Starting scenario failed", e);
                MessageBox.Show(string.Format("Could not start scenario: {0}", e.Message));
            }
        }

        public override void Stop()
        {
            // Cancels a scheduled restart and resets the repeat state before the action is
            // stopped.
            if (repeatDelayTimer != null)
            {
                repeatDelayTimer.Change(Timeout.Infinite, Timeout.Infinite);
                repeatDelayTimer = null;
            }

            repeatCount = 0;
            delayStart = DateTime.MinValue;
            Stop(true);
        }

        public void Stop(bool stopWasPressed)
        {
            // ActionCompleted reads this flag to end repeats; after stopping, the position returns
            // to the selection start.
            stopPressed = stopWasPressed;
            base.Stop();
            Rewind();
        }

        public override void TimerTick(object state)
        {
            if (Position > SelectionEnd)
            {
                // Running past the selection end stops playback with stopPressed false, so an
                // active repeat run is not ended by it.
                Stop(false);
            }

            base.TimerTick(state);
            // The position, progress and countdown texts are refreshed on every tick.
            NotifyOfPropertyChange(() => FormattedPosition);
            NotifyOfPropertyChange(() => FormattedRepeatCount);
            NotifyOfPropertyChange(() => Percentage);
            NotifyOfPropertyChange(() => Position);
        }
        #endregion

        #region Protected methods and properties

        protected override void LogBufferLevel(int bufferLevel)
        {
            // Nothing is logged without a loaded scenario and an action.
            if (_currentScenario == null || _action == null)
            {
                return;
            }

            if (ShellViewModel.CurrentLabSat.Version == 1)
            {
                // On version 1 devices high values are bad: 100 is an overflow, above 75 a warning
                // and above 50 info. The overflow flag also follows the peak level, true above 250
                // and cleared otherwise.
                BufferOverflow = ShellViewModel.CurrentLabSat.PeakBufferLevel > 250;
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
                    // If Warn logging is off, a level of 80 fails this branch and is logged by the
                    // Info branch below.
                    Logger.Warn("Buffer level = {0}%", bufferLevel);
                }
                else if (bufferLevel > 50 && Logger.IsInfoEnabled)
                {
                    Logger.Info("Buffer level = {0}%", bufferLevel);
                }
            }
            else
            {
                // On later devices the scale is reversed: 0 is an overflow, below 25 a warning and
                // below 50 info. Here BufferOverflow is only ever set to true.
                if (bufferLevel == 0)
                {
                    BufferOverflow = true;
                    if (Logger.IsErrorEnabled)
                    {
                        Logger.Error("Buffer level = {0}%", bufferLevel);
                    }
                }
                else if (bufferLevel < 25 && Logger.IsWarnEnabled)
                {
                    Logger.Warn("Buffer level = {0}%", bufferLevel);
                }
                else if (bufferLevel < 50 && Logger.IsInfoEnabled)
                {
                    Logger.Info("Buffer level = {0}%", bufferLevel);
                }
            }
        }

        protected override void OnActivate()
        {
            base.OnActivate();
            // On each activation the recent list is rebuilt and the loaded scenario is re-read.
            PopulateScenariosCombo();
            if (CurrentScenario != null)
            {
                CurrentScenario.Refresh();
            }

            // The Position setter would clamp as well; these checks only skip the seek when the
            // position is already inside the selection.
            if (Position < SelectionStart)
            {
                Position = SelectionStart;
            }

            if (Position > SelectionEnd)
            {
                Position = SelectionEnd;
            }

            if (ShellViewModel.CurrentLabSat != null)
            {
                // Puts the device into replay mode and reapplies the saved digital noise, which
                // the DigitalNoise setter writes back to settings.
                ShellViewModel.CurrentLabSat.Mode = LabSatMode.Replay;
                DigitalNoise = Settings.Default.DigitalNoise;
            }

            // channelMode is set on the field, so no notification is raised and SetChannelsEnabled
            // does not run. A scenario's mode takes precedence over the device's.
            if (CurrentScenario != null && CurrentScenario is ILabSat2Scenario)
            {
                channelMode = (CurrentScenario as ILabSat2Scenario).ChannelMode;
            }
            else if (ShellViewModel.CurrentLabSat != null && ShellViewModel.CurrentLabSat is ILabSat2)
            {
                channelMode = (ShellViewModel.CurrentLabSat as ILabSat2).ChannelMode;
            }

            // A fresh list is created after the combo has already been filled from the previous
            // one above.
            mru = new MostRecentlyUsed();
        }

        protected override void OnDeactivate(bool close)
        {
            base.OnDeactivate(close);
            if (_currentScenario == null)
            {
                return;
            }

            // The scenario is closed on leaving the screen; OnActivate refreshes it when the
            // screen is shown again.
            _currentScenario.Close();
        }

        #endregion

        private void SetChannelsEnabled()
        {
            // Both A modes and L1Only use only channel A, both B modes use only B, and any other
            // mode uses both. The enable setters mute the disabled channel.
            switch (channelMode)
            {
                case ChannelMode.ChannelA:
                case ChannelMode.ChannelASatelliteConfiguration:
                    ChannelAEnabled = true;
                    ChannelBEnabled = false;
                    break;
                case ChannelMode.ChannelB:
                case ChannelMode.ChannelBSatelliteConfiguration:
                    ChannelAEnabled = false;
                    ChannelBEnabled = true;
                    break;
                case ChannelMode.L1Only:
                    ChannelAEnabled = true;
                    ChannelBEnabled = false;
                    break;
                default:
                    ChannelAEnabled = true;
                    ChannelBEnabled = true;
                    break;
            }

            NotifyOfPropertyChange(() => ChannelMode);
            NotifyOfPropertyChange(() => ChannelAEnabled);
            NotifyOfPropertyChange(() => ChannelBEnabled);
        }

        private void PopulateScenariosCombo()
        {
            if (mru == null)
            {
                mru = new MostRecentlyUsed();
            }

            // Filled only when a device is connected, because its accepted extensions decide which
            // entries appear.
            if (mru.Files != null && ShellViewModel != null && ShellViewModel.CurrentLabSat != null)
            {
                if (Scenarios == null)
                {
                    Scenarios = new BindableCollection<string>();
                }
                else
                {
                    Scenarios.Clear();
                }

                // Drops entries with an empty path or an extension, compared in lower case, that
                // the device does not accept. The existing collection is cleared and refilled
                // rather than replaced.
                Scenarios.AddRange(mru.Files.Where(f => !string.IsNullOrEmpty(f.path) && ShellViewModel.CurrentLabSat.AcceptedFileExtensions.Contains(Path.GetExtension(f.path).ToLower())).Select(f => f.path));
            }
        }
        /// <summary>
        /// Re-entrancy flags for the three selection setters.
        /// </summary>
        private bool settingSelectionStart;

        private bool settingSelectionEnd;

        private bool settingSelectionLength;
    }
}
