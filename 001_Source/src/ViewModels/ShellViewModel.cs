/*
 * Acts as the main window's conductor: it switches the single active screen among splash, replay,
 * record and settings, and holds the LabSat selection that the other view models read and write.
 * Every ActiveItem change is turned into a UiMode and broadcast as a ModeChanged message. A WMI
 * watcher is created in the constructor and started and stopped with activation; it reacts to
 * matching USB device events by rescanning devices and showing settings. Activation also pulls the
 * saved window back onto a screen and initialises the LabSats. It then opens settings, an
 * automatic replay from the command line, or the splash screen.
 */
using System;
using System.ComponentModel;
using System.ComponentModel.Composition;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Linq.Expressions;
using System.Management;
using System.Reflection;
using System.Text;
using System.Windows;
using System.Windows.Forms;
using Caliburn.Micro;
using GalaSoft.MvvmLight.Messaging;
using NLog;
using Melmevo.LabSat.Plugins.Messages;
using Melmevo.LabSat.Views;
using Rectangle = System.Drawing.Rectangle;

namespace Melmevo.LabSat.ViewModels
{
    /// <summary>
    /// With the Shared creation policy, one instance serves both exports, so imports and IoC
    /// lookups of ShellViewModel and IShellViewModel reach the same object.
    /// </summary>
    [Export(typeof(ShellViewModel))]
    [PartCreationPolicy(CreationPolicy.Shared)]
    [Export(typeof(IShellViewModel))]
    public class ShellViewModel : Conductor<IScreen>, IShellViewModel
    {
        #region Fields

        protected static readonly string GpsNotificationChannelName = "Melmevo.LabSat.GPS";
        private static readonly Action EmptyDelegate = delegate { };

        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

        private string _busyContent;
        private ILabSat _currentLabSat;
        private bool _isBusy;
        private ShellView _shellView;
        /// <summary>
        /// Stays null if the WMI query setup fails; Start and Stop are skipped in that case.
        /// </summary>
        private ManagementEventWatcher _watcher;

        #endregion
        
        #region Constructors.

        /// <summary>
        /// Initializes a new instance of the <see cref="ShellViewModel"/> class.
        /// </summary>
        public ShellViewModel()
        {
            this.DisplayName = "Melmevo LabSat";
            // This only creates the watcher; watching starts in OnActivate.
            this.SetupUsbWatcher();

            // Need to perform manual transfer of the ActiveItem.Name to the plugin as an enum value
            // to enable the PluginManager to filter based upon mode.
            this.PropertyChanged += (sender, args) =>
                {
                    if (args.PropertyName == "ActiveItem")
                    {
                        // Screens whose type name is not listed fall back to Splash.
                        UiMode mode = UiMode.Splash;

                        switch (this.ActiveItem.GetType().Name)
                        {
                            case "SplashScreenViewModel":
                                mode = UiMode.Splash;
                                break;
                            case "ReplayViewModel":
                                mode = UiMode.Replay;
                                break;
                            case "RecordViewModel":
                                mode = UiMode.Record;
                                break;
                            case "SettingsViewModel":
                                mode = UiMode.Settings;
                                break;
                        }

                        this.Messenger.Send(new ModeChanged(mode));
                    }
                };

            // ApplicationSettingsBase.Upgrade copies the values saved by the previously installed
            // version, and clearing and saving the flag makes this run only once.
            if (Properties.Settings.Default.SoftwareUpgraded)
            {
                // Migrate the program settings from the previous version
                Properties.Settings.Default.Upgrade();
                Properties.Settings.Default.SoftwareUpgraded = false;
                Properties.Settings.Default.Save();
            }
        }

        #endregion

        #region Public Properties.

        [Import]
        public IWindowManager WindowManager { get; set; }

        [Import]
        public IMessenger Messenger { get; set; }

        [Import]
        public SplashScreenViewModel SplashScreenViewModel { get; set; }

        [Import]
        public ReplayViewModel ReplayViewModel { get; set; }

        [Import]
        public RecordViewModel RecordViewModel { get; set; }

