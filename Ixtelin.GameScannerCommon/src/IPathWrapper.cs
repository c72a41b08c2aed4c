using System.Collections.Generic;
using System.IO;

namespace Ixtelin.GameScannerCommon
{
    /// <summary>
    /// Provides path-related functionality useful for unit testing.
    /// </summary>
    public interface IPathWrapper
    {
        /// <summary>
        /// Checks whether the specified directory exists.
        /// </summary>
        bool DirectoryExists(string path);

        /// <summary>
        /// Checks whether the specified file exists.
        /// </summary>
        bool FileExists(string path);
        
        /// <summary>
        /// Returns one file in the directory that matches the pattern.
        /// </summary>
        string FindFileInDirectory(string directory, string searchPattern, SearchOption searchOption);

        /// <summary>
        /// Returns a list of directories at the specified path.
        /// </summary>
        string[] GetDirectories(string path);

        /// <summary>
        /// Returns a list of directories at th specified path with search pattern.
        /// </summary>
        string[] GetDirectories(string path, string searchPattern);

        /// <summary>
        /// Returns the root directory of the specified path.
        /// </summary>
        string GetDirectoryRoot(string path);

        /// <summary>
        /// Returns a list of files at the specified path filtered by the specified search pattern and option.
        /// </summary>
        string[] GetFiles(string path, string searchPattern, SearchOption searchOption);

        /// <summary>
        /// Returns a list of files at the specified path filtered by the specified search pattern.
        /// </summary>
        string[] GetFiles(string path, string searchPattern);

        /// <summary>
        /// Returns a string list of available logical drives on this machine.
        /// </summary>
        List<string> GetLocalDrivesList();
    }
}
