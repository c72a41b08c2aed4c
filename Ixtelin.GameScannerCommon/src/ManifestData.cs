namespace Ixtelin.GameScannerCommon
{
    /// <summary>
    /// Class that represents manifest data
    /// </summary>
    public class ManifestData
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="ManifestData"/> class.
        /// </summary>
        public ManifestData(string displayName, string publisherDisplayName, string logo, string exePath, string version)
        {
            // All five values are set only here and the properties are get-only, so an instance
            // cannot change after construction. Null values are kept as given.
            this.DisplayName = displayName;
            this.PublisherDisplayName = publisherDisplayName;
            this.Logo = logo;
            this.ExePath = exePath;
            this.Version = version;
        }

        public string DisplayName
        {
            get;
        }

        public string ExePath
        {
            get;
        }

        public string Logo
        {
            get;
        }

        public string PublisherDisplayName
        {
            get;
        }

        public string Version
        {
            get;
        }
    }
}
