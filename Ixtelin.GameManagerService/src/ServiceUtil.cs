/*
 * Static helpers for paths, port and version data shared across the service. The port is stored
 * through JsonHelper under "port"; GetServicePort reads it for both the already-running check and
 * Kestrel, and it is written back after start-up. The version is stored under "Version". Paths
 * come from the executing assembly location: its folder, and a sibling Resources folder for
 * configuration.
 */
using System.Diagnostics;
using System.Net.NetworkInformation;
using System.Reflection;
using Microsoft.Extensions.Configuration;
using Ixtelin.GameScannerCommon;

namespace Ixtelin.GameManagerService;

internal static class ServiceUtil
{
    public static string GetRunningPath()
    {
        return Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
    }

    public static bool IsServiceAlreadyRunning()
    {
        var port = GetServicePort();
        return IPGlobalProperties.GetIPGlobalProperties().GetActiveTcpListeners().Any(endpoint => endpoint.Port == port);
    }

    public static void EliminateProxySideEffect()
    { 
        //do nothing
    }

    public static void WriteServerAddressToRegistry(string value)
    {
        JsonHelper.SetGmsJsonInfo("port", value);
    }

    public static void SetCurrentWorkingDir()
    {
        Directory.SetCurrentDirectory(GetRunningPath());
    }

    public static int GetServicePort()
    {
        return GetServiceJsonPort();
    }

    public static string GetServiceIP()
    {
        return ServiceConstant.gms3SvcIP;
    }

    public static Version GetAsmVersion()
    {
        var assemblyPath = Assembly.GetExecutingAssembly().Location;
        var asmVersion = FileVersionInfo.GetVersionInfo(assemblyPath);
        // FileVersion can differ from the assembly version used by SetGmsVersion; an absent or
        // non-numeric file version makes the Version constructor throw.
        return new Version(asmVersion.FileVersion);
    }

    public static void SetGmsVersion()
    {
        var version = Assembly.GetExecutingAssembly().GetName().Version.ToString();
        JsonHelper.SetGmsJsonInfo("Version", version);
    }

    public static int GetServiceJsonPort()
    {
        int port = 0;
        // Text such as "5000" returns 5000; missing or non-numeric text falls back to 0.
        if (int.TryParse(JsonHelper.getGmsJsonInfo("port"), out int result))
        {
            return result;
        }
        
        return port;
    }

    public static string GetUserApplicationSupportDirectory()
    {
        // Builds ~/Library/Application Support, shared by the log path and crash logs.
        return Path.Combine(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Library"), "Application Support");
    }

    public static string GetExecutingAssemblyResources()
    {
        var executingAssemblyPath = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
        DirectoryInfo dirInfo = new(executingAssemblyPath);
        if (dirInfo.Exists)
        {
            // For an assembly in App.app/Contents/MacOS, this gives App.app/Contents/Resources; if
            // the folder does not exist, the path is returned unchanged.
            executingAssemblyPath = Path.Combine(dirInfo.Parent.FullName, "Resources");
        }
        return executingAssemblyPath;
    }
}
