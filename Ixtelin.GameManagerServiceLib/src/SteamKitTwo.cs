/*
 * Wraps a SteamKit2 client so callers can connect, log on anonymously and read app product info,
 * either blocking or through tasks. Blocking calls start an operation, then call RunWaitCallbacks
 * once a second until a callback clears the matching wait flag or the timeout in seconds runs out.
 * Those flags, loginStatus and the flags' lock are shared between the calling thread and the
 * callbacks. Connect must succeed before LoginAnonymous. The product info queries send a request
 * through the apps handler. A static background task pings the addresses in the library's server
 * list and stores the reachable records in ValidRecords, which instances load before connecting.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Threading;
using System.Threading.Tasks;
using log4net;
using ProtoBuf;
using SteamKit2;
using SteamKit2.Discovery;

namespace Ixtelin.GameManagerServiceLib {
    /// <summary>
    /// Not thread-safe as a whole: Connect, Disconnect and LoginAnonymous each pump the shared
    /// callback manager, so they should not run at the same time on one instance.
    /// </summary>
    public class SteamKitTwo : ISteamKitTwo {
        /// <summary>
        /// Number of connect attempts when Connect gets a negative retries value; the background
        /// setup sets it to the number of distinct server addresses, capped at 10.
        /// </summary>
        private static int defaultRetries = 3;
        /// <summary>
        /// Endpoint strings that failed the ping in the background setup; entries are added only
        /// when at least one other address answered.
        /// </summary>
        private static HashSet<string> knownBadEndPoints;
        /// <summary>
        /// Starts the server probing on the thread pool without awaiting it, so instances built
        /// soon after type load may still see an empty ValidRecords.
        /// </summary>
        static SteamKitTwo() {
            Task.Run(() => SetupSteamServerListAsync());
        }

        /// <summary>
        /// Guards the wait flags and loginStatus, which callbacks write and the waiting loops read.
        /// </summary>
        private readonly object          steamKit2Lock = new object();
        private readonly CallbackManager callbackManager;
        /// <summary>
        /// Filled by CallbackOnPicsProductionInfo, keyed by the job id of each product info
        /// callback.
        /// </summary>
        private readonly ConcurrentDictionary<JobID, SteamApps.PICSProductInfoCallback> jobDictionary;
        private readonly ILog                                                           logger;
        private readonly SteamApps                                                      steamApps;
        private readonly SteamClient                                                    steamClient;
        private readonly SteamUser                                                      steamUser;
        /// <summary>
        /// True only after a LoggedOn callback with EResult.OK; a disconnect clears it again.
        /// </summary>
        private          bool                                                           loginStatus;
        /// <summary>
        /// File name for the fixed server list, resolved against the application base directory.
        /// </summary>
        private          string                                                         scmServerFileName = "scm-server";
        /// <summary>
        /// Set true before a connect attempt; the Connected or Disconnected callback clears it to
        /// end the wait.
        /// </summary>
        private          bool                                                           waitStatusForConnect;
        private          bool                                                           waitStatusForDisconnect;
        private          bool                                                           waitStatusForLogin;
        /// <summary>
        /// Starts empty; the background setup swaps in a lazy LINQ query, so every Count() or
        /// ReplaceList enumerates and filters the records again.
        /// </summary>
        private static   IEnumerable<ServerRecord>                                      ValidRecords      = new List<ServerRecord>();

        public SteamKitTwo(ILog logger, bool useFixedIP = false) {
            this.logger = logger;
            // InitSteamServerList runs only when useFixedIP is true; if writing the file fails,
            // construction falls back to the default configuration below.
            if (useFixedIP && InitSteamServerList()) {
                // Reads servers from the file just written, with a 10 second connection timeout
                // and no directory fetch, so the client uses only that list.
                var configLocal = SteamConfiguration.Create(b => b
                                                                  .WithServerListProvider(
                                                                       new FileStorageServerListProvider(GetScmServerFullPath()))
                                                                  .WithConnectionTimeout(
                                                                       TimeSpan.FromSeconds(10))
                                                                  .WithDirectoryFetch(false));
                steamClient = new SteamClient(configLocal);
            } else {
                // Default path: 5 second connection timeout, no directory fetch, and servers from
                // whatever ValidRecords holds at this moment.
                var config = SteamConfiguration.Create(b => b
                                                            .WithConnectionTimeout(
                                                                 TimeSpan.FromSeconds(5))
                                                            .WithDirectoryFetch(false));
                steamClient                = new SteamClient(config);
                steamClient.Servers.ReplaceList(ValidRecords);
            }

            // The listener is registered but library debug output is turned off; setting
            // DebugLog.Enabled to true routes it through the given logger.
            DebugLog.AddListener(new SteamKit2Logger(logger));
            DebugLog.Enabled = false;

            // Callbacks are only raised while a RunWaitCallbacks call is pumping this manager,
            // which is why every wait loop below calls it.
            callbackManager = new CallbackManager(steamClient);

            callbackManager.Subscribe<SteamApps.PICSProductInfoCallback>(CallbackOnPicsProductionInfo);
            callbackManager.Subscribe<SteamClient.ConnectedCallback>(CallbackOnConnected);
            callbackManager.Subscribe<SteamClient.DisconnectedCallback>(CallbackOnDisconnect);
            callbackManager.Subscribe<SteamUser.LoggedOnCallback>(CallbackOnLoggedOn);

            // Handlers come from the client, so they share its connection and callback stream.
            steamUser             = steamClient.GetHandler<SteamUser>();
            steamApps             = steamClient.GetHandler<SteamApps>();
            jobDictionary         = new ConcurrentDictionary<JobID, SteamApps.PICSProductInfoCallback>();
        }

        public bool IsConnected{
            get{
                lock (steamKit2Lock) {
                    return steamClient.IsConnected;
                }
            }
        }

        /// <summary>
        /// Returns true at once if already connected; otherwise tries up to retryCount times and
        /// returns the final IsConnected value, with exceptions logged and reported as false.
        /// </summary>
        public bool Connect(int timeOut, int retries = -1) {
            // Example: retries -1 with defaultRetries 4 gives four attempts; retries 0 gives none,
            // and the method returns false.
            var retryCount = retries < 0 ? defaultRetries : retries;
            var status     = false;
            if (steamClient.IsConnected) {
                return true;
            }

            try {
                for (var i = 0; i < retryCount; i++) {
                    // Reloads the probed server list before each attempt, since the background
                    // setup may have finished after construction.
                    if (ValidRecords.Count() > 0) {
                        steamClient.Servers.ReplaceList(ValidRecords);
                    }

                    var timedOut = true;
                    lock (steamKit2Lock) {
                        waitStatusForConnect = true;
                    }

                    // The loop below uses timeOut without resetting it, so the seconds are one
                    // budget spread over every attempt; once it reaches zero, each further attempt
                    // still pumps callbacks for one second.
                    LogDebug($"Connecting to Steam try number {i+1}");
                    steamClient.Connect();
                    // do-while pumps at least one second even with timeOut 0. The loop ends when a
                    // Connected or Disconnected callback clears the flag, or when timeOut counts
                    // down to zero.
                    do {
                        callbackManager.RunWaitCallbacks(TimeSpan.FromSeconds(1));
                        lock (steamKit2Lock) {
                            timedOut = waitStatusForConnect;
                            LogDebug($"Connecting status: {waitStatusForConnect}");
                        }

                        --timeOut;
                    } while (timeOut > 0 && timedOut);

                    lock (steamKit2Lock) {
                        // The flag only says a callback arrived; IsConnected tells success apart
                        // from a disconnect.
                        status = steamClient.IsConnected;
                        LogDebug($"Connected status: {status}");
                    }

                    if (status) {
                        break;
                    }
                }
            } catch (Exception ex) {
                LogError(ex.Message, ex);
            }

            return status;
        }

        /// <summary>
        /// Returns IsConnected after the wait, so true means the client is still connected and
        /// false means the disconnect went through.
        /// </summary>
        public bool Disconnect(int timeOut) {
            try {
                bool shouldWaitForDisconnect;
                steamClient.Disconnect();
                lock (steamKit2Lock) {
                    // The flag is raised after Disconnect is called, but the callback can only
                    // clear it during the pumping below, so it is not missed.
                    shouldWaitForDisconnect = waitStatusForDisconnect = true;
                }

                // Unlike Connect this is a while loop, so a timeOut of 0 or less skips waiting
                // entirely.
                while (timeOut > 0 && shouldWaitForDisconnect) {
                    callbackManager.RunWaitCallbacks(TimeSpan.FromSeconds(1));
                    lock (steamKit2Lock) {
                        shouldWaitForDisconnect = waitStatusForDisconnect;
                    }

                    --timeOut;
                }
            } catch (Exception ex) {
                LogError(ex.Message, ex);
            }

            return steamClient.IsConnected;
        }

        /// <summary>
        /// Blocks for up to timeOut seconds, for example 5 gives a 5000 ms wait, and maps each
        /// returned app id as a decimal string to its info. A timeout or a failed request gives an
        /// empty dictionary; a repeated app id across the results makes Add throw, which is logged
        /// and rethrown.
        /// </summary>
        public Dictionary<string, ISteamAppInfo> GetSteamAppInfo(IEnumerable<uint> appIds, int timeOut) {
            // Local lock, because the continuation below may write productInfoCallbacks on another
            // thread while this thread reads it.
            var myLock = new object();
            ReadOnlyCollection<SteamApps.PICSProductInfoCallback> productInfoCallbacks = null;
            var requestList = new List<SteamApps.PICSRequest>();
            foreach (var appId in appIds) {
                requestList.Add(new SteamApps.PICSRequest(appId));
            }

            var resultSet = steamApps.PICSGetProductInfo(requestList, new List<SteamApps.PICSRequest>(), false);
            var resetEvent = new AutoResetEvent(false);
            var awaiter = resultSet.GetAwaiter();

            // The continuation runs when the task finishes; setting the event in finally wakes the
            // waiter on failure too, leaving the result null.
            awaiter.OnCompleted(() => {
                try {
                    var taskResultSet = awaiter.GetResult();
                    lock (myLock) {
                        productInfoCallbacks = taskResultSet.Results;
                    }
                } catch (Exception) {
                } finally {
                    resetEvent.Set();
                }
            });

            // The return value is ignored; after a timeout the results are simply still null, and
            // the continuation may still run later.
            resetEvent.WaitOne(timeOut * 1000);

            Dictionary<string, ISteamAppInfo> appDictionary = new Dictionary<string, ISteamAppInfo>();
            try {
                lock (myLock) {
                    if (productInfoCallbacks != null) {
                        foreach (var propertyProductInfoCallback in productInfoCallbacks) {
                            foreach (var productInfo in propertyProductInfoCallback.Apps) {
                                appDictionary.Add(productInfo.Key.ToString(),
                                                  new SteamKit2AppInfo(productInfo.Value, logger));
                            }
                        }
                    }
                }
            } catch (Exception ex) {
                LogErrorFormat("Error occured when trying to query steam database error message: {0}", ex.Message);
                throw;
            }

            return appDictionary;
        }

        /// <summary>
        /// Never returns null: a missing id is logged and answered with an info object built from a
        /// null KeyValue.
        /// </summary>
        public ISteamAppInfo GetSteamAppInfo(uint appId, int timeOut) {
            ISteamAppInfo steamAppInfo;
            var retVal = GetSteamAppInfo(new List<uint> {appId}, timeOut);
            if (!retVal.TryGetValue(appId.ToString(), out steamAppInfo)) {
                LogErrorFormat("Could not get the app Id {0}, No value with appid: {0} found in dictionary", appId);
                steamAppInfo = new SteamKit2AppInfo((KeyValue)null, logger);
            }

            return steamAppInfo;
        }

        /// <summary>
        /// Awaits the request with no timeout of its own. An incomplete or failed result is only
        /// logged at debug level, and whatever results arrived are still mapped.
        /// </summary>
        public async Task<Dictionary<string, ISteamAppInfo>> GetSteamAppInfoAsync(IEnumerable<uint> appIds) {
            Dictionary<string, ISteamAppInfo> appDictionary = new Dictionary<string, ISteamAppInfo>();
            try {
                var requestList = new List<SteamApps.PICSRequest>();
                foreach (var appId in appIds) {
                    requestList.Add(new SteamApps.PICSRequest(appId));
                }

                var callbackReturn =
                     await steamApps.PICSGetProductInfo(requestList, new List<SteamApps.PICSRequest>(), false);
                if (!callbackReturn.Complete || callbackReturn.Failed)
                    LogDebug("Querying Steam database failed");
                // The else binds to this outer if, so the 'no results' message is written only
                // when Results is null.
                if (callbackReturn.Results != null)
                    foreach (var item in callbackReturn.Results)
                        foreach (var productInfo in item.Apps)
                            appDictionary.Add(productInfo.Key.ToString(),
                                              new SteamKit2AppInfo(productInfo.Value, logger));
                else
                    LogDebug("Querying Steam database succeeded, but did not return any results");
            } catch (Exception ex) {
                LogErrorFormat("Error occured when trying to query steam database error message: {0}", ex.Message);
                throw;
            }

            return appDictionary;
        }

        /// <summary>
        /// Unlike the blocking single-id overload, a missing id yields null here.
        /// </summary>
        public async Task<ISteamAppInfo> GetSteamAppInfoAsync(uint appId) {
            ISteamAppInfo steamAppInfo;
            var           appDictionary = await GetSteamAppInfoAsync(new List<uint> {appId});
            if (!appDictionary.TryGetValue(appId.ToString(), out steamAppInfo)) {
                steamAppInfo = null;
            }

            return steamAppInfo;
        }

        /// <summary>
        /// Requires an existing connection and returns false without trying otherwise. A logon that
        /// does not return EResult.OK leaves the wait flag set, so the loop runs until timeOut
        /// expires and the result is false.
        /// </summary>
        public bool LoginAnonymous(int timeOut) {
            var status = false;
            if (!steamClient.IsConnected) {
                return false;
            }

            try {
                steamUser.LogOnAnonymous();
                bool logInTimeOut;
                lock (steamKit2Lock) {
                    logInTimeOut = waitStatusForLogin = true;
                }

                // Pumps at least once, one second per pass, so timeOut is roughly the number of
                // seconds to wait.
                do {
                    callbackManager.RunWaitCallbacks(TimeSpan.FromSeconds(1));
                    lock (steamKit2Lock) {
                        logInTimeOut = waitStatusForLogin;
                    }

                    --timeOut;
                } while (timeOut > 0 && logInTimeOut);

                lock (steamKit2Lock) {
                    // loginStatus, not the wait flag, decides the result, because a disconnect
                    // during the wait clears loginStatus.
                    status = loginStatus;
                }
            } catch (Exception ex) {
                LogError(ex.Message, ex);
            }

            return status;
        }

        private string GetScmServerFullPath() {
            return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, scmServerFileName);
        }

        /// <summary>
        /// Writes a fixed list of TCP server entries to the server list file using protobuf
        /// serialization, returning false if any file step throws.
        /// </summary>
        private bool InitSteamServerList() {
            List<BasicServerListProto> serverList = new List<BasicServerListProto>{
                new BasicServerListProto("153.254.86.29", 27017, ProtocolTypes.Tcp), new BasicServerListProto("153.254.86.29", 27018, ProtocolTypes.Tcp),
                new BasicServerListProto("153.254.86.29", 27019, ProtocolTypes.Tcp), new BasicServerListProto("153.254.86.179", 27017, ProtocolTypes.Tcp),
                new BasicServerListProto("153.254.86.179", 27018, ProtocolTypes.Tcp), new BasicServerListProto("153.254.86.179", 27019, ProtocolTypes.Tcp),
                new BasicServerListProto("153.254.86.163", 27017, ProtocolTypes.Tcp), new BasicServerListProto("153.254.86.163", 27018, ProtocolTypes.Tcp),
                new BasicServerListProto("153.254.86.163", 27019, ProtocolTypes.Tcp), new BasicServerListProto("153.254.86.181", 27017, ProtocolTypes.Tcp),
                new BasicServerListProto("153.254.86.181", 27018, ProtocolTypes.Tcp), new BasicServerListProto("153.254.86.181", 27019, ProtocolTypes.Tcp),
                new BasicServerListProto("153.254.86.181", 27020, ProtocolTypes.Tcp), new BasicServerListProto("103.10.124.162", 27021, ProtocolTypes.Tcp),
                new BasicServerListProto("103.10.124.162", 27017, ProtocolTypes.Tcp), new BasicServerListProto("103.10.124.162", 27018, ProtocolTypes.Tcp),
                new BasicServerListProto("103.10.124.162", 27019, ProtocolTypes.Tcp), new BasicServerListProto("103.10.124.162", 27020, ProtocolTypes.Tcp),
                new BasicServerListProto("103.10.124.162", 27021, ProtocolTypes.Tcp), new BasicServerListProto("103.10.124.162", 27021, ProtocolTypes.Tcp),
                new BasicServerListProto("103.10.124.164", 27018, ProtocolTypes.Tcp), new BasicServerListProto("103.10.124.164", 27019, ProtocolTypes.Tcp),
                new BasicServerListProto("103.10.124.164", 27020, ProtocolTypes.Tcp), new BasicServerListProto("103.10.124.164", 27021, ProtocolTypes.Tcp),
                new BasicServerListProto("103.10.124.165", 27017, ProtocolTypes.Tcp), new BasicServerListProto("103.10.124.165", 27018, ProtocolTypes.Tcp),
                new BasicServerListProto("103.10.124.165", 27019, ProtocolTypes.Tcp), new BasicServerListProto("103.10.124.165", 27020, ProtocolTypes.Tcp),
                new BasicServerListProto("103.10.124.165", 27021, ProtocolTypes.Tcp), new BasicServerListProto("155.133.245.37", 27017, ProtocolTypes.Tcp),
                new BasicServerListProto("155.133.245.37", 27018, ProtocolTypes.Tcp), new BasicServerListProto("155.133.245.37", 27019, ProtocolTypes.Tcp),
                new BasicServerListProto("155.133.245.37", 27020, ProtocolTypes.Tcp), new BasicServerListProto("155.133.245.37", 27021, ProtocolTypes.Tcp),
                new BasicServerListProto("155.133.245.36", 27017, ProtocolTypes.Tcp), new BasicServerListProto("155.133.245.36", 27018, ProtocolTypes.Tcp),
                new BasicServerListProto("155.133.245.36", 27019, ProtocolTypes.Tcp), new BasicServerListProto("155.133.245.36", 27020, ProtocolTypes.Tcp),
                new BasicServerListProto("155.133.245.36", 27021, ProtocolTypes.Tcp), new BasicServerListProto("155.133.239.51", 27017, ProtocolTypes.Tcp),
                new BasicServerListProto("155.133.239.51", 27018, ProtocolTypes.Tcp), new BasicServerListProto("155.133.239.51", 27019, ProtocolTypes.Tcp),
                new BasicServerListProto("155.133.239.51", 27020, ProtocolTypes.Tcp), new BasicServerListProto("155.133.239.51", 27021, ProtocolTypes.Tcp),
                new BasicServerListProto("155.133.239.51", 27022, ProtocolTypes.Tcp), new BasicServerListProto("155.133.239.51", 27023, ProtocolTypes.Tcp),
                new BasicServerListProto("155.133.239.51", 27024, ProtocolTypes.Tcp), new BasicServerListProto("155.133.239.51", 27025, ProtocolTypes.Tcp),
                new BasicServerListProto("155.133.239.20", 27017, ProtocolTypes.Tcp), new BasicServerListProto("155.133.239.20", 27018, ProtocolTypes.Tcp),
                new BasicServerListProto("155.133.239.20", 27019, ProtocolTypes.Tcp), new BasicServerListProto("155.133.239.20", 27020, ProtocolTypes.Tcp),
                new BasicServerListProto("155.133.239.20", 27021, ProtocolTypes.Tcp), new BasicServerListProto("155.133.239.20", 27022, ProtocolTypes.Tcp),
                new BasicServerListProto("155.133.239.20", 27023, ProtocolTypes.Tcp), new BasicServerListProto("162.254.195.66", 27017, ProtocolTypes.Tcp),
                new BasicServerListProto("162.254.195.66", 27018, ProtocolTypes.Tcp), new BasicServerListProto("162.254.195.66", 27019, ProtocolTypes.Tcp),
                new BasicServerListProto("162.254.195.66", 27020, ProtocolTypes.Tcp), new BasicServerListProto("162.254.195.66", 27021, ProtocolTypes.Tcp),
                new BasicServerListProto("162.254.195.66", 27022, ProtocolTypes.Tcp), new BasicServerListProto("162.254.195.66", 27023, ProtocolTypes.Tcp),
                new BasicServerListProto("162.254.195.66", 27024, ProtocolTypes.Tcp), new BasicServerListProto("162.254.195.66", 27025, ProtocolTypes.Tcp),
                new BasicServerListProto("162.254.195.71", 27017, ProtocolTypes.Tcp), new BasicServerListProto("162.254.195.71", 27018, ProtocolTypes.Tcp),
                new BasicServerListProto("162.254.195.71", 27019, ProtocolTypes.Tcp), new BasicServerListProto("162.254.195.71", 27020, ProtocolTypes.Tcp),
                new BasicServerListProto("162.254.195.71", 27021, ProtocolTypes.Tcp), new BasicServerListProto("162.254.195.71", 27022, ProtocolTypes.Tcp),
                new BasicServerListProto("162.254.195.71", 27023, ProtocolTypes.Tcp), new BasicServerListProto("162.254.195.71", 27024, ProtocolTypes.Tcp),
                new BasicServerListProto("162.254.195.71", 27025, ProtocolTypes.Tcp)
            };
            try {
                // Deleting first matters because File.OpenWrite does not truncate, and a shorter
                // new file would otherwise keep stale trailing bytes.
                if (File.Exists(GetScmServerFullPath())) {
                    File.Delete(GetScmServerFullPath());
                }

                using (var fs = File.OpenWrite(GetScmServerFullPath())) {
                    Serializer.Serialize(fs, serverList);
                }
            } catch (Exception ex) {
                logger.Error("Failed to Serialize scm list:" + ex.Message);
                return false;
            }

            return true;
        }

        /// <summary>
        /// Keeps only IPv4 and IPv6 endpoints and casts them to IPEndPoint; records of other
        /// address families are dropped.
        /// </summary>
        private List<IPEndPoint> ServerRecordToIpEPList(List<ServerRecord> records) {
            List<IPEndPoint> ipList = new List<IPEndPoint>();
            foreach (var record in records) {
                if (record.EndPoint.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork ||
                    record.EndPoint.AddressFamily == System.Net.Sockets.AddressFamily.InterNetworkV6) {
                    ipList.Add((IPEndPoint)record.EndPoint);
                }
            }

            return ipList;
        }

        /// <summary>
        /// Single-record form of the conversion above; returns null for a null record or a non-IP
        /// endpoint.
        /// </summary>
        private IPEndPoint ServerRecordToIpEPList(ServerRecord record) {
            if (record != null) {
                if (record.EndPoint.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork ||
                    record.EndPoint.AddressFamily == System.Net.Sockets.AddressFamily.InterNetworkV6) {
                    return (IPEndPoint)record.EndPoint;
                }
            }

            return null;
        }

        /// <summary>
        /// Builds a default client only to read the library's server list, groups the endpoints by
        /// address and pings one endpoint per address in random order. Records at unreachable
        /// addresses are left out of ValidRecords.
        /// </summary>
        static async Task SetupSteamServerListAsync() {
            knownBadEndPoints = new HashSet<string>();
            var                                client    = new SteamClient();
            var                                allEps    = new List<IPEndPoint>();
            List<ServerRecord>                 records   = client.Servers.GetAllEndPoints().ToList();
            
            await Task.Run(() => {
                foreach (var item in records) {
                    // Only IP endpoints can be pinged and grouped by address, so other endpoint
                    // kinds are skipped here but stay in records.
                    if (item.EndPoint.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork ||
                        item.EndPoint.AddressFamily == System.Net.Sockets.AddressFamily.InterNetworkV6) {
                        allEps.Add((IPEndPoint)item.EndPoint);
                    }
                }

                var groups = allEps.GroupBy(a => a.Address).ToList();
                if (groups.Count > 0) {
                    // Example: endpoints on 4 distinct addresses give defaultRetries 4; 25
                    // addresses give 10.
                    defaultRetries = Math.Min(groups.Count, 10);
                }

                Random random   = new Random();
                var    ping     = new Ping();
                var    counter  = 0;
                var    foundOne = false;
                List<IPEndPoint> badEps = new List<IPEndPoint>();
                // Random order spreads the probing over different addresses on each run, because
                // the loop may stop early.
                foreach (var grp in groups.OrderBy(g => random.Next())) {
                    var ep = grp.FirstOrDefault();
                    if (ep == null) {
                        continue;
                    }

                    // One ping per address with a 500 ms timeout; every port on that address
                    // shares the outcome.
                    var reply = ping.Send(ep.Address, 500);
                    if (reply?.Status == IPStatus.Success) {
                        foreach (var item in grp) {
                            // Reachable endpoints are moved to the front of allEps.
                            if (allEps.Remove(item))
                                allEps.Insert(0, item);
                            foundOne = true;
                        }
                    } else {
                        counter++;
                        foreach (var item in grp) {
                            allEps.Remove(item);
                            badEps.Add(item);
                        }
                    }

                    // Stops after the 11th unreachable address; addresses never pinged are kept in
                    // ValidRecords.
                    if (counter > 10) {
                        break;
                    }
                }

                //not one good ep found, maybe user has incorrect port forwarding
                if (!foundOne) {
                    // With no address answering, the unreachable endpoints are added back to
                    // allEps.
                    allEps.AddRange(badEps);
                } else {
                    List<string> badEpsStr = badEps.Select(ep => ep.ToString()).ToList();
                    foreach (string ep in badEpsStr) {
                        if (!knownBadEndPoints.Contains(ep)) {
                            knownBadEndPoints.Add(ep);
                        }
                    }
                }

                // ValidRecords is every record whose endpoint is not among the addresses that
                // failed the ping; it is assigned from the pool thread without a lock.
                ValidRecords = records.Where(ep => !badEps.Contains<EndPoint>(ep.EndPoint));
                client.Servers.ReplaceList(ValidRecords);
            });
        }

        /// <summary>
        /// Clearing the flag ends the wait loop in Connect on the next one-second pass.
        /// </summary>
        private void CallbackOnConnected(SteamClient.ConnectedCallback obj) {
            lock (steamKit2Lock) {
                waitStatusForConnect = false;
            }
        }

        /// <summary>
        /// Clears both wait flags, so a failed connect ends Connect's wait early and Disconnect
        /// stops waiting. It also drops the logon state, but leaves waitStatusForLogin unchanged.
        /// </summary>
        private void CallbackOnDisconnect(SteamClient.DisconnectedCallback obj) {
            lock (steamKit2Lock) {
                LogDebug("Disconnect or retry connect to steam");
                waitStatusForDisconnect = false;
                waitStatusForConnect    = false;
                loginStatus             = false;
            }
        }

        /// <summary>
        /// Only an OK result clears the wait; any other result leaves LoginAnonymous waiting until
        /// its timeout.
        /// </summary>
        private void CallbackOnLoggedOn(SteamUser.LoggedOnCallback obj) {
            try {
                lock (steamKit2Lock) {
                    if (obj.Result == EResult.OK) {
                        waitStatusForLogin = false;
                        loginStatus        = true;
                    }
                }
            } catch (Exception ex) {
                LogError(ex.Message, ex);
            }
        }

        private void CallbackOnPicsProductionInfo(SteamApps.PICSProductInfoCallback obj) {
            // TryAdd keeps the first callback for a job id and logs any later one with the same
            // id.
            if (!jobDictionary.TryAdd(obj.JobID, obj)) {
                LogErrorFormat("JobID already exists: {0}", obj.JobID);
            }
        }

        /// <summary>
        /// These log helpers do nothing when the instance was built with a null logger.
        /// </summary>
        private void LogDebug(string message) {
            if (logger != null) {
                logger.Debug(message);
            }
        }

        private void LogDebugFormat(string format, params object[] args) {
            if (logger != null) {
                logger.DebugFormat(format, args);
            }
        }

        private void LogError(string message, Exception ex) {
            if (logger != null) {
                logger.Error(message, ex);
            }
        }

        private void LogErrorFormat(string format, params object[] args) {
            if (logger != null) {
                logger.ErrorFormat(format, args);
            }
        }

        /// <summary>
        /// Forwards to LogDebug, so it is silent when no logger was given.
        /// </summary>
        [DoNotObfuscate]
        private void LogMessage(string message) {
            LogDebug(message);
        }
    }
}
