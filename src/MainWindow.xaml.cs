/*
 * Runs a parental-control window that turns saved settings into enforcement: it kills listed
 * processes, closes or reopens the internet connection, and shuts the PC down based on the hour
 * and daily usage. The constructor applies the saved status, binds the lists and starts a
 * 120-second timer. Each tick may start a background time sync, and that sync's completion or
 * timeout calls UpdateSettingsAndTime, which tallies usage, enforces the rules and saves hashed
 * settings. Settings.Default, the two stopwatches and pendingSyncs are shared across these paths.
 * UI handlers edit programs, sites and passwords and hand slow work to new threads, and closing
 * stores usage and backups.
 */
using KidsGuard.ParentAgent;
using KidsGuard.PrgBlocker;
using KidsGuard.Properties;
using KidsGuard.SystemBlocker;
using KidsGuard.TimeController;
using KidsGuard.WebSiteBlocker;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Security.Principal;
using System.ServiceProcess;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using MahApps.Metro.Controls;
using MahApps.Metro.Controls.Dialogs;
using ParentalControl;

namespace KidsGuard
{
    public partial class MainWindow : MetroWindow
    {
        /// <summary>
        /// Copy of the saved ProgramStatus taken at construction; the constructor handles 0, 1 and
        /// 2, and ChangeProgramStatus later writes Settings.Default.ProgramStatus, not this field.
        /// </summary>
        internal static volatile int MainStatus;
        #region Ctr
        /// <summary>
        /// Settings are checked before InitializeComponent so the status branch below reads checked
        /// values. The stopwatches start only after the status is applied, and the timer's first
        /// tick comes 120 seconds after construction, once the lists are bound.
        /// </summary>
        public MainWindow()
        {
            SettingsHelper.CheckAndUpdateSettings();
            
            InitializeComponent();
            MainStatus = Settings.Default.ProgramStatus;

            // CurrentProgramRun marks the start of this run for usage counting; it becomes now
            // when no earlier start is stored or the stored start lies in the past, otherwise the
            // saved value is kept.
            if (Settings.Default.LastProgramStart == default(DateTime) || Settings.Default.LastProgramStart < DateTime.Now)
            {
                Settings.Default.CurrentProgramRun = DateTime.Now;
            }
            // Usage is a per-day total: if the previous run ended on an earlier calendar day,
            // PCTotalUse restarts at 0. With no recorded end, the stored total is kept.
            if (Settings.Default.LastProgramEnd != default(DateTime))
            {
                if (Settings.Default.LastProgramEnd.Date < DateTime.Now.Date)
                    Settings.Default.PCTotalUse = 0;
            }
            // Status 0 shows the active label and re-applies it through ChangeProgramStatus; on
            // the first window isInitialized is still false at that point, so the buffered toggles
            // are neither restored nor overwritten.
            if (MainStatus == 0)
            {
                lblStatus_Active.Visibility = Visibility.Visible;
                ChangeProgramStatus(tlAct, null);
            }
            else if (MainStatus == 1)
            {
                lblStatus_Deact.Visibility = Visibility.Visible;
            }
            else if (MainStatus == 2)
            {
                // Status 2: startAfterStop makes ChangeProgramStatus store status 0 without
                // looking at the tile, and the toggles buffered when the program left the active
                // state are copied back first.
                startAfterStop = true;
                RestoreSettingsAfterStopDeactivate(true);
                lblStatus_Active.Visibility = Visibility.Visible;
                ChangeProgramStatus(tlAct, null);
            }
            // _watch counts time since the last usage tally in CheckTimeAndDoActions; _syncWatch
            // counts time since the last sync was started.
            _watch = new Stopwatch();
            _watch.Start();
            _syncWatch = new Stopwatch();
            _syncWatch.Start();
            // Times holds hour labels whose index equals the hour, so combo SelectedIndex values
            // are stored directly as hours.
            cmbPCWDFrom.ItemsSource = Times;
            lvSites.ItemsSource = Sites;
            lvUserAct.ItemsSource = new ObservableCollection<HistoryDay>();
            lvPrograms.ItemsSource = Programs;
            // The tick drives both time sync and enforcement; 120 seconds is the interval while no
            // sync has succeeded, and a successful sync widens it to 210.
            _systemRun = new DispatcherTimer();
            _systemRun.Interval = TimeSpan.FromSeconds(120);
            _systemRun.Tick += _systemRun_Tick;
            _systemRun.IsEnabled = true;
            _systemRun.Start();
            // Cancellation support lets the tick's timeout path call CancelAsync on a sync that
            // runs too long.
            _bgw = new BackgroundWorker();
            _bgw.WorkerSupportsCancellation = true;
            _bgw.DoWork += _bgw_DoWork;
            _bgw.RunWorkerCompleted += _bgw_RunWorkerCompleted;
            
            _settingsUp = new DispatcherTimer();
            // Static, so it stays true for any later MainWindow; ChangeProgramStatus touches the
            // buffered settings only once it is set, which keeps the constructor's own status call
            // from doing so.
            isInitialized = true;
        }
        /// <summary>
        /// Runs the full constructor first, then applies the requested window state.
        /// </summary>
        public MainWindow(WindowState windowState):this()
        {
            WindowState = windowState;
        }
        #endregion
        
        #region Properties
        private List<string> _times;
        /// <summary>
        /// Gets the hours of the day.
        /// </summary>
        /// <value>
        /// The times.
        /// </value>
        public List<string> Times
        {
            // Produces the 25 labels from 00:00 to 24:00. Index 24 lets a range end at 24 and
            // cover the whole day, since DateTime.Hour never reaches 24. Single digits are padded
            // by hand, e.g. i = 7 gives 07:00.
            get
            {
                if (_times == null)
                {
                    _times = new List<string>();
                }
                for (var i = 0; i < 25; i++)
                {
                    if (i < 10)
                        _times.Add(string.Format("0{0}:00", i));
                    else
                        _times.Add(string.Format("{0}:00", i));
                }
                return _times;
            }

            set
            {
                _times = value;
            }
        }


