using System.Runtime.Serialization;

namespace Ixtelin.GameScannerCommon
{
    /// <summary>
    /// ChildStartPathPid class that contains a child process's information when a game is launched.
    /// </summary>
    [DataContract(Name = "ChildStartPathPid", Namespace = "")]
    public class ChildStartPathPid
    {
        #region Properties

        /// <summary>
        /// Gets or sets the game path.
        /// </summary>
        [DataMember(Name = "gamePath")]
        public string GamePath { get; set; }

        /// <summary>
        /// Gets or sets the parent game process id.
        /// </summary>
        [DataMember(Name = "gamePid")]
        public uint GamePid { get; set; }

        /// <summary>
        /// Gets or sets the child process's path.
        /// </summary>
        [DataMember(Name = "path")]
        public string Path { get; set; }

        /// <summary>
        /// Gets or sets the child process's process id.
        /// </summary>
        [DataMember(Name = "pid")]
        public uint Pid { get; set; }

        #endregion Properties

        #region Overrides

        /// <summary>
        /// Converts the ChildStartPathPid to a printable string.
        /// </summary>
        /// <returns>GamePath, GamePid, Path, Pid</returns>
        public override string ToString()
        {
            // Unset paths print as empty text, and unset ids print as 0.
            return string.Format("GamePath: {0}, GamePid: {1}, Path: {2}, Pid: {3}", GamePath, GamePid, Path, Pid);
        }

        #endregion Overrides
    }
}