        [Import]
        public SettingsViewModel SettingsViewModel { get; set; }
        
        /// <summary>
        /// The IsChecked properties compare the active screen by reference, and ActivateItem
        /// re-publishes them after each switch.
        /// </summary>
        public bool SplashIsChecked
        {
            get
            {
                return this.ActiveItem == this.SplashScreenViewModel;
            }
        }

        /// <summary>
        /// Replay needs a selected LabSat that is powered and supports replay. The result is
        /// re-published only when CurrentLabSat is assigned, not when Powered changes by itself.
        /// </summary>
        public bool CanReplay
        {
            get
            {
                return this.CurrentLabSat != null && this.CurrentLabSat.Powered && this.CurrentLabSat.Replay;
            }
        }

        public bool ReplayIsChecked
        {
            get
            {
                return this.ActiveItem == this.ReplayViewModel;
            }
        }

        /// <summary>
        /// Same rule as CanReplay, using the record capability.
        /// </summary>
        public bool CanRecord
        {
            get
            {
                return this.CurrentLabSat != null && this.CurrentLabSat.Powered && this.CurrentLabSat.Record;
            }
        }

        public bool RecordIsChecked
        {
            get
            {
                return this.ActiveItem == this.RecordViewModel;
            }
        }

        public bool SettingsIsChecked
        {
            get
            {
                return this.ActiveItem == this.SettingsViewModel;
            }
        }

        public string Version
        {
            get
            {
                var assembly = Assembly.GetExecutingAssembly();
                var v = assembly.GetName().Version;

                return string.Format("{0}.{1}.{2}", v.Major, v.Minor, v.Build);
            }
        }
        #endregion

        public ILabSat CurrentLabSat
        {
            get
            {
                return this._currentLabSat;
            }

            set
            {
                this._currentLabSat = value;
                // CanRecord and CanReplay are derived from the selection, so they are re-published
                // with it.
                this.NotifyOfPropertyChange(() => CurrentLabSat);
                this.NotifyOfPropertyChange(() => this.CanRecord);                
                this.NotifyOfPropertyChange(() => this.CanReplay);  
            }
        }

        private ShellView ShellView
        {
            // The view is looked up lazily and cached once found; a null result is looked up again
            // on the next read.
            get { return this._shellView ?? (this._shellView = this.GetView() as ShellView); }
        }

        public bool IsBusy
        {
            get
            {
                return this._isBusy;
            }

            set
            {
                Logger.Trace("Setting IsBusy to {0}", value);
                this._isBusy = value;
                this.NotifyOfPropertyChange(() => this.IsBusy);
                if (this.ShellView != null)
                {
                    Logger.Trace("Invoking Dispatcher with priority render");
                }
            }
        }

        public string BusyContent
        {
            get
            {
                return this._busyContent;
            }

            set
            {
                this._busyContent = value;
                this.NotifyOfPropertyChange(() => this.BusyContent);
            }
        }
       
