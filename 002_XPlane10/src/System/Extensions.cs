/*
 * Small helpers: running an action on each item of a sequence, counting one character in a string,
 * and hashing a file's contents with MD5.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;

namespace System.EnumerableExtensions
{
    public static class EnumerableExtensionMethods
    {
        public static void ForEach<T>(this IEnumerable<T> source, Action<T> action)
        {
            foreach (var item in source)
                action(item);
        }
    }
}

namespace System.SystemExtensions
{
    public static class SystemExtensionMethods
    {
        public static int CountOf(this string text, char c)
        {
            return text.Count(x => x == c);
        }

        /// <summary>
        /// The MD5 of the named file's bytes, in lower-case hex.
        /// </summary>
        public static string GetFileMD5(this string filename)
        {
            // The stream is closed after hashing, and the hex is lowered, so the 16 hash bytes
            // give 32 lower-case digits.
            using (var stream = File.OpenRead(filename))
                return Convert.ToHexString(MD5.HashData(stream)).ToLowerInvariant();
        }
    }
}
