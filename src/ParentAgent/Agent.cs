using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using KidsGuard.PrgBlocker;
using KidsGuard.Properties;
using KidsGuard.Util;
using Microsoft.Win32;

namespace KidsGuard.ParentAgent
{
    /// <summary>
    /// The activity log: system starts, session ends and the programs run, kept in the data
    /// folder.
    /// </summary>
    public class Agent
    {
        private const string HistoryFile = "history.xml";
        private static readonly object InstanceLock = new object();
        private static Agent _instance;
        private List<HistoryDay> _history;
        private bool _running;

        private Agent()
        {
        }

        /// <summary>
        /// Gives the one instance.
        /// </summary>
        public static Agent CreateInstance()
        {
            lock (InstanceLock)
            {
                if (_instance == null)
                    _instance = new Agent();
                return _instance;
            }
        }

        /// <summary>
        /// Starts logging: the current system start (once for each), the session's end and each
        /// program started from now on.
        /// </summary>
        public void RunAgent()
        {
            lock (InstanceLock)
            {
                if (_running)
                    return;
                _running = true;
                // Each call computes the start anew and the clock may have been set since, so a
                // start within a minute of a logged one is the same start.
                var systemStart = DateTime.Now.AddMilliseconds(-(uint)Environment.TickCount);
                if (!History.Any(x => x.SAction == SystemAction.SystemLogon && Math.Abs((x.Time - systemStart).TotalMinutes) < 1))
                    Add(SystemAction.SystemLogon, systemStart, null);
            }
            SystemEvents.SessionEnding += OnSessionEnding;
            var worker = ProcessWorker<Pgram>.CreateInstance();
            worker.ProcessStarted += OnProcessStarted;
            worker.Run();
        }

        /// <summary>
        /// Stops logging; the process watcher goes on while the program blocker needs it.
        /// </summary>
        public void StopAgent()
        {
            lock (InstanceLock)
            {
                if (!_running)
                    return;
                _running = false;
            }
            SystemEvents.SessionEnding -= OnSessionEnding;
            var worker = ProcessWorker<Pgram>.CreateInstance();
            worker.ProcessStarted -= OnProcessStarted;
            if (!Settings.Default.ProgramBlockerOnOff)
                worker.Stop();
        }

        public ObservableCollection<HistoryDay> GetHistoryForDay(DateTime day)
        {
            lock (InstanceLock)
            {
                return new ObservableCollection<HistoryDay>(History.Where(x => x.Time.Date == day.Date));
            }
        }

        public ObservableCollection<HistoryDay> GetAllHistory()
        {
            lock (InstanceLock)
            {
                return new ObservableCollection<HistoryDay>(History);
            }
        }

        /// <summary>
        /// The saved history, read once.
        /// </summary>
        private List<HistoryDay> History
        {
            get
            {
                if (_history == null)
                    _history = DataFile.Load<List<HistoryDay>>(HistoryFile);
                return _history;
            }
        }

        private void OnSessionEnding(object sender, SessionEndingEventArgs e)
        {
            lock (InstanceLock)
            {
                Add(SystemAction.SystemShutDown, DateTime.Now, null);
            }
        }

        private void OnProcessStarted(string name)
        {
            lock (InstanceLock)
            {
                if (_running)
                    Add(SystemAction.ProgramRun, DateTime.Now, name);
            }
        }

        /// <summary>
        /// Adds an entry and saves the history; the caller holds the lock.
        /// </summary>
        private void Add(SystemAction action, DateTime time, string programName)
        {
            History.Add(new HistoryDay { SAction = action, Time = time, ProgramName = programName });
            DataFile.Save(HistoryFile, History);
        }
    }
}