        private ObservableCollection<Site> _sites;
        /// <summary>
        /// Gets the blocked web sites.
        /// </summary>
        /// <value>
        /// The sites.
        /// </value>
        public ObservableCollection<Site> Sites
        {
            // Loaded from SiteBlocker on first access and kept afterwards; the handlers below
            // change this collection and the blocker separately.
            get
            {
                if (_sites == null)
                {
                    var sb = new SiteBlocker();
                    _sites = sb.GetBlockedWebSites();
                }
                return _sites;
            }

            set
            {
                _sites = value;
            }
        }

        private ObservableCollection<Pgram> _programs;
        /// <summary>
        /// Gets the programs.
        /// </summary>
        /// <value>
        /// The programs.
        /// </value>
        public ObservableCollection<Pgram> Programs
        {
            // Restored from the program backup on first access; later calls return the same
            // collection, which the list view, the enforcement copies and the backups all start
            // from.
            get
            {
                if (_programs == null)
                {
                    _programs = ProgramBlocker.RestoreBlockedPrgmsFromBackUp();
                }
                return _programs;
            }

            set
            {
                _programs = value;
            }
        }
        #endregion


        #region Methods
        #region Controller
        /// <summary>
        /// Swaps the six feature toggles with their Buffered copies. A restore value of true copies
        /// the buffered values back into the live ones when the program becomes active again. A
        /// value of false snapshots the live toggles into the buffered ones before the status
        /// leaves active. Both directions save at once so the snapshot survives a restart, which
        /// the constructor's status-2 path relies on.
        /// </summary>
        private void RestoreSettingsAfterStopDeactivate(bool restore)
        {
            if (restore)
            {
                Settings.Default.UsageLimitsOn = Settings.Default.UsageLimitsOnBuffered;
                Settings.Default.PCLimitsOnOff = Settings.Default.PCLimitsOnOffBuffered;
                Settings.Default.InternetLimitsOnOf = Settings.Default.InternetLimitsOnOfBuffered;
                Settings.Default.ProgramBlockerOnOff = Settings.Default.ProgramBlockerOnOffBuffered;
                Settings.Default.InternetBlockerEnabled = Settings.Default.InternetBlockerEnabledBuffered;
                Settings.Default.SpyAgentEnabled = Settings.Default.SpyAgentEnabledBuffered;
            }
            else
            {
                Settings.Default.UsageLimitsOnBuffered = Settings.Default.UsageLimitsOn;
                Settings.Default.PCLimitsOnOffBuffered = Settings.Default.PCLimitsOnOff;
                Settings.Default.InternetLimitsOnOfBuffered = Settings.Default.InternetLimitsOnOf;
                Settings.Default.ProgramBlockerOnOffBuffered = Settings.Default.ProgramBlockerOnOff;
                Settings.Default.InternetBlockerEnabledBuffered = Settings.Default.InternetBlockerEnabled;
                Settings.Default.SpyAgentEnabledBuffered = Settings.Default.SpyAgentEnabled;
            }
            Settings.Default.Save();
        }

        #region Timer tick
        private void _bgw_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            // The tick's timeout path has already released a sync it cancelled, though the worker
            // does not see the cancellation once it has begun.
            if (e.Cancelled || _bgw.CancellationPending)
            {
                return;
            }
            // The timer is paused while the result is applied; re-enabling it at the end starts a
            // fresh interval, so the 210-second value set on success applies from then on.
            _systemRun.IsEnabled = false;
            var result = e.Result as NTPClient;
            // Success needs a result and a true ConnectionResult; the sync time and the host that
            // answered are kept, and _bgw_DoWork tries that host first next time.
            if (result != null && result.ConnectionResult)
            {
                Settings.Default.LastSynchronizationTime = result.TransmitTimestamp;
                Settings.Default.LastAccesedTimeHost = result.HostServer;
                _systemRun.Interval = TimeSpan.FromSeconds(210);
            }
            // A failed sync goes through the same update with false, which clears
            // LastSynchronizationTime and returns the interval to 120 seconds.
            UpdateSettingsAndTime(result != null && result.ConnectionResult);
            // Balances the increment in _bgw_DoWork so a later tick may start another sync.
            pendingSyncs--;            
            _systemRun.IsEnabled = true;
        }

        /// <summary>
        /// Called after each sync attempt, whether it succeeded, failed or timed out. A cleared
        /// LastSynchronizationTime makes CheckTimeAndDoActions skip the PC hour limits, which are
        /// applied only while a sync time is known.
        /// </summary>
        private void UpdateSettingsAndTime(bool synchroniseTimeResult)
        {
            if (!synchroniseTimeResult)
            {
                Settings.Default.LastSynchronizationTime = default(DateTime);
                _systemRun.Interval = TimeSpan.FromSeconds(120);
            }
            // minuteInBlock is the minute within each 20-minute block: minute 41 gives 41 - 20*2 =
            // 1. Minutes 1–2, 21–22 and 41–42 start a settings backup, with the hash recomputed
            // first so the backup carries it.
            var minute = DateTime.Now.Minute; 
            var minuteInBlock = minute - 20 * (minute / 20);
            if(minuteInBlock > 0 && minuteInBlock <= 2)
            {
                Settings.Default.Hash = SettingsHelper.GetSettingsHash(Settings.Default);
                var th = new Thread(() => SettingsHelper.CreateSettingsBackUp(Settings.Default)){Name = "Create Settings BackUp"};
                th.Start();
            }
            // CheckTimeAndDoActions returns true on every path, so the hash is refreshed and
            // settings are saved after every update.
            if (CheckTimeAndDoActions())
            {
                Settings.Default.Hash = SettingsHelper.GetSettingsHash(Settings.Default);
                Settings.Default.Save();
            }
        }

