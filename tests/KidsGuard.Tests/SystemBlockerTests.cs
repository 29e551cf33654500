/*
 * Checks that the internet and shutdown helpers launch ipconfig and shutdown with the expected
 * arguments. The stubs folder, which holds executables of those names, is put first on PATH. The
 * test expects each launch to add one line to the file named by STUB_LOG.
 */
using System;
using System.IO;
using KidsGuard.SystemBlocker;
using Xunit;

namespace KidsGuard.Tests
{
    public class SystemBlockerTests
    {
        [Fact]
        public void ShutDownAndConnectionRunWindowsCommands()
        {
            var stubs = AppDomain.CurrentDomain.BaseDirectory;
            // Walks up from the test output folder until one of its parents holds
            // stubs/shutdown.exe.
            while (!File.Exists(Path.Combine(stubs, "stubs", "shutdown.exe")))
                stubs = Path.GetDirectoryName(stubs.TrimEnd(Path.DirectorySeparatorChar));
            var log = Path.GetTempFileName();
            Environment.SetEnvironmentVariable("PATH", Path.Combine(stubs, "stubs") + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH"));
            Environment.SetEnvironmentVariable("STUB_LOG", log);

            InternetConnector.DisableInternetConnection(true);
            InternetConnector.DisableInternetConnection(false);
            ExitWindows.ShutDown();

            // Waits for all three lines because the launched commands may finish after the calls
            // return. True releases the connection, false renews it, and ShutDown forces an
            // immediate shutdown.
            Assert.True(Wait.Until(() => File.ReadAllLines(log).Length == 3, 5));
            Assert.Equal(new[] { "ipconfig.exe /release", "ipconfig.exe /renew", "shutdown.exe /s /f /t 0" }, File.ReadAllLines(log));
            File.Delete(log);
        }
    }
}
