/*
 * Forwards game-info management calls (add, update, list staging or production, push staging to
 * production) to egmtEndPoint with the caller's credentials, and checks for and downloads the
 * master list ("MGL") from serviceEndPoint using an If-None-Match/ETag exchange. Each public
 * operation first claims a per-GUID set entry or a flag under a lock. A concurrent duplicate call
 * gets an InProgress status instead of a second request, and the claim is released once the
 * request finishes. A downloaded MGL is stored AES-encrypted at mglPath, with its ETag in a
 * sibling ".last" file. Initialize must run before the MGL methods because it sets both paths.
 * Request exceptions are caught, logged and reported as status values.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Cache;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Ixtelin.GameManagerServiceLib.Egid;
using Ixtelin.GameScannerCommon;
using static Ixtelin.GameScannerCommon.Common;
using log4net;
using Unity;
using EgidApi = Ixtelin.GameManagerServiceLib.Egid.EgidApi;

namespace Ixtelin.GameManagerServiceLib
{
    public class EgidProxyApi : IEgidProxyApi
    {
        /// <summary>
        /// Base64 IV that CreateAes decodes; it must decode to 16 bytes to match the 128-bit block
        /// size set there.
        /// </summary>
        private static readonly string iv = "k1f8Nyb7TIGPYPx+SM8CFg==";

        /// <summary>
        /// Base64 key that CreateAes decodes; it must decode to 32 bytes for the 256-bit key size,
        /// and changing it makes MGL files written with the old key unreadable by
        /// GetStoredMglHashAsync and GetStoredMglVersion.
        /// </summary>
        private static readonly string key = "GcF/QhYmUFp807k/pCiwZ9Ab7c9DRQexFvOdh/BXer4=";

        /// <summary>
        /// Passed as the timeout to every built request, and reused by
        /// WriteLatestMglToLocalWithRetry as its Task.Delay argument, where it means 60 seconds
        /// between attempts.
        /// </summary>
        private const int Timeout = 60000;

        private readonly IClientRequestFactory clientRequestFactory;

        /// <summary>
        /// Base address for the credentialed game-info calls; EgidApi paths are appended by plain
        /// string concatenation, so the separator between them must already be right.
        /// </summary>
        private readonly string egmtEndPoint;

        /// <summary>
        /// Guards every game-info in-progress set and both listing flags. It is held only for the
        /// check-and-claim and for the release, never across an await.
        /// </summary>
        private readonly object gameInfoLock = new object();

        private readonly IGameListAndSettingsManager gameListAndSettingsManager;

        private readonly IHasher hasher;

        private readonly ILog logger;

        /// <summary>
        /// Separate lock for mglDownloadInProgressFlag, so an MGL download never waits on game-info
        /// bookkeeping.
        /// </summary>
        private readonly object mglLock = new object();

        private readonly ISerializers serializers;

        /// <summary>
        /// Base address for the MGL HEAD and GET requests, which are sent without credentials.
        /// </summary>
        private readonly string serviceEndPoint;

        /// <summary>
        /// EntryGUIDs whose add request is in flight; AddGameInfoAsync answers UploadInProgress for
        /// any GUID already here.
        /// </summary>
        private HashSet<Guid> addGameInfoSetInProgress;

        /// <summary>
        /// True while a production listing request is in flight. Only one may run at a time,
        /// whatever its limit, offset or filter.
        /// </summary>
        private bool allProductionGameInfoDownloadInProgressFlag;

        /// <summary>
        /// Staging counterpart of the production flag; the two are independent, so one staging and
        /// one production listing can overlap.
        /// </summary>
        private bool allStagingGameInfoDownloadInProgressFlag;

        private HashSet<Guid> getGameInfoInProgress;

        private HashSet<Guid> getGameInfoSetInProgress;

        /// <summary>
        /// True while GetLatestMglAsync is downloading, including any write retries, which can hold
        /// it for minutes.
        /// </summary>
        private bool mglDownloadInProgressFlag;

        /// <summary>
        /// File holding the quote-stripped ETag of the last downloaded MGL; null until Initialize
        /// runs.
        /// </summary>
        private string mglLastDownloadedPath;

        /// <summary>
        /// Encrypted local MGL file; null until Initialize runs.
        /// </summary>
        private string mglPath;

        /// <summary>
        /// Game GUIDs whose push-to-production request is in flight.
        /// </summary>
        private HashSet<Guid> pushToProductionInProgress;

        /// <summary>
        /// Read once at construction and used only in the log message for an MGL that is not newer.
        /// </summary>
        private string serverVersion;

        private HashSet<Guid> similarGamesInProgress;

        /// <summary>
        /// EntryGUIDs whose update request is in flight.
        /// </summary>
        private HashSet<Guid> updateGameInfoSetInProgress;

        /// <summary>
        /// Both strings are named container registrations. The server version is fetched here, but
        /// the MGL paths wait for Initialize.
        /// </summary>
        public EgidProxyApi([Unity.Dependency("ServiceEndPoint")]string serviceEndPoint, [Unity.Dependency("EgmtEndPoint")]string egmtEndPoint, IEgidProxyApiDependencies egidProxyApiDependencies)
        {
            this.serviceEndPoint = serviceEndPoint;
            this.egmtEndPoint = egmtEndPoint;
            clientRequestFactory = egidProxyApiDependencies.ClientRequestFactory;
            serializers = egidProxyApiDependencies.Serializers;
            logger = egidProxyApiDependencies.Logger;
            hasher = egidProxyApiDependencies.Hasher;
            gameListAndSettingsManager = egidProxyApiDependencies.GameListAndSettingsManager;
            mglDownloadInProgressFlag = false;
            allProductionGameInfoDownloadInProgressFlag = false;
            allStagingGameInfoDownloadInProgressFlag = false;
            serverVersion = egidProxyApiDependencies.GameListAndSettingsManager.GetVersion();
            getGameInfoInProgress = new HashSet<Guid>();
            getGameInfoSetInProgress = new HashSet<Guid>();
            updateGameInfoSetInProgress = new HashSet<Guid>();
            addGameInfoSetInProgress = new HashSet<Guid>();
            pushToProductionInProgress = new HashSet<Guid>();
            similarGamesInProgress = new HashSet<Guid>();
        }

        /// <summary>
        /// Raised by GetLatestMglAsync: DownloadRequested once the GET returns, DownloadFailed from
        /// the catch, and then the final status. After an exception, handlers therefore see
        /// DownloadFailed twice.
        /// </summary>
        public event EventHandler<EgidDownloadNotifyStatusEventArgs> MglDownloadStatusNotificationEvent;

        /// <summary>
        /// Sends a POST for the game, then reconciles IDs. If a 201 body carries an EntryGuid that
        /// differs from the local one, a PATCH renames the server record to the local GUID, and
        /// success then requires a 204. A 201 with an empty body, an unparsable body or a matching
        /// GUID counts as success; any other status fails.
        /// </summary>
        public async Task<EgidUploadStatus> AddGameInfoAsync(string username, string password,
            GameSignature gameInfo, EgidAccountType accountType)
        {
            var result = EgidUploadStatus.UploadFailed;
            bool addGameInfoInProgress;
            // Check and add happen in one lock, so two concurrent adds of the same EntryGUID
            // cannot both reach the service.
            lock (gameInfoLock)
            {
                if (addGameInfoSetInProgress.Contains(gameInfo.EntryGUID))
                {
                    addGameInfoInProgress = false;
                }
                else
                {
                    addGameInfoInProgress = true;
                    addGameInfoSetInProgress.Add(gameInfo.EntryGUID);
                }
            }

            if (addGameInfoInProgress)
            {
                try
                {
                    // Mutates the caller's object: an empty GameTitle is filled from DisplayName
                    // before serialization, and the change persists after the call.
                    if (string.IsNullOrEmpty(gameInfo.GameTitle))
                        gameInfo.GameTitle = gameInfo.DisplayName;
                    var request = BuildAddGameInfoRequest(username, password, gameInfo, accountType);
                    var response = await request.ExecuteRequestAsync();

                    if (response.StatusCode == HttpStatusCode.Created)
                    {
                        if (!string.IsNullOrEmpty(response.ResponseData))
                        {
                            // deserialize a new EntryGuid value from the service
                            AddGameResponseData successResponse =
                                serializers.JsonSerializer.DeserializeString<AddGameResponseData>(response.ResponseData);
                            // A null deserialization result falls through to success without the
                            // rename request.
                            if (successResponse != null && successResponse.EntryGuid != gameInfo.EntryGUID)
                            {
                                // Argument order matters: the server-assigned GUID is the old
                                // value in the URL, and the local GUID is the new value in the
                                // body.
                                var updateEntryGuidRequest =
                                    BuildEditEntryGuidRequest(username, password, successResponse.EntryGuid, gameInfo.EntryGUID);
                                var updateEntryGuidResponse = await updateEntryGuidRequest.ExecuteRequestAsync();

                                if (updateEntryGuidResponse.StatusCode == HttpStatusCode.NoContent)
                                {
                                    result = EgidUploadStatus.UploadSucceeded;
                                }
                                else
                                {
                                    result = EgidUploadStatus.UploadFailed;
                                    var warning = $"Request to edit EntryGuid after add game info failed with response status: {response.StatusCode}\r{response.ResponseData}";
                                    logger.Debug(warning);
                                }
                            }
                            else
                            {
                                result = EgidUploadStatus.UploadSucceeded;
                            }
                        }
                        else
                        {
                            result = EgidUploadStatus.UploadSucceeded;
                        }
                    }
                    else
                    {
                        result = EgidUploadStatus.UploadFailed;
                        var warning = $"Request to add game info failed with response status: {response.StatusCode}\r{response.ResponseData}";
                        logger.Debug(warning);
                    }
                }
                catch (Exception ex)
                {
                    // Also catches the ArgumentOutOfRangeException from BuildAddGameInfoRequest
                    // for an unhandled account type.
                    logger.Error("There was an exception thrown when requesting to add ExtendedGameInfo to the service, message: " + ex.Message,
                        ex);
                    result = EgidUploadStatus.UploadFailed;
                }

                // Reached after both the normal path and the catch, so the GUID is freed for a
                // later retry.
                lock (gameInfoLock)
                {
                    addGameInfoSetInProgress.Remove(gameInfo.EntryGUID);
                }
            }
            else
            {
                // The duplicate caller gets no outcome from the request already running.
                result = EgidUploadStatus.UploadInProgress;
            }

            return result;
        }

        /// <summary>
        /// Fetches one page of production game infos. The result carries the status, the list (null
        /// unless a 200 arrives with a non-empty body) and the X-Total-Count value. A second call
        /// made while one is running gets DownloadInProgress, a null list and a count of 0, even if
        /// its parameters differ.
        /// </summary>
        public async Task<GameInfoCollectionDownloadResult> GetProductionGameInfosAsync(
            string username,
            string password,
            int limit,
            uint offset,
            string filter)
        {
            List<GameSignature> gameInfos = null;
            EgidDownloadStatus getAllProductionGameInfoStatus;
            var warning = string.Empty;
            var totalCount = 0;

            bool getGameInfosInProgress;
            // Claims the single production flag; this is per-method, not per-query.
            lock (gameInfoLock)
            {
                if (allProductionGameInfoDownloadInProgressFlag)
                {
                    getGameInfosInProgress = false;
                }
                else
                {
                    getGameInfosInProgress = true;
                    allProductionGameInfoDownloadInProgressFlag = true;
                }
            }

            if (getGameInfosInProgress)
            {
                try
                {
                    var request = BuildGetProductionGameInfoRequest(username, password, limit, offset, filter);
                    var response = await request.ExecuteRequestAsync();
                    // Only 200 counts. An empty 200 body gives UpdateNotAvailable, and any other
                    // status gives DownloadFailed.
                    if (response.StatusCode == HttpStatusCode.OK)
                    {
                        if (!string.IsNullOrEmpty(response.ResponseData))
                        {
                            gameInfos = serializers.JsonSerializer.DeserializeString<List<GameSignature>>(response.ResponseData);

                            try
                            {

                                // A missing or non-numeric header makes the parse throw; the empty
                                // catch then leaves totalCount at 0 while the download still
                                // counts as succeeded.
                                var header = response.Headers["X-Total-Count"];
                                totalCount = Int32.Parse(header);
                            }
                            catch (Exception e)
                            {
                            }

                           // Set even if the deserializer returned null for the body.
                           getAllProductionGameInfoStatus = EgidDownloadStatus.DownloadSucceeded;

                            logger.Info("Request for all production game infos with succeeded");
                        }
                        else
                        {
                            getAllProductionGameInfoStatus = EgidDownloadStatus.UpdateNotAvailable;
                            warning = "Response from GetAllProductionGameInfos was empty";
                            
                            logger.Info(warning);
                        }
                    }
                    else
                    {
                        getAllProductionGameInfoStatus = EgidDownloadStatus.DownloadFailed;
                        warning = $"Request for all production game infos failed with response status: {response.StatusCode}";

                        logger.Info(warning);
                    }
                }
                catch (Exception ex)
                {
                    warning =
                        "There was an exception thrown when requesting all production game info from the service, message: " +
                        ex.Message;
                    logger.Error(warning, ex);

                    getAllProductionGameInfoStatus = EgidDownloadStatus.DownloadFailed;
                }

                // Cleared after success, failure and caught exceptions alike.
                lock (gameInfoLock)
                {
                    allProductionGameInfoDownloadInProgressFlag = false;
                }
            }
            else
            {
                getAllProductionGameInfoStatus = EgidDownloadStatus.DownloadInProgress;
            }

            return new GameInfoCollectionDownloadResult(
                getAllProductionGameInfoStatus,
                gameInfos,
                totalCount);
        }

        /// <summary>
        /// Same flow as GetProductionGameInfosAsync, against the staged-games path and with its own
        /// flag.
        /// </summary>
        public async Task<GameInfoCollectionDownloadResult> GetStagingGameInfosAsync(
            string username,
            string password,
            int limit,
            uint offset,
            string filter)
        {
            List<GameSignature> gameInfos = null;
            EgidDownloadStatus getAllStagingGameInfoStatus;
            var warning = string.Empty;
            var totalCount = 0;

            bool getGameInfosInProgress;
            // Claims the staging flag, which is separate from the production one.
            lock (gameInfoLock)
            {
                if (allStagingGameInfoDownloadInProgressFlag)
                {
                    getGameInfosInProgress = false;
                }
                else
                {
                    getGameInfosInProgress = true;
                    allStagingGameInfoDownloadInProgressFlag = true;
                }
            }

            if (getGameInfosInProgress)
            {
                try
                {
                    var request = BuildGetStagingGameInfoRequest(username, password, limit, offset, filter);
                    var response = await request.ExecuteRequestAsync();
                    if (response.StatusCode == HttpStatusCode.OK)
                    {
                        if (!string.IsNullOrEmpty(response.ResponseData))
                        {
                            gameInfos = serializers.JsonSerializer.DeserializeString<List<GameSignature>>(response.ResponseData);
                            getAllStagingGameInfoStatus = EgidDownloadStatus.DownloadSucceeded;
                            try
                            {

                                // As in the production listing, a bad header only leaves
                                // totalCount at 0.
                                var header = response.Headers["X-Total-Count"];
                                totalCount = Int32.Parse(header);
                            }
                            catch (Exception e)
                            {
                            }

                            logger.Info("Request for all staging game infos with succeeded");
                        }
                        else
                        {
                            getAllStagingGameInfoStatus = EgidDownloadStatus.UpdateNotAvailable;
                            warning = "Response from GetAllStagingGameInfos was empty";

                            logger.Info(warning);
                        }
                    }
                    else
                    {
                        getAllStagingGameInfoStatus = EgidDownloadStatus.DownloadFailed;
                        warning = $"Request for all staging game infos failed with response status: {response.StatusCode}";

                        logger.Info(warning);
                    }
                }
                catch (Exception ex)
                {
                    warning =
                        "There was an exception thrown when requesting all staging game info from the service, message: " +
                        ex.Message;
                    logger.Error(warning, ex);
                    getAllStagingGameInfoStatus = EgidDownloadStatus.DownloadFailed;
                }

                lock (gameInfoLock)
                {
                    allStagingGameInfoDownloadInProgressFlag = false;
                }
            }
            else
            {
                getAllStagingGameInfoStatus = EgidDownloadStatus.DownloadInProgress;
            }
            return new GameInfoCollectionDownloadResult(
                getAllStagingGameInfoStatus,
                gameInfos,
                totalCount);
        }

        /// <summary>
        /// Sends a PATCH to the push path for gameGuid. Only 204 counts as success, and the GUID is
        /// echoed back in the result.
        /// </summary>
        public async Task<PushToProductionUploadResult> PushStagingToProductionAsync(string username, string password,
            Guid gameGuid)
        {
            var result = EgidUploadStatus.UploadFailed;

            // This local bool shadows the HashSet field of the same name, which is why the set is
            // reached through "this." below.
            bool pushToProductionInProgress;

            lock (gameInfoLock)
            {
                if (this.pushToProductionInProgress.Contains(gameGuid))
                {
                    pushToProductionInProgress = false;
                }
                else
                {
                    pushToProductionInProgress = true;
                    this.pushToProductionInProgress.Add(gameGuid);
                }
            }

            if (pushToProductionInProgress)
            {
                try
                {
                    var request = BuildPushToProductionRequest(username, password, gameGuid);
                    var response = await request.ExecuteRequestAsync();
                    // Any status other than 204, including 200, is treated as failure.
                    if (response.StatusCode == HttpStatusCode.NoContent)
                    {
                        result = EgidUploadStatus.UploadSucceeded;
                    }
                    else
                    {
                        result = EgidUploadStatus.UploadFailed;
                        var data = response.ResponseData;
                        logger.InfoFormat("Request to push game info to production failed with response status: {0}", response.StatusCode);
                    }
                }
                catch (Exception e)
                {
                    logger.ErrorFormat("There was an exception thrown when requesting to push game info to production, message: {0}", e.Message);
                    result = EgidUploadStatus.UploadFailed;
                    var msg = e.Message;
                }

                // Frees the GUID whatever the outcome.
                lock (gameInfoLock)
                {
                    this.pushToProductionInProgress.Remove(gameGuid);
                }
            }
            else
            {
                result = EgidUploadStatus.UploadInProgress;
            }

            return new PushToProductionUploadResult(gameGuid, result);
        }

        /// <summary>
        /// Sends a PATCH with the whole serialized GameSignature to the entry's edit path. Only 204
        /// succeeds, and the same gameInfo object is returned in the result.
        /// </summary>
        public async Task<GameInfoUploadResult> UpdateGameInfoAsync(
            string username,
            string password,
            GameSignature gameInfo,
            EgidAccountType accountType)
        {
            var result = EgidUploadStatus.UploadFailed;

            bool updateGameInfoInProgress;

            lock (gameInfoLock)
            {
                // Uses a set separate from the add set, so an add and an update for one EntryGUID
                // can run at once.
                if (updateGameInfoSetInProgress.Contains(gameInfo.EntryGUID))
                {
                    updateGameInfoInProgress = false;
                }
                else
                {
                    updateGameInfoInProgress = true;
                    updateGameInfoSetInProgress.Add(gameInfo.EntryGUID);
                }
            }

            if (updateGameInfoInProgress)
            {
                try
                {
                    // accountType is passed on, but the built payload is the full GameSignature
                    // for every account type.
                    var request = BuildUpdateGameInfoRequest(username, password, gameInfo, accountType);
                    var response = await request.ExecuteRequestAsync();
                    if (response.StatusCode == HttpStatusCode.NoContent)
                    {
                        result = EgidUploadStatus.UploadSucceeded;
                    }
                    else
                    {
                        result = EgidUploadStatus.UploadFailed;
                        var data = response.ResponseData;
                        logger.InfoFormat("Request to update game info failed with response status: {0}", response.StatusCode);
                    }
                }
                catch (Exception e)
                {
                    logger.ErrorFormat("There was an exception thrown when requesting to update ExtendedGameInfo to the service, message: {0}", e.Message);
                    result = EgidUploadStatus.UploadFailed;
                    var msg = e.Message;
                }

                lock (gameInfoLock)
                {
                    updateGameInfoSetInProgress.Remove(gameInfo.EntryGUID);
                }
            }
            else
            {
                result = EgidUploadStatus.UploadInProgress;
            }

            return new GameInfoUploadResult(result, gameInfo);
        }

        /// <summary>
        ///     Required to avoid cyclic dependency with GameListAndSettingsManager.
        /// </summary>
        public void Initialize()
        {
            // Before this runs, mglPath is null: File.Exists returns false, so the stored hash
            // reads as empty and the stored version as "0.0.0".
            mglPath = gameListAndSettingsManager.GetXmlFilename(GameListType.MASTER_LIST, true, null);
            // For example, if mglPath is "list.xml", the ETag is kept in "list.xml.last".
            mglLastDownloadedPath = mglPath + ".last";
        }

        /// <summary>
        /// Returns true only when the HEAD answers 200, meaning the server copy differs from the
        /// supplied hash. A 304, any other status or an exception all return false.
        /// </summary>
        public async Task<bool> IsServerMglModifiedAsync(string cachedMglMd5Hash)
        {
            logger?.DebugFormat($"Attempting to get Server MGL update availabe Status");

            var isUpdateAvailabe = false;
            try
            {
                // With no hash supplied, it falls back to the hasher's digest of the decrypted
                // local MGL text; it is empty if that file is absent.
                if (string.IsNullOrEmpty(cachedMglMd5Hash))
                    cachedMglMd5Hash = await GetStoredMglHashAsync();

                // HEAD is used so the check transfers no body.
                var request = BuildGetLatestMglRequest(HttpMethod.HEAD, cachedMglMd5Hash);
                var response = await request.ExecuteRequestAsync();

                isUpdateAvailabe = response.StatusCode == HttpStatusCode.OK;

                // Unexpected statuses are logged as warnings and then also at info level by the
                // next statement.
                if (response.StatusCode != HttpStatusCode.NotModified && response.StatusCode != HttpStatusCode.OK)
                {
                    logger?.WarnFormat("EGID GetLatestMgl Request is returning status code: {0}", response.StatusCode);
                }
                logger?.InfoFormat("EGID GetLatestMgl Request is returning status code: {0}", response.StatusCode);
            }
            catch (Exception e)
            {
                logger?.ErrorFormat("EGID GetLatestMgl Request threw an exception: {0}", e.Message);
            }
            logger?.DebugFormat("Update Available {0}", isUpdateAvailabe);

            return isUpdateAvailabe;
        }

        /// <summary>
        /// Uses the ETag saved by the last GetLatestMglAsync. If the ".last" file is missing or
        /// unreadable, the hash is empty and the overload falls back to hashing the stored MGL.
        /// </summary>
        public async Task<bool> IsServerMglModifiedAsync()
        {
            var lastDownloadedMetadataHash = await GetLastDownloadedMglHashAsync();

            return await IsServerMglModifiedAsync(lastDownloadedMetadataHash);
        }

        /// <summary>
        /// Downloads the MGL if the server copy differs from the stored file's hash. It saves the
        /// ETag, checks the body parses and is newer than the stored version, and only then
        /// overwrites the encrypted local file. Concurrent callers get DownloadInProgress, and
        /// every path ends by raising the status event.
        /// </summary>
        public async Task<EgidDownloadStatus> GetLatestMglAsync()
        {
            logger?.DebugFormat($"Attempting to download latest MGL");

            bool getLatestMglInProgress;
            // Claimed under mglLock so only one download, and its file writes, run at a time.
            lock (mglLock)
            {
                if (mglDownloadInProgressFlag)
                    getLatestMglInProgress = false;
                else
                {
                    getLatestMglInProgress = true;
                    mglDownloadInProgressFlag = true;
                }
            }

            EgidDownloadStatus status;
            if (getLatestMglInProgress)
            {
                try
                {
                    // The conditional GET compares against a hash of the decrypted stored file,
                    // not against the ".last" ETag used by the parameterless check.
                    var cachedMglMd5Hash = await GetStoredMglHashAsync();
                    var request = BuildGetLatestMglRequest(HttpMethod.GET, cachedMglMd5Hash);
                    var response = await request.ExecuteRequestAsync2();

                    // Raised only after the response has arrived; a handler exception here goes to
                    // the catch and becomes DownloadFailed.
                    OnMglDownloadStatusNotificationEvent(EgidDownloadStatus.DownloadRequested);

                    if (response.StatusCode == HttpStatusCode.OK)
                    {
                        if (!string.IsNullOrEmpty(response.ResponseData))
                        {
                            // Read before anything is overwritten, so the comparison is against
                            // the file still on disk.
                            var currentMglVersion = GetStoredMglVersion();

                            // A missing ETag header makes GetETag throw, which ends in
                            // DownloadFailed through the catch.
                            var responseMd5Hash = GetETag(response);
                            // The ".last" file is written before the body is checked. Even when
                            // the body is rejected below, later parameterless checks compare
                            // against this ETag.
                            var writeHashToFileSuccessful = await WriteLastMGLHashToFile(response);
                            if (!writeHashToFileSuccessful)
                                throw new Exception("Failed to write hash");

                            // An ETag that is empty after quote removal, for example a header of
                            // two bare quotes, is the only case reported as DownloadCorrupted
                            // here.
                            if (!string.IsNullOrEmpty(responseMd5Hash))
                            {
                                status = EgidDownloadStatus.DownloadSucceeded;

                                // A body that is not valid list XML, or one without an Info
                                // section, is reported as DownloadFailed and the local file is
                                // left untouched.
                                var gsl = serializers.XmlSerializer.DeserializeString<GameSignatureList>(response.ResponseData, true);

                                if (gsl == null || gsl.Info == null)
                                {
                                    status = EgidDownloadStatus.DownloadFailed;
                                    logger?.Error("response data could not be properly deserialized");
                                }
                                else
                                {
                                    // Only a version that IsMglVersionNewer accepts replaces the
                                    // local file; anything else becomes UpdateNotAvailable.
                                    if (gsl.Info.IsMglVersionNewer(currentMglVersion))
                                    {
                                        // If every retry fails, the thrown exception turns the
                                        // preset DownloadSucceeded into DownloadFailed.
                                        if (!await WriteLatestMglToLocalWithRetry(response))
                                            throw new Exception("Failed to write the latest mgl");

                                        logger?.InfoFormat("request for the latest mgl succeeded");
                                    }
                                    else
                                    {
                                        status = EgidDownloadStatus.UpdateNotAvailable;

                                        var warning =
                                            string.Format(
                                                "Request for the latest MGL succeeded, but the version " +
                                                "was incompatible or an older version: \r\nMGL Minimum Version = {0}, Server Version = {1}" +
                                                "\r\nDownloaded MGL Version = {2}\r\nCurrent MGL Version = {3}",
                                                gsl.Info.MinimumCompatibleServerVersion, serverVersion,
                                                gsl.Info.Version, currentMglVersion);

                                        logger?.Info(warning);
                                    }
                                }
                            }
                            else
                            {
                                // Reached only for an empty ETag; no hash of the body is computed
                                // in this method.
                                status = EgidDownloadStatus.DownloadCorrupted;
                                logger?.InfoFormat(
                                    "request for latest mgl was corrupted md5 hash of downloaded file did not match the etag response hash");
                            }
                        }
                        else
                        {
                            // A 200 with no body is also reported as corrupted, after the ".last"
                            // file has been written.
                            status = EgidDownloadStatus.DownloadCorrupted;
                            logger?.InfoFormat("request for latest mgl was corrupted because responseData was null or empty");
                        }
                    }
                    else if (response.StatusCode == HttpStatusCode.NotModified)
                    {
                        // 304 means the server's ETag matched the hash sent in If-None-Match.
                        status = EgidDownloadStatus.UpdateNotAvailable;
                        logger?.InfoFormat("request for latest mgl did not have an update available");
                    }
                    else
                    {
                        // Any status other than 200 or 304 is a plain failure.
                        status = EgidDownloadStatus.DownloadFailed;
                        logger?.ErrorFormat("request for latest mgl failed with status code: {0}", response.StatusCode);
                    }
                }
                catch (Exception ex)
                {
                    OnMglDownloadStatusNotificationEvent(EgidDownloadStatus.DownloadFailed);
                    status = EgidDownloadStatus.DownloadFailed;
                    logger?.ErrorFormat("GetLatestMgl threw an exception: {0}", ex.Message);
                }

                // Released after the try/catch so a later call can download again.
                lock (mglLock)
                {
                    mglDownloadInProgressFlag = false;
                }
            }
            else
            {
                // The losing caller still raises the event below, with DownloadInProgress.
                status = EgidDownloadStatus.DownloadInProgress;
            }

            if (status == EgidDownloadStatus.DownloadSucceeded)
                logger?.DebugFormat($"Latest MGL Downloaded");

            // Raised outside the try, so a handler exception here reaches the caller after the
            // flag has already been released.
            OnMglDownloadStatusNotificationEvent(status);

            return status;
        }

        /// <summary>
        /// Stores the quote-stripped ETag and returns false on any file error. GetETag runs before
        /// the try, so its exception goes to the caller instead.
        /// </summary>
        private async Task<bool> WriteLastMGLHashToFile(IServiceResponse response)
        {
            var etag = this.GetETag(response);
            try
            {
                // FileMode.Create truncates any previous content, so the file holds only the
                // newest ETag.
                using (var fs = new FileStream(this.mglLastDownloadedPath, FileMode.Create))
                {
                    using (TextWriter tw = new StreamWriter(fs))
                    {
                        await tw.WriteAsync(etag);
                        await tw.FlushAsync();
                    }
                }
            }
            catch (Exception e)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Removes every double quote from the ETag header. For example, "\"abc\"" becomes "abc"
        /// and W/"abc" becomes W/abc.
        /// </summary>
        private string GetETag(IServiceResponse response)
        {
            Regex delimiterRx = new Regex("\"");
            var responseMd5Hash = response.Headers[HttpResponseHeader.ETag];
            // A missing header gives null, and Regex.Replace throws on null input.
            responseMd5Hash = delimiterRx.Replace(responseMd5Hash, String.Empty);
            return responseMd5Hash;
        }

        /// <summary>
        /// Serializes only the interface view that matches the account type; Admin gets the whole
        /// GameSignature. Any other value throws ArgumentOutOfRangeException, which
        /// AddGameInfoAsync catches.
        /// </summary>
        private IClientRequest BuildAddGameInfoRequest(string username, string password, GameSignature gameInfo, EgidAccountType accountType)
        {
            var requestFormat = egmtEndPoint + EgidApi.AddGame;
            string payload;
            // Each "as" cast yields null when gameInfo does not implement that interface.
            switch (accountType)
            {
                case (EgidAccountType.QualityAssurance):
                    payload = serializers.JsonSerializer.Serialize<IExtendedGameInfoQualityAssurance>(gameInfo as IExtendedGameInfoQualityAssurance, true);
                    break;
                case (EgidAccountType.Marketing):
                    payload = serializers.JsonSerializer.Serialize<IExtendedGameInfoMarketing>(gameInfo as IExtendedGameInfoMarketing, true);
                    break;
                case (EgidAccountType.ProductDeveloper):
                    payload = serializers.JsonSerializer.Serialize<IExtendedGameInfoProductDeveloper>(gameInfo as IExtendedGameInfoProductDeveloper, true);
                    break;
                case (EgidAccountType.Admin):
                    payload = serializers.JsonSerializer.Serialize(gameInfo);
                    break;
                default:
                    throw new ArgumentOutOfRangeException(nameof(accountType), accountType, null);
            }
            return clientRequestFactory.BuildRequest(requestFormat, HttpMethod.POST, Timeout, username, password, payload);
        }

        /// <summary>
        /// Builds a PATCH to the edit path formatted with oldEntryGuid, with newEntryGuid wrapped
        /// in a ValueWrapper as the JSON body.
        /// </summary>
        private IClientRequest BuildEditEntryGuidRequest(string username, string password, Guid oldEntryGuid,
            Guid newEntryGuid)
        {
            var requestFormat = egmtEndPoint + string.Format(EgidApi.EditEntryGuidFormat, oldEntryGuid);
            ValueWrapper<Guid> valueWrapper = new ValueWrapper<Guid>(newEntryGuid);
            var payload = serializers.JsonSerializer.Serialize(valueWrapper);
            return clientRequestFactory.BuildRequest(requestFormat, HttpMethod.PATCH, Timeout, username, password, payload);

        }

        /// <summary>
        /// Builds a credential-free MGL request with the given method; the hash becomes
        /// If-None-Match, so a match lets the server answer 304.
        /// </summary>
        private IClientRequest BuildGetLatestMglRequest(HttpMethod method, string mglHash)
        {
            var requestFormat = serviceEndPoint + EgidApi.GetLatestMgl;
            var request = clientRequestFactory.BuildRequest(requestFormat, method, Timeout);
            request.Headers[HttpRequestHeader.IfNoneMatch] = mglHash;
            // no-cache makes caches revalidate with the server rather than answer from a stored
            // copy.
            request.Headers[HttpRequestHeader.CacheControl] = "no-cache";
            return request;
        }

        /// <summary>
        /// Appends the query string from CreateParameters straight after the production path.
        /// </summary>
        private IClientRequest BuildGetProductionGameInfoRequest(
            string username,
            string password,
            int limit,
            uint offset, string filter)
        {
            var filterParameters = CreateParameters(limit, offset, filter);
            var requestFormat = egmtEndPoint + EgidApi.ProductionGames + filterParameters;
            return clientRequestFactory.BuildRequest(requestFormat, HttpMethod.GET, Timeout, username, password);
        }

        /// <summary>
        /// Same as the production builder, against the staged-games path.
        /// </summary>
        private IClientRequest BuildGetStagingGameInfoRequest(
            string username,
            string password,
            int limit,
            uint offset,
            string filter)
        {
            var filterParameters = CreateParameters(limit, offset, filter);
            var requestFormat = egmtEndPoint + EgidApi.StagedGames + filterParameters;
            return clientRequestFactory.BuildRequest(requestFormat, HttpMethod.GET, Timeout, username, password);
        }

        /// <summary>
        /// PATCH with no body; the GUID is part of the URL only.
        /// </summary>
        private IClientRequest BuildPushToProductionRequest(string username, string password, Guid gameGuid)
        {
            var requestFormat = egmtEndPoint + string.Format(EgidApi.PushStagedToProductionFormat, gameGuid);
            return clientRequestFactory.BuildRequest(requestFormat, HttpMethod.PATCH, Timeout, username, password);
        }

        /// <summary>
        /// The URL is keyed by gameInfo.EntryGUID, so the server entry must already carry that
        /// GUID, which AddGameInfoAsync ensures.
        /// </summary>
        private IClientRequest BuildUpdateGameInfoRequest(string username, string password, GameSignature gameInfo, EgidAccountType accountType)
        {
            var requestFormat = egmtEndPoint + string.Format(EgidApi.EditGameFormat, gameInfo.EntryGUID);
            // Serialized with the same flag as the typed views in BuildAddGameInfoRequest, unlike
            // the Admin case there.
            var payload = serializers.JsonSerializer.Serialize<GameSignature>(gameInfo, true);

            return clientRequestFactory.BuildRequest(requestFormat, HttpMethod.PATCH, Timeout, username, password, payload);
        }

        /// <summary>
        /// Returns a new Aes instance on each call; callers own it and dispose it through their
        /// using blocks.
        /// </summary>
        private Aes CreateAes()
        {
            var crypto = Aes.Create();
            // Sizes are set before Key and IV so the decoded byte arrays are checked against
            // 128-bit blocks and 256-bit keys.
            crypto.BlockSize = 128;
            crypto.KeySize = 256;
            crypto.Key = Convert.FromBase64String(key);
            crypto.IV = Convert.FromBase64String(iv);
            return crypto;
        }

        /// <summary>
        /// Builds the query string, starting with "?" and joining with "&amp;". For example, limit
        /// 50 with filter "x" gives "?limit=50&amp;filter=x", limit 10 with offset 40 gives
        /// "?offset=40", and limit 500 gives "?limit=100".
        /// </summary>
        private string CreateParameters(int limit, uint offset, string filter)
        {
            var useAmpersandToConcatenate = false;
            var filterString =  string.Empty;
            // A limit of 20 or less, including zero and negatives, is omitted; values above 100
            // are sent as 100.
            if (limit > 20 && limit <= 100)
            {
                useAmpersandToConcatenate = true;
                filterString += $"?limit={limit}";
            }
            else if (limit > 100)
            {
                useAmpersandToConcatenate = true;
                filterString += $"?limit=100";
            }

            // Offset 0 is omitted.
            if (offset > 0)
            {
                filterString += (useAmpersandToConcatenate ? "&" : "?") + $"offset={offset}";
                useAmpersandToConcatenate = true;
            }

            if (!string.IsNullOrEmpty(filter))
            {
                // The filter is appended as given, so callers must pass it already URL-encoded.
                filterString += (useAmpersandToConcatenate ? "&" : "?") + "filter=" + filter;
                useAmpersandToConcatenate = true;
            }
            return filterString;
        }

        /// <summary>
        /// Returns the saved ETag text, or an empty string if the file is missing or reading fails,
        /// in which case the error is logged.
        /// </summary>
        private async Task<string> GetLastDownloadedMglHashAsync()
        {
            var hash = string.Empty;
            if (File.Exists(mglLastDownloadedPath))
            {
                try
                {
                    // Opened with read-write access although the file is only read.
                    using (Stream stream = new FileStream(mglLastDownloadedPath, FileMode.Open, FileAccess.ReadWrite))
                    using (TextReader textReader = new StreamReader(stream))
                    {
                        hash = await textReader.ReadToEndAsync();
                    }
                }
                catch (Exception e)
                {
                    logger?.Error($"Error getting last MGL hash: {e.Message}", e);
                }
            }
            return hash;
        }

        /// <summary>
        /// Decrypts the whole stored MGL, encodes it as UTF-8 and hashes it. It returns an empty
        /// string when the file is missing. Decryption or read errors are not caught here and
        /// propagate to the calling method's catch.
        /// </summary>
        private async Task<string> GetStoredMglHashAsync()
        {
            var hash = string.Empty;
            if (File.Exists(mglPath))
            {
                string result;
                using (var encryptor = CreateAes())
                using (Stream stream = new FileStream(mglPath, FileMode.Open, FileAccess.Read))
                using (var cs = new CryptoStream(stream, encryptor.CreateDecryptor(), CryptoStreamMode.Read))
                using (TextReader textReader = new StreamReader(cs))
                {
                    result = await textReader.ReadToEndAsync();
                }
                // The hash covers the decrypted text, not the encrypted bytes on disk.
                hash = hasher.GetHashString(System.Text.Encoding.UTF8.GetBytes(result));
            }
            return hash;
        }

        /// <summary>
        /// Returns the Info.Version of the stored MGL, or "0.0.0" when the file is missing, fails
        /// to deserialize, or throws.
        /// </summary>
        private string GetStoredMglVersion()
        {
            var version = "0.0.0";
            if (File.Exists(mglPath))
            {
                try
                {
                    GameSignatureList gsl;
                    using (var encryptor = CreateAes())
                    {
                        // Decrypts and deserializes in one call, using the same key and IV that
                        // WriteLatestMglToLocal encrypts with.
                        gsl = serializers.CryptoXmlSerializer.DeserializePath<GameSignatureList>(encryptor, mglPath, true);
                    }
                    // A list with a null Info throws NullReferenceException on the next line,
                    // which the catch turns into "0.0.0".
                    if(gsl != null)
                        version = gsl.Info.Version;
                    else
                        logger.Error("Error getting stored MGL version: Failed to read MGL");
                }
                catch (Exception e)
                {
                    logger.ErrorFormat("Error getting stored MGL version: {0}", e.Message);
                }
            }
            return version;
        }

        private void OnMglDownloadStatusNotificationEvent(EgidDownloadStatus status)
        {
            // Copying to a local first keeps an unsubscribe on another thread from making the
            // delegate null between the check and the call.
            var handler = MglDownloadStatusNotificationEvent;
            if (handler != null)
                handler(this, new EgidDownloadNotifyStatusEventArgs(status));
        }

        /// <summary>
        /// Makes up to 5 write attempts. A 60-second delay follows every failure, including the
        /// fifth, so a complete failure takes about 300 seconds before returning false, while the
        /// MGL flag stays claimed.
        /// </summary>
        private async Task<bool> WriteLatestMglToLocalWithRetry(IServiceResponse response)
        {
            var retryCount = 5;
            var delayTime = EgidProxyApi.Timeout;

            for (var i = 0; i < retryCount; i++)
            {
                var success = await WriteLatestMglToLocal(response);
                if (success)
                    return true;
                // The delay also lets whatever holds the file open release it before the next
                // attempt.
                await Task.Delay(delayTime);
            }
            return false;
        }

        /// <summary>
        /// Encrypts the response body into mglPath and returns false on any error. FileMode.Create
        /// truncates first, so a failed attempt can leave a partial file that the next retry
        /// overwrites.
        /// </summary>
        private async Task<bool> WriteLatestMglToLocal(IServiceResponse response)
        {
            try
            {
                // Disposing this chain is what writes the final padded cipher block, not the
                // FlushAsync call; the file is complete only after the using blocks end.
                using (var encryptor = CreateAes())
                using (Stream stream = new FileStream(mglPath, FileMode.Create))
                using (var cs = new CryptoStream(stream, encryptor.CreateEncryptor(), CryptoStreamMode.Write))
                using (TextWriter textWriter = new StreamWriter(cs))
                {
                    await textWriter.WriteAsync(response.ResponseData);
                    await textWriter.FlushAsync();
                }
            }
            catch (Exception e)
            {
                return false;
            }

            return true;
        }
    }
}