        /// <summary>
        /// Adds the elapsed time to the daily usage total, then applies the rules. Internet hours
        /// apply whenever they are enabled, while PC shutdown hours apply only with a valid sync
        /// time. While the login grid is collapsed, the method stops after two steps: the usage
        /// tally, and reopening the internet when its limits were switched off.
        /// </summary>
        private bool CheckTimeAndDoActions()
        {
            var currentDate = DateTime.Now;

            var isWorkingDay = IsWorkingDay(currentDate.DayOfWeek);
            // _watch measures time since the previous tally, so each tick adds only that slice;
            // the watch is restarted right after.
            if (_watch != null && _watch.IsRunning)
            {
                _watch.Stop();
                // The daily counter is reset when the last successful time sync or this run's
                // start falls on an earlier calendar day. That way usage from yesterday is not
                // charged to today. A run that goes past midnight then counts from now, so the
                // counter is reset once and not on every later tick.
                if (Settings.Default.LastSynchronizationTime != default(DateTime) && Settings.Default.LastSynchronizationTime.Date < currentDate.Date || Settings.Default.CurrentProgramRun.Date < currentDate.Date)
                {
                    Settings.Default.PCTotalUse = 0;
                    Settings.Default.CurrentProgramRun = currentDate;
                }
                // Whole seconds since the last tally are added; e.g. a 120.8-second slice adds 120
                // and the fraction is dropped.
                Settings.Default.PCTotalUse += (int)(_watch.ElapsedMilliseconds / 1000);
                // A limit of 0 or below is treated as 1 hour. With UsageLimits = 2 the PC shuts
                // down once PCTotalUse exceeds 7200 seconds, but only while the login grid is
                // shown.
                var limitHours = Settings.Default.UsageLimits;
                limitHours = limitHours <= 0 ? 1 : limitHours;
                if (Settings.Default.UsageLimitsOn && Settings.Default.PCTotalUse > limitHours * 60 * 60 && grdLogin.Visibility == Visibility.Visible)
                {
                   ShutDownAcync();
                }
                _watch.Reset();
                _watch.Start();
            }
            // If internet limits were switched off while the connection was closed, it is reopened
            // here so it does not stay closed.
            if (!Settings.Default.InternetLimitsOnOf && Settings.Default.IsInternetClosed)
            {
                DisableEnableInternetConnectionAcync(false);
                Settings.Default.IsInternetClosed = false;
            }
            // With the login grid collapsed, the rest of enforcement is skipped; any exception
            // from reading the grid is swallowed and enforcement goes on.
            try
            {
                if (grdLogin.Visibility == Visibility.Collapsed)
                    return true;
            }
            catch
            {
                // ignored
            }

            // The worker thread gets a copy, so edits to Programs on the UI thread do not change
            // the collection it enumerates.
            var programs = new ObservableCollection<Pgram>(Programs);
            StartInThread(() => CheckRunnedProcesses(currentDate, isWorkingDay, programs));

            // Each hour rule compares currentDate.Hour with a from/to pair. With from 8 and to 20,
            // hours 8 to 19 are allowed, and hours 7 or 20 close the connection. The connection is
            // reopened only when IsInternetClosed is set, so an open connection is not toggled on
            // every tick.
            if (Settings.Default.LastSynchronizationTime != default(DateTime))
            {
                if (Settings.Default.InternetLimitsOnOf)
                {
                    if (isWorkingDay)
                    {
                        if (currentDate.Hour < Settings.Default.InternetLimitsSFrom || currentDate.Hour >= Settings.Default.InternetLimitsSTo)
                        {
                            DisableEnableInternetConnectionAcync(true);
                            Settings.Default.IsInternetClosed = true;
                        }

                        else
                        {
                            if (Settings.Default.IsInternetClosed)
                                DisableEnableInternetConnectionAcync(false);
                            Settings.Default.IsInternetClosed = false;
                        }
                    }
                    else
                    {
                        if (currentDate.Hour < Settings.Default.InternetLimitsWFrom || currentDate.Hour >= Settings.Default.InternetLimitsWTo)
                        {
                            DisableEnableInternetConnectionAcync(true);
                            Settings.Default.IsInternetClosed = true;
                        }

                        else
                        {
                            if (Settings.Default.IsInternetClosed)
                                DisableEnableInternetConnectionAcync(false);
                            Settings.Default.IsInternetClosed = false;
                        }
                    }
                }
                // PC hours use the same from/to rule but shut the PC down instead, and they apply
                // only in this branch, where a sync time is known.
                if (Settings.Default.PCLimitsOnOff)
                {
                    if (isWorkingDay)
                    {
                        if (currentDate.Hour < Settings.Default.PCLimitsNFrom || currentDate.Hour >= Settings.Default.PCLimitsNTo)
                            ShutDownAcync();
                    }
                    else
                    {
                        if (currentDate.Hour < Settings.Default.PCLimitsWFrom || currentDate.Hour >= Settings.Default.PCLimitsWTo)
                            ShutDownAcync();
                    }
                }
                return true;
            }
            // Without a sync time, only the internet hours are applied, using the same rule as
            // above.
            if (Settings.Default.InternetLimitsOnOf)
            {
                if (isWorkingDay)
                {
                    if (currentDate.Hour < Settings.Default.InternetLimitsSFrom || currentDate.Hour >= Settings.Default.InternetLimitsSTo)
                    {
                        DisableEnableInternetConnectionAcync(true);
                        Settings.Default.IsInternetClosed = true;
                    }
                    else
                    {
                        if (Settings.Default.IsInternetClosed)
                            DisableEnableInternetConnectionAcync(false);
                        Settings.Default.IsInternetClosed = false;
                    }
                }
                else
                {
                    if (currentDate.Hour < Settings.Default.InternetLimitsWFrom || currentDate.Hour >= Settings.Default.InternetLimitsWTo)
                    {
                        DisableEnableInternetConnectionAcync(true);
                        Settings.Default.IsInternetClosed = true;
                    }

                    else
                    {
                        if (Settings.Default.IsInternetClosed)
                            DisableEnableInternetConnectionAcync(false);
                        Settings.Default.IsInternetClosed = false;
                    }
                }
            }
            return true;
        }

