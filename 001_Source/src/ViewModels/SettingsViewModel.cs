/*
 * Lets the user see and choose connected LabSat devices and keeps that choice in the shell, which
 * owns CurrentLabSat. Activation may rescan first, then InitialiseLabSats builds the device list
 * once and selects the first powered unit. While any listed unit is unpowered, a 250 ms
 * thread-pool timer re-initialises the units until one reports power. RefreshAvailableLabSats
 * empties and refills the same list; the shell calls it after USB changes, and Upgrade calls it
 * after an upgrade. Closing saves device and application settings synchronously.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.Linq;
using System.Threading;
using Caliburn.Micro;
using Microsoft.Win32;
using NLog;
using Melmevo.LabSat.Plugins;
using Execute = Caliburn.Micro.Execute;

namespace Melmevo.LabSat.ViewModels
{
    [Export(typeof(SettingsViewModel))]
    public class SettingsViewModel : Screen
    {
        #region Fields

        /// <summary>
        /// Delay and interval of the power polling timer in milliseconds; the first tick and each
        /// repeat both wait this long.
        /// </summary>
        private const int PowerTimerPeriod = 250;
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Source of the device list for the first build and every rescan, taken from the factory's
        /// singleton in the constructor.
        /// </summary>
        private readonly ILabSatFactory _labSatFactory;
        private IObservableCollection<ILabSat> _availableLabSats;
        /// <summary>
        /// Polling timer that runs while some listed LabSat is unpowered; it is null when no
        /// polling is active, and the old one is disposed whenever polling is restarted.
        /// </summary>
        private Timer _powerTimer;

        #endregion
  
        #region Constructors and Destructors

        public SettingsViewModel()
        {
            this._labSatFactory = LabSatFactory.Instance;
        }
        
        #endregion  
        
        [Import]
        public ShellViewModel ShellViewModel { get; set; }

        [Import]
        public IPluginManager PluginManager { get; set; }

        /// <summary>
        /// Set by the shell's settings-with-refresh command so the next activation rescans devices
        /// before initialising; only a rescan that ends without a hardware error clears it.
        /// </summary>
        public bool RefreshRequired { get; set; }

        #region Overridden Methods.

        /// <summary>
        /// Called when an activation processed is attempted.
        /// </summary>
        protected override void OnActivate()
        {
            Logger.Trace("OnActivate");

            if (this.RefreshRequired)
            {
                this.RefreshAvailableLabSats();
            }

            this.InitialiseLabSats();

            Logger.Trace("Activating plugin settings");
            // Only plugins whose Settings object implements IActivate are activated; the others
            // are skipped without logging.
            foreach (var plugin in this.PluginManager.Plugins)
            {
                var settings = plugin.Settings as IActivate;
                if (settings == null)
                {
                    continue;
                }

                Logger.Trace("Activating plugin {0} settings", plugin.GetType().Name);
                settings.Activate();
            }
        }
        
        /// <summary>
        /// Initialises LabSats connected to the system
        /// </summary>
        public void InitialiseLabSats()
        {
            Logger.Trace("InitialiseLabSats");
            try
            {                
                // Get collection of connected LabSat2 devices
                if (this.AvailableLabSats == null || this.AvailableLabSats.Count == 0)
                {
                    // The list is built only when absent or empty, so a populated list from an
                    // earlier call or rescan is reused; a fresh collection gets the change handler
                    // attached here.
                    this.AvailableLabSats = new BindableCollection<ILabSat>(this._labSatFactory.GetConnectedLabSats());
                    this.AvailableLabSats.CollectionChanged += this.AvailableLabSatsCollectionChanged;
                }

                Logger.Trace("{0} LabSats found", this.AvailableLabSats.Count);
                if (this.AvailableLabSats.Count == 0)
                {
                    this.CurrentLabSat = null;
                }
                else if (this.CurrentLabSat == null)
                {
                    // With no selection yet, the first powered unit is picked; if none is powered
                    // the selection stays null, which makes the shell's activation switch to this
                    // screen.
                    this.CurrentLabSat = this._availableLabSats.Where(ls => ls.Powered)
                        .FirstOrDefault();
                }
                else
                {
                    // Assigning the current value again re-raises change notifications here and,
                    // through the shell setter, for CanRecord and CanReplay, whose Powered-based
                    // results may have changed.
                    this.CurrentLabSat = this.CurrentLabSat;
                }

                // True when at least one unit is unpowered, and false for an empty list; polling
                // then continues until a unit reports power.
                if (this.AvailableLabSats.Aggregate(false, (current, ls) => current || !ls.Powered))
                {
                    // Disposing the earlier timer keeps a single polling timer alive.
                    if (this._powerTimer != null)
                    {
                        this._powerTimer.Dispose();
                    }

                    this._powerTimer = new Timer(this.PowerTimerTick, null, PowerTimerPeriod, PowerTimerPeriod);
                }
            }
            catch (Exception ex)
            {
                // Any failure is only logged at debug level, so the list and selection stay as far
                // as they got.
                Logger.Debug(ex);
            }
        }

        /// <summary>
        /// Saves the user configuration of the current device, only for ILabSat2 units, and then
        /// the application settings. It blocks until both are done, always allows the close, and
        /// logs save failures as warnings.
        /// </summary>
        public override void CanClose(Action<bool> callback)
        {
            this.ShellViewModel.IsBusy = true;
            var task = System.Threading.Tasks.Task.Factory.StartNew(() =>
                {
                    try
                    {
                        if (this.CurrentLabSat is ILabSat2)
                        {
                            ((ILabSat2)this.CurrentLabSat).UserConfiguration.Save();
                        }

                        Properties.Settings.Default.Save();
                    }
                    catch (Exception ex)
                    {
                        Logger.WarnException("Saving settings", ex);
                    }
                });
            // Waiting makes the save finish before the close callback runs and before IsBusy is
            // cleared.
            task.Wait();
            callback(true);

            this.ShellViewModel.IsBusy = false;
        }

        #endregion
        
        #region Public Methods

        /// <summary>
        /// Searches for connected LabSats and selects the first powered one.
        /// </summary>
        public void RefreshAvailableLabSats()
        {
            Logger.Trace("RefreshAvailableLabSats");
            try
            {
                this.ShellViewModel.IsBusy = true;

                // Clearing the existing collection keeps bindings and the CollectionChanged
                // handler attached, and dropping the selection lets that handler pick again.
                this.AvailableLabSats.Clear();
                this.CurrentLabSat = null;
                
                Execute.OnUIThread(() =>
                    {
                        // AddRange raises CollectionChanged, and because the selection is null at
                        // this point the handler selects the first powered unit.
                        this.AvailableLabSats.AddRange(this._labSatFactory.GetConnectedLabSats());
                    });
                                
                // re-select LabSat in case we connected to previously missing
                this.CurrentLabSat = this._availableLabSats.Where(ls => ls.Powered).FirstOrDefault();

                this.RefreshRequired = false;
                // Same rule as in InitialiseLabSats: polling starts when any refreshed unit is
                // unpowered.
                if (this.AvailableLabSats.Aggregate(false, (current, ls) => current || !ls.Powered))
                {
                    if (this._powerTimer != null)
                    {
                        this._powerTimer.Dispose();
                    }

                    this._powerTimer = new Timer(this.PowerTimerTick, null, PowerTimerPeriod, PowerTimerPeriod);
                }
            }
            catch (HardwareException ex)
            {
                // Only hardware errors are caught. RefreshRequired then stays set, and any other
                // exception propagates after finally clears IsBusy.
                Logger.Debug(ex);
            }
            finally
            {
                this.ShellViewModel.IsBusy = false;
            }
        }

        /// <summary>
        /// Asks for an upgrade file, passes its path to the current LabSat and then rescans the
        /// device list; a cancelled dialog does nothing, and any failure is shown in a message box.
        /// </summary>
        public void Upgrade()
        {
            var open = new OpenFileDialog();
            
            // ShowDialog returns a nullable bool, so both false and null count as cancelled.
            if (open.ShowDialog() != true)
            {
                return;
            }
            
            try
            {
                this.CurrentLabSat.Upgrade(open.FileName);
                this.RefreshAvailableLabSats();
            }
            catch (Exception ex)
            {
                System.Windows.MessageBox.Show(string.Format("Could not upgrade LabSat: {0}", ex.Message));
            }
        }

        #endregion
        
        #region Properties

        public IObservableCollection<ILabSat> AvailableLabSats
        {
            get
            {
                return this._availableLabSats;
            }

            set
            {
                this._availableLabSats = value;
                this.NotifyOfPropertyChange("AvailableLabSats");
            }
        }  
        
        public string[] AvailableBaudRates
        {
            get
            {
                // Display strings with thousands separators, built as a new array on each read.
                return new string[] { "1,200", "2,400", "4,800", "9,600", "19,200", "38,400", "57,600", "115,200" };
            }
        }


        /// <summary>
        /// The value is stored in the shell, so this screen and the shell always share one
        /// selection; the setter also notifies this screen's own bindings.
        /// </summary>
        public ILabSat CurrentLabSat
        {
            get
            {
                return this.ShellViewModel.CurrentLabSat;
            }

            set
            {
                this.ShellViewModel.CurrentLabSat = value;
                this.NotifyOfPropertyChange("CurrentLabSat");
            }
        }
        #endregion
        
        #region Event Handlers

        /// <summary>
        /// Fills the selection only while none is chosen, using the first powered unit or null.
        /// </summary>
        protected void AvailableLabSatsCollectionChanged(object sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
        {
            if (this.CurrentLabSat == null && this.AvailableLabSats != null)
            {
                this.CurrentLabSat = this._availableLabSats.Where(ls => ls.Powered).FirstOrDefault();
            }
        }

        #endregion
        
        #region Private Methods

        /// <summary>
        /// Runs on a thread-pool thread. Each tick pauses the timer so ticks cannot overlap and
        /// re-initialises every listed unit. If a unit is powered it is selected and the timer is
        /// disposed; otherwise the timer is rearmed.
        /// </summary>
        void PowerTimerTick(object state)
        {
            Logger.Trace("PowerTimerTick");
            try
            {
                // Stop the timer
                if (this._powerTimer != null)
                {
                    this._powerTimer.Change(Timeout.Infinite, Timeout.Infinite);
                }

                var labSats = this.AvailableLabSats.ToList(); // a refresh may refill the list meanwhile
                foreach (var ls in labSats)
                {
                    ls.ReInit();
                }

                // detect if any LabSats have been switched on
                if (labSats.Aggregate(false, (current, ls) => current || ls.Powered))
                {
                    // set the current LabSat to the powered one...
                    this.CurrentLabSat = labSats.Where(ls => ls.Powered)
                        .FirstOrDefault();
                    // Polling ends once any unit is powered, and nulling the field makes the
                    // restart step below skip.
                    if (this._powerTimer != null)
                    {
                        this._powerTimer.Dispose();
                    }

                    this._powerTimer = null;
                    return;
                }
            }
            catch (HardwareException)
            {
                // A hardware error during re-initialisation triggers a full rescan, which may
                // start a new timer; the restart below then applies to whatever timer the field
                // holds.
                this.RefreshAvailableLabSats();
            }

            // Restart the timer
            if (this._powerTimer != null)
            {
                this._powerTimer.Change(PowerTimerPeriod, PowerTimerPeriod);
            }
        }
 
        #endregion
    }
}
