using System;
using System.Threading;

namespace KidsGuard
{
    /// <summary>
    /// Lets one instance of the application run for each user, by a named mutex.
    /// </summary>
    public static class SingleInstance<TApplication> where TApplication : ISingleInstanceApp
    {
        private static Mutex _singleInstanceMutex;

        /// <summary>
        /// True for the first launch; false while another launch of the same user holds the name.
        /// </summary>
        public static bool InitializeAsFirstInstance(string uniqueName)
        {
            bool firstInstance;
            var mutex = new Mutex(true, uniqueName + Environment.UserName, out firstInstance);
            if (firstInstance)
                _singleInstanceMutex = mutex;
            else
                mutex.Dispose();
            return firstInstance;
        }

        /// <summary>
        /// Releases the name for a later launch.
        /// </summary>
        public static void Cleanup()
        {
            if (_singleInstanceMutex != null)
            {
                _singleInstanceMutex.ReleaseMutex();
                _singleInstanceMutex.Dispose();
                _singleInstanceMutex = null;
            }
        }
    }
}
