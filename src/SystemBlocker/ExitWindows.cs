using System.Diagnostics;

namespace KidsGuard.SystemBlocker
{
    /// <summary>
    /// Ends the Windows session.
    /// </summary>
    public static class ExitWindows
    {
        /// <summary>
        /// Shuts Windows down now, closing the programs that still run.
        /// </summary>
        public static void ShutDown()
        {
            var info = new ProcessStartInfo("shutdown.exe", "/s /f /t 0")
            {
                CreateNoWindow = true,
                UseShellExecute = false
            };
            Process.Start(info);
        }
    }
}
