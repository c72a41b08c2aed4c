/*
 * Represents one executable entry from a Uplay configuration, filled in by
 * UplayConfigurationParser. It carries a relative path or registry reference, a working-directory
 * registry value and an append suffix. GetFullPath chooses how to resolve the path by whether
 * RelativePath starts with "HKEY".
 */
using System;

using Ixtelin.GameScannerCommon;


namespace Ixtelin.GameManagerServiceLib
{
    public class UplayConfigurationExecutable
    {
        private IRegistryWrapper registryWrapper;

        public UplayConfigurationExecutable(IRegistryWrapper registryWrapper)
        {
            RegistryWrapper = registryWrapper;
        }

        public UplayConfigurationExecutable()
        {
        }

        public string DirectoryAppend { get; set; }

        public string DirectoryRegistry { get; set; }

        public IRegistryWrapper RegistryWrapper
        {
            get => registryWrapper;
            set => registryWrapper = value;
        }

        public string RelativePath { get; set; }

        public string GetFullPath()
        {
            // A RelativePath starting with "HKEY" is treated as a registry reference; anything
            // else, including null, goes to ExtractPathRegistry.
            if (!string.IsNullOrEmpty(RelativePath) && RelativePath.StartsWith("HKEY"))
            {
                return this.ExtractFromRelativePathRegistry();
            }

            return this.ExtractPathRegistry(this.RelativePath);
        }

        public void GetRegistryKeyAndValue(string registryString, out string registryKey, out string registryValue)
        {
            try
            {
                // Splits at the last backslash, so HKEY_LOCAL_MACHINE\SOFTWARE\A\InstallDir gives
                // key HKEY_LOCAL_MACHINE\SOFTWARE\A and value InstallDir. With no backslash,
                // LastIndexOf returns -1 and Substring throws; null input also throws. In both
                // cases the catch sets both outputs to null.
                int lastIndex = registryString.LastIndexOf(@"\");
                registryKey = registryString.Substring(0, lastIndex);
                registryValue = registryString.Substring(lastIndex + 1, (registryString.Length - lastIndex) - 1);
            }
            catch (Exception)
            {
                registryKey = null;
                registryValue = null;
            }
        }

        private string ExtractFromRelativePathRegistry()
        {
            return null;
        }

        private string ExtractPathRegistry(string relativeFilePath)
        {
            return null;
        }
    }
}
