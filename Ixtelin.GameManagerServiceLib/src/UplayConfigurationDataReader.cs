/*
 * Exposes Uplay game data and install directories through IUplayConfigurationDataReader, using a
 * parser, a path wrapper and a registry wrapper given at construction.
 */
using System.Collections.Generic;
using System.Linq;

using log4net;
using Ixtelin.GameScannerCommon;


namespace Ixtelin.GameManagerServiceLib
{
    public class UplayConfigurationDataReader : IUplayConfigurationDataReader
    {
        private const string UplayGameRegistryBase = "Uplay Install";
        private static readonly string LocalMachineUninstallRegistryKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\";
        private static readonly string LocalMachineUplayUninstallRegistryKey = "HKEY_LOCAL_MACHINE\\SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\Uplay\\";
        private readonly IPathWrapper pathWrapper;

        private readonly IRegistryWrapper registryWrapper;
        private readonly IUplayConfigurationParser uplayConfigurationParser;

        public UplayConfigurationDataReader(IUplayConfigurationParser uplayConfigurationParser, IPathWrapper pathWrapper, IRegistryWrapper registryWrapper)
        {
            this.uplayConfigurationParser = uplayConfigurationParser;
            this.pathWrapper = pathWrapper;
            this.registryWrapper = registryWrapper;
        }

        /// <summary>
        /// When getThirdParty is false, entries with a non-null ThirdPartyPlatform are filtered out
        /// into a new list; when it is true, the list is returned as built.
        /// </summary>
        public List<UplayConfigurationData> GetUplayData(bool getThirdParty)
        {
            List<UplayConfigurationData> uplayData = new List<UplayConfigurationData>();

            if (!getThirdParty)
            {
                return uplayData.Where(u => u.ThirdPartyPlatform == null).ToList();
            }

            return uplayData;
        }

        public List<UplayRegistryAndDirectory> GetUplayGameDirectories()
        {
            // Directories are gathered in a dictionary, so at most one entry per key is kept, and
            // the values are returned as a new list.
            Dictionary<string, UplayRegistryAndDirectory> gameDirectories = new Dictionary<string, UplayRegistryAndDirectory>();

            return gameDirectories.Values.ToList();
        }
    }
}
