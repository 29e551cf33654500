/*
 * Returns the lowercase hex MD5 digest of either a file's contents or a string's UTF-8 bytes,
 * chosen by isFile. The result has 32 hex characters, or is empty when the file path is null,
 * empty or missing.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Security.Cryptography;

namespace KidsGuard.Util
{
    public static class M5HashReader
    {
        /// <summary>
        /// When isFile is false, filePath is hashed as text and never opened.
        /// </summary>
        public static string GetMD5Hash(string filePath, bool isFile = true)
        {
            string resultHash = "";

            using (var md5 = MD5.Create())
            {
                StringBuilder sb;
                if (isFile)
                {
                    // A missing or empty path returns "" instead of throwing.
                    if (!string.IsNullOrEmpty(filePath) && File.Exists(filePath))
                    {
                        using (var stream = File.OpenRead(filePath))
                        {
                            sb = new StringBuilder();
                            var bytes = md5.ComputeHash(stream);
                            foreach (var item in bytes)
                            {
                                // "x2" gives two lowercase digits per byte with a leading zero,
                                // e.g. 10 becomes "0a", so 16 bytes make 32 characters.
                                sb.Append(item.ToString("x2"));
                            }
                            resultHash = sb.ToString();
                        }
                    }
                }
                else
                {
                    sb = new StringBuilder();
                    // An empty string is still hashed, as zero bytes, giving 32 characters, unlike
                    // the file branch.
                    var bytes = md5.ComputeHash(Encoding.UTF8.GetBytes(filePath));
                    foreach (var item in bytes)
                    {
                        sb.Append(item.ToString("x2"));
                    }
                    resultHash = sb.ToString();
                }
            }
            return resultHash;
        }
    }
}
