/*
 * Checks the parent agent against real processes. A started agent must log each new run of "sleep"
 * as a ProgramRun entry until it is stopped, and repeated start and stop cycles must log the
 * system logon only once. History carries over between runs, so the checks count entries against a
 * count taken first.
 */
using System;
using System.Diagnostics;
using System.Linq;
using KidsGuard.ParentAgent;
using KidsGuard.Properties;
using Xunit;

namespace KidsGuard.Tests
{
    public class AgentTests
    {
        [Fact]
        public void RunningAgentLogsProgramsUntilStopped()
        {
            // Turns the program blocker off, so the agent only records the run and does not end
            // the process under test.
            Settings.Default.ProgramBlockerOnOff = false;
            var agent = Agent.CreateInstance();
            // Counts entries rather than checking that one exists, because earlier runs may
            // already have logged "sleep".
            Func<int> sleepRuns = () => agent.GetAllHistory().Count(x => x.SAction == SystemAction.ProgramRun && x.ProgramName == "sleep");
            var before = sleepRuns();
            agent.RunAgent();
            try
            {
                Process.Start("sleep", "3");
                Assert.True(Wait.Until(() => sleepRuns() == before + 1, 5));
                Assert.Contains(agent.GetHistoryForDay(DateTime.Now), x => x.SAction == SystemAction.ProgramRun && x.ProgramName == "sleep");
                // A day long past must give no entries, so the per-day query cannot simply return
                // all history.
                Assert.Empty(agent.GetHistoryForDay(new DateTime(2001, 1, 1)));
            }
            finally
            {
                agent.StopAgent();
            }

            // After StopAgent, the count must stay at before + 1 for three seconds.
            Process.Start("sleep", "3");
            Assert.False(Wait.Until(() => sleepRuns() > before + 1, 3));
        }

        [Fact]
        public void SystemStartIsLoggedOnce()
        {
            var agent = Agent.CreateInstance();
            agent.RunAgent();
            agent.StopAgent();
            agent.RunAgent();
            agent.StopAgent();

            // Environment.TickCount is milliseconds since boot, and the uint cast keeps it
            // positive once it passes int.MaxValue. Now minus that estimates the boot time, and
            // the one logon entry must lie within a minute of it.
            Assert.Single(agent.GetAllHistory(), x => x.SAction == SystemAction.SystemLogon
                && Math.Abs((x.Time - DateTime.Now.AddMilliseconds(-(uint)Environment.TickCount)).TotalMinutes) < 1);
        }
    }
}
