using System;

using Newtonsoft.Json;

namespace Ixtelin.GameScannerCommon
{
    /// <summary>
    /// Define event arguments for updated service settings.
    /// </summary>
    public class ServiceSettingsUpdatedEventArgs : EventArgs
    {
        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="serviceSettings">ServiceSettings.</param>
        public ServiceSettingsUpdatedEventArgs(ServiceSettings serviceSettings)
        {
            // The settings object is held by reference, so later changes to it are seen by
            // listeners holding this args.
            this.ServiceSettings = serviceSettings;
        }

        #region properties
        /// <summary>
        /// Gets or sets service settings.
        /// </summary>
        [JsonProperty(PropertyName = "serviceSettings")]
        public ServiceSettings ServiceSettings { get; set; }
        #endregion

        /// <summary>
        /// Gets a string that represents the current ServiceSettingsUpdatedEventArgs object.
        /// </summary>
        /// <returns>A string that represents the ServiceSettingsUpdatedEventArgs object.</returns>
        public override string ToString()
        {
            // A null ServiceSettings prints as empty text after its label.
            return $"ServiceSettings: {this.ServiceSettings}";
        }
    }
}
