/*
 * Holds one detected game's identification, launch, detection, overlay and play-time data. Both
 * the data contract serializer and JSON write only the members that carry DataMember and
 * JsonProperty attributes. The property setters compare against the stored field and raise
 * PropertyChanged only on a change, and several of them normalize paths or quoting on the way in.
 * Merging another signature goes through those setters: CopyAllGameSignatureSettings copies
 * everything, CopyGameSignatureSettings copies a chosen subset, CopyMissingGameSignatureSettings
 * fills gaps, and CopyGameSignatureSettingsForMgl builds a portable copy using the drive-less
 * Program Files paths that the static constructor captures once. Equality compares nearly all
 * fields leniently, while hashing uses EntryGUID alone.
 */
using Newtonsoft.Json;
using System;
using System.ComponentModel;
using System.IO;
using System.Reflection;
using System.Runtime.Serialization;
using System.Runtime.CompilerServices;

namespace Ixtelin.GameScannerCommon
{
	[DataContract(Name = "GameSignature", Namespace = "")]
	public class GameSignature : INotifyPropertyChanged, IEquatable<GameSignature>
	{
		/// <summary>
		/// Replacement text that GetProgramFilesEnvironmentVariable puts in place of the drive-less
		/// Program Files folders; it ends in a backslash, as those folders do, so the separator
		/// that followed the folder survives the swap.
		/// </summary>
		private const string programfilesEnvVar = @"%ProgramFiles%\";
		/// <summary>
		/// Set once by the static constructor with the first two characters removed and a trailing
		/// backslash added, and read only by GetProgramFilesEnvironmentVariable.
		/// </summary>
		private static string programFiles;
		private static string programFilesX86;
		public event PropertyChangedEventHandler PropertyChanged;
		/// <summary>
		/// Character set passed to string.Trim by TrimQuotesInString, which strips double quotes
		/// from both ends of LaunchExe values.
		/// </summary>
		private static char[] quotes = new char[] { '\"' };
		/// <summary>
		/// The CoverArt getter concatenates these three parts around EntryGUID in the order domain,
		/// route, guid, format.
		/// </summary>
		private static string ixtelinAssetsDomain = "https://deals-assets-cdn.example/";
		private static string ixtelinAssetsRoute = "mac_covers/";
		private static string ixtelinAssetsImageFormat = ".webp";

		/// <summary>
		/// Runs once before the class is first used. For a rooted path the first two characters are
		/// dropped and a backslash is appended, so "C:\Program Files" becomes "\Program Files\".
		/// </summary>
		static GameSignature()
		{
			// GetFolderPath can return an empty string when the folder does not exist, which is
			// why the x86 branch below tests for empty before touching the value.
			GameSignature.programFiles = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
			GameSignature.programFilesX86 = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86);
			
			// remove C: from %programfile%
			if (Path.IsPathRooted(programFiles))
			{
				GameSignature.programFiles = GameSignature.programFiles.Substring(2, (GameSignature.programFiles.Length - 2)) + @"\";
			}

			// remove C: from %programfile%
			if (!string.IsNullOrEmpty(GameSignature.programFilesX86) && Path.IsPathRooted(GameSignature.programFilesX86))
			{
				GameSignature.programFilesX86 = GameSignature.programFilesX86.Substring(2, (GameSignature.programFilesX86.Length - 2)) + @"\";

				// When both folders resolve to the same path, for example both "\Program Files
				// (x86)\", programFiles loses " (x86)" and becomes "\Program Files\". The two
				// Replace calls in GetProgramFilesEnvironmentVariable then target different
				// folders.
				if (GameSignature.programFiles == GameSignature.programFilesX86)
				{
					GameSignature.programFiles = GameSignature.programFiles.Replace(" (x86)", string.Empty);
				}
			}
		}


		#region Supporting Enums
		/// <summary>
		/// Records how the game's path was found. A new instance starts at NONE, the zero value,
		/// and CopyGameSignatureSettingsForMgl resets it to NONE.
		/// </summary>
		public enum DetectMethod
		{
			NONE = 0,
			PREVIOUS_RESULT = 1,
			ARC_REGISTRY = 2,
			BETHESDA_REGISTRY = 3,
			EA_REGISTRY = 4,
			GOG_REGISTRY = 5,
			ITCHIO_DB = 6,
			TWITCH_DB = 7,
			UPLAY_DB = 8,
			UWP_DB = 9,
			EPIC_LAUNCHER = 10,
			REGISTRY = 11,
			REGISTRY_KEY = 12,
			GAMEUX_INFO = 13,
			GAMEUX_REGISTRY = 14,
			REGISTRY_UNINSTALL = 15,
			REGISTRY_DEFAULT = 16,
			EXE_PATH = 17,
			USER_FOLDER_EXE_PATH = 18,
			EXE_PATH_AUTODETECT = 19,
            MANUAL = 20,
			STEAM_ID = 21,
			STEAM_ID_DEEP_SEARCH = 22,
			STEAM_NOT_IN_C = 23,
			STEAM_DYNAMIC = 24,
			STEAM_LIBRARY = 25,
			STEAM_SHORTCUTS = 26,
			BATTLENET_AGENT_DB = 27,
			BATTLENET_AGENT_DB_V2 = 28,
			MAC_APP_STORE = 29,
			ADD_URL = 30,
			MANUAL_CUSTOM_PATH = 31
		}

		/// <summary>
		/// A new instance reports WINDOWS because it is the zero value.
		/// </summary>
		public enum GamePlatform
		{
			WINDOWS = 0,
			MAC = 1,
			LINUX = 2,
			OTHER = 3
		}

		/// <summary>
		/// SourceEx stores these as member-name text in sourceEx and parses them back. Renaming a
		/// member therefore makes previously stored text read back as UNKNOWN. Numeric text such as
		/// "2" also parses.
		/// </summary>
		public enum GameSourceEx
		{
			DIRECT = 0,
			ORIGIN = 1,
			STEAM = 2,
			GAMEFLY = 3,
			UNKNOWN = 4,
			BATTLENET = 5,
			UPLAY = 6,
			NEXON = 7,
			GOGGALAXY = 8,
			GARENA = 9,
			ARC = 10,
			UWP = 11,
			EPIC = 12,
			TWITCH = 13,
			ITCHIO = 14,
			BETHESDA = 15,
			XBOX = 16,
			MAC_APP_STORE = 17,
			STEAM_SHORTCUT = 18,
			PRELOAD = 19,
			MANUAL_GAME_NODE = 20,
			GAMEUX = 21,
			WARGAMING = 22
		}

		public enum GameAttribute
		{
			ALIAS = 0,
			HIDDEN_STATE = 1,
			FAVORITE_STATE = 2,
			OVERLAY_STATE = 3,
			HWBOOST_STATE = 4,
			WORKING_DIR = 5,
			TOTAL_PLAYED_TIME = 6,
			LAST_INTERACT_TIME = 7,
			LAUNCH_PARAMS = 8,
			ENTRY_GUID = 9,
			TOTAL_GAMEPLAY_COUNT = 10,
			GAME_COLOR = 11,
			ALL = 12
		}

		/// <summary>
		/// TRUE is the zero value, so overlayDefault reads as TRUE until something sets it.
		/// </summary>
		public enum OverlayDefaultSetting
		{
			TRUE = 0,
			FALSE = 1,
			WINDOWED = 2
		}
		#endregion

