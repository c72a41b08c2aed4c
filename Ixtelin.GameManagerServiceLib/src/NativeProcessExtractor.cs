/*
 * Resolves the on-disk path of a running Process and keeps a case-insensitive list of process
 * names whose failed path lookups are skipped. GetFilePath gives the special-case hook the first
 * chance. When that hook yields null, it reads the main module's file name and cuts macOS bundle
 * paths down to the .app directory. It strips quoted command-line text when the result is not an
 * existing file, then canonicalizes what is left. The ignore list is shared by all callers and
 * guarded by one ReaderWriterLockSlim: writers add, remove or clear names, and readers test
 * membership, including the lookup inside GetFilePathFromProcess when reading the main module
 * throws Win32Exception.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Text.RegularExpressions;
using System.Threading;
using log4net;
using Ixtelin.GameScannerCommon;

namespace Ixtelin.GameManagerServiceLib
{
    public class NativeProcessExtractor : IProcessExtractor
    {
        /// <summary>
        /// Per-name cap on "ignored process" debug lines: skips 1 through 19 for a name are logged,
        /// and the 20th and later are counted but silent.
        /// </summary>
        private const int MaxLogSkip = 20;

        [Flags]
        private enum ProcessAccessFlags : uint
        {
            QueryLimitedInformation = 0x1000,
            PROCESS_ALL_ACCESS = 0xFFFF
        }

        private readonly ILog logger;
        /// <summary>
        /// Compared with the current culture, ignoring case, so "Steam" and "steam" are one entry;
        /// every method here except GetCurrentlyIgnoredProcessNames reads or writes it under
        /// processNamesLock.
        /// </summary>
        private HashSet<string> ignoredProcessNames;
        private ReaderWriterLockSlim processNamesLock;
        /// <summary>
        /// Counter of skipped lookups per process name, used only to throttle logging; it uses the
        /// same comparer as the ignore set so counts line up with its entries.
        /// </summary>
        private Dictionary<string, int> skipCount;

        public NativeProcessExtractor(ILog logger)
        {
            this.logger = logger;
            ignoredProcessNames = new HashSet<string>(StringComparer.CurrentCultureIgnoreCase);
            skipCount = new Dictionary<string, int>(StringComparer.CurrentCultureIgnoreCase);
            processNamesLock = new ReaderWriterLockSlim();
        }

        /// <summary>
        /// Hands out the live set that the other methods change under processNamesLock, not a
        /// snapshot, and takes no lock itself.
        /// </summary>
        public HashSet<string> GetCurrentlyIgnoredProcessNames()
        {
            return ignoredProcessNames;
        }

        /// <summary>
        /// A null from the special-case hook means "no special handling" and falls through to the
        /// main-module lookup; only a non-empty result is canonicalized, so null and "" come back
        /// as they are.
        /// </summary>
        public string GetFilePath(Process process)
        {
            string ospath = GetProcessPathForSpecialCases(process);
            if (ospath == null)
            {
                ospath = GetFilePathFromProcess(process);
            }
            if (!string.IsNullOrEmpty(ospath))
            {
                ospath = ospath.CanonizePath();
            }

            return ospath;
        }
        
        public List<string> GetSpecialFileNames()
        {
            return new List<string> { "javaw" };
        }

        /// <summary>
        /// The upgradeable read lock lets an already-listed name return without taking the write
        /// lock; only a new name upgrades. Adding a listed name changes nothing and logs nothing,
        /// and lock errors are logged rather than thrown.
        /// </summary>
        public void IgnoreExtraProcessingProcessWithName(string processName)
        {
            try
            {
                processNamesLock.EnterUpgradeableReadLock();
                if (!ignoredProcessNames.Contains(processName))
                {
                    try
                    {
                        processNamesLock.EnterWriteLock();
                        if (!ignoredProcessNames.Contains(processName))
                        {
                            if (ignoredProcessNames.Add(processName))
                            {
                                logger?.Debug($"Ignoring processes with the process name: {processName}");
                            }                            
                        }
                    }
                    catch (Exception ex)
                    {
                        logger?.Error($"Error during EWL when adding process name to ignored processes ({processName}): {ex.Message}", ex);
                    }
                    finally
                    {
                        // Exit only when held: if EnterWriteLock threw, calling ExitWriteLock
                        // would raise SynchronizationLockException from the finally block and hide
                        // the logged error.
                        if (processNamesLock.IsWriteLockHeld)
                        {
                            processNamesLock.ExitWriteLock();
                        }
                    }
                }                
            }
            catch (Exception ex)
            {
                logger?.Error($"Error during EURL when adding process name to ignored processes ({processName}): {ex.Message}", ex);
            }
            finally
            {
                // Same guard for the outer lock, which may not have been entered if
                // EnterUpgradeableReadLock threw.
                if (processNamesLock.IsUpgradeableReadLockHeld)
                {
                    processNamesLock.ExitUpgradeableReadLock();
                }
            }
        }

        /// <summary>
        /// Null or empty names are never ignorable, and a lock failure is logged and reported as
        /// not ignorable, so the caller goes on to process that name.
        /// </summary>
        public bool IsProcessNameIgnorable(string processName)
        {
            if (string.IsNullOrEmpty(processName))
            {
                return false;
            }

            bool isIgnorable;

            try
            {
                processNamesLock.EnterReadLock();
                isIgnorable = ignoredProcessNames.Contains(processName);
            }
            catch (Exception ex)
            {
                isIgnorable = false;
                logger?.Error($"Error checking if process name is ignorable ({processName}): {ex.Message}", ex);
            }
            finally
            {
                if (processNamesLock.IsReadLockHeld)
                {
                    processNamesLock.ExitReadLock();
                }
            }

            return isIgnorable;
        }

        public void RemoveFromProcessNameIgnore(string processName)
        {
            try
            {
                processNamesLock.EnterWriteLock();

                // Remove returns false for a name that was not listed; the result is only logged,
                // never returned.
                bool wasRemoved = ignoredProcessNames.Remove(processName);

                logger?.Debug($"Removing process ({processName}) from ignore list: {wasRemoved}");
            }
            catch (Exception ex)
            {
                logger?.Error($"Error removing process name from ignorables ({processName}): {ex.Message}", ex);
            }
            finally
            {
                if (processNamesLock.IsWriteLockHeld)
                {
                    processNamesLock.ExitWriteLock();
                }
            }
        }

        /// <summary>
        /// Empties the ignore set but leaves skipCount untouched, so a name ignored again later
        /// continues its old log count.
        /// </summary>
        public void ResetIgnoredProcessNames()
        {
            try
            {
                processNamesLock.EnterWriteLock();

                ignoredProcessNames.Clear();
            }
            catch (Exception ex)
            {
                logger?.Error($"Error clearing process name ignorables: {ex.Message}", ex);
            }
            finally
            {
                if (processNamesLock.IsWriteLockHeld)
                {
                    processNamesLock.ExitWriteLock();
                }
            }
        }

        /// <summary>
        /// Returns the main-module path (cut at ".app"), that path with quoted text stripped, or
        /// null. Win32Exception from reading ProcessName or MainModule is handled in the first
        /// catch; any other exception is logged with the PID and leaves ospath null.
        /// </summary>
        private string GetFilePathFromProcess(Process process)
        {
            string ospath = null;
            bool skipProcessDueToName = false;
            try
            {                
                if (!string.IsNullOrEmpty(process.ProcessName) && !string.IsNullOrEmpty(process.MainModule.FileName))
                {
                    ospath = process.MainModule.FileName;

                    if (ospath.Contains(".app"))
                    {
                        // Example: "/Applications/Game.app/Contents/MacOS/Game" has ".app" at pos,
                        // and Substring(0, pos + 4) keeps through "app", giving
                        // "/Applications/Game.app"; IndexOf takes the first ".app" in the path.
                        int pos = ospath.IndexOf(".app");
                        ospath = ospath.Substring(0, pos + 4);
                    }
                }                
            }
            catch (Win32Exception ex)
            {
                // Reading ProcessName can throw again, for example once the process has exited;
                // the bare catch below swallows that and leaves skipProcessDueToName false.
                string processName = string.Empty;

                try
                {
                    processName = process.ProcessName;
                    if (!string.IsNullOrEmpty(processName))
                    {
                        try
                        {
                            processNamesLock.EnterReadLock();
                            skipProcessDueToName = ignoredProcessNames.Contains(processName);
                        }
                        catch (Exception pnie)
                        {
                            logger?.Error($"Error checking if process name is ignorable ({processName}): {ex.Message}", pnie);
                        }
                        finally
                        {
                            if (processNamesLock.IsReadLockHeld)
                            {
                                processNamesLock.ExitReadLock();
                            }
                        }                        
                    }
                }
                catch  {}

                // Example: the third skip for "foo" stores 3, and 3 < 20, so "Ignore process with
                // name (3): foo" is logged.
                if (skipProcessDueToName)
                {
                    int count;
                    if (skipCount.TryGetValue(processName, out count))
                    {
                        count++;
                    }
                    else
                    {
                        count = 1;
                    }

                    skipCount[processName] = count;

                    if (count < MaxLogSkip)
                    {
                        LogMessage($"Ignore process with name ({count}): {processName}");
                    }
                }
            }
            catch (Exception ex)
            {
                LogMessageFormat("Error getting path for PID ({0}) using WMI: {1}", process.Id, ex.Message);
            }

            // For an ignored process, ospath is still null and is returned without the cleanup
            // below.
            if (!skipProcessDueToName)
            {
                ospath = ospath?.Trim();

                // File.Exists is false for directories, so a trimmed .app bundle path also enters
                // this loop; having no quote, it leaves after one pass unchanged.
                if (!string.IsNullOrEmpty(ospath) && !File.Exists(ospath))
                {
                    bool retry = false;
                    do
                    {
                        retry = false;
                        if (!string.IsNullOrEmpty(ospath) && ospath.Contains("\""))
                        {
                            // Example: "\"C:\\Games\\x y\\g.exe\" -w" splits into "C:\\Games\\x
                            // y\\g.exe" and " -w"; the first part is kept. retry makes the loop
                            // check the file again, and since the kept part has no quote, the next
                            // pass cannot change it and the loop ends.
                            string[] parts = ospath.Split(new char[] { '"' }, StringSplitOptions.RemoveEmptyEntries);
                            if (parts.Length >= 1)
                            {
                                ospath = parts[0]?.Trim();
                                retry = true;
                            }
                        }
                        else if (!string.IsNullOrEmpty(ospath) && !ospath.Contains("\"") && ospath.Contains(" "))
                        {
                            string[] parts = ospath.Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                        }
                    }
                    while (retry && !string.IsNullOrEmpty(ospath) && !File.Exists(ospath));

                }
            }

            return ospath;
        }

        /// <summary>
        /// Example: for "... -jar \"C:\\g\\game.jar\" ...", match.Value is "-jar
        /// \"C:\\g\\game.jar\"", which splits into "-jar " and "C:\\g\\game.jar", and the second
        /// part is returned; an empty quoted path leaves one part and yields null.
        /// </summary>
        private string GetHiddenDimension3Path(string commandLine)
        {
            string pathFound = null;
            if (!string.IsNullOrEmpty(commandLine))
            {
                Regex jarPathRegex = new Regex("-jar \"(.*?)\"");
                if (jarPathRegex.IsMatch(commandLine))
                {
                    Match match = jarPathRegex.Match(commandLine);
                    string[] parts = match.Value.Split(new char[] { '"' }, StringSplitOptions.RemoveEmptyEntries);
                    if (parts.Length == 2)
                    {
                        pathFound = parts[1];
                    }
                }
            }

            return pathFound;
        }

        private string GetMinecraftLauncherPath(string parentProcessId)
        {
            Regex basicLaunchJar = new Regex("-jar \"(.*?)\"");
            Regex launchClassPath = new Regex("-cp \"(.*?)\" net.minecraft.launcher.Main");
            Regex launcherClassPath = new Regex("-cp (.*?) net.minecraft.launcher.Main");

            string pathFound = null;

            return pathFound;
        }

        private string GetProcessPathForHiddenDimension3(string commandLine)
        {
            string ospath = null;

            // In this verbatim pattern, each doubled backslash matches one backslash, so the
            // folder sequence, spaces included, must appear literally in the command line before
            // the jar path is read.
            Regex checkIfRightProcess = new Regex(@"steamapps\\common\\Hidden Dimensions 3\\jre7\\bin");
            if (!string.IsNullOrEmpty(commandLine) && checkIfRightProcess.IsMatch(commandLine))
            {
                ospath = GetHiddenDimension3Path(commandLine);
            }

            return ospath;
        }

        private string GetProcessPathForJavawGames(Process process)
        {
            bool isRightProcess = "java".Equals(process.ProcessName, StringComparison.CurrentCultureIgnoreCase);

            return null;
        }

        private string GetProcessPathForMineCraft(string commandLine, string parentProcessId)
        {
            string ospath = null;

            Regex checkIfRightProcess = new Regex(@"AppData\\Roaming\\.minecraft\\versions");
            if (!string.IsNullOrEmpty(commandLine) && checkIfRightProcess.IsMatch(commandLine))
            {
                ospath = GetMinecraftLauncherPath(parentProcessId);
            }

            return ospath;
        }

        private string GetProcessPathForSpecialCases(Process process)
        {
            // special case for java games
            return GetProcessPathForJavawGames(process);
        }

        /// <summary>
        /// Adds the "ProcessExtractor: " prefix and writes at debug level; it does nothing when no
        /// logger was given.
        /// </summary>
        private void LogMessage(string message)
        {
            string user_message = string.Format("ProcessExtractor: {0}", message);
            if (logger != null)
            {
                logger.Debug(user_message);
            }
        }

        private void LogMessageFormat(string stringFormat, params object[] args)
        {
            LogMessage(string.Format(stringFormat, args));
        }

        
    }
}
