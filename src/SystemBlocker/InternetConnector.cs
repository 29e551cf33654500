using System.Diagnostics;

namespace KidsGuard.SystemBlocker
{
    /// <summary>
    /// Closes and opens the internet connection by releasing and renewing the network address.
    /// </summary>
    public static class InternetConnector
    {
        /// <summary>
        /// true releases the address, false renews it; returns when ipconfig has ended.
        /// </summary>
        public static void DisableInternetConnection(bool disable)
        {
            var info = new ProcessStartInfo("ipconfig.exe", disable ? "/release" : "/renew")
            {
                CreateNoWindow = true,
                UseShellExecute = false
            };
            using (var process = Process.Start(info))
            {
                process.WaitForExit();
            }
        }
    }
}
