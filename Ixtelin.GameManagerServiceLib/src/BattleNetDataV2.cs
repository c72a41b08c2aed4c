/*
 * Data contracts for the per-game JSON that BattleNetAgentLogParser extracts and deserializes into
 * BattleNetGameDataV2. The executable details are nested under "binaries" and then "game".
 */
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;

namespace Ixtelin.GameManagerServiceLib
{
	[DataContract(Namespace = "")]
	public class BattleNetGameDataV2
	{
		[DataMember(Name = "binaries")]
		public BattleNetGameDataBinaries Binaries { get; set; }

		/// <summary>
		/// Both version fields are kept as strings, so deserialization does no numeric parsing of
		/// them.
		/// </summary>
		[DataMember(Name = "current_version")]
		public string CurrentVersion { get; set; }

		[DataMember(Name = "install_dir")]
		public string InstallDir { get; set; }

		[DataMember(Name = "local_version")]
		public string LocalVersion { get; set; }

		[DataMember(Name = "product")]
		public string Product { get; set; }

		[DataMember(Name = "region")]
		public string Region { get; set; }
	}

	[DataContract(Namespace = "binaries")]
	public class BattleNetGameDataBinaries
	{
		[DataMember(Name = "game")]
		public BattleNetGameDataBinariesGame Game { get; set; }
	}

	[DataContract(Namespace = "game")]
	public class BattleNetGameDataBinariesGame
	{
		/// <summary>
		/// Regex and the two relative paths arrive as plain strings; nothing in these types
		/// compiles the pattern or resolves the paths.
		/// </summary>
		[DataMember(Name = "regex")]
		public string Regex { get; set; }

		[DataMember(Name = "relative_path")]
		public string RelativePath { get; set; }

		[DataMember(Name = "relative_path_64")]
		public string RelativePath64 { get; set; }
	}
}
