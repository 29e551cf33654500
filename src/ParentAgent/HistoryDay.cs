using System;

namespace KidsGuard.ParentAgent
{
    /// <summary>
    /// One entry of the activity log.
    /// </summary>
    public class HistoryDay
    {
        public SystemAction SAction { get; set; }

        /// <summary>
        /// When it happened.
        /// </summary>
        public DateTime Time { get; set; }

        /// <summary>
        /// The process name of a program run.
        /// </summary>
        public string ProgramName { get; set; }
    }
}
