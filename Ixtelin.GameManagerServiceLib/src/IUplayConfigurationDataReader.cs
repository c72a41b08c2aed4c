/*
 * Declares reading Uplay configuration data, with or without third-party entries, and listing
 * registry entries with their game directories.
 */
using System.Collections.Generic;
using Microsoft.Win32;

namespace Ixtelin.GameManagerServiceLib
{
    public interface IUplayConfigurationDataReader
    {
        List<UplayConfigurationData> GetUplayData(bool getThirdParty);
        List<UplayRegistryAndDirectory> GetUplayGameDirectories();
    }
}
