using System.Collections.Generic;
using System.Diagnostics;

namespace Ixtelin.GameManagerServiceLib
{
    /// <summary>
    /// Keeps a set of ignored process names. Names are added, removed one at a time, reset all at
    /// once, or tested with IsProcessNameIgnorable. Names come back as a HashSet, so duplicates
    /// collapse. GetFilePath maps a Process to its file path.
    /// </summary>
    public interface IProcessExtractor
    {
        HashSet<string> GetCurrentlyIgnoredProcessNames();
        string GetFilePath(Process process);
        List<string> GetSpecialFileNames();
        void IgnoreExtraProcessingProcessWithName(string processName);
        bool IsProcessNameIgnorable(string processName);
        void RemoveFromProcessNameIgnore(string processName);
        void ResetIgnoredProcessNames();
    }
}