		#region Private Fields
		/// <summary>
		/// Path of the alternative executable
		/// </summary>
		private string alternativeExe;

		/// <summary>
		/// URL pointing to the cover art image of the game
		/// </summary>
		private string coverArt;

		/// <summary>
		/// Path within the default directory which the game resides.
		/// This path could greatly increase execution speed if it is accurate.
		/// </summary>
		private string defaultExe;

		/// <summary>
		/// default 32-bit exe of the game.
		/// This path could greatly increase execution speed if it is accurate.
		/// </summary>
		private string defaultExe32;

		/// <summary>
		/// default 64-bit exe of the game.
		/// This path could greatly increase execution speed if it is accurate.
		/// </summary>
		private string defaultExe64;

		/// <summary>
		/// Path to the directory which the game resides.
		/// This path could greatly increase execution speed if it is accurate.
		/// </summary>
		private string defaultFolder;

		/// <summary>
		/// 32-bit default path to the directory which the game resides.
		/// This path could greatly increase execution speed if it is accurate.
		/// </summary>
		private string defaultFolder32;

		/// <summary>
		/// Default parent folder and exe of the game.
		/// </summary>
		private string defaultFolderExe;

		/// <summary>
		/// 32-bit default parent folder and exe of the game.
		/// </summary>
		private string defaultFolderExe32;

		/// <summary>
		/// Method used to detect the path to the game's executable file.
		/// </summary>
		private DetectMethod detectMethod;

		/// <summary>
		/// Indicates the path to the icon that represents the game.
		/// </summary>
		private string displayIconPath;

		/// <summary>
		/// Current name of the game
		/// </summary>
		private string displayName;

		/// <summary>
		/// GUID use to identify the game.
		/// </summary>
		private Guid entryGuid;

		/// <summary>
		/// Old GUID use of the game.
		/// </summary>
		private Guid oldEntryGuid;

		/// <summary>
		/// The generic game guid for performance check
		/// </summary>
		private Guid gameGuid;

		/// <summary>
		/// The generic game ID
		/// </summary>
		private string gameId;

		/// <summary>
		/// Backend usage, extra property e.g. UPLAY, UWP app will need this to launch the game
		/// </summary>
		private string gameInfo;

		/// <summary>
		/// Backend usage, extra property e.g. UPLAY, UWP app will need this to launch the game for RIG
		/// </summary>
		private string gameInfoRig;

		/// <summary>
		/// Render method used in the game
		/// </summary>
		private string gameRenders;

		/// <summary>
		/// Game name from Source platform
		/// </summary>
		private string gameTitle;

		/// <summary>
		/// The Type of game
		/// </summary>
		private string genre;

		/// <summary>
		/// Indicates whether the game is included in MGL
		/// </summary>
		private string includeInMgl = "0";

		/// <summary>
		/// Time when the item last interacted with the user
		/// </summary>
		private DateTime lastInteractTime;

		/// <summary>
		/// Confirmed path of the executable to launch the game
		/// </summary>
		private string launchExe;

		/// <summary>
		/// The game with this overlay laucher's game with process(es) that could signal the game has launched using the overlay
		/// </summary>
		private string launchHelper;

		/// <summary>
		/// Filter out excludable executables from MATCH criteria for LaunchExe and LaunchExeAlt
		/// </summary>
		private string launchHelperExcludables;

		/// <summary>
		/// Parameters to use when launching the game
		/// </summary>
		private string launchParams;

		/// <summary>
		/// URL to use in order to launch the game
		/// </summary>
		private string launchUrl;

		/// <summary>
		/// Current user's machine id this game is found in
		/// </summary>
		private string machineId;
		
		/// <summary>
		/// Publisher or manufacturer of the game
		/// </summary>
		private string manufacturer;

		/// <summary>
		/// Option that will set the default overlay setting for the backend overlay system
		/// </summary>
		private OverlayDefaultSetting overlayDefault;

		/// <summary>
		/// Indicates whether the overlay is enabled
		/// </summary>
		private string overlayEnabled = "0";

		/// <summary>
		/// Option for tracking
		/// </summary>
		private string overlayTrackingOption01;

		/// <summary>
		/// The platform this game resides on (Win, Mac, Linux, etc)
		/// </summary>
		private GamePlatform platform;

		/// <summary>
		/// The game with this overlay launcher's executable
		/// </summary>
		private string processName;
		
		/// <summary>
		/// Registry key where the game can be found (if available)
		/// </summary>
		private string registryKey;

		/// <summary>
		/// Registry path key name where the game can be found (if available)
		/// </summary>
		private string registryPathKeyName;

		/// <summary>
		/// DirectX 9 render option of the game
		/// </summary>
		private string renderOptionDx9;

		/// <summary>
		/// Currently running executable of the game
		/// </summary>
		private string runningExe;

		/// <summary>
		/// Time when overlay stats to track for the game
		/// </summary>
		private DateTime startTime;

		/// <summary>
		/// Time when overlay stats to track stop record the playing time for the game
		/// </summary>
		private DateTime stopTime;

		/// <summary>
		/// Current version of the game
		/// </summary>
		private string version;

		/// <summary>
		/// Current summary install size of the game
		/// </summary>
		private long installSize;
		#endregion

		#region Constructors
		/// <summary>
		/// Clone&lt;T&gt; builds its copy through Activator.CreateInstance, which needs a
		/// parameterless constructor like this one on T. Field initializers apply here:
		/// includeInMgl and overlayEnabled start as "0", and everything else starts at its type
		/// default.
		/// </summary>
		public GameSignature()
		{
		}
		#endregion

		#region Public Properties (Format: Category/Name/Description)
		/// <summary>
		/// The getter builds the value on every read from the static asset parts and EntryGUID in
		/// its hyphenated lowercase text form, so the result follows EntryGUID. The setter stores
		/// into coverArt and raises PropertyChanged on change.
		/// </summary>
		[Category("1.Info")]
		[Description("Cover art of the game")]
		[DataMember(Name = "CoverArt")]
		[JsonProperty(PropertyName = "cover_art")]
		public string CoverArt
		{
			get
			{
				return ixtelinAssetsDomain + ixtelinAssetsRoute + this.entryGuid.ToString() + GameSignature.ixtelinAssetsImageFormat;
			}
			set
			{
				if (value == this.coverArt)
				{
					return;
				}

				this.coverArt = value;
				this.NotifyPropertyChanged("CoverArt");
			}
		}

		/// <summary>
		/// Most string properties here follow the same pattern. The getter turns a null field into
		/// an empty string, and the setter returns early when the value equals the field under
		/// ordinal, case-sensitive ==. Because the setter compares against the raw field, setting
		/// "" on a null field counts as a change and raises PropertyChanged.
		/// </summary>
		[Category("1.Info")]
		[Description("Display name of the game")]
		[DataMember(Name = "DisplayName")]
		[JsonProperty(PropertyName = "display_name32_bit")]
		public string DisplayName
		{
			get
			{
				return this.displayName ?? string.Empty;
			}
			set
			{
				if (value == this.displayName)
				{
					return;
				}

				this.displayName = value;
				this.NotifyPropertyChanged("DisplayName");
			}
		}

