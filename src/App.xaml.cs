/*
 * Starts the WPF application so that only one GUI instance runs. First it stops the
 * "ProgramProtectorControl" Windows service if it is running, and ends every other same-named
 * process that has no main window. It restarts the service only when this launch stopped it.
 * SingleInstance<App>, keyed on Unique, then decides the path: the first instance builds, runs and
 * cleans up App, and a later launch restores an existing window instead.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Runtime.InteropServices;
using System.Diagnostics;
using System.ServiceProcess;

namespace KidsGuard
{
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App : Application, ISingleInstanceApp
    {
        /// <summary>
        /// Key passed to InitializeAsFirstInstance; every launch must use the same value to be
        /// recognised as the same application.
        /// </summary>
        private const string Unique = "Kids guard application";

        [DllImport("user32.dll")]
        private static extern bool ShowWindow(IntPtr hWnd, int cmdShow);
        private const int SW_MAXIMIZE = 3;  /* maximize window */
        private const int SW_SHOWNORMAL = 1;  /* activate and display window */

        [STAThread]
        public static void Main()
        {
            #region Stop any GUI helpers

            // Stop Grp service to allow kill helpers by GUI app
            ServiceController[] services = ServiceController.GetServices(".");
            ServiceController GrpService = services.FirstOrDefault(x => x.ServiceName == "ProgramProtectorControl");
            bool isStarted = false;
            if (GrpService != null)
            {
                if (GrpService.Status == ServiceControllerStatus.Running)
                {

                    GrpService.Stop();
                    // Helpers are ended, and the service started again, only once it has stopped.
                    GrpService.WaitForStatus(ServiceControllerStatus.Stopped);
                    // Records that this launch stopped the service, so only this launch restarts
                    // it; a service that was already stopped stays stopped.
                    isStarted = true;
                }
            }

            Process[] allProcessess = Process.GetProcessesByName(Process.GetCurrentProcess().ProcessName);
            Process currProc = Process.GetCurrentProcess();
            // Matches by process name but excludes this process by Id, so the launching process is
            // never killed.
            var otherHelpers = allProcessess.Where(p => p.Id != currProc.Id);
            foreach (var helper in otherHelpers)
            {
                // Only windowless processes are ended; a same-named process with a main window
                // keeps running so the branch below can bring it forward.
                if (helper.MainWindowHandle == IntPtr.Zero)
                {
                    try
                    {
                        // Exceptions from Kill, for example when the process has already exited,
                        // are swallowed so one failure cannot stop startup.
                        helper.Kill();
                    }
                    catch (Exception)
                    {

                    }
                }
            }
            if (GrpService != null)
            {
                try
                {
                    if (isStarted)
                    {
                        GrpService.Start();
                    }
                }
                catch (Exception)
                {

                }
            }
            #endregion

            #region Instantiate Application GUI Class

            // Returns false when another process has already registered Unique; only then is no
            // App built here.
            if (SingleInstance<App>.InitializeAsFirstInstance(Unique))
            {
                var application = new App();
                application.InitializeComponent();
                // Run blocks until the GUI shuts down, so Cleanup runs only after it exits.
                application.Run();

                // Allow single instance code to perform cleanup operations
                SingleInstance<App>.Cleanup();
            }
            else
            {
                Process[] allOtherApps = Process.GetProcessesByName(Process.GetCurrentProcess().ProcessName);
                var runningApp = allOtherApps.Where(p => p.MainWindowHandle != IntPtr.Zero);
                foreach (var running in runningApp)
                {
                    // ShowWindow returns nonzero only if the window was already visible; the loop
                    // stops at the first such window.
                    if (ShowWindow(running.MainWindowHandle, SW_SHOWNORMAL))
                    {
                        try
                        {
                            if (Application.Current != null)
                            {
                                // Application.Current is null unless an Application object exists
                                // in this process, so the check avoids a null call.
                                Application.Current.Shutdown(0);
                            }
                        }
                        catch
                        {
                        }
                        break;
                    }
                }
            }
            #endregion
        }

        #region ISingleInstanceApp Members

        /// <summary>
        /// Returns true without reading args, so a later launch's arguments have no effect.
        /// </summary>
        public bool SignalExternalCommandLineArgs(IList<string> args)
        {
            // handle command line args of second instance
            return true;
        }

        #endregion
    }
}
