/*
 * Holds one Steam non-Steam-game shortcut: the executable path, display name and start folder. Two
 * shortcuts are equal only when they have the same runtime type and all three strings match
 * exactly and case-sensitively. Nulls are allowed, and two nulls count as equal.
 */
using System;

namespace Ixtelin.GameScannerCommon
{
    public class SteamShortcut
    {
        public string ExePath { get; set; }

        public string Name { get; set; }

        public string StartDirectory { get; set; }

        public override bool Equals(object obj) {
            if (ReferenceEquals(null, obj)) {
                return false;
            }
            if (ReferenceEquals(this, obj)) {
                return true;
            }
            if (obj.GetType() != this.GetType()) {
                return false;
            }
            return this.Equals((SteamShortcut) obj);
        }

        public override int GetHashCode()
        {
            // Combines the three string hashes with the multiplier 397, treating null as 0;
            // unchecked lets the products wrap around instead of throwing.
            unchecked {
                var hashCode = (this.ExePath != null ? this.ExePath.GetHashCode() : 0);
                hashCode = (hashCode*397) ^ (this.Name != null ? this.Name.GetHashCode() : 0);
                hashCode = (hashCode*397) ^ (this.StartDirectory != null ? this.StartDirectory.GetHashCode() : 0);
                return hashCode;
            }
        }

        /// <summary>
        /// string.Equals compares ordinally and treats two nulls as equal.
        /// </summary>
        protected bool Equals(SteamShortcut other) {
            return string.Equals(this.ExePath, other.ExePath) && string.Equals(this.Name, other.Name) && string.Equals(this.StartDirectory, other.StartDirectory);
        }

    }
}
