/*
 * Exercises the program blocker. A running ProcessWorker must end a newly started process whose
 * name matches a BLOCKED entry, but it must leave the process alone while OnlyMonitoring is true.
 * A list written by CreateBlockedPrgmsBackUp must also read back with every field. The worker
 * comes from CreateInstance and is stopped before the test leaves.
 */
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Linq;
using KidsGuard.PrgBlocker;
using Xunit;

namespace KidsGuard.Tests
{
    public class ProgramBlockerTests
    {
        [Fact]
        public void RunningWorkerEndsNewBlockedProgramUnlessOnlyMonitoring()
        {
            var worker = ProcessWorker<Pgram>.CreateInstance();
            // The entry is upper case while the process is "sleep", so the match is expected to
            // ignore case.
            worker.ProgramsList = new ObservableCollection<Pgram> { new Pgram { Name = "SLEEP", Action = ProgramAction.BLOCKED } };
            worker.OnlyMonitoring = false;
            worker.Run();
            // Sleeps thirty seconds, far longer than the five-second wait, so an exit within the
            // wait means the worker ended it.
            var blocked = Process.Start("sleep", "30");
            try
            {
                Assert.True(Wait.Until(() => blocked.HasExited, 5));

                // The flag is changed while the worker is still running, so it must be read for
                // each new process and not only at Run.
                worker.OnlyMonitoring = true;
                var monitored = Process.Start("sleep", "30");
                Assert.False(Wait.Until(() => monitored.HasExited, 3));
                monitored.Kill();
            }
            finally
            {
                worker.Stop();
                // Left true so that later tests using the worker do not have their processes
                // ended.
                worker.OnlyMonitoring = true;
                if (!blocked.HasExited)
                    blocked.Kill();
            }
        }

        [Fact]
        public void SavedListComesBackWithEveryField()
        {
            var programs = new ObservableCollection<Pgram>
            {
                new Pgram { Name = "game", Action = ProgramAction.LIMITED, Path = @"C:\Games\game.exe", WokringDayForm = 16, WokringDayTo = 18, WeekendDayFrom = 10, WeekendDayTo = 20 },
                new Pgram { Name = "chat", Action = ProgramAction.BLOCKED, Path = @"C:\chat.exe", WokringDayTo = 24, WeekendDayTo = 24 }
            };
            // Writes the list to the backup and reads it straight back, so one round trip covers
            // both the writer and the reader.
            ProgramBlocker.CreateBlockedPrgmsBackUp(programs);

            var restored = ProgramBlocker.RestoreBlockedPrgmsFromBackUp();

            Assert.Equal(2, restored.Count);
            // List order must survive. The first entry is checked field by field, and the second
            // only by its action.
            var game = restored.First();
            Assert.Equal(new object[] { "game", ProgramAction.LIMITED, @"C:\Games\game.exe", 16, 18, 10, 20 },
                new object[] { game.Name, game.Action, game.Path, game.WokringDayForm, game.WokringDayTo, game.WeekendDayFrom, game.WeekendDayTo });
            Assert.Equal(ProgramAction.BLOCKED, restored[1].Action);
        }
    }
}
