using System.Collections.ObjectModel;
using KidsGuard.Util;

namespace KidsGuard.PrgBlocker
{
    /// <summary>
    /// Keeps the program blocker's list in the data folder.
    /// </summary>
    public static class ProgramBlocker
    {
        private const string BackUpFile = "programs.xml";

        public static void CreateBlockedPrgmsBackUp(ObservableCollection<Pgram> programs)
        {
            DataFile.Save(BackUpFile, programs);
        }

        /// <summary>
        /// The saved list; an empty one when none was saved.
        /// </summary>
        public static ObservableCollection<Pgram> RestoreBlockedPrgmsFromBackUp()
        {
            return DataFile.Load<ObservableCollection<Pgram>>(BackUpFile);
        }
    }
}
