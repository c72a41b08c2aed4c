using System;

using Newtonsoft.Json;

namespace Ixtelin.GameScannerCommon
{
    /// <summary>
    /// Define event arguments for an updated master game list.
    /// </summary>
    public class MasterGameListXMLUpdatedEventArgs : EventArgs
    {
        /// <summary>
        /// Constructor of MasterGameListXMLUpdatedEventArgs.
        /// </summary>
        /// <param name="fullPath">fulPath of the GameList</param>
        public MasterGameListXMLUpdatedEventArgs(string fullPath)
        {
            // The path is stored unchanged. Nothing checks that it is full or that the file
            // exists.
            this.FullPath = fullPath;
        }

        #region Properties
        /// <summary>
        /// Gets or sets the full path of the master game list.
        /// </summary>
        [JsonProperty(PropertyName = "fullPath")]
        public string FullPath { get; set; }
        #endregion

        /// <summary>
        /// Gets a string that represents the current MsterGameListXMLUpdateEventArgs object.
        /// </summary>
        /// <returns>A string that represents the MasterGameListXMLUpdatedEventArgs object.</returns>
        public override string ToString()
        {
            // A null path prints as "FullPath: " with nothing after it.
            return $"FullPath: {this.FullPath}";
        }
    }
}
