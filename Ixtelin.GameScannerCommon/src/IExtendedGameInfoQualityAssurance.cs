/*
 * Quality assurance view of a game entry as flat properties: executable and folder paths,
 * detection method, launch and overlay settings, Ixtelin feature support flags, registry location,
 * session times and identifiers, on top of IExtendedGameInfoCommon. Several members share name and
 * type with the marketing, product development and MGL flag views (DisplayName, PlatForm,
 * SourceEx, SourceExSerialize, GameRenders, IncludeInMgl). A class that implements several of
 * these views can therefore back each shared member with one public property.
 */
using System;
using System.ComponentModel;

namespace Ixtelin.GameScannerCommon
{
    public interface IExtendedGameInfoQualityAssurance : IExtendedGameInfoCommon, INotifyPropertyChanged
    {
        string AlternativeExe { get; set; }
        string DefaultExe { get; set; }
        /// <summary>
        /// Exe paths have plain, 32-bit and 64-bit forms, but folders and folder-plus-exe paths
        /// have only plain and 32-bit forms.
        /// </summary>
        string DefaultExe32 { get; set; }
        string DefaultExe64 { get; set; }
        string DefaultFolder { get; set; }
        string DefaultFolder32 { get; set; }
        string DefaultFolderExe { get; set; }
        string DefaultFolderExe32 { get; set; }
        GameSignature.DetectMethod DetectingMethod { get; set; }
        string DisplayIconPath { get; set; }
        string DisplayName { get; set; }
        Guid GameGUID { get; set; }
        string GameID { get; set; }
        string GameInfo { get; set; }
        string GameInfoRIG { get; set; }
        string GameRenders { get; set; }
        bool IncludeInMgl { get; set; }
        DateTime LastInteractTime { get; set; }
        string LaunchExe { get; set; }
        string LaunchHelper { get; set; }
        string LaunchHelperExcludables { get; set; }
        string LaunchParams { get; set; }
        string LaunchUrl { get; set; }
        string MachineID { get; set; }
        string Manufacturer { get; set; }
        GameSignature.OverlayDefaultSetting OverlayDefault { get; set; }
        bool OverlayEnabled { get; set; }
        string OverlayTrackingOption01 { get; set; }
        GameSignature.GamePlatform PlatForm { get; set; }
        string ProcessName { get; set; }
        bool IxtelinCommsSupported { get; set; }
        bool IxtelinCoreSupported { get; set; }
        bool IxtelinRigSupported { get; set; }
        bool IxtelinSurroundSupported { get; set; }
        bool IxtelinSynapseSupported { get; set; }
        string RegistryKey { get; set; }
        string RegistryPathKeyName { get; set; }
        string RunningExe { get; set; }
        GameSignature.GameSourceEx SourceEx { get; set; }
        string SourceExSerialize { get; set; }
        /// <summary>
        /// DateTime is a value type, so an unset time reads as DateTime.MinValue and never as null.
        /// </summary>
        DateTime StartTime { get; set; }
        DateTime StopTime { get; set; }

        string Version { get; set; }
    }
}
