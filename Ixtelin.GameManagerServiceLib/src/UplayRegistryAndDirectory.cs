/*
 * Holds a Uplay game's registry location, install directory, display name and id, and builds file
 * paths from the install directory. GetFullPath joins the install directory, an optional
 * subdirectory and a relative path, and a rooted path replaces the base. Strings containing HKEY
 * are passed through ExtractFileName instead. GetRegistryKeyAndValue splits a registry path at its
 * last backslash.
 */
using System;
using System.IO;
using Ixtelin.GameScannerCommon;

namespace Ixtelin.GameManagerServiceLib
{
    public class UplayRegistryAndDirectory
    {
        IRegistryWrapper registryWrapper;
        public UplayRegistryAndDirectory(string registryKey, string registryValue, string installDirectory, string displayName, string gameId, IRegistryWrapper registryWrapper)
        {
            this.RegistryWrapper = registryWrapper;
            this.RegistryKey = registryKey;
            this.RegistryValue = registryValue;
            this.InstallDirectory = installDirectory;
            this.DisplayName = displayName;
            this.GameId = gameId;
        }

        /// <summary>
        /// This constructor leaves RegistryWrapper null until it is assigned through its setter.
        /// </summary>
        public UplayRegistryAndDirectory(string registryKey, string registryValue, string installDirectory, string displayName, string gameId)
        {
            this.RegistryKey = registryKey;
            this.RegistryValue = registryValue;
            this.InstallDirectory = installDirectory;
            this.DisplayName = displayName;
            this.GameId = gameId;
        }

        public string DisplayName { get; }
        public string GameId { get; }
        public string InstallDirectory { get; }
        public string RegistryKey { get; }
        public string RegistryValue { get; }

        public IRegistryWrapper RegistryWrapper
        {
            get
            {
                return registryWrapper;
            }

            set
            {
                registryWrapper = value;
            }
        }

        /// <summary>
        /// With InstallDirectory C:\G, directoryAppend bin and relativePath game.exe, the result is
        /// C:\G\bin\game.exe before CanonizePath is applied. A rooted relativePath discards both
        /// the base and the subdirectory. Any exception, including one from a null relativePath,
        /// makes the method return null.
        /// </summary>
        public string GetFullPath(string directoryAppend, string relativePath)
        {
            string path = null;
            try
            {
                path = this.InstallDirectory;

                if (!string.IsNullOrEmpty(directoryAppend))
                {
                    path = Path.Combine(path, directoryAppend);
                }

                string pathToAppend;
                // Contains is an ordinal, case-sensitive check, so only uppercase HKEY chooses the
                // registry route.
                if (relativePath.Contains("HKEY"))
                {
                    pathToAppend = ExtractFileName(relativePath);
                }
                else
                {
                    pathToAppend = relativePath;
                }


                if (Path.IsPathRooted(pathToAppend))
                {
                    path = pathToAppend;
                }
                else
                {
                    path = Path.Combine(path, pathToAppend);
                }
            }
            catch (Exception ex)
            {
                path = null;
            }

            // CanonizePath is applied only to a non-null result.
            return path?.CanonizePath();
        }

        /// <summary>
        /// Splits at the last backslash, so HKEY_X\A\B gives key HKEY_X\A and value B. A string
        /// with no backslash makes Substring(0, -1) throw, and a null string throws too; in both
        /// cases both outputs become null.
        /// </summary>
        public void GetRegistryKeyAndValue(string registryString, out string registryKey, out string registryValue)
        {
            try
            {
                int lastIndexOfBackSlash = registryString.LastIndexOf("\\");
                registryKey = registryString.Substring(0, lastIndexOfBackSlash);
                registryValue = registryString.Substring(lastIndexOfBackSlash + 1, registryString.Length - lastIndexOfBackSlash - 1);
            }
            catch (Exception ex)
            {
                registryKey = null;
                registryValue = null;
            }
        }

        string ExtractFileName(string relativePath)
        {
            GetRegistryKeyAndValue(relativePath, out string registryKey, out string registryValue);
            return null;
        }
    }
}
