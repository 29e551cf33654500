using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Configuration;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using KidsGuard.Properties;
using KidsGuard.Util;

namespace KidsGuard
{
    /// <summary>
    /// Encrypts the parent password, and keeps a hash and a backup of the settings so that
    /// settings changed or deleted behind the program's back are taken back.
    /// </summary>
    public static class SettingsHelper
    {
        private const string Key = "KidsGuard parent control";
        private const string BackUpFile = "settings.bak";

        /// <summary>
        /// TripleDES (ECB, PKCS7) of the text's UTF-8 bytes as Base64; the same text always gives
        /// the same result. With useHashing the key is the MD5 hash of the key constant.
        /// </summary>
        public static string Encrypt(string text, bool useHashing)
        {
            var keyArray = Encoding.UTF8.GetBytes(Key);
            if (useHashing)
            {
                using (var md5 = MD5.Create())
                {
                    keyArray = md5.ComputeHash(keyArray);
                }
            }
            using (var tdes = TripleDES.Create())
            {
                tdes.Key = keyArray;
                tdes.Mode = CipherMode.ECB;
                tdes.Padding = PaddingMode.PKCS7;
                var bytes = Encoding.UTF8.GetBytes(text);
                using (var encryptor = tdes.CreateEncryptor())
                {
                    return Convert.ToBase64String(encryptor.TransformFinalBlock(bytes, 0, bytes.Length));
                }
            }
        }

        /// <summary>
        /// MD5 of every setting's value but Hash, in the order of their names.
        /// </summary>
        public static string GetSettingsHash(Settings settings)
        {
            var values = ReadValues(settings).Where(x => x.Key != "Hash").Select(x => x.Value);
            return M5HashReader.GetMD5Hash(string.Join("\n", values), false);
        }

        /// <summary>
        /// Writes every setting's value, Hash included, to the backup file.
        /// </summary>
        public static void CreateSettingsBackUp(Settings settings)
        {
            var lines = ReadValues(settings).Select(x => x.Key + "=" + x.Value).ToList();
            DataFile.Save(BackUpFile, lines);
        }

        /// <summary>
        /// When the saved hash does not fit the settings and a backup exists, the settings are
        /// taken back from the backup and saved.
        /// </summary>
        public static void CheckAndUpdateSettings()
        {
            var settings = Settings.Default;
            if (settings.Hash == GetSettingsHash(settings))
                return;
            var lines = DataFile.Load<List<string>>(BackUpFile);
            if (lines.Count == 0)
                return;
            foreach (var line in lines)
            {
                var name = line.Substring(0, line.IndexOf('='));
                var converter = TypeDescriptor.GetConverter(settings.Properties[name].PropertyType);
                settings[name] = converter.ConvertFromInvariantString(line.Substring(name.Length + 1));
            }
            settings.Save();
        }

        /// <summary>
        /// Each setting's name and its value as invariant text, ordered by name.
        /// </summary>
        private static IEnumerable<KeyValuePair<string, string>> ReadValues(Settings settings)
        {
            return settings.Properties.Cast<SettingsProperty>()
                .OrderBy(x => x.Name, StringComparer.Ordinal)
                .Select(x => new KeyValuePair<string, string>(x.Name,
                    TypeDescriptor.GetConverter(x.PropertyType).ConvertToInvariantString(settings[x.Name])));
        }
    }
}
