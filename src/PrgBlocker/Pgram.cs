/*
 * Holds one entry of the program blocker's list and raises PropertyChanged only when a property
 * gets a different value. ProcessWorker matches Name against the name of each new process,
 * ignoring case, and ends that process when Action is BLOCKED, unless it is only monitoring.
 * ProgramBlocker writes and reads whole lists of these entries as XML through their public
 * properties.
 */
using System.ComponentModel;

namespace KidsGuard.PrgBlocker
{
    /// <summary>
    /// A program on the blocker's list: its process name, what is done with it and, for a
    /// limited one, the hours (0 to 24) in which it may run.
    /// </summary>
    public class Pgram : INotifyPropertyChanged
    {
        private string _name;
        private ProgramAction _action;
        private string _path;
        private int _wokringDayForm;
        private int _wokringDayTo;
        private int _weekendDayFrom;
        private int _weekendDayTo;

        /// <summary>
        /// The process name that ProcessWorker matches, ignoring case, so an entry named "Notepad"
        /// also covers a process named notepad; Path plays no part in that match.
        /// </summary>
        public string Name
        {
            get
            {
                return _name;
            }
            set
            {
                // Setting an equal value raises no event, and strings compare here by content, not
                // by reference.
                if (_name != value)
                {
                    _name = value;
                    // The text must equal the property's name exactly, or listeners that watch
                    // Name miss the change.
                    OnPropertyChanged("Name");
                }
            }
        }

        public ProgramAction Action
        {
            get
            {
                return _action;
            }
            set
            {
                if (_action != value)
                {
                    _action = value;
                    OnPropertyChanged("Action");
                }
            }
        }

        public string Path
        {
            get
            {
                return _path;
            }
            set
            {
                if (_path != value)
                {
                    _path = value;
                    OnPropertyChanged("Path");
                }
            }
        }

        public int WokringDayForm
        {
            get
            {
                return _wokringDayForm;
            }
            set
            {
                if (_wokringDayForm != value)
                {
                    _wokringDayForm = value;
                    OnPropertyChanged("WokringDayForm");
                }
            }
        }

        public int WokringDayTo
        {
            get
            {
                return _wokringDayTo;
            }
            set
            {
                if (_wokringDayTo != value)
                {
                    _wokringDayTo = value;
                    OnPropertyChanged("WokringDayTo");
                }
            }
        }

        public int WeekendDayFrom
        {
            get
            {
                return _weekendDayFrom;
            }
            set
            {
                if (_weekendDayFrom != value)
                {
                    _weekendDayFrom = value;
                    OnPropertyChanged("WeekendDayFrom");
                }
            }
        }

        public int WeekendDayTo
        {
            get
            {
                return _weekendDayTo;
            }
            set
            {
                if (_weekendDayTo != value)
                {
                    _weekendDayTo = value;
                    OnPropertyChanged("WeekendDayTo");
                }
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;
        protected virtual void OnPropertyChanged(string propertyName)
        {
            // Copied to a local first, so a handler removed on another thread between the null
            // check and the call cannot leave a null to invoke.
            PropertyChangedEventHandler handler = PropertyChanged;
            if (handler != null)
                handler(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
