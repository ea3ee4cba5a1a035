/*
 * Provides the shared view-model state for a LabSat record or replay screen, and a concrete
 * subclass supplies the ILabSatAction and the scenario. Start subscribes ActionCompleted to the
 * action, keeps Windows awake and announces the start over Messenger. A 250 ms timer created in
 * OnActivate runs TimerTick, which polls the device buffer level, keeps a ten-minute buffer graph
 * and publishes scenario progress. ActionCompleted restores the normal power state, closes the
 * scenario, announces the stop and reports any action error. The Can* properties derive button
 * availability from whether the action is alive or paused, and full-refresh notifications keep
 * them current.
 */
using System;
using System.ComponentModel.Composition;
using System.Linq;
using System.Text;
using System.Threading;
using Caliburn.Micro;
using GalaSoft.MvvmLight.Messaging;
using NLog;
using Melmevo.LabSat.Plugins;
using Melmevo.LabSat.Plugins.Messages;
using Melmevo.LabSat.UserControls;
using Screen = Caliburn.Micro.Screen;
using MessageBox = System.Windows.MessageBox;
using WinApi = Melmevo.LabSat.Model.WinApi;
using EXECUTION_STATE = Melmevo.LabSat.Model.EXECUTION_STATE;
using MostRecentlyUsed = Melmevo.LabSat.Model.MostRecentlyUsed;
using Visibility = System.Windows.Visibility;

namespace Melmevo.LabSat.ViewModels
{
    public abstract class ActionViewModelBase : Screen
    {
        /// <summary>
        /// Period in milliseconds for both the first due time and the repeat interval of the
        /// polling timer built in OnActivate.
        /// </summary>
        protected const int TimerTickPeriod = 250;
        protected static readonly byte[] GpsColdstartNotificationEvent = Encoding.ASCII.GetBytes("Coldstart");
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();
        protected ILabSatAction _action;
        /// <summary>
        /// Graph points of buffer level over time. TimerTick adds and trims entries under a lock on
        /// this collection, and Start clears it on the UI thread.
        /// </summary>
        protected IObservableCollection<DateTimeGraphPoint> _bufferHistoryData = new BindableCollection<DateTimeGraphPoint>();
        protected int _buffer;
        protected bool _bufferOverflow;
        protected IScenario _currentScenario;
        protected string _currentScenarioPath;
        protected bool _displayExpanded = true;
        protected double _heading;
        protected Visibility _hardwarePaused = Visibility.Collapsed;
        protected bool _optionsExpanded;
        /// <summary>
        /// Buffer levels reach LogBufferLevel only once this is true. TimerTick sets it after more
        /// than five seconds have passed since _startedAt, and Start resets it, so the first five
        /// seconds of each run are not assessed.
        /// </summary>
        protected bool _overFiveSeconds = true;
        protected int _satellites;
        protected IObservableCollection<DateTimeGraphPoint> _speedHistoryData = new BindableCollection<DateTimeGraphPoint>();
        protected double _speed;
        protected DateTime _startedAt;
        protected Timer _timer;
        /// <summary>
        /// Set when closing the screen stops a running action.
        /// </summary>
        protected bool stopPressed;

        [Import]
        public IMessenger Messenger { get; set; }

        [Import]
        public IPluginManager PluginManager { get; set; }

        [Import]
        public ShellViewModel ShellViewModel { get; set; }

        internal ILabSatAction Action
        {
            get { return _action; }
        }

        public virtual int Buffer
        {
            get { return _buffer; }
            set
            {
                _buffer = value;
                NotifyOfPropertyChange(() => Buffer);
            }
        }

        public virtual bool BufferEnabled
        {
            // Version 1 devices never show the buffer level, whatever the setting.
            get { return ShellViewModel.CurrentLabSat.Version > 1 && Properties.Settings.Default.BufferLevelDisplayEnabled; }
        }

        public IObservableCollection<DateTimeGraphPoint> BufferHistoryData
        {
            get { return _bufferHistoryData; }
            set
            {
                _bufferHistoryData = value;
                NotifyOfPropertyChange(() => BufferHistoryData);
            }
        }

        public virtual Visibility BufferOkVisibility
        {
            get
            {
                // Hidden while overflowed, and also whenever no action is running.
                if (!BufferOverflow && _action != null && _action.IsAlive)
                {
                    return Visibility.Visible;
                }
                return Visibility.Collapsed;
            }
        }

