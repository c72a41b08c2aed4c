using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Ixtelin.GameScannerCommon
{
    /// <summary>
    /// Thin file system wrapper; the existence checks return false for null or empty paths instead
    /// of throwing.
    /// </summary>
    public class PathWrapper : IPathWrapper
    {
        public bool DirectoryExists(string path)
        {
            if (string.IsNullOrEmpty(path))
                return false;

            return Directory.Exists(path);
        }

        public bool FileExists(string path)
        {
            if (string.IsNullOrEmpty(path))
                return false;

            return File.Exists(path);
        }

        /// <summary>
        /// finds a file matching the search pattern in the specified directory.
        /// If multiple files are found, it returns the most recently created one.
        /// </summary>
        /// <param name="directory">The directory to search in.</param>
        /// <param name="searchPattern">The search pattern (e.g., "*.txt").</param>
        /// <param name="searchOption">Specifies whether to search top directory only or all directories.</param>
        /// <returns>The path of the most recently created file that matches the search pattern, or null if no file is found.</returns>
        public string FindFileInDirectory(string directory, string searchPattern, SearchOption searchOption)
        {
            // A missing directory throws DirectoryNotFoundException; an empty match gives null.
            var files = Directory.EnumerateFiles(directory, searchPattern, searchOption);
            // Each file's creation time is read from disk while sorting, which costs one stat call
            // per file.
            return files.OrderByDescending(f => File.GetCreationTimeUtc(f)).FirstOrDefault();
        }

        public string[] GetDirectories(string path)
        {
            return Directory.GetDirectories(path);
        }

        public string[] GetDirectories(string path, string searchPattern)
        {
            // This overload returns null for a missing directory, while the one-argument overload
            // throws.
            if (!Directory.Exists(path))
            {
                return null;
            }

            return Directory.GetDirectories(path, searchPattern);
        }

        public string GetDirectoryRoot(string path)
        {
            return Directory.GetDirectoryRoot(path);
        }

        public string[] GetFiles(string path, string searchPattern)
        {
            return Directory.GetFiles(path, searchPattern);
        }

        public string[] GetFiles(string path, string searchPattern, SearchOption searchOption)
        {
            return Directory.GetFiles(path, searchPattern, searchOption);
        }

        public List<string> GetLocalDrivesList()
        {
            // The match is case-sensitive and exact, so only volumes reporting "exfat" are kept.
            List<string> drives = DriveInfo.GetDrives().Where(d => d.DriveFormat == "exfat").Select(d => d.Name).ToList();

            string libraryPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Library");
            // The user's Library folder is always appended, so the list is never empty.
            drives.Add(libraryPath);
            return drives;
        }
    }
}
