namespace KidsGuard.ParentAgent
{
    /// <summary>
    /// What an activity-log entry records.
    /// </summary>
    public enum SystemAction
    {
        SystemLogon,
        SystemShutDown,
        ProgramRun
    }
}
