using System.Collections.Generic;
using System.Runtime.Serialization;


namespace Ixtelin.GameManagerServiceLib
{
	// this is here to accommodate for the change of the library folder vdf format that was done by valve somewhere in 2022

	[DataContract(Name = "libraryfolders")]
	public class SteamLibraryFolders2
	{
		/// <summary>
		/// Maps the newer libraryfolders format, where each numbered key holds a block with a path
		/// and other fields.
		/// </summary>
		[DataMember(Name = "contentstatsid")]
		public string ContentStatsID { get; set; }

		[DataMember(Name = "0")]
		public LibraryFolderSub LibraryFolder0 { get; set; }

		[DataMember(Name = "1")]
		public LibraryFolderSub LibraryFolder1 { get; set; }

		[DataMember(Name = "2")]
		public LibraryFolderSub LibraryFolder2 { get; set; }

		[DataMember(Name = "3")]
		public LibraryFolderSub LibraryFolder3 { get; set; }

		[DataMember(Name = "4")]
		public LibraryFolderSub LibraryFolder4 { get; set; }

		[DataMember(Name = "5")]
		public LibraryFolderSub LibraryFolder5 { get; set; }

		[DataMember(Name = "6")]
		public LibraryFolderSub LibraryFolder6 { get; set; }

		[DataMember(Name = "7")]
		public LibraryFolderSub LibraryFolder7 { get; set; }

		// This is the normal steam library, with numbers 1-7 being additional steam libraries. this is not part of the registry or library folders vdf and is set elsewhere
		public string MainLibraryFolder { get; set; }

		[DataMember(Name = "timenextstatsreport")]
		public string TimeNextStatsReport { get; set; }

		/// <summary>
		/// Adds the path of every non-null block in order from "0" to "7". A block without a path
		/// adds null to the list.
		/// </summary>
		public ICollection<string> GetLibraryFolders1To7()
		{
			var paths = new List<string>();

			if (LibraryFolder0 != null)
			{
				paths.Add(LibraryFolder0.path);
			}

			if (LibraryFolder1 != null)
			{
				paths.Add(LibraryFolder1.path);
			}

			if (LibraryFolder2 != null)
			{
				paths.Add(LibraryFolder2.path);
			}

			if (LibraryFolder3 != null)
			{
				paths.Add(LibraryFolder3.path);
			}

			if (LibraryFolder4 != null)
			{
				paths.Add(LibraryFolder4.path);
			}

			if (LibraryFolder5 != null)
			{
				paths.Add(LibraryFolder5.path);
			}

			if (LibraryFolder6 != null)
			{
				paths.Add(LibraryFolder6.path);
			}

			if (LibraryFolder7 != null)
			{
				paths.Add(LibraryFolder7.path);
			}

			return paths;
		}

		/// <summary>
		/// Flattens this format into SteamLibraryFolders so later code handles only one shape.
		/// Missing blocks become null paths.
		/// </summary>
		public SteamLibraryFolders ConvertToSteamLibraryFolders()
		{
			var newformat = new SteamLibraryFolders
			{
				ContentStatsID = ContentStatsID,
				TimeNextStatsReport = TimeNextStatsReport,
				MainLibraryFolder = MainLibraryFolder,


				LibraryFolder0 = LibraryFolder0?.path,
				LibraryFolder1 = LibraryFolder1?.path,
				LibraryFolder2 = LibraryFolder2?.path,
				LibraryFolder3 = LibraryFolder3?.path,
				LibraryFolder4 = LibraryFolder4?.path,
				LibraryFolder5 = LibraryFolder5?.path,
				LibraryFolder6 = LibraryFolder6?.path,
				LibraryFolder7 = LibraryFolder7?.path,
			};

			return newformat;
		}
	}

	/// <summary>
	/// One library block. Only path is used by the code shown.
	/// </summary>
	public class LibraryFolderSub
	{
		[DataMember(Name = "path")]
		public string path { get; set; }
		[DataMember(Name = "label")]
		public string label { get; set; }
		[DataMember(Name = "mounted")]
		public string mounted { get; set; }
		[DataMember(Name = "contentid")]
		public string contentid { get; set; }
		/// <summary>
		/// Has no DataMember attribute, so the DataContract serializer leaves it unset.
		/// </summary>
		public string totalsize { get; set; }
		[DataMember(Name = "apps")]
		public SteamGameApp apps { get; set; }

	}

	/// <summary>
	/// Captures any number of app id keys. Json.NET stores keys that have no mapped member in the
	/// extension data dictionary.
	/// </summary>
	public class SteamGameApp
	{
		// This was done to allow for a dynamic amount of gameids in the SteamGameApp 
		[Newtonsoft.Json.JsonExtensionData]
		private System.Collections.Generic.IDictionary<string, Newtonsoft.Json.Linq.JToken> appid { get; set; }
	}
}
