using System.Collections.Generic;
using Xunit;

namespace KidsGuard.Tests
{
    /// <summary>
    /// Implements ISingleInstanceApp so the test class can be the type argument. Its handler
    /// accepts any arguments.
    /// </summary>
    public class SingleInstanceTests : ISingleInstanceApp
    {
        public bool SignalExternalCommandLineArgs(IList<string> args)
        {
            return true;
        }

        [Fact]
        public void OnlyFirstLaunchRunsUntilCleanup()
        {
            // A second claim on the same name fails while the first is held. After Cleanup the
            // name can be claimed again, and the last Cleanup frees it for later runs.
            Assert.True(SingleInstance<SingleInstanceTests>.InitializeAsFirstInstance("KidsGuard tests"));
            Assert.False(SingleInstance<SingleInstanceTests>.InitializeAsFirstInstance("KidsGuard tests"));

            SingleInstance<SingleInstanceTests>.Cleanup();
            Assert.True(SingleInstance<SingleInstanceTests>.InitializeAsFirstInstance("KidsGuard tests"));
            SingleInstance<SingleInstanceTests>.Cleanup();
        }
    }
}