		[Category("1.Info")]
		[Description("GameInfo - Contains the FamilyName for a UWP app")]
		[DataMember(Name = "GameInfo")]
		[JsonProperty(PropertyName = "game_info")]
		public string GameInfo
		{
			get
			{
				return this.gameInfo ?? string.Empty;
			}
			set
			{
				if (value == this.gameInfo)
				{
					return;
				}

				this.gameInfo = value;
				this.NotifyPropertyChanged("GameInfo");
			}
		}

		[Category("1.Info")]
		[Description("GameInfoRIG - Xtrap or Direct Input for RIG")]
		[DataMember(Name = "GameInfoRIG")]
		[JsonProperty(PropertyName = "game_info_rig")]
		public string GameInfoRIG
		{
			get
			{
				return this.gameInfoRig ?? string.Empty;
			}
			set
			{
				if (value == this.gameInfoRig)
				{
					return;
				}

				this.gameInfoRig = value;
				this.NotifyPropertyChanged("GameInfoRIG");
			}
		}

		[Category("1.Info")]
		[Description("Original game name")]
		[DataMember(Name = "GameTitle")]
		[JsonProperty(PropertyName = "game_title")]
		public string GameTitle
		{
			get
			{
				return this.gameTitle ?? string.Empty;
			}
			set
			{
				if (value == this.gameTitle)
				{
					return;
				}
				this.gameTitle = value;
				this.NotifyPropertyChanged("GameTitle");
			}
		}

		/// <summary>
		/// The backing field is genre, but the property and its change notification use the name
		/// GameGenres.
		/// </summary>
		[Category("1.Info")]
		[Description("game type")]
		[DataMember(Name = "GameGenres")]
		[JsonProperty(PropertyName = "genre")]
		public string GameGenres
		{
			get
			{
				return this.genre ?? string.Empty;
			}
			set
			{
				if (value == this.genre)
				{
					return;
				}

				this.genre = value;
				this.NotifyPropertyChanged("GameGenres");
			}
		}

		/// <summary>
		/// Unlike its neighbours, the getter returns the field as is, so it yields null if null was
		/// set. The field starts as "0".
		/// </summary>
		[Category("1.Info")]
		[Description("indicate if in MGL")]
		[DataMember(Name = "IncludeInMgl")]
		[JsonProperty(PropertyName = "include_in_mgl")]
		public string IncludeInMgl
		{
			get
			{
				return includeInMgl;
			}
			set
			{
				if (value == this.includeInMgl)
				{
					return;
				}

				this.includeInMgl = value;
				this.NotifyPropertyChanged("IncludeInMgl");
			}
		}

		/// <summary>
		/// DateTime.Equals compares ticks only, so two values that differ only in Kind count as
		/// unchanged and raise no notification.
		/// </summary>
		[Category("1.Info")]
		[Description("Time when the item interact with user")]
		[DataMember(Name = "LastInteractTime")]
		[JsonProperty(PropertyName = "last_interact_time")]
		[TypeConverter(typeof(DateConverter))]
		public DateTime LastInteractTime
		{
			get
			{
				return this.lastInteractTime;
			}
			set
			{
				if (value.Equals(this.lastInteractTime))
				{
					return;
				}

				this.lastInteractTime = value;
				this.NotifyPropertyChanged("LastInteractTime");
			}
		}

		[Category("1.Info")]
		[Description("Publisher of the game")]
		[DataMember(Name = "Manufacturer")]
		[JsonProperty(PropertyName = "manufacturer")]
		public string Manufacturer
		{
			get
			{
				return this.manufacturer ?? string.Empty;
			}
			set
			{
				if (value == this.manufacturer)
				{
					return;
				}

				this.manufacturer = value;
				this.NotifyPropertyChanged("Manufacturer");
			}
		}

		[Category("1.Info")]
		[Description("Default overlay setting")]
		[DataMember(Name = "OverlayDefault")]
		[JsonProperty(PropertyName = "overlay_default")]
		public OverlayDefaultSetting OverlayDefault
		{
			get
			{
				return overlayDefault;
			}
			set
			{
				if (value == this.overlayDefault)
				{
					return;
				}

				this.overlayDefault = value;
				this.NotifyPropertyChanged("OverlayDefault");
			}
		}

		/// <summary>
		/// The setter calls value.Equals, so the incoming value must not be null. The getter
		/// returns the raw field, which starts as "0".
		/// </summary>
		[Category("1.Info")]
		[Description("Overlay is enabled or not")]
		[DataMember(Name = "OverlayEnabled")]
		[JsonProperty(PropertyName = "overlay_enabled")]
		public string OverlayEnabled
		{
			get
			{
				return overlayEnabled;
			}
			set
			{
				if (value.Equals(this.overlayEnabled))
				{
					return;
				}

				this.overlayEnabled = value;
				this.NotifyPropertyChanged("OverlayEnabled");
			}
		}

		[Category("1.Info")]
		[Description("Option for tracking")]
		[DataMember(Name = "OverlayTrackingOption01")]
		[JsonProperty(PropertyName = "overlay_tracking_option01")]
		public string OverlayTrackingOption01
		{
			get
			{
				return this.overlayTrackingOption01 ?? string.Empty;
			}
			set
			{
				if (value == this.overlayTrackingOption01)
				{
					return;
				}

				this.overlayTrackingOption01 = value;
				this.NotifyPropertyChanged("OverlayTrackingOption01");
			}
		}

		[Category("1.Info")]
		[DataMember(Name = "PlatForm")]
		[JsonProperty(PropertyName = "platform")]
		public GamePlatform PlatForm
		{
			get
			{
				return this.platform;
			}
			set
			{
				if (value == this.platform)
				{
					return;
				}

				this.platform = value;
				this.NotifyPropertyChanged("PlatForm");
			}
		}

		/// <summary>
		/// A read parses the serialized text in sourceEx: null or empty gives DIRECT, and text that
		/// Enum.TryParse rejects gives UNKNOWN. The parse is case-sensitive and accepts digits, so
		/// "STEAM" and "2" both give STEAM while "steam" gives UNKNOWN. A write stores
		/// value.ToString(), which is the member name.
		/// </summary>
		[Category("1.Info")]
		[Description("How the game is acquired - Direct/Origin/Steam/Gamefly/Unknown")]
		public GameSourceEx SourceEx
		{
			get
			{
				GameSourceEx result;

				if (string.IsNullOrEmpty(this.sourceEx))
				{
					result = GameSourceEx.DIRECT;
				}
				else if (!Enum.TryParse<GameSourceEx>(this.sourceEx, out result))
				{
					result = GameSourceEx.UNKNOWN;
				}

				return result;
			}
			set
			{
				string val = value.ToString();
				if (this.sourceEx != val)
				{
					this.sourceEx = val;
					this.NotifyPropertyChanged("SourceEx");
				}
			}
		}

        /// <summary>
        /// Carries the serializer attributes for the source. The public SourceEx has none, so what
        /// gets stored is this text, not the enum value.
        /// </summary>
        [DataMember(Name = "SourceEx")]
        [JsonProperty(PropertyName = "source_ex")]
        protected string sourceEx { get; set; }