        public virtual bool BufferOverflow
        {
            get { return _bufferOverflow; }
            set
            {
                // Both visibility properties read BufferOverflow, so they are notified here
                // alongside it.
                _bufferOverflow = value;
                NotifyOfPropertyChange(() => BufferOverflow);
                NotifyOfPropertyChange(() => BufferOkVisibility);
                NotifyOfPropertyChange(() => BufferOverflowVisibility);
            }
        }

        public virtual Visibility BufferOverflowVisibility
        {
            get
            {
                if (!BufferOverflow)
                {
                    return Visibility.Collapsed;
                }
                return Visibility.Visible;
            }
        }

        public virtual Visibility BufferVisibility
        {
            get
            {
                if (!BufferEnabled)
                {
                    return Visibility.Collapsed;
                }
                return Visibility.Visible;
            }
        }

        public virtual bool CanBrowse
        {
            get
            {
                return _action == null || !_action.IsAlive;
            }
        }

        public virtual bool CanPause
        {
            get
            {
                return _action != null && _action.IsAlive && !_action.Paused;
            }
        }

        public virtual bool CanStart
        {
            get
            {
                // True while paused as well as when idle, so Start stays available to a paused
                // action; a path is required in either case.
                return !string.IsNullOrEmpty(CurrentScenarioPath) && (_action == null || !_action.IsAlive || _action.Paused);
            }
        }

        public virtual bool CanStop
        {
            get
            {
                return _action != null && _action.IsAlive;
            }
        }

        public virtual ChannelMode ChannelMode
        {
            get
            {
                // Devices that are not ILabSat2 have no channel mode: they report ThirtyNine, and
                // the setter ignores assignments without notifying.
                if (!(ShellViewModel.CurrentLabSat is ILabSat2)) return ChannelMode.ThirtyNine;
                return ((ILabSat2)ShellViewModel.CurrentLabSat).ChannelMode;
            }
            set
            {
                if (!(ShellViewModel.CurrentLabSat is ILabSat2)) return;
                ((ILabSat2)ShellViewModel.CurrentLabSat).ChannelMode = value;
                NotifyOfPropertyChange(() => ChannelMode);
            }
        }

        public virtual IScenario CurrentScenario
        {
            get { return _currentScenario; }
            set
            {
                _currentScenario = value;
                // An empty property name refreshes every binding, because the lengths, sizes and
                // Can* flags all depend on the scenario.
                NotifyOfPropertyChange(string.Empty);
                if (Messenger != null)
                {
                    Messenger.Send(new ScenarioLoaded(_currentScenario));
                }
            }
        }

        public virtual string CurrentScenarioPath
        {
            get { return _currentScenarioPath; }
            set
            {
                _currentScenarioPath = value;
                // A new path drops the loaded scenario without closing it or sending
                // ScenarioLoaded. FormattedLength and FormattedSize then show "-" until
                // CurrentScenario is set again.
                _currentScenario = null;
                NotifyOfPropertyChange(string.Empty);
            }
        }

        public virtual string FormattedLength
        {
            get
            {
                if (CurrentScenario != null)
                {
                    // Uses the invariant "c" format, so for example 3725 seconds becomes
                    // "01:02:05".
                    return TimeSpan.FromSeconds(CurrentScenario.Length).ToString("c");
                }
                return "-";
            }
        }

        public virtual string FormattedSize
        {
            get
            {
                long size = CurrentScenario == null ? 0 : CurrentScenario.Size;
                // The thresholds are 2^30 and 2^20 bytes. For example, 1610612736 bytes divides to
                // 1.5 and gives "1.50 GB", and 5242880 bytes gives "5 MB". Anything under 1048576
                // bytes, or no scenario at all, gives "-".
                if (size >= 1073741824)
                {
                    return string.Format("{0:##.00} GB", Decimal.Divide(size, 1073741824));
                }
                if (size >= 1048576)
                {
                    return string.Format("{0:###} MB", Decimal.Divide(size, 1048576));
                }
                return "-";
            }
        }

        public Visibility HardwarePaused
        {
            get { return _hardwarePaused; }
            set
            {
                _hardwarePaused = value;
                NotifyOfPropertyChange(() => HardwarePaused);
            }
        }

        public abstract void Browse();

