namespace KidsGuard
{
    /// <summary>
    /// What the program blocker does with a listed program.
    /// </summary>
    public enum ProgramAction
    {
        /// <summary>
        /// May run only inside its hours.
        /// </summary>
        LIMITED,

        /// <summary>
        /// The entry's rule is off.
        /// </summary>
        DISABLED,

        /// <summary>
        /// May never run.
        /// </summary>
        BLOCKED
    }
}
