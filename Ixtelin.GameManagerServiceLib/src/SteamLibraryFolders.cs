/*
 * Data contract for the Steam library folders file, in which keys "0" to "7" each hold one library
 * path as a plain string, plus a main library path that is set outside deserialization.
 * SteamLibraryFolders2 converts its per-folder objects into this shape. GetLibraryFolders1To7
 * turns the numbered members into a list of paths.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;


namespace Ixtelin.GameManagerServiceLib
{
    [DataContract(Name = "libraryfolders")]
    public class SteamLibraryFolders
    {
        [DataMember(Name = "contentstatsid")]
        public string ContentStatsID { get; set; }

        [DataMember(Name = "0")]
        public string LibraryFolder0 { get; set; }

        [DataMember(Name = "1")]
        public string LibraryFolder1 { get; set; }

        [DataMember(Name = "2")]
        public string LibraryFolder2 { get; set; }

        [DataMember(Name = "3")]
        public string LibraryFolder3 { get; set; }

        [DataMember(Name = "4")]
        public string LibraryFolder4 { get; set; }

        [DataMember(Name = "5")]
        public string LibraryFolder5 { get; set; }

        [DataMember(Name = "6")]
        public string LibraryFolder6 { get; set; }

        [DataMember(Name = "7")]
        public string LibraryFolder7 { get; set; }

        // This is the normal steam library, with numbers 1-7 being additional steam libraries. this is not part of the registry or library folders vdf and is set elsewhere
        public string MainLibraryFolder { get; set; }

        [DataMember(Name = "timenextstatsreport")]
        public string TimeNextStatsReport { get; set; }

        /// <summary>
        /// Collects the members for keys "0" through "7" in key order, skipping null or empty ones;
        /// MainLibraryFolder is not included. For example, with only "0" and "2" set, the list
        /// holds those two paths in that order, and with none set it is empty. Duplicate paths are
        /// kept.
        /// </summary>
        public ICollection<string> GetLibraryFolders1To7()
        {
            var paths = new List<string>();

            if (!string.IsNullOrEmpty(LibraryFolder0))
            {
                paths.Add(LibraryFolder0);
            }

            if (!string.IsNullOrEmpty(LibraryFolder1))
            {
                paths.Add(LibraryFolder1);
            }

            if (!string.IsNullOrEmpty(LibraryFolder2))
            {
                paths.Add(LibraryFolder2);
            }

            if (!string.IsNullOrEmpty(LibraryFolder3))
            {
                paths.Add(LibraryFolder3);
            }

            if (!string.IsNullOrEmpty(LibraryFolder4))
            {
                paths.Add(LibraryFolder4);
            }

            if (!string.IsNullOrEmpty(LibraryFolder5))
            {
                paths.Add(LibraryFolder5);
            }

            if (!string.IsNullOrEmpty(LibraryFolder6))
            {
                paths.Add(LibraryFolder6);
            }

            if (!string.IsNullOrEmpty(LibraryFolder7))
            {
                paths.Add(LibraryFolder7);
            }

            return paths;
        }
    }
}
