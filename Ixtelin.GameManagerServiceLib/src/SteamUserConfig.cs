using System.Runtime.Serialization;


namespace Ixtelin.GameManagerServiceLib
{
    // This is here for data structure completeness, but we don't need or use any of the sub key data
    [DataContract(Name = "userconfig")]
    public class SteamUserConfig
    {
        /// <summary>
        /// The fields mirror the manifest keys by name only.
        /// </summary>
        [DataMember(Name = "gameid")]
        public string GameId { get; set; }

        [DataMember(Name = "language")]
        public string Language { get; set; }

        [DataMember(Name = "name")]
        public string Name { get; set; }
    }
}
