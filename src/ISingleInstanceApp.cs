using System.Collections.Generic;

namespace KidsGuard
{
    /// <summary>
    /// An application that is started once for each user.
    /// </summary>
    public interface ISingleInstanceApp
    {
        /// <summary>
        /// Takes the arguments of a later launch.
        /// </summary>
        bool SignalExternalCommandLineArgs(IList<string> args);
    }
}