        /// <summary>
        /// Initialises all LabSats and then activates the child.
        /// </summary>
        protected override void OnActivate()
        {
            // Order matters: the watcher starts first, then the window position is corrected and
            // LabSats are initialised. Only after that is the starting screen chosen from the
            // resulting selection.
            Logger.Trace("OnActivate");
            base.OnActivate();

            if (this._watcher != null)
            {
                this._watcher.Start();
            }

            // Check that the Window is visible on something!
            Logger.Trace("Check that the window is visible");
            var window = this.GetView() as Window;
            if (window != null)
            {
                // The saved bounds, not the window's current ones, decide whether the window is
                // visible on any screen.
                var windowRectangle = new Rectangle(
                    (int)Properties.Settings.Default.WindowLeft, 
                    (int)Properties.Settings.Default.WindowTop, 
                    (int)Properties.Settings.Default.WindowWidth, 
                    (int)Properties.Settings.Default.WindowHeight);
                var intersected = false;
                // The bounding box of all working areas starts at 0, so it always includes the
                // origin even if every screen lies to its right or below.
                var minLeft = 0;
                var maxRight = 0;
                var minTop = 0;
                var maxBottom = 0;

                foreach (var screen in System.Windows.Forms.Screen.AllScreens)
                {
                    intersected = intersected || screen.WorkingArea.IntersectsWith(windowRectangle);
                    minLeft = Math.Min(minLeft, screen.WorkingArea.X);
                    minTop = Math.Min(minTop, screen.WorkingArea.Y);
                    maxRight = Math.Max(maxRight, screen.WorkingArea.X + screen.WorkingArea.Width);
                    maxBottom = Math.Max(maxBottom, screen.WorkingArea.Y + screen.WorkingArea.Height);
                }

                // Clamping uses the window's live position and size against the combined box. For
                // example, with one 1920x1040 work area and a window at Left 3000 and Width 800,
                // Left becomes 1920 - 800 = 1120.
                if (!intersected)
                {
                    // Window is not within a valid left/top position
                    // Therefore drag it half way in from top left
                    if (window.Top < minTop)
                    {
                        window.Top = minTop;
                    }
                    else if (window.Top + window.Height > maxBottom)
                    {
                        window.Top = maxBottom - window.Height;
                    }

                    if (window.Left < minLeft)
                    {
                        window.Left = minLeft;
                    }
                    else if (window.Left + window.Width > maxRight)
                    {
                        window.Left = maxRight - window.Width;
                    }
                }
            }
                        
            // Get the ViewModel, which will trigger the Plugin Manager
            IoC.Get<ShellViewModel>();

            // Initialise the LabSats such that the settings screen is shown if not connected etc
            this.SettingsViewModel.InitialiseLabSats();

            // Switch to settings if required
            if (this.CurrentLabSat == null || !this.CurrentLabSat.Powered)
            {
                // Unpowered user set this.ActiveItem to the settings...
                Logger.Trace("No, or unpowered, LabSat: changing to Settings");
                this.Settings();
            }
            else
            {
                var handled = false;
                // args[0] is the program path, so options begin at index 1.
                var args = Environment.GetCommandLineArgs();
                Logger.Trace("Handling commandline args {0}", string.Join(" ", args));

                if (args.Length > 1)
                {
                    var repeat = false;
                    // A first argument of -r or --repeat, in any letter case, turns on repeat and
                    // is left out of the path.
                    if ("-r".Equals(args[1].ToLower()) || "--repeat".Equals(args[1].ToLower()))
                    {
                        repeat = true;
                    }

                    var argNumber = 1;
                    if (repeat)
                    {
                        argNumber++;
                    }

                    var sb = new StringBuilder();
                    // All remaining arguments are joined with single spaces to rebuild a path that
                    // was split on unquoted spaces; [exe, -r, C:\My, Data\a.ext] gives "C:\My
                    // Data\a.ext" after TrimEnd.
                    while (argNumber < args.Length)
                    {
                        sb.Append(args[argNumber]);
                        sb.Append(" ");
                        argNumber++;
                    }

                    var scenarioPath = sb.ToString().TrimEnd();
                    // Replay starts only for an existing file whose extension is one the current
                    // LabSat accepts, including the leading dot that Path.GetExtension returns;
                    // otherwise the splash screen is shown.
                    if (!string.IsNullOrEmpty(scenarioPath) && File.Exists(scenarioPath) &&
                        this.CurrentLabSat.AcceptedFileExtensions.Contains(Path.GetExtension(scenarioPath)))
                    {
                        // Path and repeat are set before the replay screen is activated and
                        // started.
                        this.ReplayViewModel.CurrentScenarioPath = scenarioPath;
                        this.ReplayViewModel.Repeat = repeat;
                        this.Replay();
                        this.ReplayViewModel.Start();
                        handled = true;
                    }
                }
                
                if (!handled)
                {
                    Logger.Trace("Switching to Splash");
                    this.Splash();
                }
            }
        }

        /// <summary>
        /// Stops USB watching and saves the application settings each time the shell deactivates,
        /// before the base deactivation runs.
        /// </summary>
        protected override void OnDeactivate(bool close)
        {
            if (this._watcher != null)
            {
                this._watcher.Stop();
            }

            Properties.Settings.Default.Save();
            base.OnDeactivate(close);
        }

