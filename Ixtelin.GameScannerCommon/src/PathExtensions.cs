using System;
using System.IO;
using System.Security.Cryptography;

namespace Ixtelin.GameScannerCommon
{
    public static class PathExtensions
    {
        /// <summary>
        /// Resolves relative paths in string, Ex. GetFullPath('C:\Dir/../file.txt'))<br />
        /// returns 'C:\file.txt' instead of 'C:\Dir/../file.txt', used before calling Path.Combine
        /// </summary>
        /// <param name="path">any file path</param>
        public static string CanonizePath(this string path)
        {
            if (string.IsNullOrEmpty(path))
                return path;
            try
            {
                return System.IO.Path.GetFullPath(new Uri(path).LocalPath);
            }
            catch (Exception)
            {
                return path;
            }
        }
        /// <summary>
        /// Removes any "../" or "..\" patterns from the given path.<br />
        /// This simple approach does not handle all types of path traversal.
        /// </summary>
        /// <param name="path">Input path</param>
        /// <returns>Sanitized path</returns>
        public static string FixPathTraversal(this string path)
        {
            if (string.IsNullOrEmpty(path))
                return path;
            try
            {
                // One pass only: "....//" becomes "../" after removal. Lone ".." segments without
                // a slash are left in place.
                return path.Replace("../", string.Empty).Replace("..\\", string.Empty);
            }
            catch (Exception)
            {
                return path;
            }
        }
    }
}
