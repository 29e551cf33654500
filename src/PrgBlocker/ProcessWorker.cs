using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Linq;
using System.Threading;

namespace KidsGuard.PrgBlocker
{
    /// <summary>
    /// Watches for newly started processes, about once a second, and ends those that the list
    /// does not allow. With OnlyMonitoring it only reports them.
    /// </summary>
    public class ProcessWorker<T> : IDisposable where T : Pgram
    {
        private static readonly object InstanceLock = new object();
        private static ProcessWorker<T> _instance;
        private CancellationTokenSource _watching;
        private bool _disposed;

        private ProcessWorker()
        {
            ProgramsList = new ObservableCollection<T>();
            OnlyMonitoring = true;
        }

        /// <summary>
        /// Raised with the name of each newly started process.
        /// </summary>
        public event Action<string> ProcessStarted;

        public ObservableCollection<T> ProgramsList { get; set; }

        public bool OnlyMonitoring { get; set; }

        /// <summary>
        /// Also ends each new windowed process whose name is not on the list.
        /// </summary>
        public bool OnlyAllowed { get; set; }

        /// <summary>
        /// Gives the one instance.
        /// </summary>
        public static ProcessWorker<T> CreateInstance()
        {
            lock (InstanceLock)
            {
                if (_instance == null)
                    _instance = new ProcessWorker<T>();
                return _instance;
            }
        }

        /// <summary>
        /// Starts watching, unless it already watches. The processes running now are not new.
        /// </summary>
        public void Run()
        {
            lock (InstanceLock)
            {
                if (_disposed || _watching != null)
                    return;
                _watching = new CancellationTokenSource();
                var token = _watching.Token;
                var known = new HashSet<int>(Process.GetProcesses().Select(x => x.Id));
                new Thread(() => Watch(known, token)) { IsBackground = true, Name = "ProcessWorker" }.Start();
            }
        }

        public void Stop()
        {
            lock (InstanceLock)
            {
                if (_watching != null)
                {
                    _watching.Cancel();
                    _watching = null;
                }
            }
        }

        /// <summary>
        /// Stops for good.
        /// </summary>
        public void Dispose()
        {
            lock (InstanceLock)
            {
                Stop();
                _disposed = true;
            }
        }

        private void Watch(HashSet<int> knownIds, CancellationToken token)
        {
            // Unlisted new processes that had no window yet, with when each was first seen.
            var windowless = new Dictionary<int, DateTime>();
            while (!token.WaitHandle.WaitOne(1000))
            {
                var processes = Process.GetProcesses();
                var stillWindowless = new Dictionary<int, DateTime>();
                var now = DateTime.UtcNow;
                foreach (var process in processes)
                {
                    DateTime firstSeen;
                    var isNew = !knownIds.Contains(process.Id);
                    if (isNew)
                        firstSeen = now;
                    else if (!windowless.TryGetValue(process.Id, out firstSeen) || now - firstSeen >= TimeSpan.FromSeconds(10))
                        continue;
                    if (CheckStartedProcess(process, isNew))
                        stillWindowless[process.Id] = firstSeen;
                }
                knownIds = new HashSet<int>(processes.Select(x => x.Id));
                windowless = stillWindowless;
            }
        }

        /// <summary>
        /// Reports a new process and ends it if the list does not allow it. Tells whether it is
        /// unlisted and has no window yet, so that it is to be looked at again.
        /// </summary>
        private bool CheckStartedProcess(Process process, bool isNew)
        {
            try
            {
                var name = process.ProcessName;
                var handler = ProcessStarted;
                if (isNew && handler != null)
                    handler(name);
                if (OnlyMonitoring)
                    return false;
                var entry = ProgramsList.ToList().FirstOrDefault(x => string.Equals(x.Name, name, StringComparison.OrdinalIgnoreCase));
                if (entry != null ? entry.Action == ProgramAction.BLOCKED : OnlyAllowed && process.MainWindowHandle != IntPtr.Zero)
                    process.Kill();
                else
                    return entry == null && OnlyAllowed;
            }
            catch (Exception)
            {
                // The process has already ended or may not be touched.
            }
            return false;
        }
    }
}