		/// <summary>
		/// The getter returns the raw value with no empty-string fallback, so callers can see null.
		/// The serialized form lives in the protected sourceExId below.
		/// </summary>
		[Category("1.Info")]
		[Description("Game ID of the corresponding source platform")]
		public string SourceExId
		{
			get
			{
				return this.sourceExId;
			}
			set
			{
				if (value == this.sourceExId)
				{
					return;
				}

				this.sourceExId = value;
				this.NotifyPropertyChanged("SourceExId");
			}
		}

		[Category("1.Info")]
		[Description("Current version of the game")]
		[DataMember(Name = "Version")]
		[JsonProperty(PropertyName = "version")]
		public string Version
		{
			get
			{
				return this.version ?? string.Empty;
			}
			set
			{
				if (value == this.version)
				{
					return;
				}

				this.version = value;
				this.NotifyPropertyChanged("Version");
			}
		}

		[DataMember(Name = "SourceExId")]
		[JsonProperty(PropertyName = "source_ex_id")]
		protected string sourceExId { get; set; }

		/// <summary>
		/// Besides identifying the entry, this value drives GetHashCode and the CoverArt result.
		/// Changing it while the signature sits in a hash-based collection leaves the signature
		/// filed under its old hash.
		/// </summary>
		[Category("2.Identification")]
		[DataMember(Name = "EntryGUID")]
		[JsonProperty(PropertyName = "entry_guid")]
		public Guid EntryGUID
		{
			get
			{
				return this.entryGuid;
			}
			set
			{
				if (value.Equals(this.entryGuid))
				{
					return;
				}
				this.entryGuid = value;
				this.NotifyPropertyChanged("EntryGUID");
			}
		}

		[Category("2.Identification")]
		[Browsable(true)]
		[DataMember(Name = "GameGUID")]
		[JsonProperty(PropertyName = "game_guid")]
		public Guid GameGUID
		{
			get
			{
				return this.gameGuid;
			}
			set
			{
				if (value.Equals(this.gameGuid))
				{
					return;
				}
				this.gameGuid = value;
				this.NotifyPropertyChanged("GameGUID");
			}
		}

		[Category("2.Identification")]
		[Browsable(true)]
		[DataMember(Name = "GameID")]
		[JsonProperty(PropertyName = "game_id")]
		public string GameID
		{
			get
			{
				return this.gameId ?? string.Empty;
			}
			set
			{
				if (value == this.gameId)
				{
					return;
				}

				this.gameId = value;
				this.NotifyPropertyChanged("GameID");
			}
		}

		[Category("2.Identification")]
		[Browsable(true)]
		[DataMember(Name = "MachineID")]
		[JsonProperty(PropertyName = "machine_id")]
		public string MachineID
		{
			get
			{
				return this.machineId ?? string.Empty;
			}
			set
			{
				if (value == this.machineId)
				{
					return;
				}

				this.machineId = value;
				this.NotifyPropertyChanged("MachineID");
			}
		}

		/// <summary>
		/// The setter passes the value through TrimQuotesInString before comparing and storing. A
		/// path wrapped in spaces and double quotes is therefore stored bare, while a null value
		/// stays null and reads back as empty.
		/// </summary>
		[Category("3.Launch Info")]
		[Description("Verified exe path of the game")]
		[Browsable(true)]
		[DataMember(Name = "LaunchExe")]
		[JsonProperty(PropertyName = "launch_exe")]
		public string LaunchExe
		{
			get
			{
				return this.launchExe ?? string.Empty;
			}
			set
			{
				string trimmedString = TrimQuotesInString(value);

				if (trimmedString == this.launchExe)
				{
					return;
				}

				this.launchExe = trimmedString;
				this.NotifyPropertyChanged("LaunchExe");
			}
		}

		[Category("3.Launch Info")]
		[Description("Launch Helper for the game")]
		[Browsable(true)]
		[DataMember(Name = "LaunchHelper")]
		[JsonProperty(PropertyName = "launch_helper")]
		public string LaunchHelper
		{
			get
			{
				return this.launchHelper ?? string.Empty;
			}
			set
			{
				if (value == this.launchHelper)
				{
					return;
				}

				this.launchHelper = value;
				this.NotifyPropertyChanged("LaunchHelper");
			}
		}

		[Category("3.Launch Info")]
		[Description("Exclude these exes from Launch Helper's match criteria when manually adding games")]
		[Browsable(true)]
		[DataMember(Name = "LaunchHelperExcludables")]
		[JsonProperty(PropertyName = "launch_helper_excludables")]
		public string LaunchHelperExcludables
		{
			get
			{
				return this.launchHelperExcludables ?? string.Empty;
			}
			set
			{
				if (value == this.launchHelperExcludables)
				{
					return;
				}

				this.launchHelperExcludables = value;
				this.NotifyPropertyChanged("LaunchHelperExcludables");
			}
		}

		[Category("3.Launch Info")]
		[Description("Optional parameters for launching the game")]
		[DataMember(Name = "LaunchParams")]
		[JsonProperty(PropertyName = "launch_params")]
		public string LaunchParams
		{
			get
			{
				return this.launchParams ?? string.Empty;
			}
			set
			{
				if (value == this.launchParams)
				{
					return;
				}

				this.launchParams = value;
				this.NotifyPropertyChanged("LaunchParams");
			}
		}

		[Category("3.Launch Info")]
		[Description("Verified URL of the steam game")]
		[Browsable(true)]
		[DataMember(Name = "LaunchUrl")]
		[JsonProperty(PropertyName = "launch_url")]
		public string LaunchUrl
		{
			get
			{
				return this.launchUrl ?? string.Empty;
			}
			set
			{
				if (value == this.launchUrl)
				{
					return;
				}

				this.launchUrl = value;
				this.NotifyPropertyChanged("LaunchUrl");
			}
		}

		[Category("4.Detect Info")]
		[Description("Alternative exe of the game")]
		[DataMember(Name = "AlternativeExe")]
		[JsonProperty(PropertyName = "alternative_exe")]
		public string AlternativeExe
		{
			get
			{
				return this.alternativeExe ?? string.Empty;
			}
			set
			{
				if (value == this.alternativeExe)
				{
					return;
				}

				this.alternativeExe = value;
				this.NotifyPropertyChanged("AlternativeExe");
			}
		}

		[Category("4.Detect Info")]
		[Description("Default exe of the game")]
		[DataMember(Name = "DefaultExe")]
		[JsonProperty(PropertyName = "default_exe")]
		public string DefaultExe
		{
			get
			{
				return this.defaultExe ?? string.Empty;
			}
			set
			{
				if (value == this.defaultExe)
				{
					return;
				}

				this.defaultExe = value;
				this.NotifyPropertyChanged("DefaultExe");
			}
		}

		[Category("4.Detect Info")]
		[Description("Default 32-Bit exe of the game")]
		[DataMember(Name = "DefaultExe32")]
		[JsonProperty(PropertyName = "default_exe32_bit")]
		public string DefaultExe32
		{
			get
			{
				return this.defaultExe32 ?? string.Empty;
			}
			set
			{
				if (value == this.defaultExe32)
				{
					return;
				}

				this.defaultExe32 = value;
				this.NotifyPropertyChanged("DefaultExe32");
			}
		}

		[Category("4.Detect Info")]
		[Description("Default 64-Bit exe of the game")]
		[DataMember(Name = "DefaultExe64")]
		[JsonProperty(PropertyName = "default_exe64_bit")]
		public string DefaultExe64
		{
			get
			{
				return this.defaultExe64 ?? string.Empty;
			}
			set
			{
				if (value == this.defaultExe64)
				{
					return;
				}

				this.defaultExe64 = value;
				this.NotifyPropertyChanged("DefaultExe64");
			}
		}

