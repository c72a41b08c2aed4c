using System;
using System.Runtime.Serialization;

namespace Ixtelin.GameScannerCommon
{
    /// <summary>
    /// Defines GUID and game title. 
    /// </summary>
    [DataContract(Name = "GuidAndGameTitle", Namespace = "")]
    public class GuidAndGameTitle
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="GuidAndGameTitle"/> class.
        /// </summary>
        public GuidAndGameTitle(Guid entryGuid, string gameTitle)
        {
            // Both values are stored as given. Nothing checks for an empty Guid or a null title.
            this.EntryGuid = entryGuid;
            this.GameTitle = gameTitle;
        }

        /// <summary>
        /// Gets or sets the GUID of the entry.
        /// </summary>
        [DataMember]
        public Guid EntryGuid { get; set;}

        /// <summary>
        /// Gets or sets the game title.
        /// </summary>
        [DataMember]
        public string GameTitle { get; set; }
    }
}