        public virtual void ActionCompleted(object sender, EventArgs e)
        {
            // Passing ES_CONTINUOUS alone clears the system and away-mode requirements set in
            // Start, so Windows may sleep again.
            WinApi.SetThreadExecutionState(EXECUTION_STATE.ES_CONTINUOUS);
            Buffer = 0;
            try
            {
                if (CurrentScenario != null)
                {
                    // A failure to close is only logged, so the stop message and error reporting
                    // below still run.
                    CurrentScenario.Close();
                }
            }
            catch (Exception ex)
            {
                Logger.WarnException("Couldn't close scenario", ex);
            }

            // The stop message matches the mode, pairing with the RecordStarted or ReplayStarted
            // that Start sent.
            if (_action.Mode == LabSatMode.Record)
            {
                Messenger.Send(new RecordStopped());
            }
            else
            {
                Messenger.Send(new ReplayStopped());
            }

            // The single-argument Timer constructor passes the timer itself as state. The callback
            // therefore disposes its own timer on the first run and refreshes all bindings once,
            // about 500 ms after completion.
            Timer notification = new Timer(obj =>
            {
                ((Timer)obj).Dispose();
                NotifyOfPropertyChange(string.Empty);
            });
            notification.Change(500, 500);

            // An exception takes precedence over the error flag, so at most one message box is
            // shown.
            if (_action != null && _action.Exception != null)
            {
                MessageBox.Show(_action.Exception.Message);
            }
            else if (_action != null && _action.Error)
            {
                // For a communication error the shell is marked busy, and SettingsWithRefresh runs
                // after the user dismisses the message, using a generic text when no error message
                // is set.
                ShellViewModel.IsBusy = true;
                Logger.Warn(_action.ErrorMessage);
                MessageBox.Show(_action.ErrorMessage ?? "A communication error has been detected with your LabSat.  Please check all connections and retry.");
                ShellViewModel.SettingsWithRefresh();
            }
        }

        public virtual void BufferOverflowReset()
        {
            BufferOverflow = false;
        }

        public override void CanClose(Action<bool> callback)
        {
            base.CanClose(result =>
            {
                if (!result)
                {
                    callback(false);
                }

                // While an action is running, closing needs confirmation. Yes stops the action and
                // allows the close; No passes false to the callback.
                if (_action != null && _action.IsAlive)
                {
                    result = MessageBox.Show("Stop scenario?", "Stop?", System.Windows.MessageBoxButton.YesNo)
                        == System.Windows.MessageBoxResult.Yes;
                    if (result && _action != null)
                    {
                        stopPressed = true;
                        _action.Stop();
                    }
                }
                callback(result);
            });
        }
        
        
        public virtual void Pause()
        {
            _action.Pause();
            // Refreshes everything so the Can* flags reflect the paused action.
            NotifyOfPropertyChange(string.Empty);
        }

        public virtual void Start()
        {
            // Prevent Windows from sleeping due to inactivity
            WinApi.SetThreadExecutionState(EXECUTION_STATE.ES_CONTINUOUS | EXECUTION_STATE.ES_SYSTEM_REQUIRED | EXECUTION_STATE.ES_AWAYMODE_REQUIRED); 
            // The start time feeds the five-second guard in TimerTick.
            _startedAt = DateTime.Now;
            _overFiveSeconds = false;
            BufferOverflow = false;
            // The history is bound to the view, so it is cleared on the UI thread.
            Execute.OnUIThread(BufferHistoryData.Clear);
            // The handler is subscribed before _action.Start, so a completion raised during or
            // right after starting still reaches ActionCompleted.
            _action.Completed += ActionCompleted;
            _action.Start();
            NotifyOfPropertyChange(string.Empty);
            if (_action.Mode == LabSatMode.Record)
            {
                Messenger.Send(new RecordStarted());
            }
            else
            {
                Messenger.Send(new ReplayStarted());
            }
        }

        public virtual void Stop()
        {
            if (_action != null && _action.IsAlive)
            {
                // The busy indicator surrounds the stop call, which runs on the calling thread.
                ShellViewModel.BusyContent = "Stopping LabSat";
                ShellViewModel.IsBusy = true;
                _action.Stop();
                ShellViewModel.IsBusy = false;
                ShellViewModel.BusyContent = string.Empty;
            }
            NotifyOfPropertyChange(string.Empty);
        }

