/*
 * Marketing view of a game entry: VR support, source and platform, genres, display name and
 * summary, minimum and recommended system requirements, and cover art ids, added to the members of
 * IExtendedGameInfoCommon. Extending INotifyPropertyChanged gives it the PropertyChanged event for
 * bound views.
 */
using System.Collections.Generic;
using System.ComponentModel;

namespace Ixtelin.GameScannerCommon
{
    public interface IExtendedGameInfoMarketing : IExtendedGameInfoCommon, INotifyPropertyChanged
    {
        SupportType VrSupportType { get; set; }
        GameSignature.GameSourceEx SourceEx { get; set; }
        string SourceExSerialize { get; set; }
        string SteamId { get; set; }
        GameSignature.GamePlatform PlatForm { get; set; }

        List<Genres> Genre { get; set; }
        string DisplayName { get; set; }
        string GameSummary { get; set; }
        
        /// <summary>
        /// The minimum and recommended groups match field for field; RAM and disk space are
        /// integers and the rest are free text.
        /// </summary>
        string MinimumRequirementsOsSupport { get; set; }
        string MinimumRequirementsCpu { get; set; }
        int MinimumRequirementsRam { get; set; }
        string MinimumRequirementsVideoCard { get; set; }
        string MinimumRequirementsSoundCard { get; set; }
        int MinimumRequirementsDiskSpace { get; set; }
        string RecommendedRequirementsOsSupport { get; set; }
        string RecommendedRequirementsCpu { get; set; }
        int RecommendedRequirementsRam { get; set; }
        string RecommendedRequirementsVideoCard { get; set; }
        string RecommendedRequirementsSoundCard { get; set; }
        int RecommendedRequirementsDiskSpace { get; set; }
        int CoverArtMaxineId { get; set; }
        int CoverArtCommsId { get; set; }
        int CoverArtId { get; set; }
    }
}
