/*
 * Declares a process manager that reports game starts and stops in three forms: a bare signature,
 * a signature with a pid, and a stop with its duration. It also has a separate set of launcher and
 * game events for League of Legends. The manager reaches game data through a settable
 * IGameListAndSettingsManager reference. Its lifecycle pairs are Initialize with Unregister and
 * Pause with Unpause.
 */
using System;
using Ixtelin.GameScannerCommon;

namespace Ixtelin.GameManagerServiceLib
{
    public interface IGameProcessManager
    {
        public event EventHandler<ChildStartedEventArgs>  ChildStartedEvent;
        public event EventHandler<GameSignatureEventArgs> GameStartedEvent;
        public event EventHandler<GameSignatureWithPidEventArgs> GameStartedWithPidEvent;
        public event EventHandler<GameSignatureEventArgs> GameStoppedEvent;
        public event EventHandler<GameSignatureWithPidEventArgs> GameStoppedWithPidEvent;
        public event EventHandler<GameSignatureWithDurationEventArgs> GameStoppedWithDurationEvent;

        public event EventHandler<GameSignatureWithPathEventArgs> LeagueOfLegendsLauncherStartedEvent;
        public event EventHandler<GameSignatureWithPathEventArgs> LeagueOfLegendsLauncherStoppedEvent;
        public event EventHandler<GameSignatureWithPidEventArgs> LeagueOfLegendsStartedEvent;
        public event EventHandler<GameSignatureWithPidEventArgs> LeagueOfLegendsStoppedEvent;

    /// <summary>
    /// Settable, so the list and settings manager can be attached after the process manager exists.
    /// </summary>
    public IGameListAndSettingsManager GameListAndSettingsManager { get; set; }

        void Initialize();

        void Pause();

        /// <summary>
        /// Returns a Boolean outcome instead of the GameScannerErrorCode used by the list manager.
        /// </summary>
        Boolean RefreshGameList();

        void Unpause();

        void Unregister();
    }
}