		[Category("4.Detect Info")]
		[Description("Default folder where the game can be found")]
		[DataMember(Name = "DefaultFolder")]
		[JsonProperty(PropertyName = "default_folder")]
		public string DefaultFolder
		{
			get
			{
				return this.defaultFolder ?? string.Empty;
			}
			set
			{
				if (value == this.defaultFolder)
				{
					return;
				}

				// Backslashes are turned into forward slashes before the trailing-separator check,
				// so a set value ends in a single forward slash.
				// For example, "C:\Games\X\" is stored as "C:/Games/X/".
				if (value.Contains(@"\"))
				{
					value = value.Replace(@"\", "/");
				}

				// An empty value gets no slash and stays empty, while "C:/Games/X" gains one and
				// becomes "C:/Games/X/".
				bool needToAddTrailingSlash = !string.IsNullOrEmpty(value) && !value.EndsWith("/");
				this.defaultFolder = needToAddTrailingSlash ? value + "/" : value;
				this.NotifyPropertyChanged("DefaultFolder");
			}
		}

		/// <summary>
		/// Unlike DefaultFolder, this keeps backslashes and ensures a trailing backslash, so
		/// "D:\Games\X" becomes "D:\Games\X\".
		/// </summary>
		[Category("4.Detect Info")]
		[Description("32-bit default folder where the game can be found")]
		[DataMember(Name = "DefaultFolder32")]
		[JsonProperty(PropertyName = "default_folder32_bit")]
		public string DefaultFolder32
		{
			get
			{
				return this.defaultFolder32 ?? string.Empty;
			}
			set
			{
				if (value == this.defaultFolder32)
				{
					return;
				}

				bool needToAddTrailingSlash = !string.IsNullOrEmpty(value) && !value.EndsWith(@"\");
				this.defaultFolder32 = needToAddTrailingSlash ? value + @"\" : value;
				this.NotifyPropertyChanged("DefaultFolder32");
			}
		}

		/// <summary>
		/// Backslashes become forward slashes as in DefaultFolder, but no trailing separator is
		/// added.
		/// </summary>
		[Category("4.Detect Info")]
		[Description("Default Parent Folder + Exe")]
		[DataMember(Name = "DefaultFolderExe")]
		[JsonProperty(PropertyName = "default_folder_exe")]
		public string DefaultFolderExe
		{
			get
			{
				return this.defaultFolderExe ?? string.Empty;
			}
			set
			{
				if (value == this.defaultFolderExe)
				{
					return;
				}

				if (value.Contains(@"\"))
				{
					value = value.Replace(@"\", "/");
				}

				this.defaultFolderExe = value;
				this.NotifyPropertyChanged("DefaultFolderExe");
			}
		}

		/// <summary>
		/// Stored exactly as given with backslashes intact; none of the normalization in
		/// DefaultFolderExe applies here.
		/// </summary>
		[Category("4.Detect Info")]
		[Description("32-bit default Parent Folder + Exe")]
		[DataMember(Name = "DefaultFolderExe32")]
		[JsonProperty(PropertyName = "default_folder_exe32_bit")]
		public string DefaultFolderExe32
		{
			get
			{
				return this.defaultFolderExe32 ?? string.Empty;
			}
			set
			{
				if (value == this.defaultFolderExe32)
				{
					return;
				}

				this.defaultFolderExe32 = value;
				this.NotifyPropertyChanged("DefaultFolderExe32");
			}
		}

		[Category("4.Detect Info")]
		[Description("Render method used in the game")]
		[DataMember(Name = "GameRenders")]
		[JsonProperty(PropertyName = "game_renders")]
		public string GameRenders
		{
			get
			{
				return this.gameRenders ?? string.Empty;
			}
			set
			{
				if (value == this.gameRenders)
				{
					return;
				}
				this.gameRenders = value;
				this.NotifyPropertyChanged("GameRenders");
			}
		}

		[Category("4.Detect Info")]
		[Description("Registry where the exe path of the game could be found")]
		[DataMember(Name = "RegistryKey")]
		[JsonProperty(PropertyName = "default_registry_key")]
		public string RegistryKey
		{
			get
			{
				return this.registryKey ?? string.Empty;
			}
			set
			{
				if (value == this.registryKey)
				{
					return;
				}

				this.registryKey = value;
				this.NotifyPropertyChanged("RegistryKey");
			}
		}

		[Category("4.Detect Info")]
		[Description("Registry key name where the exe path of the game could be found")]
		[DataMember(Name = "RegistryPathKeyName")]
		[JsonProperty(PropertyName = "default_registry_path_key_name")]
		public string RegistryPathKeyName
		{
			get
			{
				return this.registryPathKeyName ?? string.Empty;
			}
			set
			{
				if (value == this.registryPathKeyName)
				{
					return;
				}

				this.registryPathKeyName = value;
				this.NotifyPropertyChanged("RegistryPathKeyName");
			}
		}

		[Category("4.Detect Info")]
		[Description("The running executable of the game")]
		[DataMember(Name = "RunningExe")]
		[JsonProperty(PropertyName = "running_exe")]
		public string RunningExe
		{
			get
			{
				return this.runningExe ?? string.Empty;
			}
			set
			{
				if (value == this.runningExe)
				{
					return;
				}

				this.runningExe = value;
				this.NotifyPropertyChanged("RunningExe");
			}
		}

		[Category("Misc")]
		[Browsable(true)]
		[DataMember(Name = "DetectingMethod")]
		[JsonProperty(PropertyName = "detecting_method")]
		public DetectMethod DetectingMethod
		{
			get
			{
				return this.detectMethod;
			}
			set
			{
				if (value == this.detectMethod)
				{
					return;
				}

				this.detectMethod = value;
				this.NotifyPropertyChanged("DetectingMethod");
			}
		}

		/// <summary>
		/// The getter returns the raw field, so it can be null. CopyMissingGameSignatureSettings
		/// also checks whether this path exists on disk before keeping it.
		/// </summary>
		[Category("Misc")]
		[Browsable(true)]
		[DataMember(Name = "DisplayIconPath")]
		[JsonProperty(PropertyName = "display_icon_path")]
		public string DisplayIconPath
		{
			get
			{
				return this.displayIconPath;
			}
			set
			{
				if (value == this.displayIconPath)
				{
					return;
				}

				this.displayIconPath = value;
				this.NotifyPropertyChanged("DisplayIconPath");
			}
		}

		[Category("Misc")]
		[Browsable(true)]
		[DataMember(Name = "ProcessName")]
		[JsonProperty(PropertyName = "process_name")]
		public string ProcessName
		{
			get
			{
				return this.processName ?? string.Empty;
			}
			set
			{
				if (value == this.processName)
				{
					return;
				}

				this.processName = value;
				this.NotifyPropertyChanged("ProcessName");
			}
		}

		[Category("Misc")]
		[Browsable(true)]
		[DataMember(Name = "StartTime")]
		[JsonProperty(PropertyName = "start_time")]
		[TypeConverter(typeof(DateConverter))]
		public DateTime StartTime
		{
			get
			{
				return this.startTime;
			}
			set
			{
				if (value.Equals(this.startTime))
				{
					return;
				}

				this.startTime = value;
				this.NotifyPropertyChanged("StartTime");
			}
		}

		[Category("Misc")]
		[Browsable(true)]
		[DataMember(Name = "StopTime")]
		[JsonProperty(PropertyName = "stop_time")]
		[TypeConverter(typeof(DateConverter))]
		public DateTime StopTime
		{
			get
			{
				return this.stopTime;
			}
			set
			{
				if (value.Equals(this.stopTime))
				{
					return;
				}

				this.stopTime = value;
				this.NotifyPropertyChanged("StopTime");
			}
		}

		/// <summary>
		/// CopyMissingGameSignatureSettings treats 0 as unknown and then takes the other
		/// signature's size. The value takes no part in Equals.
		/// </summary>
		[Category("1.Info")]
		[Description("Install Size of the game")]
		[DataMember(Name = "InstallSize")]
		[JsonProperty(PropertyName = "installSize")]
		public long InstallSize
		{
			get
			{
				return this.installSize;
			}
			set
			{
				if (value == this.installSize)
				{
					return;
				}

				this.installSize = value;
				this.NotifyPropertyChanged("InstallSize");
			}
		}
		#endregion

		#region Public Methods
		/// <summary>
		/// Uses only its argument, not instance state. Seven sources map to fixed folder names.
		/// Every other value falls through to ToString, so UWP gives "UWP" and an undefined number
		/// such as 99 gives "99".
		/// </summary>
		public string ToFolderString(GameSourceEx source)
		{
			string folderString = string.Empty;
			switch(source)
			{
				case GameSourceEx.ARC:
				{
					folderString = "Arc";
					break;
				}
				case GameSourceEx.BETHESDA:
				{
					folderString = "Bethesda";
					break;
				}
				case GameSourceEx.EPIC:
				{
					folderString = "Epic";
					break;
				}
				case GameSourceEx.GOGGALAXY:
				{
					folderString = "GOG";
					break;
				}
				case GameSourceEx.ORIGIN:
				{
					folderString = "Origin";
					break;
				}
				case GameSourceEx.STEAM:
				{
					folderString = "Steam";
					break;
				}
                case GameSourceEx.UPLAY:
                {
                    folderString = "Ubisoft";
                    break;
                }
                default:
				{
					folderString = source.ToString();
					break;
				}
			}
			return folderString;
		}

		/// <summary>
		/// Creates a new T and copies every public property of this instance's runtime type whose
		/// name also exists on T, going through the setters. Setter normalization therefore
		/// applies, and the null-to-empty getters carry over, so a null displayName becomes "" on
		/// the copy. Any exception, such as T lacking a parameterless constructor or a setter
		/// throwing, makes the method return null instead of a partial copy.
		/// </summary>
		public T Clone<T>() where T : GameSignature
		{
			T copyTo;
			try
			{
				copyTo = (T)Activator.CreateInstance(typeof(T));

				Type copyToType = copyTo.GetType();

				// For each property in this, get its value and set it to the appropriate prop in copyTo if it exists
				foreach (PropertyInfo propertyInfo in this.GetType().GetProperties())
				{
					object value = propertyInfo.GetValue(this);
					PropertyInfo copyToProp = copyToType.GetProperty(propertyInfo.Name);

					if (copyToProp != null)
					{
						copyToProp.SetValue(copyTo, value);
					}
				}
			}
			catch (Exception)
			{
				copyTo = null;
			}

			return copyTo;
		}

        /// <summary>
        /// Copies every public instance property declared on GameSignature from the argument onto
        /// this object; properties added by a subclass are not included. Each value goes through
        /// its setter, so PropertyChanged fires once per changed property.
        /// </summary>
        public void CopyAllGameSignatureSettings(GameSignature gameSignature)
        {
            foreach (PropertyInfo property in typeof(GameSignature).GetProperties(BindingFlags.Instance | BindingFlags.Public))
            {
                object value = property.GetValue(gameSignature);

                // Null strings become empty before SetValue. The DisplayIconPath, IncludeInMgl and
                // SourceExId getters can return null, and the OverlayEnabled and DefaultFolder
                // setters call methods on the incoming value.
                if (value == null && property.PropertyType == typeof(string))
                {
                    value = string.Empty;
                }

                property.SetValue(this, value);
            }
        }

        /// <summary>
        /// Overwrites a chosen subset of settings from the argument, with LaunchUrl and SourceExId
        /// following their own rules below. LaunchExe, LaunchHelper, the folder paths, MachineID,
        /// DetectingMethod, DisplayIconPath and the timestamps are left untouched.
        /// </summary>
        public void CopyGameSignatureSettings(GameSignature gameSignature)
        {
            LaunchParams = gameSignature.LaunchParams;
            OverlayEnabled = gameSignature.OverlayEnabled;
            OverlayDefault = gameSignature.OverlayDefault;
            OverlayTrackingOption01 = gameSignature.OverlayTrackingOption01;

            GameID = gameSignature.GameID;
            // The argument's CoverArt is the value computed from its own EntryGUID and ends up in
            // this object's coverArt field.
            CoverArt = gameSignature.CoverArt;
            GameTitle = gameSignature.GameTitle;
            EntryGUID = gameSignature.EntryGUID;
            GameGUID = gameSignature.GameGUID;

            DisplayName = gameSignature.DisplayName;
            GameInfo = gameSignature.GameInfo;
            GameInfoRIG = gameSignature.GameInfoRIG;
            GameGenres = gameSignature.GameGenres;
            InstallSize = gameSignature.InstallSize;

            // For the STEAM source with a non-null id, LaunchUrl is rebuilt from the fixed
            // rungameid prefix plus SourceExId, even over an existing URL; id 440 gives the prefix
            // followed by 440, and an empty id gives the bare prefix. Otherwise the argument's URL
            // only fills an empty one.
            if (gameSignature.SourceEx == GameSourceEx.STEAM && gameSignature.SourceExId != null)
            {
                LaunchUrl = @"steam://rungameid/" + gameSignature.SourceExId;
            }
            else if (string.IsNullOrEmpty(this.LaunchUrl) && !string.IsNullOrEmpty(gameSignature.LaunchUrl))
            {
                LaunchUrl = gameSignature.LaunchUrl;
            }

            DefaultExe = gameSignature.DefaultExe;
            DefaultExe32 = gameSignature.DefaultExe32;
            DefaultExe64 = gameSignature.DefaultExe64;
            LaunchHelperExcludables = gameSignature.LaunchHelperExcludables;
            RunningExe = gameSignature.RunningExe;
            Manufacturer = gameSignature.Manufacturer;
            SourceEx = gameSignature.SourceEx;
            RegistryKey = gameSignature.RegistryKey;
            RegistryPathKeyName = gameSignature.RegistryPathKeyName;
            GameRenders = gameSignature.GameRenders;

            // SourceExId is filled only when this one is empty, so an existing id wins, whereas
            // SourceEx above is always overwritten.
            if (string.IsNullOrEmpty(SourceExId))
            {
                SourceExId = gameSignature.SourceExId;
            }
        }

		/// <summary>
		/// Makes this object a portable copy of the argument. It first copies every public
		/// property, then rewrites STEAM library paths and Program Files prefixes, and then resets
		/// detection, session and launch fields. The copy has to come first because each later step
		/// edits the copied values.
		/// </summary>
		public void CopyGameSignatureSettingsForMgl(GameSignature gameSignature)
		{
			// Copy all first, and re-wire the paths accordingly in the next steps.
			foreach (PropertyInfo property in this.GetType().GetProperties(BindingFlags.Instance | BindingFlags.Public))
			{
				object value = property.GetValue(gameSignature);
				property.SetValue(this, value);
			}

			if (this.SourceEx == GameSourceEx.STEAM)
			{
				// use environment variable represents where programs are installed 
				// for better portability of the game launcher installer.
				// replace %ProgramFiles%\Steam\SteamApp

				if (!String.IsNullOrEmpty(defaultFolder))
				{
					// These rewrites assign the backing fields directly and bypass the setters, so
					// no PropertyChanged is raised and no slash normalization happens. The match
					// ignores case, and idx > 0 leaves a match at the very start untouched.
					int idx = defaultFolder.IndexOf("steamapps\\common\\", StringComparison.CurrentCultureIgnoreCase);
					if (idx > 0)
					{
						this.defaultFolder = "%ProgramFiles%\\Steam\\" + defaultFolder.Substring(idx, defaultFolder.Length - idx);
					}
				}

				if (!String.IsNullOrEmpty(defaultFolder32))
				{
					// For example, "D:\Lib\steamapps\common\Foo\" keeps the tail from "steamapps"
					// and gets the fixed %ProgramFiles% folder literal placed in front of it.
					int idx = defaultFolder32.IndexOf("steamapps\\common\\", StringComparison.CurrentCultureIgnoreCase);
					if (idx > 0)
					{
						this.defaultFolder32 = "%ProgramFiles%\\Steam\\" + defaultFolder32.Substring(idx, defaultFolder32.Length - idx);
					}
				}

				if (!String.IsNullOrEmpty(defaultFolderExe))
				{
					int idx = defaultFolderExe.IndexOf("\\steamapps\\common\\", StringComparison.CurrentCultureIgnoreCase);
					if (idx > 0)
					{
						this.defaultFolderExe = defaultFolderExe.Substring(idx, defaultFolderExe.Length - idx);
					}
				}

				if (!String.IsNullOrEmpty(defaultFolderExe32))
				{
					// The exe paths keep the tail from the leading backslash with nothing placed
					// in front, so "D:\Lib\steamapps\common\Foo\foo.exe" becomes
					// "\steamapps\common\Foo\foo.exe".
					int idx = defaultFolderExe32.IndexOf("\\steamapps\\common\\", StringComparison.CurrentCultureIgnoreCase);
					if (idx > 0)
					{
						this.defaultFolderExe32 = defaultFolderExe32.Substring(idx, defaultFolderExe32.Length - idx);
					}
				}
			}

			// Runs for every source, not only STEAM. The converted folders go back through their
			// setters, which apply their trailing-separator rules again.
			DefaultFolder = GetProgramFilesEnvironmentVariable(DefaultFolder);
			DefaultFolder32 = GetProgramFilesEnvironmentVariable(DefaultFolder32);

			// Resets the detection method, icon, launch exe, machine id and process name, and sets
			// the three timestamps to DateTime.MinValue, so the copy carries none of the source's
			// detection or play-time state.
			DetectingMethod = DetectMethod.NONE;
			DisplayIconPath = null;
			LastInteractTime = System.DateTime.MinValue;
			LaunchExe = null;
			MachineID = null;
			ProcessName = null;
			StartTime = System.DateTime.MinValue;
			StopTime = System.DateTime.MinValue;

			// don't launch using url for steam games.
			// steam path is modified by user, need to use LaunchExe to fix the path.
			if (SourceEx != GameSourceEx.STEAM)
			{
				// Non-STEAM URLs are trimmed, and an empty result becomes null, so a URL of only
				// spaces ends as null.
				LaunchUrl = LaunchUrl?.Trim();
				LaunchUrl = string.IsNullOrEmpty(LaunchUrl) ? null : LaunchUrl;
			}
			else
			{
				LaunchUrl = null;
			}

			// Reads the field, so a null name is skipped. Both marks are removed anywhere in the
			// name: "Game™ Two®" becomes "Game Two".
			if (!string.IsNullOrEmpty(displayName))
			{
				DisplayName = displayName.Replace("™", string.Empty).Replace("®", string.Empty);
			}
		}

		/// <summary>
		/// Fills only the fields that are empty here: strings that are null or empty, Guids equal
		/// to Guid.Empty, and InstallSize at 0. Values already present are never overwritten.
		/// SourceEx, the folders and LaunchExe are not touched.
		/// </summary>
		public void CopyMissingGameSignatureSettings(GameSignature gameSignature)
		{
			// Copy Information
			if (string.IsNullOrEmpty(LaunchParams))
			{
				LaunchParams = gameSignature.LaunchParams;
			}

			if (string.IsNullOrEmpty(OverlayTrackingOption01))
			{
				OverlayTrackingOption01 = gameSignature.OverlayTrackingOption01;
			}

			if (string.IsNullOrEmpty(GameID))
			{
				GameID = gameSignature.GameID;
			}

			if (EntryGUID == Guid.Empty)
			{
				EntryGUID = gameSignature.EntryGUID;
			}

			if (GameGUID == Guid.Empty)
			{
				GameGUID = gameSignature.GameGUID;
			}

			if (string.IsNullOrEmpty(DisplayName))
			{
				DisplayName = gameSignature.DisplayName;
			}

			if (string.IsNullOrEmpty(GameInfo))
			{
				GameInfo = gameSignature.GameInfo;
			}

			if (string.IsNullOrEmpty(GameInfoRIG))
			{
				GameInfoRIG = gameSignature.GameInfoRIG;
			}

			if (string.IsNullOrEmpty(GameGenres))
			{
				GameGenres = gameSignature.GameGenres;
			}

            if (InstallSize == 0)
            {
                InstallSize = gameSignature.InstallSize;
            }

            // Copy Launch Info
            if (string.IsNullOrEmpty(LaunchUrl))
			{
				LaunchUrl = gameSignature.LaunchUrl;
			}

            if (string.IsNullOrEmpty(SourceExId))
            {
                SourceExId = gameSignature.SourceExId;
            }

            if (string.IsNullOrEmpty(DefaultExe))
			{
				DefaultExe = gameSignature.DefaultExe;
			}

			if (string.IsNullOrEmpty(DefaultExe32))
			{
				DefaultExe32 = gameSignature.DefaultExe32;
			}

			if (string.IsNullOrEmpty(DefaultExe64))
			{
				DefaultExe64 = gameSignature.DefaultExe64;
			}

			if (string.IsNullOrEmpty(LaunchHelper))
			{
				LaunchHelper = gameSignature.LaunchHelper;
			}

			if (string.IsNullOrEmpty(LaunchHelperExcludables))
			{
				LaunchHelperExcludables = gameSignature.LaunchHelperExcludables;
			}

			// Copy Detect Info
			if (string.IsNullOrEmpty(Manufacturer))
			{
				Manufacturer = gameSignature.Manufacturer;
			}

			// The icon is replaced when this one is empty or no longer exists on disk, but only by
			// a path that does exist. If neither file exists, this one is kept. Each check queries
			// the file system.
			if (string.IsNullOrEmpty(DisplayIconPath) || !File.Exists(DisplayIconPath))
			{
				if (!string.IsNullOrEmpty(gameSignature.DisplayIconPath) && File.Exists(gameSignature.DisplayIconPath))
				{
					DisplayIconPath = gameSignature.DisplayIconPath;
				}
			}

			if (string.IsNullOrEmpty(GameRenders))
			{
				GameRenders = gameSignature.GameRenders;
			}
		}
		#endregion

		#region Public Overridden Methods
		public override bool Equals(object obj)
		{
			if (obj == null)
			{
				return false;
			}

			// No == operator is defined on this class, so this is a reference check that
			// short-cuts comparing an instance with itself.
			if (this == obj)
			{
				return true;
			}

			if (!(obj is GameSignature))
			{
				return false;
			}

			return this.Equals((GameSignature)obj);
		}

		/// <summary>
		/// Compares almost every backing field. Strings go through StringCompare, so null versus ""
		/// and differences in case or surrounding spaces count as equal. overlayEnabled uses exact
		/// ==, and SourceEx compares the parsed enum, so a sourceEx of "" equals one of "DIRECT".
		/// includeInMgl, installSize, coverArt and oldEntryGuid take no part.
		/// </summary>
		public bool Equals(GameSignature other)
		{
			bool result = false;

			if (StringCompare(alternativeExe, other.alternativeExe) &&
				StringCompare(defaultExe, other.defaultExe) &&
				StringCompare(defaultExe32, other.defaultExe32) &&
				StringCompare(defaultExe64, other.defaultExe64) &&
				StringCompare(defaultFolder, other.defaultFolder) &&
				StringCompare(defaultFolder32, other.defaultFolder32) &&
				StringCompare(defaultFolderExe, other.defaultFolderExe) &&
				StringCompare(defaultFolderExe32, other.defaultFolderExe32) &&
				StringCompare(displayIconPath, other.displayIconPath) &&
				StringCompare(displayName, other.displayName) &&
				entryGuid.Equals(other.entryGuid) &&
				gameGuid.Equals(other.gameGuid) &&
				StringCompare(gameId, other.gameId) &&
				StringCompare(gameInfo, other.gameInfo) &&
				StringCompare(gameInfoRig, other.gameInfoRig) &&
				StringCompare(genre, other.genre) &&
				StringCompare(gameRenders, other.gameRenders) &&
				detectMethod == other.detectMethod &&
				lastInteractTime.Equals(other.lastInteractTime) &&
				StringCompare(launchExe, other.launchExe) &&
				StringCompare(launchHelper, other.launchHelper) &&
				StringCompare(launchHelperExcludables, other.launchHelperExcludables) &&
				StringCompare(launchParams?.Trim(), other.launchParams?.Trim()) &&
				StringCompare(launchUrl, other.launchUrl) &&
				StringCompare(machineId, other.machineId) &&
				StringCompare(manufacturer, other.manufacturer) &&
				overlayDefault == other.overlayDefault &&
				overlayEnabled == other.overlayEnabled &&
				StringCompare(overlayTrackingOption01, other.overlayTrackingOption01) &&
				platform == other.platform &&
				StringCompare(processName, other.processName) &&
				StringCompare(registryKey, other.registryKey) &&
				StringCompare(registryPathKeyName, other.registryPathKeyName) &&
				StringCompare(renderOptionDx9, other.renderOptionDx9) &&
				StringCompare(runningExe, other.runningExe) &&
				startTime.Equals(other.startTime) &&
				stopTime.Equals(other.stopTime) &&
				StringCompare(sourceExId, other.sourceExId) &&
				this.SourceEx == other.SourceEx)
			{
				result = true;
			}

			
			return result;
		}

		/// <summary>
		/// Equal signatures always share entryGuid, so hashing on it alone agrees with Equals.
		/// Unequal signatures with the same entry simply collide.
		/// </summary>
		public override int GetHashCode()
		{
			return this.EntryGUID.GetHashCode();
		}

		/// <summary>
		/// Uses the raw fields; string.Format renders a null displayName or launchExe as empty
		/// text.
		/// </summary>
		public override string ToString()
		{
			return string.Format("DisplayName: {0}, EntryGuid: {1}, LaunchExe: {2}", displayName, entryGuid, launchExe);
		}
		#endregion

		#region Protected Members
		/// <summary>
		/// Every setter in this class passes the property name explicitly; CallerMemberName only
		/// supplies it when the argument is omitted.
		/// </summary>
		protected void NotifyPropertyChanged([CallerMemberName] string info = null)
		{
			if (PropertyChanged != null)
			{
				PropertyChanged(this, new PropertyChangedEventArgs(info));
			}
		}

		/// <summary>
		/// Two null-or-empty values are equal, and one empty with one non-empty are unequal before
		/// any trimming, so null versus "  " is false. " Foo " versus "foo" is true once both are
		/// trimmed and compared ignoring case in the current culture.
		/// </summary>
		protected bool StringCompare(string arg1, string arg2)
		{
			if (string.IsNullOrEmpty(arg1) && string.IsNullOrEmpty(arg2))
			{
				return true;
			}

			if (string.IsNullOrEmpty(arg1) && !string.IsNullOrEmpty(arg2))
			{
				return false;
			}

			if (!string.IsNullOrEmpty(arg1) && string.IsNullOrEmpty(arg2))
			{
				return false;
			}

			return string.Equals(arg1?.Trim(), arg2?.Trim(), StringComparison.CurrentCultureIgnoreCase);
		}
		#endregion

		#region Private Members
		/// <summary>
		/// Trims whitespace, then strips every leading and trailing double quote, but only when the
		/// first character is a quote. A value with only a trailing quote keeps it, spaces inside
		/// the quotes survive, and null or empty input is returned unchanged.
		/// </summary>
		private static string TrimQuotesInString(string value)
		{
			if (!String.IsNullOrEmpty(value))
			{
				value = value.Trim();

				if (!String.IsNullOrEmpty(value) && value.Length > 0 && value[0] == '\"')
				{
					return value.Trim(quotes);
				}
			}
			return value;
		}

		/// <summary>
		/// Example with programFiles "\Program Files\" and programFilesX86 "\Program Files (x86)\":
		/// "C:\Program Files (x86)\Game\" is not matched by the first Replace, becomes
		/// "C:%ProgramFiles%\Game\" after the second, and then loses its leading "C:" to give
		/// "%ProgramFiles%\Game\". Replace is ordinal and case-sensitive, and the drive strip
		/// happens only when programFilesX86 is set and only for C.
		/// </summary>
		private string GetProgramFilesEnvironmentVariable(string input)
		{
			if (string.IsNullOrEmpty(input))
			{
				return input;
			}

			string output = input.Replace(programFiles, programfilesEnvVar);

			if (!string.IsNullOrEmpty(GameSignature.programFilesX86))
			{
				output = output.Replace(GameSignature.programFilesX86, programfilesEnvVar);

				if (output.StartsWith("C:", StringComparison.CurrentCultureIgnoreCase))
				{
					output = output.Substring(2, (output.Length - 2));
				}
			}

			return output;
		}
		#endregion

		#region Callbacks
		[OnDeserializing()]
		private void OnDeserialized(StreamingContext context)
		{
		}
		#endregion
	}
}
