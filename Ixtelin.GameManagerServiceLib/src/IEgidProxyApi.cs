/*
 * Declares the client of the remote game-info API. Calls that take a username and password add,
 * list and edit game entries and push them from staging to production. Other calls check whether
 * the server's master game list has changed, download it and report download status through an
 * event.
 */
using System;
using System.Threading.Tasks;
using Ixtelin.GameScannerCommon;

namespace Ixtelin.GameManagerServiceLib
{
    /// <summary>
    /// The remote game-info API: the master game list and the game info entries.
    /// </summary>
    public interface IEgidProxyApi
    {
        event EventHandler<EgidDownloadNotifyStatusEventArgs> MglDownloadStatusNotificationEvent;

        Task<EgidUploadStatus> AddGameInfoAsync(string username, string password, GameSignature gameInfo, EgidAccountType accountType);

        /// <summary>
        /// Limit and offset page through the entries, and filter narrows them.
        /// </summary>
        Task<GameInfoCollectionDownloadResult> GetProductionGameInfosAsync(string username, string password, int limit, uint offset, string filter);

        Task<GameInfoCollectionDownloadResult> GetStagingGameInfosAsync(string username, string password, int limit, uint offset, string filter);

        Task<PushToProductionUploadResult> PushStagingToProductionAsync(string username, string password, Guid gameGuid);

        Task<GameInfoUploadResult> UpdateGameInfoAsync(string username, string password, GameSignature gameInfo, EgidAccountType accountType);

        void Initialize();

        Task<bool> IsServerMglModifiedAsync();

        Task<EgidDownloadStatus> GetLatestMglAsync();
    }
}
