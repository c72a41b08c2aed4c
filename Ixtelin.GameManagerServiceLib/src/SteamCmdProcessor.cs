/*
 * Moves Steam app metadata between SteamKitTwo lookups, the SteamAppInfo object model and a SQLite
 * SteamGame table in ../Resources/SteamGameInfo.db under the application base directory. The
 * static SteamKit methods connect, log in anonymously and fetch app info on a worker task.
 * SteamAppInfoToDBAdapter then flattens that info into SteamAppForDB rows whose launch entries are
 * stored as JSON, and SteamAppForDBToAppInfoAdapter turns a row back into a SteamAppInfo with up
 * to ten launch slots. AddSteamInfoToSqlite, GetSteamInfoFromSqlite, DeleteSteamInfoFromSqlite and
 * GetAllSteamInfoFromSqlite each open their own connection and report open or command failures as
 * false or null rather than throwing. staticLogger is shared by all static methods and reassigned
 * by every constructor call, so the static methods that log expect an instance to have been
 * created first.
 */
using Microsoft.Data.Sqlite;
using Newtonsoft.Json;
using Ixtelin.GameScannerCommon;
using System.Collections.Concurrent;
using System.Data;
using System.IO.Compression;
using System.Text;

namespace Ixtelin.GameManagerServiceLib
{
    public class SteamCmdProcessor : ISteamCmdProcessor
    {
        /// <summary>
        /// Up to this many read attempts are made on the cache file in CacheAllAppInfosAsync, with
        /// LockedFileRetryWaitTimeMs of blocking sleep after each IOException; with these values a
        /// locked file is waited on for about 5 × 250 = 1250 ms in total.
        /// </summary>
        private const int LockedFileRetryTimes = 5;
        private const int LockedFileRetryWaitTimeMs = 250;
        private static readonly string AppCacheFolder;
        private static readonly string AppCacheTable;
        private static readonly string AppInfoFile;
        private static readonly string BaseDirectory;
        private static readonly string LocalAppCacheFolder;
        private static readonly string SteamCmdFolder;
        /// <summary>
        /// Built once in the static constructor and used by every SQLite method except
        /// GetAllSteamInfoFromSqlite, which takes its connection string as a parameter.
        /// </summary>
        protected static readonly string SqliteConnectionString;
        private readonly log4net.ILog logger;
        /// <summary>
        /// Shared by all instances and by the static methods; each constructor overwrites it, so
        /// the most recently constructed instance's logger is the one they use, and it stays null
        /// until the first construction.
        /// </summary>
        private static log4net.ILog staticLogger;

        /// <summary>
        /// Supplies the JSON deserializer used by CacheAllAppInfosAsync.
        /// </summary>
        private ISerializers serializers;

        /// <summary>
        /// Runs once before the type is first used. The database path is joined to the base
        /// directory, so a base of C:\App\bin\ gives C:\App\bin\../Resources/SteamGameInfo.db,
        /// which the file system resolves to C:\App\Resources\SteamGameInfo.db.
        /// </summary>
        static SteamCmdProcessor()
        {
            SteamCmdProcessor.AppCacheFolder = "appcache";
            SteamCmdProcessor.AppCacheTable = "appinfo.dat";
            SteamCmdProcessor.AppInfoFile = "appinfo.vdf";
            SteamCmdProcessor.LocalAppCacheFolder = "gmsappcache";
            SteamCmdProcessor.SteamCmdFolder = "SteamCmd";
            string sqliteDbPath = System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../Resources/SteamGameInfo.db");
            SteamCmdProcessor.SqliteConnectionString = "Data Source=" + sqliteDbPath + ";";
            SteamCmdProcessor.BaseDirectory = AppDomain.CurrentDomain.BaseDirectory;
        }
        /// <summary>
        /// Stores the logger both for this instance and in the shared staticLogger, which is what
        /// lets the static methods log.
        /// </summary>
        public SteamCmdProcessor(ISerializers serializers, log4net.ILog logger)
        {
            this.logger = logger;
            staticLogger = logger;
            this.serializers = serializers;
        }

