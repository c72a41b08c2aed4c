using System;

using Newtonsoft.Json;

namespace Ixtelin.GameScannerCommon
{
    /// <summary>
    /// This carries the child process details for a start event. The JSON key childStartPathPid is
    /// fixed by the attribute, so renaming the property alone does not change what is sent.
    /// </summary>
    public class ChildStartedEventArgs : EventArgs
    {
        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="childStartPathPid">Child process info</param>
        public ChildStartedEventArgs(ChildStartPathPid childStartPathPid)
        {
            this.ChildStartPathPid = childStartPathPid;
        }

        #region properties
        /// <summary>
        /// Gets or sets the child process info.
        /// </summary>
        [JsonProperty(PropertyName = "childStartPathPid")]
        public ChildStartPathPid ChildStartPathPid { get; set; }
        #endregion properties

        /// <summary>
        /// Gets a string that represents the current ChildStartedEventArgs object.
        /// </summary>
        /// <returns>A string that represents the ChildStartedEventArgs object.</returns>
        public override string ToString()
        {
            // The label text is for logs only, and a null value prints as empty text.
            return $"SchildStartPathPid: {this.ChildStartPathPid}";
        }
    }
}
