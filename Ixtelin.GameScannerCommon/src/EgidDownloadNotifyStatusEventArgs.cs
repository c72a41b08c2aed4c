using System;

using Newtonsoft.Json;

namespace Ixtelin.GameScannerCommon
{
    /// <summary>
    /// Define event arguments for egid download notify status event
    /// </summary>
    public class EgidDownloadNotifyStatusEventArgs : EventArgs
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="EgidDownloadNotifyStatusEventArgs"/> class.
        /// </summary>
        /// <param name="status">Notify plugin of the amount of game lists download</param>
        public EgidDownloadNotifyStatusEventArgs(EgidDownloadStatus status) :
            this(status, null)
        {
        }

        /// <summary>
        /// Initializes a ne instance of the <see cref="EgidDownloadNotifyStatusEventArgs"/> class.
        /// </summary>
        /// <param name="status">Notify plugin of the amount of game lists download</param>
        /// <param name="errorMessage">Error Messages of egid download notification</param>
        public EgidDownloadNotifyStatusEventArgs(EgidDownloadStatus status, string errorMessage)
        {
            // The single-argument constructor passes null here, so a null ErrorMessage means no
            // error text was supplied. Without a string enum converter, Newtonsoft writes Status
            // as its numeric value, so reordering the enum members changes what is sent.
            this.Status = status;
            this.ErrorMessage = errorMessage;
        }

        #region properties
        /// <summary>
        /// Gets or sets the error message string if any.
        /// </summary>
        [JsonProperty(PropertyName = "errorMessage")]
        public string ErrorMessage { get; set; }

        /// <summary>
        /// Gets or sets egid download status.
        /// </summary>
        [JsonProperty(PropertyName = "status")]
        public EgidDownloadStatus Status { get; set; }
        #endregion properties

        /// <summary>
        /// Get description with string format.
        /// </summary>
        /// <returns>String with message</returns>
        public override string ToString()
        {
            // When there is no error, the message part prints empty after its label, leaving the
            // text ending in "ErrorMessage: ".
            return $"Status: {this.Status}, ErrorMessage: {this.ErrorMessage}";
        }
    }
}