        /// <summary>
        /// Opens one connection for the whole pass and walks every entry of the lookup table,
        /// writing a numbered console line for each entry that passes the filter below; an open
        /// failure is not caught and surfaces through the returned task.
        /// </summary>
        public static async System.Threading.Tasks.Task SaveSteamInfoToSqlite(ConcurrentDictionary<string, SteamKit2AppInfo> appCacheLookupTable)
        {
            using (var conn = new SqliteConnection() { ConnectionString = SteamCmdProcessor.SqliteConnectionString })
            {
                await conn.OpenAsync();

                using (var cmd = conn.CreateCommand())
                {
                    cmd.Parameters.Add(new SqliteParameter("@steamGameId", string.Empty));
                    cmd.Parameters.Add(new SqliteParameter("@gameName", string.Empty));
                    cmd.Parameters.Add(new SqliteParameter("@installDir", string.Empty));
                    cmd.Parameters.Add(new SqliteParameter("@launchData", string.Empty));
                    cmd.Parameters.Add(new SqliteParameter("@gameIcon", string.Empty));

                    int i = 0;
                    foreach (KeyValuePair<string, SteamKit2AppInfo> item in appCacheLookupTable)
                    {
                        // An entry passes only when its type is Game in any letter case, its key
                        // is "431960" and the adapter produces at least one launch entry for it;
                        // the adapter is run here only for this test.
                        if (item.Value.Common.Type.ToLower() != "Game".ToLower()
                            || item.Key != "431960" || SteamAppInfoToDBAdapter(item.Value).LaunchData == "[]")
                        {
                            continue;
                        }
 
                        try
                        {
                            string t = "the ";
                            // i counts only entries that pass the filter, so the first one printed
                            // has index 0.
                            int index = i++;
                            Console.WriteLine(t + index + " is inserted");
                        }
                        catch (Exception ex)
                        {
                        }
                    }

                    await conn.CloseAsync();
                }
            }
        }
        /// <summary>
        /// Inserts one row with parameters bound from steamAppForDB. Returns false if the
        /// connection cannot be opened or the insert throws, for example when the SteamGame table
        /// does not exist, and true otherwise.
        /// </summary>
        public static async System.Threading.Tasks.Task<bool> AddSteamInfoToSqlite(SteamAppForDB steamAppForDB)
        {
            using (var conn = new SqliteConnection() { ConnectionString = SteamCmdProcessor.SqliteConnectionString })
            {
                try
                {
                    await conn.OpenAsync();

                    // Makes a second open attempt if the first returned without leaving the
                    // connection Open; an exception from either attempt goes to the catch below.
                    if (conn.State != ConnectionState.Open)
                    {
                        await conn.OpenAsync();
                    }
                }
                catch (Exception ex)
                {
                    return false;
                }

                using (var cmd = conn.CreateCommand())
                {
                    string commandText = $"INSERT INTO SteamGame (SteamGameId,GameName,InstallDir,LaunchData,GameIcon)VALUES(@steamGameId,@gameName,@installDir,@launchData,@gameIcon)";

                    cmd.CommandText = commandText;
                    cmd.Parameters.Add(new SqliteParameter("@steamGameId", string.Empty));
                    cmd.Parameters.Add(new SqliteParameter("@gameName", string.Empty));
                    cmd.Parameters.Add(new SqliteParameter("@installDir", string.Empty));
                    cmd.Parameters.Add(new SqliteParameter("@launchData", string.Empty));
                    cmd.Parameters.Add(new SqliteParameter("@gameIcon", string.Empty));

                    // LaunchData and GameIcon are replaced by empty strings when null, so those
                    // two columns never receive null from this method; the other three values are
                    // bound as given.
                    cmd.Parameters["@steamGameId"].Value = steamAppForDB.SteamGameId;
                    cmd.Parameters["@gameName"].Value = steamAppForDB.GameName;
                    cmd.Parameters["@installDir"].Value = steamAppForDB.InstallDir;
                    cmd.Parameters["@launchData"].Value = AvoidNullValue(steamAppForDB.LaunchData);
                    cmd.Parameters["@gameIcon"].Value = AvoidNullValue(steamAppForDB.GameIcon);

                    cmd.CommandType = CommandType.Text;


                    try
                    {
                        // The explicit close runs only on success; on failure the using block
                        // still disposes the connection.
                        await cmd.ExecuteNonQueryAsync();
                        await conn.CloseAsync();
                    }
                    catch (Exception ex)
                    {
                        return false;
                    }
                }
            }

            return true;
        }
        /// <summary>
        /// Maps null to an empty string and returns any other value unchanged, including empty or
        /// whitespace strings.
        /// </summary>
        private static string AvoidNullValue(string dbValue)
        {
            if (dbValue == null)
            {
                return string.Empty;
            }

            return dbValue;

        }
        /// <summary>
        /// Returns the row whose SteamGameId equals steamGameId, or null when no row matches or
        /// when opening or reading fails.
        /// </summary>
        public static async System.Threading.Tasks.Task<SteamAppForDB> GetSteamInfoFromSqlite(string steamGameId)
        {
            // Created before the query so the reader loop can fill it; if several rows match, each
            // overwrites the previous one and the last row read is returned.
            SteamAppForDB steamApp = new SteamAppForDB();
            using (var conn = new SqliteConnection() { ConnectionString = SteamCmdProcessor.SqliteConnectionString })
            {
                try
                {
                    await conn.OpenAsync();

                    if (conn.State != ConnectionState.Open)
                    {
                        await conn.OpenAsync();
                    }
                }
                catch (Exception ex)
                {
                    return null;
                }

                using (var cmd = conn.CreateCommand())
                {
                    string commandText = $"SELECT * From SteamGame WHERE SteamGameId = @steamGameId";

                    cmd.Parameters.Add(new SqliteParameter("@steamGameId", string.Empty));
                    cmd.Parameters["@steamGameId"].Value = steamGameId;
                    cmd.CommandText = commandText;

                    cmd.CommandType = CommandType.Text;


                    try
                    {
                        using (var dbReader = await cmd.ExecuteReaderAsync())
                        {
                            while (dbReader.Read())
                            {
                                // Columns are read by position, so the SteamGame table's columns
                                // must be in the order SteamGameId, GameName, InstallDir,
                                // LaunchData, GameIcon. A NULL in any of them makes GetString
                                // throw, which the catch turns into a null result.
                                steamApp.SteamGameId = dbReader.GetString(0);
                                steamApp.GameName = dbReader.GetString(1);
                                steamApp.InstallDir = dbReader.GetString(2);
                                steamApp.LaunchData = dbReader.GetString(3);
                                steamApp.GameIcon = dbReader.GetString(4);
                            }
                            await dbReader.CloseAsync();

                            // When no row matched, SteamGameId is still null and differs from the
                            // requested id, so an absent id yields null rather than an empty
                            // object.
                            if (steamApp.SteamGameId != steamGameId)
                            {
                                steamApp = null;
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        return null;
                    }
                }
            }
         
            return steamApp;
        }
        /// <summary>
        /// Deletes every row with the given id and returns true once the command has run, whether
        /// or not any row matched; returns false if opening or executing fails.
        /// </summary>
        public static async Task<bool> DeleteSteamInfoFromSqlite(string steamGameId)
        {
            using (var conn = new SqliteConnection() { ConnectionString = SteamCmdProcessor.SqliteConnectionString })
            {
                try
                {
                    await conn.OpenAsync();

                    if (conn.State != ConnectionState.Open)
                    {
                        await conn.OpenAsync();
                    }
                }
                catch (Exception ex)
                {
                    return false;
                }

                using (var cmd = conn.CreateCommand())
                {
                    string commandText = $"DELETE From SteamGame WHERE SteamGameId = @steamGameId";

                    cmd.Parameters.Add(new SqliteParameter("@steamGameId", string.Empty));
                    cmd.Parameters["@steamGameId"].Value = steamGameId;
                    cmd.CommandText = commandText;

                    cmd.CommandType = CommandType.Text;


                    try
                    {
                        await cmd.ExecuteNonQueryAsync();
                        await conn.CloseAsync();

                        // Runs inside the try after the delete has executed, so an exception from
                        // this call also leads to the false return.
                        staticLogger.Debug(steamGameId+ "is deleted");
                    }
                    catch (Exception e)
                    {

                        return false;
                    }

                    return true;
                }
            }
        }
        /// <summary>
        /// Reads every row of SteamGame from the database named by sqliteConnectionString rather
        /// than the class's own database; returns an empty list for an empty table and null if
        /// opening or reading fails.
        /// </summary>
        public static async System.Threading.Tasks.Task<List<SteamAppForDB>> GetAllSteamInfoFromSqlite(string sqliteConnectionString)
        {
            List<SteamAppForDB> steamApps = new List<SteamAppForDB>();
            SteamAppForDB steamApp = new SteamAppForDB();
            using (var conn = new SqliteConnection() { ConnectionString = sqliteConnectionString })
            {
                try
                {
                    await conn.OpenAsync();

                    if (conn.State != ConnectionState.Open)
                    {
                        await conn.OpenAsync();
                    }
                }
                catch (Exception ex)
                {
                    return null;
                }

                using (var cmd = conn.CreateCommand())
                {
                    string commandText = $"SELECT * From SteamGame";

                    cmd.CommandText = commandText;

                    cmd.CommandType = CommandType.Text;


                    try
                    {
                        using (var dbReader = await cmd.ExecuteReaderAsync())
                        {
                            while (dbReader.Read())
                            {
                                // A fresh object per row keeps the list entries distinct; reusing
                                // one object would leave every entry pointing at the values of the
                                // last row.
                                steamApp = new SteamAppForDB();

                                steamApp.SteamGameId = dbReader.GetString(0);
                                steamApp.GameName = dbReader.GetString(1);
                                steamApp.InstallDir = dbReader.GetString(2);
                                steamApp.LaunchData = dbReader.GetString(3);
                                steamApp.GameIcon = dbReader.GetString(4);

                                steamApps.Add(steamApp);
                            }
                            await dbReader.CloseAsync();
                        }
                    }
                    catch (Exception ex)
                    {
                        return null;
                    }
                }
            }

            return steamApps;
        }
        /// <summary>
        /// Flattens SteamKit app info into a database row. When steamAppInfo or its Config is null,
        /// every property of the returned row stays null. An exception during mapping is logged
        /// through staticLogger, and the row keeps only the fields set before it, with LaunchData
        /// left null.
        /// </summary>
        public static SteamAppForDB SteamAppInfoToDBAdapter(ISteamAppInfo steamAppInfo)
        {
            SteamAppForDB dbData = new SteamAppForDB();

            if (steamAppInfo != null && steamAppInfo.Config != null)
            {
                try
                {
                    dbData.SteamGameId = steamAppInfo.Common.GameId;
                    dbData.GameName = steamAppInfo.Common.Name;
                    dbData.InstallDir = AvoidNullValue(steamAppInfo.Config.InstallDir);
                    dbData.GameIcon = AvoidNullValue(steamAppInfo.Common.ClientIcon);

                    var launchList = new List<SteamLaunchData>();

                    // A null entry ends the loop, so any launch entries after it are not
                    // considered.
                    foreach (var launchData in steamAppInfo.Config.GetLaunch())
                    {
                        if (launchData == null)
                        {
                            break;
                        }

                        var steamLaunchData = new SteamLaunchData();
                        if (launchData.Config != null)
                        {
                            // Only entries whose OSList is exactly "windows", or null or empty,
                            // are kept; any other value, including a different letter case, is
                            // dropped.
                            if (launchData.Config.OSList == "windows" || string.IsNullOrEmpty(launchData.Config.OSList))
                            {
                                steamLaunchData.OSArch = AvoidNullValue(launchData.Config.OSArch);
                                steamLaunchData.LaunchExe = AvoidNullValue(launchData.Executable);
                                steamLaunchData.LaunchArg = AvoidNullValue(launchData.Arguments);
                                launchList.Add(steamLaunchData);
                            }
                        }else if(launchData.Config == null && launchData.Executable != null)
                        {
                            // An entry without a Config still counts when it names an executable,
                            // and its OSArch becomes an empty string; an entry with neither a
                            // Config nor an executable is skipped.
                            steamLaunchData.OSArch = AvoidNullValue(null);
                            steamLaunchData.LaunchExe = AvoidNullValue(launchData.Executable);
                            steamLaunchData.LaunchArg = AvoidNullValue(launchData.Arguments);
                            launchList.Add(steamLaunchData);
                        }
                    }


                    // Serialized as a JSON array of SteamLaunchData; with no qualifying entries it
                    // is "[]", the value SaveSteamInfoToSqlite tests for.
                    dbData.LaunchData = JsonConvert.SerializeObject(launchList);
                }
                catch(Exception exception)
                {
                    staticLogger.Error("SteamAppInfoToDBAdapter", exception);
                }
            }

            return dbData;
        }
        /// <summary>
        /// Rebuilds a SteamAppInfo from a stored row; a null row gives a new SteamAppInfo with no
        /// Config or Common assigned here. LaunchData must hold a valid JSON array for the launch
        /// conversion to succeed.
        /// </summary>
        public static SteamAppInfo SteamAppForDBToAppInfoAdapter(SteamAppForDB steamAppInfoDB)
        {
            SteamAppInfo steamAppInfo = new SteamAppInfo();

            if (steamAppInfoDB != null)
            {
                var LaunchDataCount = steamAppInfoDB.GetLaunchData().Count;
                
                steamAppInfo.Config = new SteamAppInfoConfig()
                {
                    InstallDir = steamAppInfoDB.InstallDir,
                    Launch = LaunchDataDBToSteamAppInfoLaunch(steamAppInfoDB)
                };

                // Type is always set to Game, because SteamAppForDB carries no type of its own.
                steamAppInfo.Common = new SteamAppInfoCommon()
                {
                    ClientIcon = steamAppInfoDB.GameIcon,
                    GameId = steamAppInfoDB.SteamGameId,
                    Name = steamAppInfoDB.GameName,
                    Type = "Game"
                };
            }

            return steamAppInfo;
        }
        /// <summary>
        /// Converts the stored launch entries into the fixed LaunchData0 to LaunchData9 slots.
        /// Every entry is marked with OSList "windows" and an empty description, matching the
        /// adapter, which kept only entries for windows or with no OS given.
        /// </summary>
        private static SteamAppInfoLaunch LaunchDataDBToSteamAppInfoLaunch(SteamAppForDB steamAppInfoDB)
        {
            var steamAppInfoLaunch = new SteamAppInfoLaunch();

            var launchList = new List<SteamAppInfoLaunchData>();

            foreach (var launchData in steamAppInfoDB.GetLaunchData())
            {
                if (launchData == null) { break; }

                var steamApplaunchData = new SteamAppInfoLaunchData();
                steamApplaunchData.Arguments = launchData.LaunchArg;
                steamApplaunchData.Executable = launchData.LaunchExe;
                steamApplaunchData.Description = "";
                steamApplaunchData.Config = new SteamAppInfoLaunchConfig()
                {
                    OSArch = launchData.OSArch,
                    OSList = "windows"
                };
                launchList.Add(steamApplaunchData);
            }

            // Entry i goes to slot LaunchData{i}. Slots beyond the list length stay unset, and
            // entries from the eleventh onward are dropped; for example, three stored entries fill
            // only LaunchData0, LaunchData1 and LaunchData2.
            for (int i = 0; i < launchList.Count; i++)
            {
                if (i == 0)
                {
                    steamAppInfoLaunch.LaunchData0 = launchList[0];
                }
                else if (i == 1)
                {
                    steamAppInfoLaunch.LaunchData1 = launchList[1];
                }
                else if (i == 2)
                {
                    steamAppInfoLaunch.LaunchData2 = launchList[2];
                }
                else if (i == 3)
                {
                    steamAppInfoLaunch.LaunchData3 = launchList[3];
                }
                else if (i == 4)
                {
                    steamAppInfoLaunch.LaunchData4 = launchList[4];
                }
                else if (i == 5)
                {
                    steamAppInfoLaunch.LaunchData5 = launchList[5];
                }
                else if (i == 6)
                {
                    steamAppInfoLaunch.LaunchData6 = launchList[6];
                }
                else if (i == 7)
                {
                    steamAppInfoLaunch.LaunchData7 = launchList[7];
                }
                else if (i == 8)
                {
                    steamAppInfoLaunch.LaunchData8 = launchList[8];
                }
                else if (i == 9)
                {
                    steamAppInfoLaunch.LaunchData9 = launchList[9];
                }
            }

            return steamAppInfoLaunch;
        }


        /// <summary>
        /// Fetches one app's info through SteamKitTwo and returns null if its type is not Game.
        /// Otherwise it flattens the info, inserts it into the database and returns the row whether
        /// or not the insert succeeded.
        /// </summary>
        public static async System.Threading.Tasks.Task<SteamAppForDB> GetAppInfoForDBDataBySteamKitAsync(string steamId)
        {
            // Passed to Task.Run, the token only keeps the delegate from starting once it has
            // expired; it is not handed to the SteamKitTwo calls, so it does not interrupt a
            // connection already in progress.
            var ctokenSource = new CancellationTokenSource(TimeSpan.FromSeconds(30));
            // Starts as an empty SteamAppInfo, so when the connection fails or nothing comes back
            // the method goes on with this empty object instead of null.
            ISteamAppInfo steamAppInfoToReturn = new SteamAppInfo();
            ISteamKitTwo steamKitTwo = new SteamKitTwo(staticLogger, false);
            var task = System.Threading.Tasks.Task.Run(() => 
            {
                steamKitTwo.Connect(5, -1);

                if (steamKitTwo.IsConnected)
                {
                    steamKitTwo.LoginAnonymous(5);
                    List<uint> steamIdList = new List<uint>();
                    // uint.Parse throws on a non-numeric or out-of-range id, and the exception
                    // surfaces at the await below.
                    steamIdList.Add(uint.Parse(steamId));
                    Dictionary<string, ISteamAppInfo> steamAppInfos = steamKitTwo.GetSteamAppInfo(steamIdList, 5);

                    if (steamAppInfos != null && steamAppInfos.Count > 0)
                    {
                        // Only the first entry of the returned dictionary is used.
                        var steamAppInfo = steamAppInfos.FirstOrDefault();
                        steamAppInfoToReturn = steamAppInfo.Value;
                    }
                }
                else
                {
                    staticLogger.Error("steamkit connection failed.");
                }
            }, ctokenSource.Token);

            await task;

            if (steamAppInfoToReturn != null)
            {
                // Type is compared case-insensitively and only when Common is present; info
                // without Common goes on to the adapter.
                if(steamAppInfoToReturn.Common != null)
                {
                    if (steamAppInfoToReturn.Common.Type.ToLower() != "Game".ToLower())
                    {
                        return null;
                    }
                }
                
            }

            var appinfoForDB = SteamAppInfoToDBAdapter(steamAppInfoToReturn);

            await AddSteamInfoToSqlite(appinfoForDB);

            return appinfoForDB;
        }

        /// <summary>
        /// Fetches every id in one request and returns only the entries whose info is non-null, has
        /// Common and has type Game, keyed as SteamKitTwo returns them. Unlike the single-id
        /// overload, it writes nothing to the database and uses a 15-second token.
        /// </summary>
        public static async System.Threading.Tasks.Task<Dictionary<string, SteamAppForDB>> GetAppInfoForDBDataBySteamKitAsync(List<uint> steamIdList)
        {
            Dictionary<string, SteamAppForDB> steamAppInfoForDBs = new Dictionary<string, SteamAppForDB>();

            var ctokenSource = new CancellationTokenSource(TimeSpan.FromSeconds(15));
            Dictionary<string, ISteamAppInfo> steamAppInfos = null;

            ISteamKitTwo steamKitTwo = new SteamKitTwo(staticLogger, false);
            // Task.Run unwraps the async lambda, so awaiting task below waits for
            // GetSteamAppInfoAsync to finish, not only until the lambda reaches its first await.
            var task = System.Threading.Tasks.Task.Run(async () =>
            {
                steamKitTwo.Connect(3, -1);

                if (steamKitTwo.IsConnected)
                {
                    staticLogger.Debug("steamkit is trying to login Anonymous.");
                    steamKitTwo.LoginAnonymous(5);
                    staticLogger.Debug("steamkit is succeed to login Anonymous.");
                    steamAppInfos = await steamKitTwo.GetSteamAppInfoAsync(steamIdList);
                    staticLogger.Debug("steamkit get result.");
                }
                else
                {
                    // An empty dictionary on connection failure lets the filter loop run and
                    // return an empty result.
                    steamAppInfos = new Dictionary<string, ISteamAppInfo>();
                    staticLogger.Error("steamkit connection failed.");
                }
            }, ctokenSource.Token);

            await task;

            foreach (var item in steamAppInfos)
            {
                if (item.Value != null)
                {
                    if (item.Value.Common == null || item.Value.Common.Type.ToLower() != "Game".ToLower())
                    {
                        continue;
                    }
                }
                else
                {
                    continue;
                }

                steamAppInfoForDBs.Add(item.Key, SteamAppInfoToDBAdapter(item.Value));
            }

            return steamAppInfoForDBs;
        }

        /// <summary>
        /// Does the same single-id fetch as the static overload, but logs through this instance's
        /// logger and skips both the type check and the database. Returns null when the connection
        /// fails or nothing comes back.
        /// </summary>
        public async System.Threading.Tasks.Task<ISteamAppInfo> GetAppInfoDataBySteamKitAsync(string steamId)
        {
            var ctokenSource = new CancellationTokenSource(TimeSpan.FromSeconds(30));
            ISteamAppInfo steamAppInfoToReturn = null;
            ISteamKitTwo steamKitTwo = new SteamKitTwo(logger, false);
            var task = System.Threading.Tasks.Task.Run(() =>
            {
                steamKitTwo.Connect(5, -1);

                if (steamKitTwo.IsConnected)
                {
                    steamKitTwo.LoginAnonymous(5);
                    List<uint> steamIdList = new List<uint>();
                    steamIdList.Add(uint.Parse(steamId));
                    Dictionary<string, ISteamAppInfo> steamAppInfos = steamKitTwo.GetSteamAppInfo(steamIdList, 10);

                    if (steamAppInfos != null && steamAppInfos.Count > 0)
                    {
                        var steamAppInfo = steamAppInfos.FirstOrDefault();
                        steamAppInfoToReturn = steamAppInfo.Value;
                    }
                }
                else
                {
                    logger.Error("steamkit connection failed.");
                }
            }, ctokenSource.Token);

            await task;

            return steamAppInfoToReturn;
        }

        /// <summary>
        /// Parses each string id to uint before the request; a bad id throws inside the task and is
        /// rethrown at the await. Returns null on connection failure, not an empty dictionary.
        /// </summary>
        public async System.Threading.Tasks.Task<Dictionary<string, ISteamAppInfo>> GetAppInfosDataBySteamKitAsync(List<string> steamIdList)
        {
            var ctokenSource = new CancellationTokenSource(TimeSpan.FromSeconds(30));
            Dictionary<string, ISteamAppInfo> steamAppInfo = null;
            ISteamKitTwo steamKitTwo = new SteamKitTwo(logger, false);
            var task = System.Threading.Tasks.Task.Run(async () =>
            {
                steamKitTwo.Connect(5, -1);

                if (steamKitTwo.IsConnected)
                {
                    steamKitTwo.LoginAnonymous(5);
                    var steamIds = new List<uint>();

                    steamIdList.ForEach(steamId =>
                    {
                        steamIds.Add(uint.Parse(steamId));
                    });

                    steamAppInfo = await steamKitTwo.GetSteamAppInfoAsync(steamIds);
                }
                else
                {
                    logger.Error("steamkit connection failed.");
                }
            }, ctokenSource.Token);
            await task;

            return steamAppInfo;
        }


        /// <summary>
        /// Works like the string-list overload but takes numeric ids directly; returns null when
        /// the connection fails.
        /// </summary>
        public async System.Threading.Tasks.Task<Dictionary<string, ISteamAppInfo>> GetAppInfosDataBySteamKitAsync(List<uint> steamIdList)
        {
            var ctokenSource = new CancellationTokenSource(TimeSpan.FromSeconds(30));
            Dictionary<string, ISteamAppInfo> steamAppInfos = null;
            
            ISteamKitTwo steamKitTwo = new SteamKitTwo(logger, false);
            var task = System.Threading.Tasks.Task.Run(async () =>
            {
                steamKitTwo.Connect(5, -1);

                if (steamKitTwo.IsConnected)
                {
                    steamKitTwo.LoginAnonymous(5);
                    steamAppInfos = await steamKitTwo.GetSteamAppInfoAsync(steamIdList);
                }
                else
                {
                    logger.Error("steamkit connection failed.");
                }
            }, ctokenSource.Token);
            await task;

            return steamAppInfos;
        }


        /// <summary>
        /// Determines if an app is a game by looking it up in the local game database.
        /// </summary>
        public static async System.Threading.Tasks.Task<bool> IsSupportedSteamAppAGame(string steamId)
        {
            bool result = true;

            // This id is rejected before any database lookup.
            if (steamId == "228980")
            {
                return false;
            }

            // GetSteamInfoFromSqlite also returns null when the database cannot be opened or read,
            // so such failures count as not a game.
            var steamInfo = await SteamCmdProcessor.GetSteamInfoFromSqlite(steamId);

            if (steamInfo == null)
            {
                result = false;
            }

            return result;
        }
        /// <summary>
        /// Reads the cached app table from SteamCmd/gmsappcache/appinfo.dat under the base
        /// directory when that file exists, retrying reads that hit I/O errors; nothing is read
        /// when the file is absent.
        /// </summary>
        public async System.Threading.Tasks.Task CacheAllAppInfosAsync()
        {
            string appCacheTableFile = System.IO.Path.Combine(SteamCmdProcessor.BaseDirectory, SteamCmdProcessor.SteamCmdFolder, SteamCmdProcessor.LocalAppCacheFolder, SteamCmdProcessor.AppCacheTable);
            ConcurrentDictionary<string, SteamAppInfo> appCacheTable = new ConcurrentDictionary<string, SteamAppInfo>();
            if (System.IO.File.Exists(appCacheTableFile))
            {
                bool readable = false;
                // The loop ends on the first successful read, after an unexpected exception, or
                // after LockedFileRetryTimes attempts; an OutOfMemoryException leaves readable
                // false, so that case is retried without the sleep.
                for (int i = 0; i < LockedFileRetryTimes && !readable; ++i)
                {
                    try
                    {
                        // FileShare.Read lets other readers open the file at the same time, but
                        // makes this open fail with an IOException while another process holds it
                        // for writing, which leads to a retry.
                        using (System.IO.Stream fileStream = new System.IO.FileStream(appCacheTableFile, System.IO.FileMode.Open, System.IO.FileAccess.Read, System.IO.FileShare.Read, 16384))
                        {
                            using (System.IO.TextReader reader = new System.IO.StreamReader(fileStream))
                            {
                                string unparsedData = await reader.ReadToEndAsync();
                                if (serializers.JsonSerializer.DeserializeString<ConcurrentDictionary<string, SteamAppInfo>>(unparsedData) == null)
                                {
                                    appCacheTable = new ConcurrentDictionary<string, SteamAppInfo>();
                                }
                            }
                            readable = true;
                        }
                    }
                    catch (System.IO.IOException ioException)
                    {
                        if (logger != null)
                        {
                            LogErrorFormat("IO error reading from {0}, with error:", appCacheTableFile, ioException.Message);
                        }
                        // Thread.Sleep blocks the calling thread for the wait instead of yielding
                        // it.
                        System.Threading.Thread.Sleep(LockedFileRetryWaitTimeMs);
                    }
                    catch (OutOfMemoryException outOfMemory)
                    {
                        LogErrorFormat("IO error reading from {0}, with error:", appCacheTableFile, outOfMemory.Message);
                    }
                    catch (Exception exception)
                    {
                        LogError(exception.Message, exception);
                        readable = true;
                    }
                }
            }
        }

        /// <summary>
        /// Returns true for every id without any lookup; IsSupportedSteamAppAGame is the check that
        /// consults the database.
        /// </summary>
        public bool IsAppAGame(string steamId)
        {
            return true;
        }

        /// <summary>
        /// Forces a full garbage collection and does nothing else.
        /// </summary>
        public void ClearCache()
        {
            GC.Collect();
        }

        /// <summary>
        /// These CompressAllAppInfos overloads and LoadCacheAsync complete immediately without
        /// reading or writing anything.
        /// </summary>
        public async System.Threading.Tasks.Task CompressAllAppInfos(bool compareOldData, bool deleteCompressedAppInfoFiles)
        {
            await System.Threading.Tasks.Task.Delay(0);
        }

        public async System.Threading.Tasks.Task CompressAllAppInfos(string outputFile, string appCacheFolder, bool compareOldData, bool deleteCompressedAppInfoFiles)
        {
            await System.Threading.Tasks.Task.Delay(0);
        }

        public async System.Threading.Tasks.Task CompressAllAppInfos(ConcurrentDictionary<string, SteamAppInfo> appCacheTable, bool compareOldData, bool deleteCompressedAppInfoFiles)
        {
            await System.Threading.Tasks.Task.Delay(0);
        }
        public async System.Threading.Tasks.Task CompressAllAppInfosAsync(ConcurrentDictionary<string, SteamAppInfo> appCacheTable, string outputFile, string appCacheFolder, bool compareOldData, bool deleteCompressedAppInfoFiles)
        {
            await System.Threading.Tasks.Task.Delay(0);
        }

        /// <summary>
        /// Returns null for every id, whatever the useCache flag.
        /// </summary>
        public async System.Threading.Tasks.Task<ISteamAppInfo> GetAppInfoAsync(string steamId, bool useCache = true)
        {
            return null;
        }

        public async System.Threading.Tasks.Task<ISteamAppInfo> GetAppInfoFromCacheAsync(string steamId)
        {
            return null;
        }

        public async System.Threading.Tasks.Task LoadCacheAsync()
        {
            await System.Threading.Tasks.Task.Delay(0);
        }

        public bool SaveAppInfoToCache(ISteamAppInfo appInfo)
        {
            return false;
        }

        public bool WatchAppInfoSource()
        {
            return false;
        }

        /// <summary>
        /// Each logging helper does nothing when logger is null, so an instance built with a null
        /// logger can call them without a null check.
        /// </summary>
        private void LogDebug(string message)
        {
            if (logger != null)
            {
                logger.Debug(message);
            }
        }

        private void LogDebugFormat(string format, params object[] args)
        {
            if (logger != null)
            {
                logger.DebugFormat(format, args);
            }
        }

        private void LogError(string message, Exception ex)
        {
            if (logger != null)
            {
                logger.Error(message, ex);
            }
        }

        private void LogErrorFormat(string format, params object[] args)
        {
            if (logger != null)
            {
                logger.ErrorFormat(format, args);
            }
        }

        [DoNotObfuscate]
        private void LogMessage(string message)
        {
            LogDebug(message);
        }

        private void LogWarn(string message)
        {
            if (logger != null)
            {
                logger.Warn(message);
            }
        }

        private void LogWarnFormat(string format, params object[] args)
        {
            if (logger != null)
            {
                logger.WarnFormat(format, args);
            }
        }
    }
}