        /// <summary>
        /// Runs on a worker thread. BLOCKED programs are killed whenever found. LIMITED programs
        /// are killed only outside their hours for the current day type; e.g. WokringDayForm 9 and
        /// WokringDayTo 17 allow hours 9 to 16. pr.Name is matched as a process name without
        /// extension, which is the form btnSelectProgramClick sets.
        /// </summary>
        private void CheckRunnedProcesses(DateTime currentDate, bool isWorkingDay, ObservableCollection<Pgram> programs)
        {
            if (programs == null)
                return;

            var enforced = programs.Where(x => x.Action == ProgramAction.LIMITED || x.Action == ProgramAction.BLOCKED);
            foreach (var pr in enforced)
            {
                if (pr.Action == ProgramAction.BLOCKED)
                {
                    try
                    {
                        // "." is the local machine. An exception from the lookup or from Kill ends
                        // this program's loop, so its remaining processes wait for the next tick,
                        // but later programs are still checked.
                        var procArr = Process.GetProcessesByName(pr.Name, ".");
                        foreach (var proc in procArr)
                        {
                            if (!proc.HasExited)
                            {
                                
                                proc.Kill();
                                
                            }
                        }
                    }
                    catch (Exception)
                    { 
                        //ingored   
                    }
                }
                else
                {
                    try
                    {
                        if ((isWorkingDay && (currentDate.Hour < pr.WokringDayForm || currentDate.Hour >= pr.WokringDayTo)) ||
                            (!isWorkingDay && (currentDate.Hour < pr.WeekendDayFrom || currentDate.Hour >= pr.WeekendDayTo)))
                        {
                            var procArr = Process.GetProcessesByName(pr.Name, ".");

                            foreach (var proc in procArr)
                            {
                                if (!proc.HasExited)
                                {
                                    
                                    proc.Kill();
                                    
                                }
                            }
                        }
                    }
                    catch (Exception)
                    {
                        //ingored
                    }
                }
            }
        }
        /// <summary>
        /// Runs on its own thread so the UI is not held while the connection changes; true closes
        /// the connection and false reopens it.
        /// </summary>
        private void DisableEnableInternetConnectionAcync(bool disable)
        {
            var th = new Thread(() => { InternetConnector.DisableInternetConnection(disable); })
            {
                Name = (disable ? "Disable" : "Enable") + "InternetConnection"
            };
            th.Start();
        }
        /// <summary>
        /// Runs the closing logic first so usage and backups are written before shutdown starts,
        /// gives the shutdown thread 150 milliseconds while holding the UI thread, then closes the
        /// window.
        /// </summary>
        private void ShutDownAcync()
        {
            MetroWindow_Closing(null, null);
            var th = new Thread(() => ExitWindows.ShutDown()){Name = "ShutDownPCWork"};
            th.Start();
            Thread.Sleep(150);
            Close();
        }
        /// <summary>
        /// The IsW flags are negated, so a set flag makes that day a non-working day, and the
        /// weekend hours apply to it. DayOfWeek has seven values, so the default case covers
        /// Saturday.
        /// </summary>
        private bool IsWorkingDay(DayOfWeek day)
        {
            switch (day)
            {
                case DayOfWeek.Sunday:
                    {
                        return !Settings.Default.SunIsW;
                    }
                case DayOfWeek.Monday:
                    {
                        return !Settings.Default.MonIsW;
                    }
                case DayOfWeek.Tuesday:
                    {
                        return !Settings.Default.TueIsW;
                    }
                case DayOfWeek.Wednesday:
                    {
                        return !Settings.Default.WedIsW;
                    }
                case DayOfWeek.Thursday:
                    {
                        return !Settings.Default.ThuIsW;
                    }
                case DayOfWeek.Friday:
                    {
                        return !Settings.Default.FriIsW;
                    }
                default:
                    {
                        return !Settings.Default.SatIsW;
                    }
            }
        }

        /// <summary>
        /// Runs off the UI thread. pendingSyncs counts the sync that is in flight; the completion
        /// handler or the tick's timeout path decrements it.
        /// </summary>
        private void _bgw_DoWork(object sender, DoWorkEventArgs e)
        {
            var worker = sender as BackgroundWorker;
            if (worker.CancellationPending)
            {
                e.Cancel = true;
            }
            // Counted here so the tick does not start another sync until the completion handler or
            // the timeout path decrements the count.
            pendingSyncs++;
            // The host read here is tried first and then skipped in the list, so it is not asked
            // twice.
            var lastHost = Settings.Default.LastAccesedTimeHost;
            // Taken before the connection is reopened and before the 1.5-second wait, and stored
            // on the result.
            var timeBeforeRequest = DateTime.Now;
            // While internet limits have closed the connection, it is opened for the request,
            // given 1.5 seconds to come up, and closed again afterwards.
            if (Settings.Default.InternetLimitsOnOf && Settings.Default.IsInternetClosed)
            {
                InternetConnector.DisableInternetConnection(false);
                Thread.Sleep(1500);
            }
            NTPClient ntp = null;
            if (!string.IsNullOrEmpty(lastHost))
            {
                ntp = new NTPClient(lastHost);
            }
            // Falls back through timeHosts in order and stops at the first host that connects. If
            // none connects, ntp holds the client of the last host tried, and the completion
            // handler decides by its ConnectionResult.
            if (ntp == null || !ntp.Connect(true))
            {
                for (var i = 0; i < timeHosts.Length; i++)
                {
                    if (!string.IsNullOrEmpty(lastHost) && lastHost == timeHosts[i])
                        continue;
                    ntp = new NTPClient(timeHosts[i]);
                    if (ntp.Connect(true))
                        break;
                }
            }
            if (Settings.Default.InternetLimitsOnOf && Settings.Default.IsInternetClosed)
            {
                InternetConnector.DisableInternetConnection(true);
            }
            ntp.TimeBeforeRequest = timeBeforeRequest;
            e.Result = ntp;
        }
        /// <summary>
        /// Fallback time servers, tried in this order after the last host that answered.
        /// </summary>
        private readonly string[] timeHosts = { "time.windows.com", "time.nist.gov", "time-nw.nist.gov", "time-a.nist.gov", "time-b.nist.gov" };
        private Stopwatch _watch;
        private Stopwatch _syncWatch;
        private DispatcherTimer _systemRun;
        private BackgroundWorker _bgw;
        private DispatcherTimer _settingsUp;
        private BackgroundWorker _bgwBackUpSettings;
        private List<BackgroundWorker> bgWorkerslst;
        private List<DispatcherTimer> dTimersLst;
        private static volatile bool isInitialized;
        private static volatile bool startAfterStop;

