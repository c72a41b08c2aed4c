/*
 * Declares lookups for a Steam installation: two registry key paths, the Steam install path, and
 * the library folders under a given path.
 */
using log4net;
using Microsoft.Win32;
using Newtonsoft.Json;
using Ixtelin.GameScannerCommon;
using SteamKit2;
using SteamKit2.Internal;

namespace Ixtelin.GameManagerServiceLib
{
    public interface ISteamHelper
    {
        string SteamCurrentUserRegistryKey { get; }
        string SteamLocalMachineRegistryKey { get; }

        SteamLibraryFolders GetLibraryFolders(string steamPath);
        string GetSteamPath();
    }
}
