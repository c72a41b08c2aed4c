/*
 * Holds the Url and IconFile values of an internet shortcut and gives them value equality, so two
 * instances with equal strings compare equal and hash alike.
 */
namespace Ixtelin.GameScannerCommon
{
    public class InternetShortcut
    {
        public string IconFile { get; set; }

        public string Url { get; set; }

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

            if (obj.GetType() != GetType())
            {
                return false;
            }

            return Equals((InternetShortcut)obj);
        }

        public override int GetHashCode()
        {
            unchecked
            {
                // A null string counts as 0, and multiplying by 397 before the XOR makes order
                // matter, so swapping the values usually changes the hash.
                return ((Url != null ? Url.GetHashCode() : 0) * 397) ^ (IconFile != null ? IconFile.GetHashCode() : 0);
            }
        }

        protected bool Equals(InternetShortcut other)
        {
            return string.Equals(Url, other.Url) && string.Equals(IconFile, other.IconFile);
        }
    }
}
