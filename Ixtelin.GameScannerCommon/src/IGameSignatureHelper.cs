using System.Collections.Generic;

namespace Ixtelin.GameScannerCommon
{
    /// <summary>
    /// Provides functions for working with game signature lists.
    /// </summary>
    public interface IGameSignatureHelper
    {
        /// <summary>
        /// Analyses the game signature for a valid alternative/launch exe.
        /// </summary>
        bool AdjustLaunchHelper(ref string helper, string validPath, bool useFolder);

        /// <summary>
        /// Corrects the exe fields of the signature in place.
        /// </summary>
        void CorrectExe(GameSignature gameSignature);

        /// <summary>
        /// Determines if the given gameSignature and info match in id and/or process name and in the expected default location.
        /// </summary>
        bool ContainsAlternativeExe(GameSignature gameSignature, string path);

        /// <summary>
        /// Determines if the given entry matches the default exe.
        /// </summary>
        bool DoesExeMatchDefaultExes(GameSignature gameSignature, string exe);

        /// <summary>
        /// Determines if the given entry matches any of the currently running exe entries.
        /// </summary>
        bool DoesExeMatchOtherDefaultExes(GameSignature gameSignature, string exePath);

        /// <summary>
        /// Determines if the given entry matches the registry exe.
        /// </summary>
        bool DoesExeMatchRegistryExe(GameSignature gameSignature, string exe, string systemId);

        /// <summary>
        /// Fills the signature's default folder exe from the given file path, changing the
        /// signature in place.
        /// </summary>
        void ExtractDefaultFolderExe(GameSignature gameSignature, string filepath);

        /// <summary>
        /// Copies default folder exe data from the source signature into the other signature.
        /// </summary>
        void ExtractMultipleDefaultFolderExe(GameSignature sourceGameSignature, GameSignature otherGameSignature);

        /// <summary>
        /// Returns the master list entry whose launch helper matches the given signature.
        /// </summary>
        GameSignature FindLaunchHelperMatch(GameSignature signature, List<GameSignature> mgl);

        /// <summary>
        /// FixLaunchExe and FixLaunchHelpers both change the signature in place.
        /// </summary>
        void FixLaunchExe(GameSignature gameSignature);

        void FixLaunchHelpers(GameSignature gameSignature);

        /// <summary>
        /// Creates an adjusted variable path by fluctuating root and defaultFolderExe according to default drive letter and available path.
        /// </summary>
        string GetAdjustedDefaultFolderAndDefaultExe(GameSignature gameSignature, string root = "");

        /// <summary>
        /// Creates an adjusted variable path by fluctuating root and defaultFolderExe according to default drive letter and available path.
        /// </summary>
        string GetAdjustedDefaultFolderAndDefaultExe32(GameSignature gameSignature, string root = "");

        /// <summary>
        /// Creates an adjusted variable path by fluctuating root and defaultFolderExe according to default drive letter and available path.
        /// </summary>
        string GetAdjustedDefaultFolderAndDefaultExe64(GameSignature gameSignature, string root = "");

        /// <summary>
        /// Creates an adjusted variable path by fluctuating root and defaultFolderExe according to default drive letter and available path.
        /// </summary>
        string GetAdjustedDefaultFolderExe(GameSignature gameSignature, string root = "");

        /// <summary>
        /// Joins root, folder and exe into one path that is adjusted to the paths actually
        /// available.
        /// </summary>
        string GetAdjustedVariablePath(string root, string folder, string exe);

        /// <summary>
        /// Same as above with folder and exe already joined; fixIntersectingParts controls how
        /// overlap between root and path is handled.
        /// </summary>
        string GetAdjustedVariablePath(string root, string folderAndExe, bool fixIntersectingParts = false);

        /// <summary>
        /// Lists every exe file name the signature can be detected by.
        /// </summary>
        List<string> GetAllPossibleFilenames(GameSignature gameSignature);

        /// <summary>
        /// Splits an exe path into its components, as used by GetPossibleDefaultFolderExePaths.
        /// </summary>
        string[] GetComponents(string exe);

        /// <summary>
        /// These three pick the default value without regard to 32 or 64 bit.
        /// </summary>
        string GetDefaultExeArchIndependent(GameSignature gameSignature);

        string GetDefaultFolderArchIndependent(GameSignature gameSignature);

        string GetDefaultFolderExeArchIndependent(GameSignature gameSignature);

        /// <summary>
        /// Returns the launch helpers that apply to this signature.
        /// </summary>
        List<string> GetIncludedLaunchHelpers(GameSignature gameSignature);

        /// <summary>
        /// Returns the alternative exe of the signature that matches the given exe.
        /// </summary>
        string GetMatchingAlternativeExe(GameSignature gameSignature, string exe);

        /// <summary>
        /// Expands default folder exe paths against one drive, possibly giving more than one.
        /// </summary>
        IEnumerable<string> GetMultipleExpandedDefaultFolderExe(GameSignature gameSignature, string drive);

        /// <summary>
        /// Lists candidate default folder exe paths built from a base path and its components.
        /// </summary>
        IEnumerable<string> GetPossibleDefaultFolderExePaths(string expandPath, string[] components);

        /// <summary>
        /// The comparisons below take a source signature and an other signature; order matters
        /// because they are not symmetric by contract.
        /// </summary>
        bool IsDefaultExesMatching(GameSignature sourceGameSignature, GameSignature otherSignature);

        bool IsLaunchExeMatchingOtherDefaultAndRunningExes(GameSignature sourceGameSignature, GameSignature otherSignature);

        /// <summary>
        /// Compare launch exe to default exes as well as other game signature running exe.
        /// For case when Overlay/FW need to, for example, match an alt exe with running exe.
        /// </summary>
        bool IsLaunchExeMatchingOtherLaunchHelper(GameSignature sourceGameSignature, GameSignature otherSignature);

        /// <summary>
        /// Exact-match form of IsLaunchExeMatchingOtherLaunchHelper.
        /// </summary>
        bool IsLaunchExeMatchingOtherLaunchHelperExact(GameSignature sourceGameSignature, GameSignature otherSignature);

        /// <summary>
        /// Matches two signatures by launch exe or by launch url.
        /// </summary>
        bool IsLaunchExeOrUrlMatching(GameSignature sourceGameSignature, GameSignature otherSignature);

        /// <summary>
        /// Tells whether a signature and a game info describe the same game.
        /// </summary>
        bool IsMatch(GameSignature gameSignature, GameInfo info);

        /// <summary>
        /// Tells whether a file name is one that overlay tracking watches for this signature.
        /// </summary>
        bool MatchesOverlayTracking(GameSignature gameSignature, string filename);
    }
}