        /// <summary>
        /// Number of syncs started and not yet finished or timed out; the tick starts a sync only
        /// while it is 0.
        /// </summary>
        private static volatile int pendingSyncs;
        /// <summary>
        /// _syncWatch measures time since the last sync was started. Under 600 seconds with
        /// no sync pending, a new sync starts.
        /// </summary>
        private void _systemRun_Tick(object sender, EventArgs e)
        {
            if (_syncWatch != null && _syncWatch.IsRunning)
            {
                // Stopping fixes the elapsed value for both checks below. The final Start resumes
                // the watch, so time already counted is kept when neither branch reset it.
                _syncWatch.Stop();
                // A sync starts when none is pending and under 600 seconds have passed, and the
                // watch is then reset; IsBusy keeps the worker from being started twice.
                if (_syncWatch.ElapsedMilliseconds / 1000 < 600 && pendingSyncs == 0)
                {
                    if (!_bgw.IsBusy)
                    {
                        _bgw.RunWorkerAsync();
                    }
                    _syncWatch.Reset();
                    _syncWatch.Start();
                }
                else
                {
                    // Otherwise, after more than 300 seconds, the sync is given up. The worker is
                    // asked to cancel, the update runs as unsynced, and the counter is decremented
                    // here instead of in the completion handler.
                    if (_syncWatch.ElapsedMilliseconds / 1000 > 300)
                    {
                        _bgw.CancelAsync();
                        UpdateSettingsAndTime(false);
                        pendingSyncs--;
                        _syncWatch.Reset();
                        _syncWatch.Start();
                    }
                }
                _syncWatch.Start();
            }
        }
        #endregion
        #endregion

        #region Navigation
        /// <summary>
        /// Any key toggles the settings panel; unlike the mouse handler, it leaves the column width
        /// as it is.
        /// </summary>
        private void Grid_KeyDown(object sender, KeyEventArgs e)
        {
            if (grdSettings.Visibility == Visibility.Visible)
                grdSettings.Visibility = Visibility.Collapsed;
            else
            {
                grdSettings.Visibility = Visibility.Visible;
                lblPasswordWasChanged.Visibility = Visibility.Hidden;
            }
        }

