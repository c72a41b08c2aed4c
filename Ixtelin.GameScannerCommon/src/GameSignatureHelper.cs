/*
 * Matches, repairs and expands the executable paths stored on GameSignature objects, checking them
 * against the local file system and against other signatures. Path fields hold '|'-separated
 * lists, split by GetComponents, and may contain %variables% and a wildcard folder segment such as
 * \Foo*\. GetAdjustedVariablePath turns these into concrete paths under a given drive root, taking
 * the newest file when a wildcard finds several. The ArchIndependent getters choose between the
 * 32-bit and general fields by operating-system bitness, and most other methods read through them.
 * Launch helpers are resolved near the launch exe by ExtractFixedLaunchHelpers and
 * AdjustLaunchHelper; FixLaunchExe then grafts the default folder exes onto the launch exe's
 * folders to rebuild LaunchExe, and FindLaunchHelperMatch relies on both to pick the best matching
 * signature from a list. Failures usually end in an empty string, null or false instead of an
 * exception.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace Ixtelin.GameScannerCommon
{
    /// <summary>
    /// Holds no per-call state: the only fields are the two injected wrappers and a profile path
    /// read once, so each method works solely on its arguments, the environment and the file
    /// system.
    /// </summary>
    public class GameSignatureHelper : IGameSignatureHelper
    {
        /// <summary>
        /// Only its first character is read, as the drive letter under which GetPathInUserProfile
        /// looks for the Users folder; it is computed once per process.
        /// </summary>
        private static string defaultUserProfile = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);

        /// <summary>
        /// Existence checks and directory and file listings go through this wrapper;
        /// File.GetCreationTimeUtc in GetAdjustedVariablePath is the one direct file-system call.
        /// </summary>
        private readonly IPathWrapper pathWrapper;
        private readonly IRegistryWrapper registryWrapper;

        private enum BinaryType : uint
        {
            SCS_32BIT_BINARY = 0,
            SCS_DOS_BINARY = 1,
            SCS_WOW_BINARY = 2,
            SCS_PIF_BINARY = 3,
            SCS_POSIX_BINARY = 4,
            SCS_OS216_BINARY = 5,
            SCS_64BIT_BINARY = 6
        }

        public GameSignatureHelper(IPathWrapper pathWrapper, IRegistryWrapper registryWrapper)
        {
            this.pathWrapper = pathWrapper;
            this.registryWrapper = registryWrapper;
        }

        /// <summary>
        /// Tries to relocate a launch helper path so that it sits next to validPath, and reports
        /// whether an existing file was found; on true, helper holds that file. helper is a ref
        /// argument and is already rewritten by the Program Files step when both paths contain a
        /// Program Files folder, even if the method later returns false, so a caller that reuses
        /// the variable sees the rebased string.
        /// </summary>
        public bool AdjustLaunchHelper(ref string helper, string validPath, bool useFolder)
        {
            if (string.IsNullOrEmpty(helper) || string.IsNullOrEmpty(validPath))
            {
                return false;
            }

            // Step one rebases across Program Files folders. The (x86) name is searched first
            // because "Program Files" is a prefix of it; 19 and 13 are the lengths of the two
            // names, so the index ends just after the name. Example: validPath "D:\Program Files
            // (x86)\Foo\foo.exe" gives 3+19=22 and the prefix "D:\Program Files (x86)".
            var programFilesIndex = validPath.IndexOf(@"Program Files (x86)");
            if (programFilesIndex != -1)
            {
                programFilesIndex += 19;
            }
            else
            {
                programFilesIndex = validPath.IndexOf(@"Program Files");
                if (programFilesIndex != -1)
                {
                    programFilesIndex += 13;
                }
            }

            if (programFilesIndex != -1)
            {
                var programFilesValidPath = validPath.Substring(0, programFilesIndex);
                var helperIndex = helper.IndexOf(@"Program Files (x86)");
                if (helperIndex != -1)
                {
                    helperIndex += 19;
                }
                else
                {
                    helperIndex = helper.IndexOf(@"Program Files");
                    if (helperIndex != -1)
                    {
                        helperIndex += 13;
                    }
                }

                if (helperIndex != -1)
                {
                    // Helper "C:\Program Files\Bar\bar.exe" matches the shorter name at 3+13=16,
                    // keeps "\Bar\bar.exe" and becomes "D:\Program Files (x86)\Bar\bar.exe"; the
                    // assignment stays even when that file does not exist.
                    var helperEnd = helper.Substring(helperIndex);
                    helper = programFilesValidPath + helperEnd;
                    if (this.pathWrapper.FileExists(helper))
                    {
                        return true;
                    }
                }
            }

            // Step two probes by name; any exception here, from Path calls or Substring bounds,
            // falls through to the final false.
            try
            {
                var helperComponent = Path.GetFileName(helper);
                string helperFolder;
                string newHelperFolder = null;
                if (useFolder)
                {
                    // With useFolder the probe name keeps the helper's parent folder, e.g.
                    // "Bar\bar.exe"; without it, only "bar.exe" is probed.
                    helperFolder = Path.GetFileName(Path.GetDirectoryName(helper)) + @"\" + helperComponent;
                    try
                    {
                        var helperSplit = helper.Split('\\');
                        // Intersect keeps validPath's order, so intersect[0] is the first segment
                        // of validPath, drive included, that also occurs in helper, compared
                        // ignoring case.
                        var intersect = validPath.Split('\\').Intersect(helperSplit, StringComparer.CurrentCultureIgnoreCase).ToList();
                        if (intersect.Count > 0)
                        {
                            var helperStartIndex = helper.IndexOf(intersect[0], StringComparison.CurrentCultureIgnoreCase);
                            if (helperStartIndex != -1)
                            {
                                // newHelperFolder is helper's tail after that shared segment and
                                // its backslash. Example: helper "C:\Games\Bar\bin\bar.exe" and
                                // validPath "D:\Games\Foo\foo.exe" share "Games", found at 3;
                                // start 3+5+1=9, length 24-3-1-5=15, giving "Bar\bin\bar.exe".
                                newHelperFolder = helper.Substring(helperStartIndex + intersect[0].Length + 1, helper.Length - helperStartIndex - 1 - intersect[0].Length);
                            }
                        }
                    }
                    catch (Exception)
                    {
                        newHelperFolder = null;
                    }
                }
                else
                {
                    helperFolder = helperComponent;
                }

                if (!string.IsNullOrEmpty(helperFolder))
                {
                    // A validPath without any backslash can't be walked, so the method gives up
                    // with false.
                    var helperIndex = validPath.IndexOf(@"\");
                    if (helperIndex == -1)
                    {
                        return false;
                    }

                    var newHelperBase = validPath.Substring(0, helperIndex + 1);
                    var newHelperParts = validPath.Substring(helperIndex + 1).Split('\\');
                    var combinedPath = newHelperBase;
                    // Walks down validPath one folder at a time and tests helperFolder under each
                    // level. For "D:\Games\Foo\foo.exe" and "Bar\bar.exe" it tests
                    // "D:\Bar\bar.exe", "D:\Games\Bar\bar.exe" and "D:\Games\Foo\Bar\bar.exe"; the
                    // last part is appended after the last test, so nothing under the full
                    // validPath is tried.
                    foreach (var newHelperPart in newHelperParts)
                    {
                        var testHelper = Path.Combine(combinedPath, helperFolder);
                        if (this.pathWrapper.FileExists(testHelper))
                        {
                            helper = testHelper;
                            return true;
                        }

                        combinedPath = Path.Combine(combinedPath, newHelperPart);
                    }
                }

                // Second probe with the longer tail from the shared segment, skipped when that
                // tail is empty or equal to the first probe name; the walk is the same as above.
                if (!string.IsNullOrEmpty(newHelperFolder) && newHelperFolder != helperFolder)
                {
                    var helperIndex = validPath.IndexOf(@"\");
                    if (helperIndex == -1)
                    {
                        return false;
                    }

                    var newHelperBase = validPath.Substring(0, helperIndex + 1);
                    var newHelperParts = validPath.Substring(helperIndex + 1).Split('\\');
                    var combinedPath = newHelperBase;
                    foreach (var newHelperPart in newHelperParts)
                    {
                        var testHelper = Path.Combine(combinedPath, newHelperFolder);
                        if (this.pathWrapper.FileExists(testHelper))
                        {
                            helper = testHelper;
                            return true;
                        }

                        combinedPath = Path.Combine(combinedPath, newHelperPart);
                    }
                }
            }
            catch (Exception)
            {
            }

            return false;
        }

        /// <summary>
        /// True when path contains, ignoring case, path's own folder joined with any '|'-separated
        /// AlternativeExe name. Example: path "C:\G\a.exe" with AlternativeExe "b.exe|a.exe" builds
        /// "C:\G\B.EXE" and "C:\G\A.EXE", and the second is contained. A path with no folder part
        /// gives false.
        /// </summary>
        public bool ContainsAlternativeExe(GameSignature gameSignature, string path)
        {
            if (string.IsNullOrEmpty(gameSignature.AlternativeExe) || string.IsNullOrEmpty(path))
            {
                return false;
            }

            try
            {
                string pathToUpper;
                var folder = Path.GetDirectoryName(path);
                if (string.IsNullOrEmpty(folder))
                {
                    return false;
                }

                var exes = this.GetComponents(gameSignature.AlternativeExe);
                pathToUpper = path.ToUpper();
                return exes.Any(exe => pathToUpper.Contains(Path.Combine(folder, exe).ToUpper()));
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Replaces LaunchExe with the result of GetCorrectExe only when both are set, they differ
        /// ignoring case and the corrected file exists; otherwise the signature is left untouched.
        /// </summary>
        public void CorrectExe(GameSignature gameSignature)
        {
            var correctExe = this.GetCorrectExe(gameSignature);
            if (!string.IsNullOrEmpty(correctExe) && !string.IsNullOrEmpty(gameSignature.LaunchExe) && !gameSignature.LaunchExe.Equals(correctExe, StringComparison.CurrentCultureIgnoreCase)
                && pathWrapper.FileExists(correctExe))
            {
                gameSignature.LaunchExe = correctExe;
            }
        }

        /// <summary>
        /// Joins exe's own folder with each of DefaultExe, DefaultExe32 and DefaultExe64 and
        /// compares the result to exe, so a relative default name matches only when it is a bare
        /// file name equal to exe's, ignoring case. Example: exe "C:\G\game.exe" matches
        /// DefaultExe64 "GAME.exe" but not "bin\game.exe".
        /// </summary>
        public bool DoesExeMatchDefaultExes(GameSignature gameSignature, string exe)
        {
            if (string.IsNullOrEmpty(exe))
            {
                return false;
            }

            string exeFolder;
            try
            {
                exeFolder = Path.GetDirectoryName(exe);
            }
            catch (Exception)
            {
                return false;
            }

            var defaultExeMatch = !string.IsNullOrEmpty(gameSignature.DefaultExe) && !string.IsNullOrEmpty(exeFolder) &&
                                  Path.Combine(exeFolder, gameSignature.DefaultExe).Equals(exe, StringComparison.CurrentCultureIgnoreCase);
            var defaultExe32Match = !string.IsNullOrEmpty(gameSignature.DefaultExe32) && !string.IsNullOrEmpty(exeFolder) &&
                                    Path.Combine(exeFolder, gameSignature.DefaultExe32).Equals(exe, StringComparison.CurrentCultureIgnoreCase);
            var defaultExe64Match = !string.IsNullOrEmpty(gameSignature.DefaultExe64) && !string.IsNullOrEmpty(exeFolder) &&
                                    Path.Combine(exeFolder, gameSignature.DefaultExe64).Equals(exe, StringComparison.CurrentCultureIgnoreCase);

            return defaultExeMatch || defaultExe32Match || defaultExe64Match;
        }

        /// <summary>
        /// Checks exePath against the architecture-selected DefaultFolderExe list and the
        /// RunningExe list with DoesPathContainComponents; a match in either list is enough.
        /// </summary>
        public bool DoesExeMatchOtherDefaultExes(GameSignature gameSignature, string exePath)
        {
            if (string.IsNullOrEmpty(exePath))
            {
                return false;
            }

            var defaultExeMatch = false;
            var runningExeMatch = false;

            if (!string.IsNullOrEmpty(this.GetDefaultFolderExeArchIndependent(gameSignature)))
            {
                var exePaths = this.GetComponents(this.GetDefaultFolderExeArchIndependent(gameSignature));
                defaultExeMatch = this.DoesPathContainComponents(exePath, exePaths);
            }

            if (!string.IsNullOrEmpty(gameSignature.RunningExe))
            {
                var exePaths = this.GetComponents(gameSignature.RunningExe);
                runningExeMatch = this.DoesPathContainComponents(exePath, exePaths);
            }

            return defaultExeMatch || runningExeMatch;
        }

        public bool DoesExeMatchRegistryExe(GameSignature gameSignature, string exe, string systemId)
        {
            var result = false;
            string fileName;
            try
            {
                // A path with characters Path rejects leaves fileName null, which skips the whole
                // comparison and returns false.
                fileName = Path.GetFileName(exe);
            }
            catch (Exception)
            {
                fileName = null;
            }

            if (!string.IsNullOrEmpty(gameSignature.RegistryKey) && !string.IsNullOrEmpty(gameSignature.RegistryPathKeyName) &&
                !string.IsNullOrEmpty(fileName))
            {
                string expandedPath = null;
                string registryPath = null;

                var key = gameSignature.RegistryKey;
                // A HKEY_CURRENT_USER key is rewritten into that user's hive under HKEY_USERS,
                // with systemId inserted as the hive name, only when systemId is given.
                if (key.Contains("HKEY_CURRENT_USER") && !string.IsNullOrEmpty(systemId))
                {
                    key = key.Replace("HKEY_CURRENT_USER", @"HKEY_USERS\" + systemId);
                }

                if (!string.IsNullOrEmpty(registryPath))
                {
                    if (pathWrapper.FileExists(registryPath))
                    {
                        expandedPath = registryPath;
                    }
                    else if (pathWrapper.DirectoryExists(registryPath))
                    {
                        expandedPath = Path.Combine(registryPath, fileName);
                    }
                }

                result = !string.IsNullOrEmpty(expandedPath) && exe.Equals(expandedPath, StringComparison.CurrentCultureIgnoreCase);
            }

            return result;
        }

        /// <summary>
        /// Splits a full exe path into the signature's drive-less DefaultFolderExe, its
        /// DefaultFolder and the bare DefaultExe. Example: "C:\Games\Foo\foo.exe" has the
        /// 3-character root "C:\" and yields "\Games\Foo\foo.exe", "\Games\Foo" and "foo.exe". On a
        /// 32-bit OS the 32 fields receive the same values. An empty filepath changes nothing.
        /// </summary>
        public void ExtractDefaultFolderExe(GameSignature gameSignature, string filepath)
        {
            if (!string.IsNullOrEmpty(filepath))
            {
                string pathRoot;
                try
                {
                    pathRoot = Path.GetPathRoot(filepath);
                }
                catch (Exception)
                {
                    pathRoot = string.Empty;
                }

                // A path with no root, or one that is only a root, is stored unchanged as the
                // folder exe.
                if (!string.IsNullOrEmpty(pathRoot) && pathRoot.Length < filepath.Length)
                {
                    gameSignature.DefaultFolderExe = @"\" + filepath.Remove(0, pathRoot.Length);
                    if (!Environment.Is64BitOperatingSystem)
                    {
                        gameSignature.DefaultFolderExe32 = @"\" + filepath.Remove(0, pathRoot.Length);
                    }
                }
                else
                {
                    gameSignature.DefaultFolderExe = filepath;
                    if (!Environment.Is64BitOperatingSystem)
                    {
                        gameSignature.DefaultFolderExe32 = filepath;
                    }
                }

                try
                {
                    var dir = Path.GetDirectoryName(gameSignature.DefaultFolderExe);
                    if (!string.IsNullOrEmpty(dir))
                    {
                        gameSignature.DefaultFolder = dir;
                    }
                }
                catch (Exception)
                {
                }

                // DefaultFolder32 is derived from whatever DefaultFolderExe32 now holds, which on
                // a 64-bit OS is the value the signature already had.
                if (!string.IsNullOrEmpty(gameSignature.DefaultFolderExe32))
                {
                    try
                    {
                        var dir = Path.GetDirectoryName(gameSignature.DefaultFolderExe32);
                        if (!string.IsNullOrEmpty(dir))
                        {
                            gameSignature.DefaultFolder32 = dir;
                        }
                    }
                    catch (Exception)
                    {
                    }
                }

                try
                {
                    var fileName = Path.GetFileName(filepath);
                    if (!string.IsNullOrEmpty(fileName))
                    {
                        gameSignature.DefaultExe = fileName;
                    }
                }
                catch (Exception)
                {
                }
            }
        }

        /// <summary>
        /// When otherGameSignature lists more than one default folder exe, places the extra exe
        /// names next to source's own default exe as a '|'-separated list. Example: source
        /// "\G\Foo\foo.exe" and other "\X\foo.exe|\X\tool.exe": the entry containing "FOO.EXE" is
        /// skipped and "\G\Foo\tool.exe" appended, giving "\G\Foo\foo.exe|\G\Foo\tool.exe". With
        /// one or no entries in other, nothing changes.
        /// </summary>
        public void ExtractMultipleDefaultFolderExe(GameSignature sourceGameSignature, GameSignature otherGameSignature)
        {
            var exePaths = this.GetComponents(this.GetDefaultFolderExeArchIndependent(otherGameSignature));
            if (exePaths.Length > 1)
            {
                var exe = this.GetDefaultFolderExeArchIndependent(sourceGameSignature);
                if (!string.IsNullOrEmpty(exe))
                {
                    try
                    {
                        var filename = Path.GetFileName(exe);
                        var folder = Path.GetDirectoryName(exe);
                        foreach (var other in exePaths)
                        {
                            // The skip test is a case-insensitive substring check on the whole
                            // entry, so an entry such as "\X\myfoo.exe" is skipped as well.
                            if (!string.IsNullOrEmpty(other) && !other.ToUpper().Contains(filename.ToUpper()) && !string.IsNullOrEmpty(folder))
                            {
                                exe += "|";
                                exe += Path.Combine(folder, Path.GetFileName(other));
                            }
                        }
                    }
                    catch (Exception)
                    {
                        // On any exception the partly built list is dropped and the source's
                        // original value restored.
                        exe = this.GetDefaultFolderExeArchIndependent(sourceGameSignature);
                    }
                }
                else
                {
                    // Without a source value, the other signature's entries are copied over
                    // verbatim.
                    exe = string.Join("|", exePaths);
                }

                sourceGameSignature.DefaultFolderExe = exe;
                if (!Environment.Is64BitOperatingSystem)
                {
                    sourceGameSignature.DefaultFolderExe32 = exe;
                }
            }
        }

        /// <summary>
        /// Picks from mgl the signature that best explains signature's LaunchExe, or returns null.
        /// A candidate qualifies by equal launch exe or URL, by an expanded default exe equal to
        /// the launch exe, by default or running exes contained in the launch exe, or by listing
        /// the launch exe's file name as an alternative exe. Among those, the winner owns the
        /// default folder exe entry that is the longest case-insensitive suffix of LaunchExe; ties
        /// keep the earlier candidate because the length must strictly grow.
        /// </summary>
        public GameSignature FindLaunchHelperMatch(GameSignature signature, List<GameSignature> mgl)
        {
            string fileName;
            try
            {
                fileName = Path.GetFileName(signature.LaunchExe);
            }
            catch (Exception)
            {
                fileName = string.Empty;
            }

            // Without a file name in LaunchExe nothing can be matched, so null is returned before
            // mgl is scanned.
            if (string.IsNullOrEmpty(fileName))
            {
                return null;
            }

            // find exe with same file name and most matching folder
            GameSignature bestMatch = null;
            var max = 0;
            // In every test the candidate supplies the default, running or alternative exes and
            // signature supplies the launch exe, which is why the argument order differs between
            // the calls.
            var candidates = mgl.Where(s =>
                                           this.IsLaunchExeOrUrlMatching(s, signature) || this.IsDefaultExesMatching(s, signature)
                                           || this.IsLaunchExeMatchingOtherDefaultAndRunningExes(signature, s) ||
                                           this.GetMatchingAlternativeExe(s, fileName) != null).ToList();
            foreach (var candidate in candidates)
            {
                foreach (var defaultFolderExe in this.GetComponents(this.GetDefaultFolderExeArchIndependent(candidate)))
                {
                    // Example: LaunchExe "C:\Games\Foo\bin\foo.exe" with entries
                    // "\Foo\bin\foo.exe" (16 characters) and "\bin\foo.exe" (12) ends with the
                    // candidate owning the 16-character entry.
                    if (!string.IsNullOrEmpty(defaultFolderExe) && signature.LaunchExe.EndsWith(defaultFolderExe, StringComparison.CurrentCultureIgnoreCase) && defaultFolderExe.Length > max)
                    {
                        bestMatch = candidate;
                        max = defaultFolderExe.Length;
                    }
                    else if (!string.IsNullOrEmpty(candidate.DefaultFolderExe32) && signature.LaunchExe.EndsWith(candidate.DefaultFolderExe32, StringComparison.CurrentCultureIgnoreCase)
                        && candidate.DefaultFolderExe32.Length > max)
                    {
                        bestMatch = candidate;
                        max = candidate.DefaultFolderExe32.Length;
                    }
                }
            }

            // Fallback when no suffix matched: treat LaunchExe as a launch helper of a candidate,
            // let FixLaunchExe rebuild the real exe from that candidate's default folder exe on a
            // throwaway copy, and score the result the same way; the copy must resolve to an
            // existing file that differs from the helper.
            if (bestMatch == null)
            {
                foreach (var candidate in mgl.Where(s => this.IsLaunchExeMatchingOtherLaunchHelper(signature, s)).ToList())
                {
                    // Only the launch and default folder exe fields are copied, so FixLaunchExe
                    // works on the copy and signature itself is not modified here.
                    var sigCopy = new GameSignature
                    {
                        LaunchHelper = signature.LaunchExe, LaunchExe = signature.LaunchExe, DefaultFolderExe = candidate.DefaultFolderExe,
                        DefaultFolderExe32 = candidate.DefaultFolderExe32
                    };
                    this.FixLaunchExe(sigCopy);
                    if (!string.IsNullOrEmpty(sigCopy.LaunchExe) && this.pathWrapper.FileExists(sigCopy.LaunchExe) && !sigCopy.LaunchHelper.Equals(sigCopy.LaunchExe, StringComparison.CurrentCultureIgnoreCase))
                    {
                        var defaultFolderExe = this.GetDefaultFolderExeArchIndependent(candidate);

                        if (!string.IsNullOrEmpty(defaultFolderExe) && sigCopy.LaunchExe.EndsWith(defaultFolderExe, StringComparison.CurrentCultureIgnoreCase) && defaultFolderExe.Length > max)
                        {
                            bestMatch = candidate;
                            max = defaultFolderExe.Length;
                        }
                        else if (!string.IsNullOrEmpty(candidate.DefaultFolderExe32) && sigCopy.LaunchExe.EndsWith(candidate.DefaultFolderExe32, StringComparison.CurrentCultureIgnoreCase) &&
                                 candidate.DefaultFolderExe32.Length > max)
                        {
                            bestMatch = candidate;
                            max = candidate.DefaultFolderExe32.Length;
                        }
                    }
                }
            }

            return bestMatch;
        }

        /// <summary>
        /// Rebuilds LaunchExe when it points at one of the signature's own launch helpers, by
        /// grafting each default folder exe entry onto the launch exe's drive and folder chain and
        /// keeping the first result that exists. Example: LaunchExe
        /// "C:\Games\Launcher\Bin\launcher.exe" and entry "\Games\Foo\foo.exe" share "Games"; the
        /// chain [C, Games, Launcher, Bin] is cut back to [Games], merged with [Games, Foo,
        /// foo.exe] and resolved under "C:\" to "C:\Games\Foo\foo.exe". If nothing exists,
        /// LaunchExe is unchanged.
        /// </summary>
        public void FixLaunchExe(GameSignature gameSignature)
        {
            if (this.IsLaunchExeMatchingOtherLaunchHelper(gameSignature, gameSignature) && !string.IsNullOrEmpty(this.GetDefaultFolderExeArchIndependent(gameSignature)))
            {
                try
                {
                    // Splitting on ':' as well makes the drive letter the first element, e.g.
                    // "C:\Games\Bin" gives [C, Games, Bin].
                    var launchExeSplitted = Path.GetDirectoryName(gameSignature.LaunchExe).Split(new[] {Path.AltDirectorySeparatorChar, Path.DirectorySeparatorChar, Path.VolumeSeparatorChar},
                        StringSplitOptions.RemoveEmptyEntries);
                    var defaultFolderExes = new HashSet<string>(this.GetComponents(this.GetDefaultFolderExeArchIndependent(gameSignature)));
                    // On a 64-bit OS the 32-bit entry is tried too; the HashSet drops it when it
                    // exactly equals an entry already present.
                    if (Environment.Is64BitOperatingSystem && !string.IsNullOrEmpty(gameSignature.DefaultFolderExe32))
                    {
                        defaultFolderExes.Add(gameSignature.DefaultFolderExe32);
                    }

                    foreach (var candidate in defaultFolderExes)
                    {
                        try
                        {
                            var candidateParts = candidate.Split(new[] {Path.AltDirectorySeparatorChar, Path.DirectorySeparatorChar}, StringSplitOptions.RemoveEmptyEntries);
                            var intersect = launchExeSplitted.Intersect(candidateParts, StringComparer.CurrentCultureIgnoreCase).ToList();
                            // Union with a subset of itself just yields the launch chain without
                            // repeated names, ignoring case; its first element is then taken as
                            // the drive letter.
                            var union = launchExeSplitted.Union(intersect, StringComparer.CurrentCultureIgnoreCase).ToList();
                            var firstDrive = union[0] + @":\";
                            union.RemoveAt(0);
                            if (union.Count > 0 && intersect.Count > 0)
                            {
                                // Drops trailing folders until the chain ends at the last shared
                                // name; the shared names come from the launch chain itself, so
                                // their casing matches here.
                                while (union.Count > 0 && union.Last() != intersect.Last())
                                {
                                    union.Remove(union.Last());
                                }
                            }

                            // Union again removes names already in the chain, so the shared prefix
                            // appears once before the rest of the entry.
                            var fixedLaunchExe = Path.Combine(union.Union(candidateParts, StringComparer.CurrentCultureIgnoreCase).ToArray());
                            // The combined relative path is resolved under firstDrive, including
                            // any wildcard folder it contains.
                            var fixedLaunchExePath = this.GetAdjustedVariablePath(firstDrive, fixedLaunchExe);
                            if (!string.IsNullOrEmpty(fixedLaunchExePath) && this.pathWrapper.FileExists(fixedLaunchExePath))
                            {
                                gameSignature.LaunchExe = fixedLaunchExePath;
                                break;
                            }
                            
                            // A repeated folder name is collapsed by the Union steps, so this
                            // second pass instead looks for each position in the chain whose name
                            // equals the entry's first part, keeps the chain before it, appends
                            // the whole entry and tries each such position in turn.
                            if (union.GroupBy(g => g, StringComparer.CurrentCultureIgnoreCase).Any(g => g.Count() > 1)
                                || candidateParts.GroupBy(g => g, StringComparer.CurrentCultureIgnoreCase).Any(g => g.Count() > 1))
                            {
                                var leadingParts = new List<string>();
                                var found = false;
                                for (var i = 0; i < union.Count; i++)
                                {
                                    var underTest = union[i];
                                    if (underTest.Equals(candidateParts[0], StringComparison.CurrentCultureIgnoreCase))
                                    {
                                        var appendedPath = new List<string>(leadingParts);
                                        appendedPath.AddRange(candidateParts);
                                        fixedLaunchExe = Path.Combine(appendedPath.ToArray());
                                        fixedLaunchExePath = this.GetAdjustedVariablePath(firstDrive, fixedLaunchExe);
                                        if (!string.IsNullOrEmpty(fixedLaunchExePath) && this.pathWrapper.FileExists(fixedLaunchExePath))
                                        {
                                            gameSignature.LaunchExe = fixedLaunchExePath;
                                            found = true;
                                            break; // break out here
                                        }
                                    }
                                    else
                                    {
                                        leadingParts.Add(underTest);
                                    }
                                }

                                // A hit in the inner loop must also end the loop over entries, so
                                // the first resolved path is the one left in LaunchExe.
                                if (found)
                                {
                                    break; // break out here
                                }
                            }
                        }
                        catch (Exception)
                        {
                        }
                    }
                }
                catch (Exception)
                {
                }
            }
        }

        /// <summary>
        /// Replaces LaunchHelper and LaunchHelperExcludables with resolved, existing paths.
        /// LaunchHelper is resolved first because the check that LaunchExe is one of the helpers,
        /// and FixLaunchExe's own helper test, read the rewritten list; FixLaunchExe then swaps
        /// LaunchExe for a default folder exe. Either field can end up null or empty when no entry
        /// resolves.
        /// </summary>
        public void FixLaunchHelpers(GameSignature gameSignature)
        {
            if (!string.IsNullOrEmpty(gameSignature.LaunchHelper))
            {
                gameSignature.LaunchHelper = this.ExtractFixedLaunchHelpers(gameSignature, gameSignature.LaunchHelper);
                var launchHelper = this.GetComponents(gameSignature.LaunchHelper);
                if (launchHelper != null && launchHelper.Any(h => h.Equals(gameSignature.LaunchExe, StringComparison.CurrentCultureIgnoreCase)))
                {
                    this.FixLaunchExe(gameSignature);
                }

                // Excludables are resolved against LaunchExe as it stands after any fix above.
                gameSignature.LaunchHelperExcludables = this.ExtractFixedLaunchHelpers(gameSignature, gameSignature.LaunchHelperExcludables);
            }
        }

        public string GetAdjustedDefaultFolderAndDefaultExe(GameSignature gameSignature, string root = "")
        {
            // Builds the default exe path under root with variable expansion and wildcard search;
            // when that gives nothing (missing folder or exe, or no wildcard hit) it falls back to
            // a plain join of folder and exe without root, e.g. folder "\Games\Foo" and an empty
            // exe give "\Games\Foo".
            var result = this.GetAdjustedVariablePath(root, this.GetDefaultFolderArchIndependent(gameSignature), gameSignature.DefaultExe);
            if (string.IsNullOrEmpty(result))
            {
                try
                {
                    result = Path.Combine(this.GetDefaultFolderArchIndependent(gameSignature) ?? string.Empty, gameSignature.DefaultExe ?? string.Empty);
                }
                catch (Exception)
                {
                    result = this.GetDefaultFolderArchIndependent(gameSignature) ?? string.Empty;
                }
            }

            return result;
        }

        public string GetAdjustedDefaultFolderAndDefaultExe32(GameSignature gameSignature, string root = "")
        {
            // Prefers DefaultFolder32 and otherwise the architecture-selected folder; the fallback
            // below joins the architecture-selected folder with DefaultExe32.
            var folder = string.IsNullOrEmpty(gameSignature.DefaultFolder32) ? this.GetDefaultFolderArchIndependent(gameSignature) : gameSignature.DefaultFolder32;
            var result = this.GetAdjustedVariablePath(root, folder, gameSignature.DefaultExe32);
            if (string.IsNullOrEmpty(result))
            {
                try
                {
                    result = Path.Combine(this.GetDefaultFolderArchIndependent(gameSignature) ?? string.Empty, gameSignature.DefaultExe32 ?? string.Empty);
                }
                catch (Exception)
                {
                    result = this.GetDefaultFolderArchIndependent(gameSignature) ?? string.Empty;
                }
            }

            return result;
        }

        public string GetAdjustedDefaultFolderAndDefaultExe64(GameSignature gameSignature, string root = "")
        {
            // Uses DefaultFolder, or the architecture-selected folder when DefaultFolder is empty;
            // the fallback follows the same pattern as the other two variants.
            var folder = string.IsNullOrEmpty(gameSignature.DefaultFolder) ? this.GetDefaultFolderArchIndependent(gameSignature) : gameSignature.DefaultFolder;
            var result = this.GetAdjustedVariablePath(root, folder, gameSignature.DefaultExe64);
            if (string.IsNullOrEmpty(result))
            {
                try
                {
                    result = Path.Combine(this.GetDefaultFolderArchIndependent(gameSignature) ?? string.Empty, gameSignature.DefaultExe64 ?? string.Empty);
                }
                catch (Exception)
                {
                    result = this.GetDefaultFolderArchIndependent(gameSignature) ?? string.Empty;
                }
            }

            return result;
        }

        public string GetAdjustedDefaultFolderExe(GameSignature gameSignature, string root = "")
        {
            // Returns the architecture-selected DefaultFolderExe string as stored, with no
            // expansion or wildcard search.
            return this.GetDefaultFolderExeArchIndependent(gameSignature);
        }

        /// <summary>
        /// Turns a stored folder and exe name into a concrete path under root, or under C:\ when
        /// root is empty. Environment variables are expanded and a three-character drive root such
        /// as "C:\" is stripped, so root replaces the stored drive. Example: folder "\Games\Bin",
        /// exe "game.exe" and root "D:\" give "D:\Games\Bin\game.exe". Returns empty when folder or
        /// exe is empty or a step throws.
        /// </summary>
        public string GetAdjustedVariablePath(string root, string folder, string exe)
        {
            if (string.IsNullOrEmpty(folder) || string.IsNullOrEmpty(exe))
            {
                return string.Empty;
            }

            var expandedFolder = this.ExpandPath(folder);
            string drivePathRoot;
            try
            {
                drivePathRoot = Path.GetPathRoot(expandedFolder);
            }
            catch (Exception)
            {
                drivePathRoot = string.Empty;
            }

            if (Path.IsPathRooted(expandedFolder) && !string.IsNullOrEmpty(drivePathRoot) && drivePathRoot.Length == 3)
            {
                expandedFolder = expandedFolder.Remove(0, 3);
            }

            string filePath;
            // Matches one folder segment containing '*' between backslashes, such as "\Foo*\" in
            // "\Games\Foo*\Bin".
            var pattern = @"\\[^\\]*\*\\";
            var match = Regex.Match(expandedFolder, pattern);

            if (match.Success)
            {
                var matchWithoutSlashes = match.Value.Trim('\\');
                // Splitting around that segment gives the parts before and after it, e.g.
                // ["\Games", "Bin"], while the segment without slashes, "Foo*", becomes the
                // directory search pattern.
                var splittedPath = Regex.Split(expandedFolder, pattern);
                var foundFiles = new List<string>();
                if (splittedPath.Length > 0)
                {
                    try
                    {
                        // Lists the directories matching the pattern under root plus the leading
                        // part, e.g. "Foo*" inside "C:\Games".
                        var matches = this.pathWrapper.GetDirectories(Path.Combine(string.IsNullOrEmpty(root) ? @"C:\" : root, splittedPath[0].Trim('\\')), matchWithoutSlashes);
                        string fileToSearch;
                        if (splittedPath.Length > 1)
                        {
                            try
                            {
                                // The part after the wildcard is joined with exe, e.g.
                                // "Bin\game.exe", and used as the file pattern inside each matched
                                // directory.
                                fileToSearch = Path.Combine(splittedPath[1], exe);
                            }
                            catch (Exception)
                            {
                                fileToSearch = exe;
                            }
                        }
                        else
                        {
                            fileToSearch = exe;
                        }

                        fileToSearch = fileToSearch.TrimStart('\\');
                        if (matches != null)
                        {
                            foreach (var match1 in matches)
                            {
                                var files = this.pathWrapper.GetFiles(match1, fileToSearch);
                                foundFiles.AddRange(files);
                            }
                        }

                        // When several matched directories hold the file, the most recently
                        // created one wins; no hit yields null rather than an empty string.
                        filePath = foundFiles.Where(this.pathWrapper.FileExists).OrderByDescending(file => File.GetCreationTimeUtc(file)).FirstOrDefault();
                    }
                    catch (Exception)
                    {
                        filePath = string.Empty;
                    }
                }
                else
                {
                    filePath = string.Empty;
                }
            }
            else
            {
                try
                {
                    // Without a wildcard the result is a plain join; leading backslashes are
                    // trimmed because Path.Combine would otherwise treat "\Games" as rooted and
                    // drop root.
                    filePath = Path.Combine(string.IsNullOrEmpty(root) ? @"C:\" : root, expandedFolder.TrimStart('\\'), exe.TrimStart('\\'));
                }
                catch (Exception)
                {
                    filePath = string.Empty;
                }
            }

            return filePath;
        }

        /// <summary>
        /// Same wildcard resolution as the overload above, but for one string holding folder and
        /// exe together and without variable expansion or drive stripping; the result can
        /// optionally have repeated adjacent folder names collapsed.
        /// </summary>
        public string GetAdjustedVariablePath(string root, string folderAndExe, bool fixIntersectingParts = false)
        {
            if (string.IsNullOrEmpty(folderAndExe))
            {
                return string.Empty;
            }

            string filePath;
            var pattern = @"\\[^\\]*\*\\";
            var match = Regex.Match(folderAndExe, pattern);
            if (match.Success)
            {
                var matchWithoutSlashes = match.Value.Trim('\\');
                var splittedPath = Regex.Split(folderAndExe, pattern);
                var foundFiles = new List<string>();
                if (splittedPath.Length > 0)
                {
                    try
                    {
                        var matches = this.pathWrapper.GetDirectories(Path.Combine(string.IsNullOrEmpty(root) ? @"C:\" : root, splittedPath[0].Trim('\\')), matchWithoutSlashes);
                        if (splittedPath.Length > 1)
                        {
                            // Here the part after the wildcard already ends in the exe, e.g.
                            // "\Games\Foo*\bin\game.exe" searches "bin\game.exe" in every "Foo*"
                            // directory under "C:\Games".
                            var fileToSearch = splittedPath[1];
                            fileToSearch = fileToSearch.TrimStart('\\');
                            if (matches != null)
                            {
                                foreach (var match1 in matches)
                                {
                                    var files = this.pathWrapper.GetFiles(match1, fileToSearch);
                                    foundFiles.AddRange(files);
                                }
                            }

                            filePath = foundFiles.Where(this.pathWrapper.FileExists).OrderByDescending(file => File.GetCreationTimeUtc(file)).FirstOrDefault();
                        }
                        else
                        {
                            filePath = string.Empty;
                        }
                    }
                    catch (Exception)
                    {
                        filePath = string.Empty;
                    }
                }
                else
                {
                    filePath = string.Empty;
                }
            }
            else
            {
                try
                {
                    // Example: root "D:\" and "\Games\game.exe" give "D:\Games\game.exe".
                    filePath = Path.Combine(string.IsNullOrEmpty(root) ? @"C:\" : root, folderAndExe.TrimStart('\\'));
                }
                catch (Exception)
                {
                    filePath = string.Empty;
                }
            }

            filePath = filePath.CanonizePath();
            // Drops a segment equal, ignoring case, to the one before it: "C:\Games\Games\foo.exe"
            // splits into [C:, Games, Games, foo.exe] and is rebuilt as "C:\Games\foo.exe". The
            // first segment gets its backslash back so Path.Combine treats it as a drive root.
            if (fixIntersectingParts)
            {
                try
                {
                    var filePathSplitted = filePath.Split('\\');
                    var filePathCleaned = new List<string> {filePathSplitted[0] + @"\"};
                    for (var i = 0; i < filePathSplitted.Length - 1; i++)
                    {
                        if (!filePathSplitted[i].Equals(filePathSplitted[i + 1], StringComparison.CurrentCultureIgnoreCase))
                        {
                            filePathCleaned.Add(filePathSplitted[i + 1]);
                        }
                    }

                    filePath = Path.Combine(filePathCleaned.ToArray());
                }
                catch (Exception)
                {
                }
            }

            return filePath;
        }

        /// <summary>
        /// Gathers every exe name the signature mentions, without folder or extension: the three
        /// DefaultExe fields, each '|' entry of AlternativeExe, both DefaultFolderExe fields,
        /// LaunchHelper and RunningExe. Names are de-duplicated ignoring case, keeping the first
        /// spelling, so "Game.exe" and "\bin\game.exe" yield a single "Game".
        /// </summary>
        public List<string> GetAllPossibleFilenames(GameSignature gameSignature)
        {
            var extractables = new List<string>();
            try
            {
                if (!string.IsNullOrEmpty(gameSignature.DefaultExe))
                {
                    extractables.Add(Path.GetFileNameWithoutExtension(gameSignature.DefaultExe));
                }
            }
            catch (Exception)
            {
            }

            try
            {
                if (!string.IsNullOrEmpty(gameSignature.DefaultExe32))
                {
                    extractables.Add(Path.GetFileNameWithoutExtension(gameSignature.DefaultExe32));
                }
            }
            catch (Exception)
            {
            }

            try
            {
                if (!string.IsNullOrEmpty(gameSignature.DefaultExe64))
                {
                    extractables.Add(Path.GetFileNameWithoutExtension(gameSignature.DefaultExe64));
                }
            }
            catch (Exception)
            {
            }

            if (!string.IsNullOrEmpty(gameSignature.AlternativeExe))
            {
                foreach (var extractable in this.GetComponents(gameSignature.AlternativeExe))
                {
                    if (!string.IsNullOrEmpty(extractable))
                    {
                        try
                        {
                            var e = Path.GetFileNameWithoutExtension(extractable);
                            if (!string.IsNullOrEmpty(e))
                            {
                                extractables.Add(e);
                            }
                        }
                        catch (Exception)
                        {
                        }
                    }
                }

            }

            if (!string.IsNullOrEmpty(gameSignature.DefaultFolderExe))
            {
                foreach (var extractable in this.GetComponents(gameSignature.DefaultFolderExe))
                {
                    if (!string.IsNullOrEmpty(extractable))
                    {
                        try
                        {
                            var e = Path.GetFileNameWithoutExtension(extractable);
                            if (!string.IsNullOrEmpty(e))
                            {
                                extractables.Add(e);
                            }
                        }
                        catch (Exception)
                        {
                        }
                    }
                }
            }

            if (!string.IsNullOrEmpty(gameSignature.DefaultFolderExe32))
            {
                foreach (var extractable in this.GetComponents(gameSignature.DefaultFolderExe32))
                {
                    if (!string.IsNullOrEmpty(extractable))
                    {
                        try
                        {
                            var e = Path.GetFileNameWithoutExtension(extractable);
                            if (!string.IsNullOrEmpty(e))
                            {
                                extractables.Add(e);
                            }
                        }
                        catch (Exception)
                        {
                        }
                    }
                }
            }

            if (!string.IsNullOrEmpty(gameSignature.LaunchHelper))
            {
                var included = this.GetComponents(gameSignature.LaunchHelper);
                // Launch helpers listed in LaunchHelperExcludables are skipped; this test compares
                // entries exactly, including case.
                var excluded = this.GetComponents(gameSignature.LaunchHelperExcludables);
                foreach (var extractable in included)
                {
                    if (!string.IsNullOrEmpty(extractable) && !excluded.Contains(extractable))
                    {
                        try
                        {
                            var e = Path.GetFileNameWithoutExtension(extractable);
                            if (!string.IsNullOrEmpty(e))
                            {
                                extractables.Add(e);
                            }
                        }
                        catch (Exception)
                        {
                        }
                    }
                }
            }

            if (!string.IsNullOrEmpty(gameSignature.RunningExe))
            {
                foreach (var extractable in this.GetComponents(gameSignature.RunningExe))
                {
                    if (!string.IsNullOrEmpty(extractable))
                    {
                        try
                        {
                            var e = Path.GetFileNameWithoutExtension(extractable);
                            if (!string.IsNullOrEmpty(e))
                            {
                                extractables.Add(e);
                            }
                        }
                        catch (Exception)
                        {
                        }
                    }
                }
            }

            return extractables.Distinct(StringComparer.CurrentCultureIgnoreCase).ToList();
        }

        public string[] GetComponents(string exe)
        {
            // Splits a '|'-separated list; null or empty gives an empty array, while empty
            // entries, as in "a||b", are kept and reach callers as empty strings.
            return string.IsNullOrEmpty(exe) ? new string[0] : exe.Split('|');
        }

        public string GetDefaultExeArchIndependent(GameSignature gameSignature)
        {
            // On a 64-bit OS prefers DefaultExe64 and on a 32-bit OS DefaultExe32, falling back to
            // DefaultExe when the preferred field is empty.
            return Environment.Is64BitOperatingSystem
                ? string.IsNullOrEmpty(gameSignature.DefaultExe64)
                    ? gameSignature.DefaultExe
                    : gameSignature.DefaultExe64
                : string.IsNullOrEmpty(gameSignature.DefaultExe32)
                    ? gameSignature.DefaultExe
                    : gameSignature.DefaultExe32;
        }

        public string GetDefaultFolderArchIndependent(GameSignature gameSignature)
        {
            // Only a 32-bit OS uses DefaultFolder32, and only when it is set; a 64-bit OS always
            // gets DefaultFolder.
            return !Environment.Is64BitOperatingSystem && !string.IsNullOrEmpty(gameSignature.DefaultFolder32) ? gameSignature.DefaultFolder32 : gameSignature.DefaultFolder;
        }

        public string GetDefaultFolderExeArchIndependent(GameSignature gameSignature)
        {
            // Same rule as the folder getter, applied to DefaultFolderExe32 and DefaultFolderExe.
            return !Environment.Is64BitOperatingSystem && !string.IsNullOrEmpty(gameSignature.DefaultFolderExe32) ? gameSignature.DefaultFolderExe32 : gameSignature.DefaultFolderExe;
        }

        public List<string> GetIncludedLaunchHelpers(GameSignature gameSignature)
        {
            var includedLaunchHelpers = new List<string>();
            if (!string.IsNullOrEmpty(gameSignature.LaunchHelper))
            {
                var included = this.GetComponents(gameSignature.LaunchHelper);
                var excluded = this.GetComponents(gameSignature.LaunchHelperExcludables);
                // Except compares exactly, including case, and also removes duplicate helper
                // entries.
                includedLaunchHelpers = included.Except(excluded).ToList();
            }

            return includedLaunchHelpers;
        }

        public string GetMatchingAlternativeExe(GameSignature gameSignature, string exe)
        {
            // Returns the AlternativeExe entry equal to exe ignoring case, in the entry's own
            // casing, or null.
            return !string.IsNullOrEmpty(gameSignature.AlternativeExe) ? this.GetComponents(gameSignature.AlternativeExe).FirstOrDefault(a => a.Equals(exe, StringComparison.CurrentCultureIgnoreCase)) : null;
        }

        /// <summary>
        /// Collects every concrete path the signature's default exes could resolve to on drive,
        /// without duplicates ignoring case: the architecture-selected DefaultFolderExe, then the
        /// 32-bit and 64-bit folder plus exe paths, each widened by
        /// GetPossibleDefaultFolderExePaths. An exception ends the collection early but keeps what
        /// was already gathered.
        /// </summary>
        public IEnumerable<string> GetMultipleExpandedDefaultFolderExe(GameSignature gameSignature, string drive)
        {
            var results = new HashSet<string>(StringComparer.CurrentCultureIgnoreCase);
            try
            {
                var defaultFolderExeArchIndependent = this.GetDefaultFolderExeArchIndependent(gameSignature);
                var defaultFolderExeExes = this.GetComponents(this.GetDefaultFolderExeArchIndependent(gameSignature));
                foreach (var expanded in this.GetPossibleDefaultFolderExePaths(defaultFolderExeArchIndependent, defaultFolderExeExes))
                {
                    results.Add(expanded);
                }

                if (!string.IsNullOrEmpty(gameSignature.DefaultExe32))
                {
                    var expandedPath = this.GetAdjustedDefaultFolderAndDefaultExe32(gameSignature, drive);
                    // The 32-bit path is only widened when it differs exactly from the
                    // architecture-selected value and DefaultFolderExe32 supplies entries to
                    // graft; the 64-bit block below does the same with DefaultFolderExe.
                    if (!string.IsNullOrEmpty(expandedPath) && !defaultFolderExeArchIndependent.Equals(expandedPath) && !string.IsNullOrEmpty(gameSignature.DefaultFolderExe32))
                    {
                        var exes = this.GetComponents(gameSignature.DefaultFolderExe32);
                        foreach (var expanded in this.GetPossibleDefaultFolderExePaths(expandedPath, exes))
                        {
                            results.Add(expanded);
                        }
                    }
                }

                if (!string.IsNullOrEmpty(gameSignature.DefaultExe64))
                {
                    var expandedPath = this.GetAdjustedDefaultFolderAndDefaultExe64(gameSignature, drive);
                    if (!string.IsNullOrEmpty(expandedPath) && !defaultFolderExeArchIndependent.Equals(expandedPath) && !string.IsNullOrEmpty(gameSignature.DefaultFolderExe))
                    {
                        var exes = this.GetComponents(gameSignature.DefaultFolderExe);
                        foreach (var expanded in this.GetPossibleDefaultFolderExePaths(expandedPath, exes))
                        {
                            results.Add(expanded);
                        }
                    }
                }
            }
            catch (Exception)
            {
            }

            return results;
        }

        /// <summary>
        /// Returns expandPath itself plus, for each entry, the path formed by grafting the entry
        /// onto expandPath's drive and folders. Example: expandPath "C:\Games\Foo\foo.exe" with
        /// entry "\Foo\foo.exe": folders [C, Games, Foo] lose the shared "Foo", leaving drive "C:\"
        /// and [Games]; joined with [Foo, foo.exe] this resolves to "C:\Games\Foo\foo.exe". An
        /// entry that throws is skipped.
        /// </summary>
        public IEnumerable<string> GetPossibleDefaultFolderExePaths(string expandPath, string[] components)
        {
            var results = new HashSet<string>(StringComparer.CurrentCultureIgnoreCase);
            if (!string.IsNullOrEmpty(expandPath))
            {
                results.Add(expandPath);
                try
                {
                    var folder = Path.GetDirectoryName(expandPath);
                    if (!string.IsNullOrEmpty(folder))
                    {
                        var pre = folder.Split(new[] {Path.AltDirectorySeparatorChar, Path.DirectorySeparatorChar, Path.VolumeSeparatorChar}, StringSplitOptions.RemoveEmptyEntries).ToList();
                        foreach (var post in components)
                        {
                            try
                            {
                                var postSplited = post.Split(new[] {Path.AltDirectorySeparatorChar, Path.DirectorySeparatorChar}, StringSplitOptions.RemoveEmptyEntries).ToList();
                                foreach (var item in pre.Intersect(postSplited, StringComparer.CurrentCultureIgnoreCase).ToList())
                                {
                                    // For each name the entry shares, its last occurrence is
                                    // removed from pre, so the same name higher up the folder
                                    // chain stays.
                                    pre.RemoveAt(pre.LastIndexOf(item));
                                }

                                var union = pre.ToList();
                                var firstDrive = union[0] + @":\";
                                union.RemoveAt(0);
                                var underConstruction = Path.Combine(union.Concat(postSplited).ToArray());
                                var adjustedPath = this.GetAdjustedVariablePath(firstDrive, underConstruction);
                                if (!string.IsNullOrEmpty(adjustedPath))
                                {
                                    results.Add(adjustedPath);
                                }

                                // When a name repeats, also tries each position whose name equals
                                // the entry's first part, keeping only the folders before it, as
                                // the second pass in FixLaunchExe does.
                                if (union.GroupBy(g => g, StringComparer.CurrentCultureIgnoreCase).Any(g => g.Count() > 1) ||
                                    postSplited.GroupBy(g => g, StringComparer.CurrentCultureIgnoreCase).Any(g => g.Count() > 1))
                                {
                                    var leadingParts = new List<string>();
                                    for (var i = 0; i < union.Count; i++)
                                    {
                                        var underTest = union[i];
                                        if (underTest.Equals(postSplited[0], StringComparison.CurrentCultureIgnoreCase))
                                        {
                                            var appendedPath = new List<string>(leadingParts);
                                            appendedPath.AddRange(postSplited);
                                            underConstruction = Path.Combine(appendedPath.ToArray());
                                            adjustedPath = this.GetAdjustedVariablePath(firstDrive, underConstruction);
                                            if (!string.IsNullOrEmpty(adjustedPath))
                                            {
                                                results.Add(adjustedPath);
                                            }
                                        }
                                        else
                                        {
                                            leadingParts.Add(underTest);
                                        }
                                    }
                                }
                            }
                            catch (Exception)
                            {
                            }
                        }
                    }
                }
                catch (Exception)
                {
                }
            }

            return results;
        }

        /// <summary>
        /// Expands other's LaunchExe, takes its drive root, builds source's three default exe paths
        /// under that drive and reports whether any equals it ignoring case. Any exception along
        /// the way ends in false.
        /// </summary>
        public bool IsDefaultExesMatching(GameSignature sourceGameSignature, GameSignature otherSignature)
        {
            try
            {
                var otherPath = this.ExpandPath(otherSignature.LaunchExe);
                var drive = this.pathWrapper.GetDirectoryRoot(otherPath);
                var defaultExeEqual = this.GetAdjustedDefaultFolderAndDefaultExe(sourceGameSignature, drive).Equals(otherPath, StringComparison.CurrentCultureIgnoreCase);
                var defaultExe32Equal = this.GetAdjustedDefaultFolderAndDefaultExe32(sourceGameSignature, drive).Equals(otherPath, StringComparison.CurrentCultureIgnoreCase);
                var defaultExe64Equal = this.GetAdjustedDefaultFolderAndDefaultExe64(sourceGameSignature, drive).Equals(otherPath, StringComparison.CurrentCultureIgnoreCase);
                return defaultExeEqual || defaultExe32Equal || defaultExe64Equal;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Tests source's LaunchExe against other's DefaultFolderExe, DefaultFolderExe32 and
        /// RunningExe lists in that order, stopping at the first list that matches.
        /// </summary>
        public bool IsLaunchExeMatchingOtherDefaultAndRunningExes(GameSignature sourceGameSignature, GameSignature otherSignature)
        {
            var result = false;
            if (!string.IsNullOrEmpty(sourceGameSignature.LaunchExe) && !string.IsNullOrEmpty(otherSignature.DefaultFolderExe))
            {
                var exePaths = this.GetComponents(otherSignature.DefaultFolderExe);
                result = this.DoesPathContainComponents(sourceGameSignature.LaunchExe, exePaths);
            }

            if (!result && !string.IsNullOrEmpty(sourceGameSignature.LaunchExe) && !string.IsNullOrEmpty(otherSignature.DefaultFolderExe32))
            {
                var exePaths = this.GetComponents(otherSignature.DefaultFolderExe32);
                result = this.DoesPathContainComponents(sourceGameSignature.LaunchExe, exePaths);
            }

            if (!result && !string.IsNullOrEmpty(sourceGameSignature.LaunchExe) && !string.IsNullOrEmpty(otherSignature.RunningExe))
            {
                var exePaths = this.GetComponents(otherSignature.RunningExe);
                result = this.DoesPathContainComponents(sourceGameSignature.LaunchExe, exePaths);
            }

            return result;
        }

        /// <summary>
        /// True when source's LaunchExe is one of other's launch helpers, judged loosely: file
        /// names must be equal ignoring case, AdjustLaunchHelper with useFolder must locate an
        /// existing helper file near LaunchExe, and LaunchExe must contain that located path
        /// ignoring case. Helpers listed in LaunchHelperExcludables are removed first by exact
        /// comparison.
        /// </summary>
        public bool IsLaunchExeMatchingOtherLaunchHelper(GameSignature sourceGameSignature, GameSignature otherSignature)
        {
            string filename;
            var result = false;
            if (!string.IsNullOrEmpty(sourceGameSignature.LaunchExe) && !string.IsNullOrEmpty(otherSignature.LaunchHelper))
            {
                var helpers = this.GetComponents(otherSignature.LaunchHelper);
                IEnumerable<string> included;
                if (string.IsNullOrEmpty(otherSignature.LaunchHelperExcludables))
                {
                    included = helpers;
                }
                else
                {
                    var excludings = this.GetComponents(otherSignature.LaunchHelperExcludables);
                    included = helpers.Except(excludings);
                }

                try
                {
                    filename = Path.GetFileName(sourceGameSignature.LaunchExe);
                }
                catch (Exception)
                {
                    filename = null;
                }

                result = !string.IsNullOrEmpty(filename) && included.Any(h =>
                {
                    string compareFile;
                    try
                    {
                        compareFile = Path.GetFileName(h);
                    }
                    catch (Exception)
                    {
                        compareFile = string.Empty;
                    }

                    // AdjustLaunchHelper rewrites only the lambda's local h; the stored
                    // LaunchHelper string is not changed.
                    return filename.Equals(compareFile, StringComparison.CurrentCultureIgnoreCase) &&
                           AdjustLaunchHelper(ref h, sourceGameSignature.LaunchExe, true) && sourceGameSignature.LaunchExe.ToLower().Contains(h.ToLower());
                });
            }

            return result;
        }

        /// <summary>
        /// Strict variant: LaunchExe must equal an included helper path in full, ignoring case,
        /// with no file-system checks.
        /// </summary>
        public bool IsLaunchExeMatchingOtherLaunchHelperExact(GameSignature sourceGameSignature, GameSignature otherSignature)
        {
            var result = false;
            if (!string.IsNullOrEmpty(sourceGameSignature.LaunchExe) && !string.IsNullOrEmpty(otherSignature.LaunchHelper))
            {
                var helpers = this.GetComponents(otherSignature.LaunchHelper);
                IEnumerable<string> included;
                if (string.IsNullOrEmpty(otherSignature.LaunchHelperExcludables))
                {
                    included = helpers;
                }
                else
                {
                    var excludings = this.GetComponents(otherSignature.LaunchHelperExcludables);
                    included = helpers.Except(excludings);
                }

                result = included.Any(h => h.Equals(sourceGameSignature.LaunchExe, StringComparison.CurrentCultureIgnoreCase));
            }

            return result;
        }

        /// <summary>
        /// Launch exe equality only counts when SourceExId is set on both sides with equal values,
        /// or on neither; a URL match counts on its own. Example: same exe with ids "1" and empty
        /// gives false unless LaunchUrl matches.
        /// </summary>
        public bool IsLaunchExeOrUrlMatching(GameSignature sourceGameSignature, GameSignature otherSignature)
        {
            var launchExeMatch = !string.IsNullOrEmpty(sourceGameSignature.LaunchExe) && !string.IsNullOrEmpty(otherSignature.LaunchExe) &&
                                 sourceGameSignature.LaunchExe.Equals(otherSignature.LaunchExe, StringComparison.CurrentCultureIgnoreCase);
            var launchUrlMatch = !string.IsNullOrEmpty(sourceGameSignature.LaunchUrl) && !string.IsNullOrEmpty(otherSignature.LaunchUrl) &&
                                 sourceGameSignature.LaunchUrl.Equals(otherSignature.LaunchUrl, StringComparison.CurrentCultureIgnoreCase);
            if (launchExeMatch)
            {
                if (string.IsNullOrEmpty(sourceGameSignature.SourceExId) && !string.IsNullOrEmpty(otherSignature.SourceExId) ||
                    !string.IsNullOrEmpty(sourceGameSignature.SourceExId) && string.IsNullOrEmpty(otherSignature.SourceExId))
                {
                    launchExeMatch = false;
                }
                else if (!string.IsNullOrEmpty(sourceGameSignature.SourceExId) && !string.IsNullOrEmpty(otherSignature.SourceExId))
                {
                    launchExeMatch = sourceGameSignature.SourceExId.Equals(otherSignature.SourceExId, StringComparison.CurrentCultureIgnoreCase);
                }
            }

            return launchExeMatch || launchUrlMatch;
        }

        /// <summary>
        /// Same rule against a GameInfo: exe equality needs SourceExId and INFO_SteamId both set
        /// and equal, or both empty, while equal non-empty EntryGUIDs suffice on their own.
        /// </summary>
        public bool IsMatch(GameSignature gameSignature, GameInfo info)
        {
            var launchExeMatch = !string.IsNullOrEmpty(gameSignature.LaunchExe) && !string.IsNullOrEmpty(info.INFO_LaunchExe) &&
                                 gameSignature.LaunchExe.Equals(info.INFO_LaunchExe, StringComparison.CurrentCultureIgnoreCase);
            var entryGuidMatch = (gameSignature.EntryGUID != Guid.Empty) && (info.INFO_EntryGUID != Guid.Empty) && gameSignature.EntryGUID.Equals(info.INFO_EntryGUID);
            if (launchExeMatch)
            {
                if (string.IsNullOrEmpty(gameSignature.SourceExId) && !string.IsNullOrEmpty(info.INFO_SteamId) || !string.IsNullOrEmpty(gameSignature.SourceExId) && string.IsNullOrEmpty(info.INFO_SteamId))
                {
                    launchExeMatch = false;
                }
                else if (!string.IsNullOrEmpty(gameSignature.SourceExId) && !string.IsNullOrEmpty(info.INFO_SteamId))
                {
                    launchExeMatch = gameSignature.SourceExId.Equals(info.INFO_SteamId, StringComparison.CurrentCultureIgnoreCase);
                }
            }

            return launchExeMatch || entryGuidMatch;
        }

        /// <summary>
        /// Checks filename against the ';'-separated OverlayTrackingOption01 list; each entry is
        /// trimmed of backslashes, semicolons and spaces and compared whole, ignoring case, so
        /// "\game.exe ; other.exe" matches "GAME.EXE". The loop stops at the first match.
        /// </summary>
        public bool MatchesOverlayTracking(GameSignature gameSignature, string filename)
        {
            if (string.IsNullOrEmpty(gameSignature.OverlayTrackingOption01))
            {
                return false;
            }

            var result = false;

            try
            {
                var options = gameSignature.OverlayTrackingOption01.Split(';');
                foreach (var trackUrl in options)
                {
                    if (!string.IsNullOrEmpty(trackUrl))
                    {
                        var compareFile = trackUrl.Trim(new[] {'\\', ';', ' '});
                        result = !string.IsNullOrEmpty(compareFile) && compareFile.Equals(filename, StringComparison.CurrentCultureIgnoreCase);
                    }

                    if (result)
                    {
                        break;
                    }
                }
            }
            catch (Exception)
            {
                result = false;
            }

            return result;
        }

        /// <summary>
        /// Matches path against a list of path patterns, ignoring case. A pattern with '*' matches
        /// when every piece between stars occurs somewhere in path, in any order:
        /// "\Foo*\bin\foo.exe" needs "\FOO" and "\BIN\FOO.EXE". A plain pattern must occur in path
        /// and have the same file name, so "\bin\foo.exe" matches "C:\G\bin\foo.exe" but not
        /// "C:\G\bin\foo.exe.bak".
        /// </summary>
        private bool DoesPathContainComponents(string path, string[] components)
        {
            if (string.IsNullOrEmpty(path) || components == null)
            {
                return false;
            }

            var pathUpper = path.ToUpper();
            var wildcard = new[] {'*'};
            var result = false;
            foreach (var component in components)
            {
                if (component.Contains("*"))
                {
                    result = component.Split(wildcard).All(partial => pathUpper.Contains(partial.ToUpper()));
                    if (!result)
                    {
                        continue;
                    }

                    break;
                }

                var componentUpper = component.ToUpper();
                if (pathUpper.Contains(componentUpper))
                {
                    var folderName = Path.GetFileName(componentUpper);
                    if (Path.GetFileName(pathUpper).Equals(folderName))
                    {
                        result = true;
                        break;
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Wraps ExpandVariables so that a failure returns the input unchanged.
        /// </summary>
        private string ExpandPath(string inPath)
        {
            var result = inPath;
            try
            {
                if (!string.IsNullOrEmpty(inPath))
                {
                    result = ExpandVariables(inPath);
                }
            }
            catch (Exception)
            {
            }

            return result;
        }

        private string ExpandVariables(string path)
        {
            if (string.IsNullOrEmpty(path))
            {
                return path;
            }

            Regex r = new Regex(@"%(.+?)%");

            string updatedPath;

            if (Environment.Is64BitProcess)
            {
                // In a 64-bit process %ProgramFiles% is rewritten to %ProgramFiles(x86)% before
                // expansion, so such paths resolve to the 32-bit program folder.
                updatedPath = Environment.ExpandEnvironmentVariables(path.Replace("%ProgramFiles%", "%ProgramFiles(x86)%", StringComparison.CurrentCultureIgnoreCase));
            }
            else
            {
                updatedPath = Environment.ExpandEnvironmentVariables(path);
            }

            // Tokens still left as %Name% are tried as Environment.SpecialFolder names, ignoring
            // case, e.g. "%MyDocuments%\Game" becomes the user's documents folder plus "\Game";
            // unknown tokens stay as they are.
            foreach (Match match in r.Matches(updatedPath))
            {
                Environment.SpecialFolder folder;
                if (Enum.TryParse(match.Groups[1].Value, true, out folder))
                {
                    var newPath = Environment.GetFolderPath(folder);
                    updatedPath = updatedPath.Replace(match.Value, newPath);
                }
            }

            return updatedPath;
        }

        /// <summary>
        /// Resolves each '|' entry of helperSource to existing files: a %userprofile% entry is
        /// searched across user folders, an existing path is kept, and otherwise AdjustLaunchHelper
        /// probes near LaunchExe, first by file name, then by parent folder and file name. Results
        /// are de-duplicated exactly and rejoined with '|'; when none resolve the result is null,
        /// whereas an empty source gives an empty string.
        /// </summary>
        private string ExtractFixedLaunchHelpers(GameSignature gameSignature, string helperSource)
        {
            if (string.IsNullOrEmpty(helperSource))
            {
                return string.Empty;
            }

            var helpers = this.GetComponents(helperSource);

            var extractedHelpers = new List<string>();
            foreach (var helper in helpers)
            {
                var helperPath = this.GetPathInUserProfile(helper);
                if (this.pathWrapper.FileExists(helperPath))
                {
                    extractedHelpers.Add(helperPath);
                }
                else
                {
                    var varHelperPath = helperPath;
                    if (this.AdjustLaunchHelper(ref varHelperPath, gameSignature.LaunchExe, false))
                    {
                        extractedHelpers.Add(varHelperPath);
                    }

                    // The second probe starts from varHelperPath as the first call left it, since
                    // AdjustLaunchHelper rewrites its ref argument; both hits may be added.
                    if (this.AdjustLaunchHelper(ref varHelperPath, gameSignature.LaunchExe, true))
                    {
                        extractedHelpers.Add(varHelperPath);
                    }
                }
            }

            StringBuilder sb = null;
            foreach (var exe in extractedHelpers.Distinct())
            {
                if (sb != null)
                {
                    sb.Append("|" + exe);
                }
                else
                {
                    sb = new StringBuilder(exe);
                }
            }

            return sb?.ToString();
        }

        /// <summary>
        /// Returns empty without LaunchExe, and LaunchExe itself unless both DefaultExe32 and
        /// DefaultExe64 are set. On a 64-bit OS LaunchExe is kept; on a 32-bit OS it is LaunchExe's
        /// folder joined with DefaultExe32, e.g. "C:\G\game64.exe" with DefaultExe32 "game32.exe"
        /// gives "C:\G\game32.exe", or empty when no folder can be taken.
        /// </summary>
        private string GetCorrectExe(GameSignature gameSignature)
        {
            if (string.IsNullOrEmpty(gameSignature.LaunchExe))
            {
                return string.Empty;
            }

            if (string.IsNullOrEmpty(gameSignature.DefaultExe32) || string.IsNullOrEmpty(gameSignature.DefaultExe64))
            {
                return gameSignature.LaunchExe;
            }

            string correctExe;
            if (Environment.Is64BitOperatingSystem)
            {
                correctExe = gameSignature.LaunchExe;
            }
            else
            {
                try
                {
                    var folderPath = Path.GetDirectoryName(gameSignature.LaunchExe);
                    var exe64 = string.IsNullOrEmpty(gameSignature.DefaultExe64) ? Path.GetFileName(gameSignature.LaunchExe) : gameSignature.DefaultExe64;
                    var exe32 = string.IsNullOrEmpty(gameSignature.DefaultExe32) ? Path.GetFileName(gameSignature.LaunchExe) : gameSignature.DefaultExe32;
                    if (folderPath != null)
                    {
                        correctExe = Path.Combine(folderPath, Environment.Is64BitOperatingSystem ? exe64 : exe32);
                    }
                    else
                    {
                        correctExe = string.Empty;
                    }
                }
                catch (Exception)
                {
                    correctExe = string.Empty;
                }
            }

            return correctExe;
        }

        /// <summary>
        /// Resolves a path starting with %userprofile%, in any case, by trying each folder under
        /// Users and returning the first existing file; other paths come back unchanged. The search
        /// uses the lowercased input, so the part after %userprofile% returns lowercased. Empty is
        /// returned when the Users folder is missing or no file is found.
        /// </summary>
        private string GetPathInUserProfile(string exePath)
        {
            if (string.IsNullOrEmpty(exePath))
            {
                return string.Empty;
            }

            var varPath = exePath.ToLower();
            if (varPath.IndexOf("%userprofile%") != 0)
            {
                return exePath;
            }

            string usersPath;
            try
            {
                // The Users folder is taken on the drive of the current user's profile, e.g.
                // "D:\Users" for a profile on D:, falling back to "C:\Users" when the profile path
                // is empty.
                usersPath = string.Format(@"{0}:\Users", defaultUserProfile[0]);
            }
            catch (Exception)
            {
                usersPath = @"C:\Users";
            }

            if (!this.pathWrapper.DirectoryExists(usersPath))
            {
                return string.Empty;
            }

            var directories = this.pathWrapper.GetDirectories(usersPath);
            foreach (var directory in directories)
            {
                var varExePath = varPath.Replace("%userprofile%", directory);
                if (this.pathWrapper.FileExists(varExePath))
                {
                    return varExePath;
                }
            }

            return string.Empty;
        }
    }
}
