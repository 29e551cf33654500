using System;
using System.IO;
using System.Xml.Serialization;

namespace KidsGuard.Util
{
    /// <summary>
    /// The program's files in its data folder, KidsGuard under the user's application data.
    /// </summary>
    public static class DataFile
    {
        /// <summary>
        /// Taken by every read and write of the files, which run on several threads.
        /// </summary>
        private static readonly object FileLock = new object();

        /// <summary>
        /// The full path of a file in the data folder, which is made when missing.
        /// </summary>
        public static string GetPath(string fileName)
        {
            var folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "KidsGuard");
            Directory.CreateDirectory(folder);
            return Path.Combine(folder, fileName);
        }

        /// <summary>
        /// Writes the value to the file as XML.
        /// </summary>
        public static void Save<T>(string fileName, T value)
        {
            lock (FileLock)
            {
                using (var stream = File.Create(GetPath(fileName)))
                {
                    new XmlSerializer(typeof(T)).Serialize(stream, value);
                }
            }
        }

        /// <summary>
        /// Reads the value back; a new, empty value when the file is missing.
        /// </summary>
        public static T Load<T>(string fileName) where T : new()
        {
            lock (FileLock)
            {
                var path = GetPath(fileName);
                if (!File.Exists(path))
                    return new T();
                using (var stream = File.OpenRead(path))
                {
                    return (T)new XmlSerializer(typeof(T)).Deserialize(stream);
                }
            }
        }
    }
}
