using System;

using Newtonsoft.Json;

namespace Ixtelin.GameScannerCommon
{
    public class ProcessInfoEventArgs : EventArgs
    {
        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="processInfo">ProcessInfo.</param>
        public ProcessInfoEventArgs(ProcessInfo processInfo)
        {
            // The process info is held by reference, not copied.
            this.ProcessInfo = processInfo;
        }

        #region properties
        /// <summary>
        /// Gets or sets the contained process info.
        /// </summary>
        [JsonProperty(PropertyName = "processInfo")]
        public ProcessInfo ProcessInfo { get; set; }
        #endregion properties

        /// <summary>
        /// Gets a string that represents the current ProcessInfoEventArgs object.
        /// </summary>
        /// <returns>A string that represents the ProcessInfoEventArgs object.</returns>
        public override string ToString()
        {
            // This calls ToString directly, so a null ProcessInfo throws here rather than printing
            // empty text.
            return this.ProcessInfo.ToString();
        }
    }
}
