/*
 * Data contracts for an older JSON shape, in which BattleNetData wraps a "resource" object whose
 * GameData holds install directory, launch paths, product, region and uid.
 */
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;

namespace Ixtelin.GameManagerServiceLib
{
	[DataContract(Namespace = "")]
	public class BattleNetData
	{
		[DataMember(Name = "resource")]
		public BattleNetResource Resource { get; set; }
	}

	[DataContract(Namespace = "", Name = "game")]
	public class BattleNetGameData
	{
		/// <summary>
		/// current_version is read as a number here, whereas BattleNetGameDataV2 reads it as a
		/// string.
		/// </summary>
		[DataMember(Name = "current_version")]
		public float CurrentVersion { get; set; }

		[DataMember(Name = "install_dir")]
		public string InstallDir { get; set; }

		[DataMember(Name = "binary_launch_path")]
		public string LaunchPath { get; set; }

		[DataMember(Name = "binary_launch_path64")]
		public string LaunchPath64 { get; set; }

		[DataMember(Name = "product")]
		public string Product { get; set; }

		[DataMember(Name = "region")]
		public string Region { get; set; }

		[DataMember(Name = "uid")]
		public string Uid { get; set; }
	}

	/// <summary>
	/// Unlike the other types here, this one carries no DataContract or DataMember attributes, so
	/// GameData is given no explicit JSON name.
	/// </summary>
	public class BattleNetResource
	{
		public BattleNetGameData GameData { get; set; }
	}
}