        /// <summary>
        /// Toggles the settings panel and its column, which is 0 wide when hidden and 298 when
        /// shown, and hides the password-changed notice on opening.
        /// </summary>
        private void Grid_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (grdSettings.Visibility == Visibility.Visible)
            {
                grdSettings.Visibility = Visibility.Collapsed;
                clmnSettings.Width = new GridLength(0);
            }
            else
            {
                grdSettings.Visibility = Visibility.Visible;
                clmnSettings.Width = new GridLength(298);
                lblPasswordWasChanged.Visibility = Visibility.Hidden;
            }
        }

        #region Tabs selection	
        /// <summary>
        /// Each tile handler selects a fixed tab index.
        /// </summary>
        private void Tile_Click(object sender, RoutedEventArgs e)
        {
            tcTable.SelectedIndex = 0;
        }

        private void Tile_Click_1(object sender, RoutedEventArgs e)
        {
            tcTable.SelectedIndex = 1;
        }

        private void Tile_Click_2(object sender, RoutedEventArgs e)
        {
            tcTable.SelectedIndex = 2;
        }

        private void Tile_Click_3(object sender, RoutedEventArgs e)
        {
            tcTable.SelectedIndex = 3;
        }

        /// <summary>
        /// Advances one tab from the current selection.
        /// </summary>
        private void NextStep(object sender, RoutedEventArgs e)
        {
            tcTable.SelectedIndex = tcTable.SelectedIndex + 1;
        }
        #endregion

        #region RunDefaultBrowser
        /// <summary>
        /// Process.Start with a URL opens it with the shell's default handler.
        /// </summary>
        private void RunDefaultBrowser(string navigateUrl)
        {
            Process.Start(navigateUrl);
        }

        private void cmdMoreProductsSelected(object sender, MouseButtonEventArgs e)
        {
            RunDefaultBrowser("http://vendor.example/");
        }

        private void cmdVisitHomePageSelected(object sender, MouseButtonEventArgs e)
        {
            RunDefaultBrowser("http://vendor.example/kidsguard.php");
        }
        #endregion
        #endregion

        #region Programs
        /// <summary>
        /// Clears the selection and the form so the next save creates a new entry; the hour combos
        /// default to 0 and 24, which is the whole day.
        /// </summary>
        private void btnAddProgramm_Click(object sender, RoutedEventArgs e)
        {
            lvPrograms.SelectedIndex = -1;
            cmbPrgmActions.SelectedIndex = 0;
            tbPrgName.Text = "";
            tbPrgmPath.Text = "";
            cmbPGWDFrom.SelectedIndex = 0;
            cmbPGWDTo.SelectedIndex = 24;
            cmbPGWeDFrom.SelectedIndex = 0;
            cmbPGWeTo.SelectedIndex = 24;
        }

        /// <summary>
        /// Removes the selected program from the shared collection; the backup file picks up the
        /// removal the next time a save or the closing handler writes it. The selection then moves
        /// to the first item.
        /// </summary>
        private void btnDeleteProgramm_Click(object sender, RoutedEventArgs e)
        {
            var selected = lvPrograms.SelectedItem as Pgram;
            if (selected != null)
            {
                if (Programs != null)
                    Programs.Remove(selected);
            }
            lvPrograms.SelectedIndex = 0;
        }

        /// <summary>
        /// With a selection, the selected program is edited. With none, a new program is added only
        /// when a path is entered; otherwise nothing is saved. Hour combos are stored by index,
        /// which equals the hour because Times starts at 00:00.
        /// </summary>
        private void BtnSaveProgram_Click(object sender, RoutedEventArgs e)
        {
            Pgram selected = null;
            if (lvPrograms.SelectedIndex != -1)
            {
                selected = lvPrograms.SelectedItem as Pgram;
            }
            else if (!string.IsNullOrEmpty(tbPrgmPath.Text.Trim()))
            {
                selected = new Pgram();
                Programs.Add(selected);
            }
            if (selected != null)
            {
            selected.Name = tbPrgName.Text.Trim();
            selected.Action = (ProgramAction)cmbPrgmActions.SelectedItem;
            selected.Path = tbPrgmPath.Text.Trim();
            selected.WokringDayForm = cmbPGWDFrom.SelectedIndex;
            selected.WokringDayTo = cmbPGWDTo.SelectedIndex;
            selected.WeekendDayFrom = cmbPGWeDFrom.SelectedIndex;
            selected.WeekendDayTo = cmbPGWeTo.SelectedIndex;                
            var prgms = new ObservableCollection<Pgram>(Programs);
            // The backup runs on a worker thread, so it is given a copy of the collection that
            // later edits do not change.
            StartInThread(() => ProgramBlocker.CreateBlockedPrgmsBackUp(prgms));
            }
            lvPrograms.SelectedItem = selected;
            
        }
        #endregion

        #region InternetFiltershandlers
        /// <summary>
        /// Switches the process worker to enforcing mode with the shared Programs collection and
        /// starts it.
        /// </summary>
        private void tgbPrgmsBlck_Checked(object sender, RoutedEventArgs e)
        {
            var pw = ProcessWorker<Pgram>.CreateInstance();
            pw.OnlyMonitoring = false;
            pw.ProgramsList = Programs;
            pw.Run();
        }

        /// <summary>
        /// Switches the worker to monitoring only; it is stopped only when SpyAgentEnabled is
        /// false, and otherwise keeps running to monitor.
        /// </summary>
        private void tgbPrgmsBlck_Unchecked(object sender, RoutedEventArgs e)
        {
            var pw = ProcessWorker<Pgram>.CreateInstance();
            pw.OnlyMonitoring = true;
            if (!Settings.Default.SpyAgentEnabled)
                pw.Stop();
        }

        /// <summary>
        /// IsChecked may be null for a three-state box; only true turns the mode on.
        /// </summary>
        private void OnlyAllowedPrograms_Checked(object sender, RoutedEventArgs e)
        {
            var ch = sender as CheckBox;
            if (ch != null)
            {
                var pw = ProcessWorker<Pgram>.CreateInstance();
                pw.OnlyAllowed = ch.IsChecked == true;
            }
        }

        /// <summary>
        /// Removes the site from the list and unblocks its URL on a new thread; the selection then
        /// moves to the first item.
        /// </summary>
        private void BtnDeleteWebsiteClick(object sender, RoutedEventArgs e)
        {
            var siteForDelete = lvSites.SelectedItem as Site;
            if (siteForDelete != null)
            {
                if (Sites != null)
                {
                    Sites.Remove(siteForDelete);
                    var sb = new SiteBlocker();
                    var th = new Thread(() => sb.UnblockDomain(new[] { siteForDelete.Url })){Name="DEleteWebSite"};
                    th.Start();
                }
            }
            lvSites.SelectedIndex = 0;
        }

        /// <summary>
        /// Enables or disables content blocking on a new thread, matching the check box state.
        /// </summary>
        private void CheckBox_Click(object sender, RoutedEventArgs e)
        {
            var sb = new SiteBlocker();
            if (chbBlockXSites.IsChecked == true)
            {

                new Thread(sb.EnableBlockXContentSites) {Name = "EnableXcontentSites"}.Start();
            }
            else
            {
                new Thread(sb.DisableBlockXContentSites){Name = "DisableXContentSites"}.Start();
            }
        }


        /// <summary>
        /// Both name and address must be non-empty. Position is 1-based and taken from the count
        /// before adding, e.g. three sites give "4". The site joins the list at once, while
        /// blocking runs on its own thread.
        /// </summary>
        private void btnAddSite_Click(object sender, RoutedEventArgs e)
        {
            var site = new Site();
            if (!string.IsNullOrEmpty(tbSiteName.Text) && !string.IsNullOrEmpty(tbSiteAddress.Text))
            {
                site.Name = tbSiteName.Text;
                site.Url = tbSiteAddress.Text;
                site.Position = (Sites.Count + 1).ToString();

                var sb = new SiteBlocker();
                new Thread(() => sb.AddBlockSite(site)){Name="AddblockSite"}.Start();
                Sites.Add(site);
                tbSiteName.Text = "";
                tbSiteAddress.Text = "";
            }
        }

        /// <summary>
        /// The blocker calls run on new threads, so the toggle handlers return at once.
        /// </summary>
        private void tgbIntFilter_Checked(object sender, RoutedEventArgs e)
        {
            var sb = new SiteBlocker();
            var th = new Thread(() => sb.EnableBlocker()){Name="InternetFilterChecked"};
            th.Start();
        }

        private void tgbIntFilter_Unchecked(object sender, RoutedEventArgs e)
        {
            var sb = new SiteBlocker();
            var th = new Thread(() => sb.DisableBlocker()){Name="InternetFilterUnchecket"};
            th.Start();
        }
        #endregion


        #region Start in thread
        /// <summary>
        /// Starts an unnamed thread for the given work and does not wait for it.
        /// </summary>
        private void StartInThread(ThreadStart trs)
        {
            var th = new Thread(trs);
            th.Start();
        }
        #endregion

        #region Status_Changer

        /// <summary>
        /// The sender's TiltFactor is the requested status, and startAfterStop forces status 0
        /// once. If the current status and the request are both non-zero, only the service option
        /// is sent, the status is stored only for 1, and the method returns. Otherwise the buffered
        /// toggles are restored when going to 0 or saved when leaving it, the status is stored, and
        /// the matching option is sent. Any status other than 0 also clears every feature toggle.
        /// </summary>
        private void ChangeProgramStatus(object sender, RoutedEventArgs e)
        {
            var sent = sender as Tile;
            if (sent != null)
            {
                if (startAfterStop)
                {
                    Settings.Default.ProgramStatus = 0;
                    startAfterStop = false;
                }
                else
                {
                    if (Settings.Default.ProgramStatus != 0 && sent.TiltFactor != 0)
                    {
                        if (sent.TiltFactor == 1)
                        {
                            StartInThread(() => Program.ServiceOptions(new[] { "-D" }));
                            
                        }
                        else
                        {
                            StartInThread(() => Program.ServiceOptions(new[] { "-K" }));
                            
                        }
                        // For any other non-zero request, the stored status is left as it is, so
                        // this path records only status 1.
                        if(sent.TiltFactor == 1)
                            Settings.Default.ProgramStatus = sent.TiltFactor;
                        return;
                    }
                    
                    
                    
                    if (isInitialized)
                    {
                        RestoreSettingsAfterStopDeactivate(sent.TiltFactor == 0 );
                    }
                    Settings.Default.ProgramStatus = sent.TiltFactor;
                }
                if (Settings.Default.ProgramStatus == 0)
                {
                    StartInThread(() => Program.ServiceOptions(new[] { "-A" }));
                }
                else if (Settings.Default.ProgramStatus == 1)
                {
                    StartInThread(() => Program.ServiceOptions(new[] { "-D" }));
                    // Unchecking turns the features off in the UI; when isInitialized is set,
                    // their values were buffered above so that reactivation can restore them.
                    chbPCUsege.IsChecked = false;
                    tgbIntFilter.IsChecked = false;
                    tgbPcLimits.IsChecked = false;
                    tgbIntLimits.IsChecked = false;
                    tgbPrgmsBlck.IsChecked = false;
                    tgbLogging.IsChecked = false;
                }
                else
                {
                    StartInThread(() => Program.ServiceOptions(new[] { "-K" }));
                    chbPCUsege.IsChecked = false;
                    tgbIntFilter.IsChecked = false;
                    tgbPcLimits.IsChecked = false;
                    tgbIntLimits.IsChecked = false;
                    tgbPrgmsBlck.IsChecked = false;
                    tgbLogging.IsChecked = false;
                }

            }

        }

        /// <summary>
        /// Minimizing with a password set starts a 30-second timer that shows the login grid;
        /// restoring to normal or maximized before it fires stops it. Each minimize stops the
        /// previous timer and replaces it.
        /// </summary>
        private void MetroWindow_StateChanged(object sender, EventArgs e)
        {
            var mw = sender as MetroWindow;
            if (mw != null && mw.WindowState == WindowState.Minimized && !string.IsNullOrEmpty(Settings.Default.Controller))
            {
                if (_lockTimer != null)
                    _lockTimer.Stop();
                _lockTimer = new DispatcherTimer();
                _lockTimer.Interval = TimeSpan.FromMilliseconds(30000);
                _lockTimer.Tick += _lockTimer_Tick;
                _lockTimer.Start();
            }
            else
            {
                if (mw != null)
                    if (mw.WindowState == WindowState.Normal || mw.WindowState == WindowState.Maximized)
                    {
                        if (_lockTimer != null)
                            _lockTimer.Stop();
                    }
            }

        }
        private DispatcherTimer _lockTimer;
        /// <summary>
        /// Fires once: the timer is stopped before the login grid is shown.
        /// </summary>
        private void _lockTimer_Tick(object sender, EventArgs e)
        {
            _lockTimer.Stop();
            grdLogin.Visibility = Visibility.Visible;
        }
        #endregion
        /// <summary>
        /// The entered password is encrypted the same way as when it was stored and compared with
        /// Controller; the field is cleared whether or not it matches.
        /// </summary>
        private void Button_Click(object sender, RoutedEventArgs e)
        {
            if (!string.IsNullOrEmpty(pbMainPassword.Password) && Settings.Default.Controller == SettingsHelper.Encrypt(pbMainPassword.Password, true))
            {
                grdLogin.Visibility = Visibility.Collapsed;
                lbWrongPW.Visibility = Visibility.Hidden;
                pbMainPassword.Password = "";
            }
            else
                lbWrongPW.Visibility = Visibility.Visible;
            pbMainPassword.Password = "";
        }

        /// <summary>
        /// Both fields must be non-empty and match after trimming; the password is saved at once,
        /// and both the register and login grids are hidden.
        /// </summary>
        private void ButtonRegister_Click(object sender, RoutedEventArgs e)
        {

            if (tbPw1.Text != "" && tbPw2.Text != "" && tbPw1.Text.Trim() == tbPw2.Text.Trim())
            {
                Settings.Default.Controller = SettingsHelper.Encrypt(tbPw1.Text, true);
                Settings.Default.Save();
                tbPw1.Text = "";
                tbPw2.Text = "";
                grdWelcomeRegister.Visibility = Visibility.Collapsed;
                grdLogin.Visibility = Visibility.Collapsed;
            }
        }

        /// <summary>
        /// Saves the trimmed password only when both fields are non-empty and match; the notice is
        /// hidden again when the settings panel next opens.
        /// </summary>
        private void BtnChangePW_Click(object sender, RoutedEventArgs e)
        {
            if (!string.IsNullOrEmpty(pbChPw1.Password.Trim()) && pbChPw1.Password.Trim() == pbChPw2.Password.Trim())
            {
                lblPasswordWasChanged.Visibility = Visibility.Visible;
                Settings.Default.Controller = SettingsHelper.Encrypt(pbChPw1.Password.Trim(), true);
                Settings.Default.Save();
                pbChPw1.Password = "";
                pbChPw2.Password = "";
            }
        }

        private void tgbIntLimits_Checked(object sender, RoutedEventArgs e)
        {

        }

        /// <summary>
        /// Resets both day combos to their first item whenever the selection changes; the null
        /// checks cover calls made before the controls exist.
        /// </summary>
        private void cmbWdaysSelectionChanged(object sender, SelectionChangedEventArgs e)
        {

            if (cmbWDays != null)
                cmbWDays.SelectedIndex = 0;
            if (cmbDays != null)
                cmbDays.SelectedIndex = 0;
        }

        private void tgbPCLimits_Checked(object sender, RoutedEventArgs e)
        {

        }
        #region Closing handler
        /// <summary>
        /// Called when the window closes and by ShutDownAcync with null arguments, so it does not
        /// use sender or e. Adds the last usage slice with the same day-change reset as
        /// CheckTimeAndDoActions and records this run's start and end for the next constructor. It
        /// then writes both backups on threads, saves the hashed settings and disposes the process
        /// worker.
        /// </summary>
        private void MetroWindow_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            if (_watch != null && _watch.IsRunning)
            {
                _watch.Stop();
                if (Settings.Default.LastSynchronizationTime != default(DateTime) && Settings.Default.LastSynchronizationTime.Date < DateTime.Now.Date || Settings.Default.CurrentProgramRun.Date < DateTime.Now.Date)
                    Settings.Default.PCTotalUse = 0;
                Settings.Default.PCTotalUse += (int)(_watch.ElapsedMilliseconds / 1000);
            }

            if (Settings.Default.LastSynchronizationTime < DateTime.Now)
            {
                Settings.Default.LastProgramStart = Settings.Default.CurrentProgramRun;
                Settings.Default.LastProgramEnd = DateTime.Now;
            }
            else
            {
                Settings.Default.LastProgramStart = Settings.Default.CurrentProgramRun;
                Settings.Default.LastProgramEnd = DateTime.Now;
            }
            var pr = Programs;
            StartInThread(() => ProgramBlocker.CreateBlockedPrgmsBackUp(pr));
            Settings.Default.Hash = SettingsHelper.GetSettingsHash(Settings.Default);
            Settings.Default.Save();
            var th = new Thread(() => SettingsHelper.CreateSettingsBackUp(Settings.Default)){Name = "Create Settings BackUp"};
            th.Start();
            ProcessWorker<Pgram>.CreateInstance().Dispose();
        }

        #endregion


        #region Program blocker
        /// <summary>
        /// The name is the file name without extension, which is the form GetProcessesByName
        /// matches in CheckRunnedProcesses.
        /// </summary>
        private void btnSelectProgramClick(object sender, RoutedEventArgs e)
        {
            var dlg = new OpenFileDialog();
            dlg.Filter = "Open exe files |*.exe"; // Set filter for file extension
            bool? result = dlg.ShowDialog();

            if (result == true)
            {
                var selectedFile = dlg.FileName;
                tbPrgmPath.Text = selectedFile;
                tbPrgName.Text = System.IO.Path.GetFileNameWithoutExtension(selectedFile);
            }
        }
        /// <summary>
        /// Turning usage limits on starts the count from zero: the total is cleared and the watch
        /// restarted, so earlier time is not charged.
        /// </summary>
        private void chbPCUsege_Checked(object sender, RoutedEventArgs e)
        {
            if (_watch != null && _watch.IsRunning)
            {
                _watch.Stop();
                Settings.Default.PCTotalUse = 0;
                _watch.Reset();
                _watch.Start();
            }
        }
        #endregion

        #region Parrent agent
        /// <summary>
        /// Starts the agent on the UI thread, while the unchecked handler stops it on a new thread.
        /// </summary>
        private void EnableSptyingChecked(object sender, RoutedEventArgs e)
        {
            var ag = Agent.CreateInstance();
            ag.RunAgent();
        }

        private void EnableSpyingUnchecked(object sender, RoutedEventArgs e)
        {
            StartInThread(() =>
            {
                var ag = Agent.CreateInstance();
                ag.StopAgent();
            });
        }
        #region Work with history
        /// <summary>
        /// A cleared date falls back to today.
        /// </summary>
        private void DatePicker_SelectedDateChanged(object sender, SelectionChangedEventArgs e)
        {
            var dp = sender as DatePicker;
            if (dp != null)
            {
                lvUserAct.ItemsSource = Agent.CreateInstance().GetHistoryForDay(dp.SelectedDate ?? DateTime.Now);
            }
        }

        /// <summary>
        /// Filters whatever list is shown and keeps logon and shutdown entries. Because it works on
        /// the current view, applying this and then btnViewProgramsRunClick leaves an empty list
        /// until a date or all history is loaded again.
        /// </summary>
        private void ShowSystemStratupClick(object sender, RoutedEventArgs e)
        {

            if (lvUserAct.ItemsSource != null)
            {
                var shown = lvUserAct.ItemsSource as ObservableCollection<HistoryDay>;
                var filtered = new ObservableCollection<HistoryDay>();
                foreach (var entry in shown)
                {
                    if (entry.SAction == SystemAction.SystemLogon || entry.SAction == SystemAction.SystemShutDown)
                    {
                        filtered.Add(entry);
                    }
                }
                lvUserAct.ItemsSource = filtered;
            }
        }

        /// <summary>
        /// Replaces the view with the full history, which undoes any filter.
        /// </summary>
        private void btnVieallStatistickClick(object sender, RoutedEventArgs e)
        {
            lvUserAct.ItemsSource = Agent.CreateInstance().GetAllHistory();
        }

        /// <summary>
        /// Keeps every entry from the current view that is not a logon or shutdown.
        /// </summary>
        private void btnViewProgramsRunClick(object sender, RoutedEventArgs e)
        {
            if (lvUserAct.ItemsSource != null)
            {
                var shown = lvUserAct.ItemsSource as ObservableCollection<HistoryDay>;
                var filtered = new ObservableCollection<HistoryDay>();
                foreach (var entry in shown)
                {
                    if (entry.SAction != SystemAction.SystemLogon && entry.SAction != SystemAction.SystemShutDown)
                    {
                        filtered.Add(entry);
                    }
                }
                lvUserAct.ItemsSource = filtered;
            }
        }
        #endregion
        #endregion


        #region other
        /// <summary>
        /// Shows the about panel; tcTable_SelectionChanged hides it again on any tab change.
        /// </summary>
        private void cmdViewAbout(object sender, MouseButtonEventArgs e)
        {
            grdAbout.Visibility = Visibility.Visible;
        }

        private void tcTable_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            grdAbout.Visibility = Visibility.Collapsed;
        }
        #endregion
        #endregion
    }
}
