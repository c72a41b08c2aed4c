/*
 * Callbacks the game scanner service raises on a connected client, each returning a Task to await.
 * They cover process and child start and stop, game start and stop, and League of Legends launcher
 * and game events. They also cover local, user and master list updates, game settings and service
 * settings updates, scan progress, and master game list download status.
 */
using System.Threading.Tasks;

namespace Ixtelin.GameScannerCommon
{
    public interface IGameManagerServiceHubClient
    {
        #region Event Callbacks

        Task OnChildStartedEvent(ChildStartedEventArgs args);
        Task OnGameFoundEvent(GameSignatureEventArgs args);
        Task OnGameScanFinishedEvent(PartialGameSignatureList partialList, bool isScannedFinished);
        Task OnGameSettingsListUpdatedEvent(GameSettingsListWithUserIdEventArgs args);
        /// <summary>
        /// Start comes plain or with a process id, and stop also has a duration variant, so a
        /// handler picks the one that carries the data it needs.
        /// </summary>
        Task OnGameStartedEvent(GameSignatureEventArgs args);
        Task OnGameStartedWithPidEvent(GameSignatureWithPidEventArgs args);
        Task OnGameStoppedEvent(GameSignatureEventArgs args);
        Task OnGameStoppedWithPidEvent(GameSignatureWithPidEventArgs args);
        Task OnGameStoppedWithDurationEvent(GameSignatureWithDurationEventArgs args);
        Task OnLeagueOfLegendsLauncherStartedEvent(GameSignatureWithPathEventArgs args);
        Task OnLeagueOfLegendsLauncherStoppedEvent(GameSignatureWithPathEventArgs args);
        Task OnLeagueOfLegendsStartedEvent(GameSignatureWithPidEventArgs args);
        Task OnLeagueOfLegendsStoppedEvent(GameSignatureWithPidEventArgs args);
        Task OnLocalGameListXmlUpdatedEvent(PartialGameSignatureList partialList);
        Task OnLocalGameSignatureUpdatedEvent(GameSignatureUpdatedEventArgs args);
        Task OnMasterGameListXmlUpdateEvent(GameListPathEventArgs args);
        Task OnNotifyMglDownloadStatusEvent(EgidDownloadStatus status, string errorMessage);
        Task OnProcessStartedEvent(ProcessInfoEventArgs args);
        Task OnProcessStoppedEvent(ProcessInfoEventArgs args);
        Task OnServiceSettingsUpdatedEvent(ServiceSettingsUpdatedEventArgs args);
        /// <summary>
        /// Unlike the local list update, this one also names the user whose list changed.
        /// </summary>
        Task OnUserGameListXmlUpdatedEvent(PartialGameSignatureList partialList, string userId);
        Task OnUserGameSignatureUpdatedEvent(GameSignatureUpdatedEventArgs args);
        Task OnScanningStartedEvent(GameScanningEventArgs args);
        Task OnScanningFinishedEvent(GameScanningEventArgs args);

        #endregion Event Callbacks
    }
}
