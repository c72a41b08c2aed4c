/*
 * Holds shared names and the loopback address. These cover the hub path, the name passed to sc and
 * the Windows service, the CORS policy name, and the two log repository names.
 */
using log4net;
using Ixtelin.GameManagerServiceLib;

namespace Ixtelin.GameManagerService;

class ServiceConstant
{
    internal static readonly string SignalHubName = "/GameManagerServiceHub";
    internal static readonly string gms3SvcName = "JalviRa 3";
    internal static readonly string gms3SvcDisplayName = "Ixtelin Game Manager 3";
    internal static readonly string gms3SvcIP = "127.0.0.1";
    internal static readonly string gms3CorsPolicyName = "CorsPolicy";
    internal static readonly string gms3LoggerName = "GameManager3";
    internal static readonly string gms3CrashLoggerName = "GameManager3Crash";
}
