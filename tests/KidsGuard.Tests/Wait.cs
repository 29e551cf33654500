using System;
using System.Diagnostics;
using System.Threading;
using Xunit;

// The tests share the settings, the data folder and the one process watcher.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace KidsGuard.Tests
{
    /// <summary>
    /// Polls until a condition holds or the seconds run out.
    /// </summary>
    internal static class Wait
    {
        public static bool Until(Func<bool> condition, int seconds)
        {
            var watch = Stopwatch.StartNew();
            while (!condition())
            {
                if (watch.Elapsed.TotalSeconds > seconds)
                    return false;
                Thread.Sleep(100);
            }
            return true;
        }
    }
}
