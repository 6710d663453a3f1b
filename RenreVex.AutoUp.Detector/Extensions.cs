/*
 * Helpers that Detector and the compare handlers call on files, digests and item lists.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;

namespace RenreVex.AutoUp.Detector
{
    public static class Extensions
    {
        /// <summary>
        /// The MD5 digest of the file's content; the file is closed again before it returns.
        /// </summary>
        public static byte[] GetMD5(this FileInfo file)
        {
            using (var md5 = MD5.Create())
            using (var stream = file.OpenRead())
            {
                return md5.ComputeHash(stream);
            }
        }

        public static string ToBase64String(this byte[] bytes)
        {
            return Convert.ToBase64String(bytes);
        }

        /// <summary>
        /// Splits the items into at most count groups of near-equal size, each item in one group.
        /// </summary>
        public static List<List<T>> Balance<T>(this IEnumerable<T> items, int count)
        {
            var groups = new List<List<T>>();
            var index = 0;
            foreach (var item in items)
            {
                if (index < count)
                    groups.Add(new List<T>());
                groups[index++ % count].Add(item);
            }
            return groups;
        }
    }
}
