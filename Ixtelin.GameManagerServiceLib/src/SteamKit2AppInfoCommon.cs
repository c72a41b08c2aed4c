/*
 * Holds the four string fields of an app's "common" section, read from a KeyValue node and
 * serializable as the "common" data contract. Equality compares each field without regard to case.
 * Each mismatch is recorded through AppendToStringBuilder into the inherited StringBuilder.
 * Because that builder is replaced at the start of every Equals call, what it holds describes only
 * the last comparison.
 */
using System;
using System.Runtime.Serialization;
using System.Text;
using SteamKit2;
using log4net;

namespace Ixtelin.GameManagerServiceLib
{
    [DataContract(Namespace = "", Name = "common")]
    public class SteamKit2AppInfoCommon : SteamKit2DataModelBase, ISteamAppInfoCommon, IEquatable<ISteamAppInfoCommon>
    {
        public SteamKit2AppInfoCommon(KeyValue commonKeyValue, ILog logger) : base(commonKeyValue, logger)
        {
            // A null node is logged as an error, but construction still continues and the property
            // reads below still run.
            if (commonKeyValue == null && Logger != null)
            {
                Logger.Error("common key value is null");
            }


            ClientIcon = GetValueOfChildWithName(SteamKit2Resource.ClientIcon);
            GameId = GetValueOfChildWithName(SteamKit2Resource.GameId);
            Name = GetValueOfChildWithName(SteamKit2Resource.Name);
            Type = GetValueOfChildWithName(SteamKit2Resource.Type);
        }

        private SteamKit2AppInfoCommon() { }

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
            StringBuilder = new StringBuilder();

            if (other == null)
            {
                return false;
            }

            if (ReferenceEquals(this, other))
            {
                return true;
            }

            // Comparison ignores case, so "Foo" and "foo" are equal and nothing is recorded for
            // them. A null value equals only another null.
            if (!string.Equals(ClientIcon, other.ClientIcon, StringComparison.CurrentCultureIgnoreCase))
            {
                AppendToStringBuilder("Client Icon", ClientIcon, other.ClientIcon);
            }
            if (!string.Equals(GameId, other.GameId, StringComparison.CurrentCultureIgnoreCase))
            {
                AppendToStringBuilder("Game Id", GameId, other.GameId);
            }
            if (!string.Equals(Name, other.Name, StringComparison.CurrentCultureIgnoreCase))
            {
                AppendToStringBuilder("Name", Name, other.Name);
            }
            if (!string.Equals(Type, other.Type, StringComparison.CurrentCultureIgnoreCase))
            {
                AppendToStringBuilder("Type", Type, other.Type);
            }


            // The fields are compared a second time here for the result, using the same rule as
            // the checks above.
            return
                string.Equals(ClientIcon, other.ClientIcon, StringComparison.CurrentCultureIgnoreCase) &&
                string.Equals(GameId, other.GameId, StringComparison.CurrentCultureIgnoreCase) &&
                string.Equals(Name, other.Name, StringComparison.CurrentCultureIgnoreCase) &&
                string.Equals(Type, other.Type, StringComparison.CurrentCultureIgnoreCase);
        }


        public override bool Equals(object obj)
        {
            if (obj == null)
            {
                return false;
            }

            if (ReferenceEquals(this, obj))
            {
                return true;
            }

            return !(obj is ISteamAppInfoCommon) ? false : Equals((ISteamAppInfoCommon)obj);
        }

        /// <summary>
        /// Folds the fields in order: the running hash is multiplied by 397 and XOR-ed with the
        /// next field's hash, with null counting as 0. Multiplication binds tighter than ^, so each
        /// field is folded in before the next one.
        /// </summary>
        public override int GetHashCode() =>
            ((((ClientIcon != null ? ClientIcon.GetHashCode() : 0) * 397) ^
            (GameId != null ? GameId.GetHashCode() : 0)) * 397 ^
            (Name != null ? Name.GetHashCode() : 0)) * 397 ^
            (Type != null ? Type.GetHashCode() : 0);
    }
}