        #region Menu Bar

        /// <summary>
        /// Menu Bar Clicked; activates item and passes active item to Plugins.
        /// </summary>
        public void Splash()
        {
            this.ActivateItem(this.SplashScreenViewModel);
        }

        public void Replay()
        {
            this.ActivateItem(this.ReplayViewModel);
        }

        public void Record()
        {
            this.ActivateItem(this.RecordViewModel);
        }

        public void Settings()
        {
            Logger.Trace("Settings");
            this.ActivateItem(this.SettingsViewModel);
        }
        #endregion    

        /// <summary>
        /// Settings the settings clicked with refresh.
        /// </summary>
        public void SettingsWithRefresh()
        {
            // Makes SettingsViewModel.OnActivate rescan devices before initialising them.
            this.SettingsViewModel.RefreshRequired = true;
            this.Settings();
        }

        /// <summary>
        /// Base activation raises the ActiveItem change that the constructor's handler turns into a
        /// ModeChanged message. The menu check states are then re-published, all while IsBusy is
        /// set.
        /// </summary>
        public override void ActivateItem(IScreen item)
        {
            Logger.Trace("ActivateItem");
            this.IsBusy = true;
            Logger.Trace("Activating item {0}", item.GetType().Name);
            base.ActivateItem(item);

            // Notify of active item change.
            this.NotifyOfPropertyChange(() => this.SplashIsChecked);
            this.NotifyOfPropertyChange(() => this.ReplayIsChecked);
            this.NotifyOfPropertyChange(() => this.RecordIsChecked);
            this.NotifyOfPropertyChange(() => this.SettingsIsChecked);            
            
            this.IsBusy = false;
        }

        public void ShowModal(IScreen screen)
        {
            this.WindowManager.ShowDialog(screen);
        }

        public void Busy()
        {
            this.Busy(string.Empty);
        }

        public void Busy(string message)
        {
            this.IsBusy = true;
            this.BusyContent = message;
        }

        /// <summary>
        /// Clears both the busy flag and its message.
        /// </summary>
        public void NotBusy()
        {
            this.IsBusy = false;
            this.BusyContent = string.Empty;
        }

        protected void SetupUsbWatcher()
        {
            ManagementScope scope = new ManagementScope { Options = { EnablePrivileges = true } };
            try
            {
                // Polls WMI once per second for creation, deletion or modification of USB
                // controller-device associations whose relative path matches the given vendor and
                // product ID pattern.
                WqlEventQuery q = new WqlEventQuery
                {
                    EventClassName = "__InstanceOperationEvent",
                    WithinInterval = new TimeSpan(0, 0, 1),
                    Condition =
                        @"TargetInstance ISA 'Win32_USBControllerdevice'" +
                         @" AND TargetInstance.__RELPATH LIKE '%DeviceId=%VID_1605&PID_800F%'"
                };

                this._watcher = new ManagementEventWatcher(scope, q);
                this._watcher.EventArrived += this.OnUsbChangeEvent;
            } 
            catch (ManagementException ex)
            {
                // A WMI failure is logged and leaves _watcher null, so the shell runs without USB
                // change detection.
                Logger.Debug(ex);
            }
        }

        /// <summary>
        /// Each matching USB event rescans devices and switches to settings. The event is ignored
        /// while replay or record is the active screen and its action is still alive.
        /// </summary>
        protected void OnUsbChangeEvent(object sender, EventArrivedEventArgs e)
        {
            if (this.ActiveItem == this.ReplayViewModel && this.ReplayViewModel.Action != null && this.ReplayViewModel.Action.IsAlive)
            {
                // Action in progress - don't change anything
                return;
            }
            else if (this.ActiveItem == this.RecordViewModel && this.RecordViewModel.Action != null && this.RecordViewModel.Action.IsAlive)
            {
                // Action in progress - don't change anything
                return;
            }

            this.SettingsViewModel.RefreshAvailableLabSats();
            this.Settings();
        }
    }
}