        public virtual void TimerTick(object state)
        {
            try
            {
                // There are three cases. With buffer display on and a device present, the real
                // level is read. For a version 2 device in replay with display off, 100 is used.
                // Otherwise 0 is used. Buffer also feeds the progress calculation below.
                if (Properties.Settings.Default.BufferLevelDisplayEnabled && ShellViewModel.CurrentLabSat != null)
                {
                    int bufferLevel = ShellViewModel.CurrentLabSat.BufferLevel;
                    Buffer = bufferLevel;
                    // The graph history and buffer assessment are kept only while a scenario is
                    // loaded and the action is alive.
                    if (_currentScenario != null && _action != null && _action.IsAlive)
                    {
                        TimeSpan timeSince = DateTime.Now - _startedAt;
                        if (!_overFiveSeconds && timeSince.TotalSeconds > 5)
                        {
                            _overFiveSeconds = true;
                        }
                        if (_overFiveSeconds)
                        {
                            LogBufferLevel(bufferLevel);
                        }
                        try
                        {
                            lock (BufferHistoryData)
                            {
                                BufferHistoryData.Add(new DateTimeGraphPoint { X = DateTime.Now, Y = Convert.ToDouble(Buffer) });

                                // Once there are more than two points, the oldest one is removed
                                // if the span from first to last exceeds 600 s or is negative. One
                                // point is added and at most one removed per tick, so after ten
                                // minutes the window slides, holding roughly 2400 points at four
                                // ticks a second.
                                if (BufferHistoryData.Count > 2)
                                {
                                    double timeDifference =
                                        BufferHistoryData.Last().X.Subtract(BufferHistoryData.First().X).TotalSeconds;
                                    if (timeDifference > 600 || timeDifference < 0)
                                    {
                                        BufferHistoryData.RemoveAt(0);
                                    }
                                }
                            }
                        }
                        catch (Exception bufferHistoryEx)
                        {
                            Logger.Debug(bufferHistoryEx);
                        }
                    }

                    if (ShellViewModel.CurrentLabSat is ILabSat2)
                    {
                        // Mirrors the device's own pause state into the view's indicator.
                        HardwarePaused = ((ILabSat2)ShellViewModel.CurrentLabSat).HardwarePaused ?
                            Visibility.Visible : Visibility.Collapsed;
                    }
                }
                else if (ShellViewModel.CurrentLabSat != null &&
                    ShellViewModel.CurrentLabSat.Version == 2 && ShellViewModel.ReplayIsChecked)
                {
                    // v2 replay - always 100%
                    Buffer = 100;
                }
                else
                {
                    Buffer = 0;
                }

                // always update current scenario progress
                if (_currentScenario != null)
                {
                    double seconds = _currentScenario.CurrentSeconds;
                    // Version 1 subtracts a fixed 2 s. Other devices subtract 4 s (ThirtyNine,
                    // Seventy) or 2 s, scaled by the empty share of the buffer. For example,
                    // ThirtyNine with Buffer 75 subtracts 4 * 25 / 100.0 = 1 s, Buffer 100
                    // subtracts nothing, and Buffer 0 subtracts 4 s. Dividing by 100.0 avoids
                    // integer division, which would make the factor 0 for any Buffer above 0.
                    if (ShellViewModel.CurrentLabSat.Version == 1)
                    {
                        seconds = seconds - 2;
                    }
                    else
                    {
                        switch (ChannelMode)
                        {
                            case ChannelMode.ThirtyNine:
                            case ChannelMode.Seventy:
                                seconds = seconds - (4 * ((100 - Buffer) / 100.0));
                                break;
                            default:
                                seconds = seconds - (2 * ((100 - Buffer) / 100.0));
                                break;
                        }
                    }

                    Messenger.Send(new ScenarioProgress { Progress = TimeSpan.FromSeconds(seconds) });
                }
            }
            catch (Exception ex)
            {
                // Any failure during a tick is logged and swallowed, so the timer keeps firing.
                Logger.Warn(ex);
            }
        }

        protected override void OnActivate()
        {
            base.OnActivate();
            // Threading timer callbacks run on thread-pool threads, so TimerTick runs off the UI
            // thread; the first tick comes after 250 ms.
            _timer = new Timer(TimerTick, _action, TimerTickPeriod, TimerTickPeriod);
        }

        protected abstract void LogBufferLevel(int bufferLevel);

        protected override void OnDeactivate(bool close)
        {
            // Deactivation forgets the scenario and path without closing the scenario, and stops
            // polling by disposing the timer. Reactivation builds a new timer.
            _currentScenario = null;
            _currentScenarioPath = null;
            NotifyOfPropertyChange(string.Empty);
            if (_timer != null)
            {
                _timer.Dispose();
            }
            base.OnDeactivate(close);
        }
    }
}
