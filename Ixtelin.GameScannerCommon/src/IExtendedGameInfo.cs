using System;
using System.Collections.Generic;
using System.ComponentModel;

namespace Ixtelin.GameScannerCommon
{
    /// <summary>
    /// Defines the <see cref="IExtendedGameInfo" />
    /// </summary>
    public interface IExtendedGameInfo : INotifyPropertyChanged
    {
        /// <summary>
        /// Gets or sets the AlternativeExe.
        /// </summary>
        string AlternativeExe { get; set; }

        /// <summary>
        /// Gets or sets the Assignee.
        /// </summary>
        int Assignee { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether BuiltinVoip.
        /// </summary>
        bool BuiltinVoip { get; set; }

        /// <summary>
        /// Gets or sets the CoverArt.
        /// </summary>
        string CoverArt { get; set; }

        /// <summary>
        /// Gets or sets the CoverArtComms.
        /// </summary>
        string CoverArtComms { get; set; }

        /// <summary>
        /// Gets or sets the CoverArtCommsId.
        /// </summary>
        int CoverArtCommsId { get; set; }

        /// <summary>
        /// Gets or sets the CoverArtFilename.
        /// </summary>
        string CoverArtFilename { get; set; }

        /// <summary>
        /// Gets or sets the CoverArtId.
        /// </summary>
        int CoverArtId { get; set; }

        /// <summary>
        /// Gets or sets the CoverArtMaxine.
        /// </summary>
        string CoverArtMaxine { get; set; }

        /// <summary>
        /// Gets or sets the CoverArtMaxineId.
        /// </summary>
        int CoverArtMaxineId { get; set; }

        /// <summary>
        /// Gets or sets the DefaultExe.
        /// </summary>
        string DefaultExe { get; set; }

        /// <summary>
        /// Gets or sets the DefaultExe32.
        /// </summary>
        string DefaultExe32 { get; set; }

        /// <summary>
        /// Gets or sets the DefaultExe64.
        /// </summary>
        string DefaultExe64 { get; set; }

        /// <summary>
        /// Gets or sets the DefaultFolder.
        /// </summary>
        string DefaultFolder { get; set; }

        /// <summary>
        /// Gets or sets the DefaultFolder32.
        /// </summary>
        string DefaultFolder32 { get; set; }

        /// <summary>
        /// Gets or sets the DefaultFolderExe.
        /// </summary>
        string DefaultFolderExe { get; set; }

        /// <summary>
        /// Gets or sets the DefaultFolderExe32.
        /// </summary>
        string DefaultFolderExe32 { get; set; }

        /// <summary>
        /// Gets or sets the DetectingMethod.
        /// </summary>
        GameSignature.DetectMethod DetectingMethod { get; set; }

        /// <summary>
        /// Gets or sets the DisplayIconPath.
        /// </summary>
        string DisplayIconPath { get; set; }

        /// <summary>
        /// Gets or sets the DisplayName.
        /// </summary>
        string DisplayName { get; set; }

        /// <summary>
        /// Gets or sets the EntryGUID.
        /// </summary>
        Guid EntryGUID { get; set; }

        /// <summary>
        /// Gets or sets the GameGUID.
        /// </summary>
        Guid GameGUID { get; set; }

        /// <summary>
        /// Gets or sets the GameID.
        /// </summary>
        string GameID { get; set; }

        /// <summary>
        /// Gets or sets the GameInfo.
        /// </summary>
        string GameInfo { get; set; }

        /// <summary>
        /// Gets or sets the GameInfoRIG.
        /// </summary>
        string GameInfoRIG { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether GamepadSupport.
        /// </summary>
        bool GamepadSupport { get; set; }

        /// <summary>
        /// Gets or sets the GameRenders.
        /// </summary>
        string GameRenders { get; set; }

        /// <summary>
        /// Gets or sets the GameSummary.
        /// </summary>
        string GameSummary { get; set; }

        /// <summary>
        /// Gets or sets the GameTitle.
        /// </summary>
        string GameTitle { get; set; }

        /// <summary>
        /// Gets or sets the Genre.
        /// </summary>
        List<Genres> Genre { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether IncludeInMgl.
        /// </summary>
        bool IncludeInMgl { get; set; }

        /// <summary>
        /// Gets or sets the Interface6Gameplay.
        /// </summary>
        string Interface6Gameplay { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether JoystickSupport.
        /// </summary>
        bool JoystickSupport { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether KeyboardSupport.
        /// </summary>
        bool KeyboardSupport { get; set; }

        /// <summary>
        /// Gets or sets the LastInteractTime.
        /// </summary>
        DateTime LastInteractTime { get; set; }

        /// <summary>
        /// Gets or sets the LaunchExe.
        /// </summary>
        string LaunchExe { get; set; }

        /// <summary>
        /// Gets or sets the LaunchHelper.
        /// </summary>
        string LaunchHelper { get; set; }

        /// <summary>
        /// Gets or sets the LaunchHelperExcludables.
        /// </summary>
        string LaunchHelperExcludables { get; set; }

        /// <summary>
        /// Gets or sets the LaunchParams.
        /// </summary>
        string LaunchParams { get; set; }

        /// <summary>
        /// Gets or sets the LaunchUrl.
        /// </summary>
        string LaunchUrl { get; set; }

        /// <summary>
        /// Gets or sets the MachineID.
        /// </summary>
        string MachineID { get; set; }

        /// <summary>
        /// Gets or sets the Manufacturer.
        /// </summary>
        string Manufacturer { get; set; }

        /// <summary>
        /// Gets or sets the MinimumRequirementsCpu.
        /// </summary>
        string MinimumRequirementsCpu { get; set; }

        /// <summary>
        /// Gets or sets the MinimumRequirementsDiskSpace.
        /// </summary>
        int MinimumRequirementsDiskSpace { get; set; }

        /// <summary>
        /// Gets or sets the MinimumRequirementsOsSupport.
        /// </summary>
        string MinimumRequirementsOsSupport { get; set; }

        /// <summary>
        /// Gets or sets the MinimumRequirementsRam.
        /// </summary>
        int MinimumRequirementsRam { get; set; }

        /// <summary>
        /// Gets or sets the MinimumRequirementsSoundCard.
        /// </summary>
        string MinimumRequirementsSoundCard { get; set; }

        /// <summary>
        /// Gets or sets the MinimumRequirementsVideoCard.
        /// </summary>
        string MinimumRequirementsVideoCard { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether MouseSupport.
        /// </summary>
        bool MouseSupport { get; set; }

        /// <summary>
        /// Gets or sets the OverlayDefault.
        /// </summary>
        GameSignature.OverlayDefaultSetting OverlayDefault { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether OverlayEnabled.
        /// </summary>
        bool OverlayEnabled { get; set; }

        /// <summary>
        /// Gets or sets the OverlayTrackingOption.
        /// </summary>
        string OverlayTrackingOption01 { get; set; }

        /// <summary>
        /// Gets or sets the PlatForm.
        /// </summary>
        GameSignature.GamePlatform PlatForm { get; set; }

        /// <summary>
        /// Gets or sets the ProcessName.
        /// </summary>
        string ProcessName { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether IxtelinCommsSupported.
        /// </summary>
        bool IxtelinCommsSupported { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether IxtelinCoreSupported.
        /// </summary>
        bool IxtelinCoreSupported { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether IxtelinRigSupported.
        /// </summary>
        bool IxtelinRigSupported { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether IxtelinSurroundSupported.
        /// </summary>
        bool IxtelinSurroundSupported { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether IxtelinSynapseSupported.
        /// </summary>
        bool IxtelinSynapseSupported { get; set; }

        /// <summary>
        /// Gets or sets the RecommendedRequirementsCpu.
        /// </summary>
        string RecommendedRequirementsCpu { get; set; }

        /// <summary>
        /// Gets or sets the RecommendedRequirementsDiskSpace.
        /// </summary>
        int RecommendedRequirementsDiskSpace { get; set; }

        /// <summary>
        /// Gets or sets the RecommendedRequirementsOsSupport.
        /// </summary>
        string RecommendedRequirementsOsSupport { get; set; }

        /// <summary>
        /// Gets or sets the RecommendedRequirementsRam.
        /// </summary>
        int RecommendedRequirementsRam { get; set; }

        /// <summary>
        /// Gets or sets the RecommendedRequirementsSoundCard.
        /// </summary>
        string RecommendedRequirementsSoundCard { get; set; }

        /// <summary>
        /// Gets or sets the RecommendedRequirementsVideoCard.
        /// </summary>
        string RecommendedRequirementsVideoCard { get; set; }

        /// <summary>
        /// Gets or sets the RegistryKey.
        /// </summary>
        string RegistryKey { get; set; }

        /// <summary>
        /// Gets or sets the RegistryPathKeyName.
        /// </summary>
        string RegistryPathKeyName { get; set; }

        /// <summary>
        /// Gets or sets the RequestedForTestingLevel.
        /// </summary>
        string RequestedForTestingLevel { get; set; }

        /// <summary>
        /// Gets or sets the RunningExe.
        /// </summary>
        string RunningExe { get; set; }

        /// <summary>
        /// Gets or sets the SaveGameLocation.
        /// </summary>
        string SaveGameLocation { get; set; }

        /// <summary>
        /// Gets or sets the SettingsLocation.
        /// </summary>
        string SettingsLocation { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether SinglePlayerMultiplayer.
        /// </summary>
        SinglePlayerMultiplayer SinglePlayerMultiplayer { get; set; }

        /// <summary>
        /// Gets or sets the SourceEx.
        /// </summary>
        GameSignature.GameSourceEx SourceEx { get; set; }

        /// <summary>
        /// Gets or sets the StartTime.
        /// </summary>
        DateTime StartTime { get; set; }

        /// <summary>
        /// Gets or sets the SteamId.
        /// </summary>
        string SteamId { get; set; }

        /// <summary>
        /// Gets or sets the StopTime.
        /// </summary>
        DateTime StopTime { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether Support4K.
        /// </summary>
        bool Support4K { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether SurroundSoundSupport.
        /// </summary>
        bool SurroundSoundSupport { get; set; }

        /// <summary>
        /// Gets or sets the VrSupportType.
        /// </summary>
        SupportType VrSupportType { get; set; }

        /// <summary>
        /// Gets or sets the Version.
        /// </summary>
        string Version { get; set; }

        /// <summary>
        /// Gets the CoverArtThumbnail.
        /// </summary>
        /// <param name="width">The width.</param>
        /// <param name="height">The height.</param>
        /// <returns>The <see cref="string"/>.</returns>
        string GetCoverArtThumbnail(uint width, uint height);
    }
}
