/*
 * Holds the common section of a Steam app-info record (icon, game ID, name and type), read by
 * DataContract serialization. Two instances are equal when all four strings match, ignoring case
 * under the current culture, with two nulls counting as equal.
 */
using System;
using System.Runtime.Serialization;

namespace Ixtelin.GameManagerServiceLib
{
    [DataContract(Namespace = "", Name = "common")]
    public class SteamAppInfoCommon : ISteamAppInfoCommon, IEquatable<ISteamAppInfoCommon>
    {
        [DataMember(Name = "clienticon")]
        public string ClientIcon { get; set; }

        [DataMember(Name = "gameid")]
        public string GameId { get; set; }

        [DataMember(Name = "name")]
        public string Name { get; set; }

        [DataMember(Name = "type")]
        public string Type { get; set; }

        public bool Equals(ISteamAppInfoCommon other)
        {
            if (other == null)
                return false;
            if (ReferenceEquals(this, other))
                return true;

            return string.Equals(this.ClientIcon, other.ClientIcon, StringComparison.CurrentCultureIgnoreCase) && string.Equals(this.GameId, other.GameId, StringComparison.CurrentCultureIgnoreCase) && string.Equals(this.Name, other.Name, StringComparison.CurrentCultureIgnoreCase) && string.Equals(this.Type, other.Type, StringComparison.CurrentCultureIgnoreCase);
        }

        public override bool Equals(object obj)
        {
            if (obj == null)
                return false;
            if (ReferenceEquals(this, obj))
                return true;

            if (!(obj is ISteamAppInfoCommon))
                return false;

            return this.Equals((ISteamAppInfoCommon)obj);
        }

        public override int GetHashCode()
        {
            // Folds the four hashes left to right, multiplying by 397 before each XOR; a null
            // field adds 0. Hashes 1, 0, 0, 0 give ((1*397)*397)*397 = 62,570,773.
            return (((((this.ClientIcon != null ? this.ClientIcon.GetHashCode() : 0) * 397 ^ (this.GameId != null ? this.GameId.GetHashCode() : 0)) * 397 ^ (this.Name != null ? this.Name.GetHashCode() : 0)) * 397 ^ (this.Type != null ? this.Type.GetHashCode() : 0)));
        }
    }
}
