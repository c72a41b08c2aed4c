using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.Serialization;
using Newtonsoft.Json;

namespace Ixtelin.GameScannerCommon
{
    /// <summary>
    /// Result of egid download info operation
    /// </summary>
    public class GameInfoCollectionDownloadResult
    {
        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="status">EGID download status</param>
        /// <param name="result">EGID download result</param>
        /// <param name="totalCount">Donwload result count</param>
        public GameInfoCollectionDownloadResult(EgidDownloadStatus status, List<GameSignature> result, int totalCount)
        {
            // The list is stored as given, with no copy and no null check. TotalCount is kept
            // separately and is not derived from Result.Count.
            Status = status;
            Result = result;
            TotalCount = totalCount;
        }

        /// <summary>
        /// EGID download status
        /// </summary>
        public EgidDownloadStatus Status { get; set; }

        /// <summary>
        /// Result of the EGID download operation
        /// </summary>
        public List<GameSignature> Result { get; set; }

        /// <summary>
        /// Total count of the EGID download response
        /// </summary>
        public int TotalCount { get; set; }
    }

    /// <summary>
    /// Result of egid upload info operation
    /// </summary>
    public class GameInfoUploadResult
    {
        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="status">EGID upload status</param>
        /// <param name="gameInfo">EGID upload result</param>
        public GameInfoUploadResult(EgidUploadStatus status, GameSignature gameInfo)
        {
            // The signature is stored as given and may be null.
            Status = status;
            GameInfo = gameInfo;
        }

        /// <summary>
        /// EGID upload status
        /// </summary>
        public EgidUploadStatus Status { get; set; }

        /// <summary>
        /// Result of the EGID upload operation
        /// </summary>
        public GameSignature GameInfo { get; set; }
    }

    /// <summary>
    /// Result of egid download info operation
    /// </summary>
    public class GameInfoDownloadResult
    {
        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="status">EGID download status</param>
        /// <param name="result">EGID download result</param>
        public GameInfoDownloadResult(EgidDownloadStatus status, GameSignature result)
        {
            // The signature is stored as given and may be null.
            Status = status;
            Result = result;
        }

        /// <summary>
        /// EGID download status
        /// </summary>
        [JsonProperty("status")]
        public EgidDownloadStatus Status { get; set; }

        /// <summary>
        /// Result of the EGID download operation
        /// </summary>
        [JsonProperty("result")]
        public GameSignature Result { get; set; }
    }

    // Game Last Played Data Contracts

    /// <summary>
    /// GameLastPlayedInfo class that contains Ixtelin game lastest played information.
    /// </summary>
    [DataContract(Name = "GameLastPlayedInfo", Namespace = "")]
    public class GameLastPlayedInfo
    {
        /// <summary>
        /// Constructor
        /// </summary>
        public GameLastPlayedInfo()
        {
            // GameInfo starts as an empty instance so that IsMatch and ToString can read its
            // fields without a null check.
            GameInfo = new GameInfo();
            // DateTime.MinValue marks an entry that has never been played. It sorts last under
            // OrderLastPlayedList.
            LastPlayedDateTime = new DateTime();
        }

        /// <summary>
        /// Gets or sets the last played DateTime.
        /// </summary>
        [DataMember(Name = "LastPlayedDateTime")]
        [JsonProperty("lastPlayedDateTime")]
        public DateTime LastPlayedDateTime { get; set; }

        /// <summary>
        /// Gets or sets the game info.
        /// </summary>
        [DataMember(Name = "GameInfo")]
        [JsonProperty("gameInfo")]
        public GameInfo GameInfo { get; set; }

        /// <summary>
        /// Returns true if this last played game entry corresponds to the given game info.
        /// </summary>
        public bool IsMatch(GameInfo gameInfo)
        {
            // guid match
            bool isGuidMatch = gameInfo.INFO_EntryGUID != Guid.Empty && GameInfo.INFO_EntryGUID == gameInfo.INFO_EntryGUID;
            // exe match
            bool isExeMatch = !string.IsNullOrEmpty(this.GameInfo.INFO_LaunchExe) && !string.IsNullOrEmpty(gameInfo.INFO_LaunchExe) && this.GameInfo.INFO_LaunchExe.Equals(gameInfo.INFO_LaunchExe, StringComparison.CurrentCultureIgnoreCase);
            // gameId match
            bool isGameIdMatch = !string.IsNullOrEmpty(this.GameInfo.INFO_GameID) && !string.IsNullOrEmpty(gameInfo.INFO_GameID) && this.GameInfo.INFO_GameID.Equals(gameInfo.INFO_GameID, StringComparison.CurrentCultureIgnoreCase);
            // display name match
            bool isDisplayNameMatch = !string.IsNullOrEmpty(this.GameInfo.INFO_DisplayName) && !string.IsNullOrEmpty(gameInfo.INFO_DisplayName) && this.GameInfo.INFO_DisplayName.Equals(gameInfo.INFO_DisplayName, StringComparison.CurrentCultureIgnoreCase);

            // Any single identifier match counts, including a case-insensitive display-name match.
            // An empty Guid on the argument never matches, and empty strings never match. Unlike
            // GameSettings.IsMatch, a LaunchExe match is not narrowed by SteamId here.
            return isGuidMatch || isExeMatch || isGameIdMatch || isDisplayNameMatch;
        }

        /// <summary>
        /// Converts the GameLastPlayInfo to a printable string.
        /// </summary>
        public override string ToString()
        {
            // The nested GameInfo is printed inside parentheses using its own ToString.
            return $"LastPlayedDateTime: {LastPlayedDateTime}, GameInfo: ({GameInfo})";
        }
    }

    /// <summary>
    /// Carries the game list version and the lowest server version it works with. Both are kept as
    /// dotted strings and parsed on each comparison.
    /// </summary>
    [DataContract(Name = "GameListInfo", Namespace = "")]
    public class GameListInfo
    {
        private string minimumCompatibleServerVersion;

        private string version;

        [Browsable(true)]
        [DataMember(Name = "MinimumCompatibleServerVersion")]
        [JsonProperty("minimumCompatibleServerVersion")]
        public string MinimumCompatibleServerVersion
        {
            get { return minimumCompatibleServerVersion; }
            set { minimumCompatibleServerVersion = value; }
        }

        [Browsable(true)]
        [DataMember(Name = "Version")]
        [JsonProperty("version")]
        public string Version
        {
            get { return version; }
            set { version = value; }
        }

        /// <summary>
        /// Based on the given MGL version check if the cached version is newer.
        /// </summary>
        /// <param name="otherMglVersion"></param>
        public bool IsMglVersionNewer(string otherMglVersion)
        {
            // A cached list with no version is never considered newer.
            if (string.IsNullOrEmpty(version))
            {
                return false;
            }

            // Any cached version is newer than a missing one.
            if (string.IsNullOrEmpty(otherMglVersion))
            {
                return true;
            }

            // Parts are compared numerically, not as text. For example, 2.10 against 2.9 compares
            // 10 with 9 and returns true.
            string[] ourVer = version.Split('.');
            string[] otherVer = otherMglVersion.Split('.');

            bool isMglNewer = false;
            // Only the common leading parts are compared. 1.2 against 1.2.3 compares two equal
            // parts and returns false, so a longer version is not treated as newer.
            for (int i = 0; i < ourVer.Length && i < otherVer.Length; i++)
            {
                bool isOurVerNum = int.TryParse(ourVer[i], out int ourVerNum);
                bool isOtherVerNum = int.TryParse(otherVer[i], out int otherVerNum);

                if (isOurVerNum && isOtherVerNum)
                {
                    // Equal parts leave the result false and move on to the next part. The first
                    // unequal part decides the result.
                    isMglNewer = ourVerNum > otherVerNum;
                    if (isMglNewer)
                    {
                        break;
                    }
                    else if (ourVerNum < otherVerNum)
                    {
                        break;
                    }
                }
                else if (!isOurVerNum)
                {
                    // A non-numeric part on our side makes ours not newer, whatever the other side
                    // holds.
                    isMglNewer = false;
                    break;
                }
                else if (!isOtherVerNum)
                {
                    // Reached only when our part is numeric and the other part is not. The numeric
                    // side wins.
                    isMglNewer = true;
                    break;
                }
            }

            // Identical versions return false.
            return isMglNewer;
        }

        public bool IsVersionCompatible(Version serverVersion)
        {
            // A null Version is not compatible.
            if(serverVersion == null)
            {
                return false;
            }

            // Version.ToString prints only the components that are set, so a two-part Version
            // fails the four-part check in the string overload.
            return IsVersionCompatible(serverVersion.ToString());
        }

        /// <summary>
        /// Check for version comapatiblity
        /// </summary>
        /// <param name="serverVersion"></param>
        /// <returns></returns>
        public bool IsVersionCompatible(string serverVersion)
        {
            // A missing server version is never compatible.
            if (string.IsNullOrEmpty(serverVersion))
            {
                return false;
            }

            // No minimum means the list accepts any non-empty server version.
            if(string.IsNullOrEmpty(minimumCompatibleServerVersion))
            {
                return true;
            }

            string[] minServerVerStr = minimumCompatibleServerVersion.Split('.');
            // Both versions must have exactly four dotted parts. Any other count is not
            // compatible.
            if (minServerVerStr.Length != 4)
            {
                return false;
            }

            string[] serverVerStr = serverVersion.Split('.');
            // A server version such as 1.2.3 with three parts is rejected here before any numbers
            // are compared.
            if (serverVerStr.Length != 4)
            {
                return false;
            }

            bool isMglCompatible = true;
            for (int i = 0; i < 4 && isMglCompatible; i++)
            {
                if (int.TryParse(minServerVerStr[i], out int minServerVer) && int.TryParse(serverVerStr[i], out int serverVer))
                {
                    isMglCompatible = serverVer >= minServerVer;
                    if (serverVer == minServerVer)
                    {
                        continue;
                    }
                    else
                    {
                        break;
                    }
                }
                else
                {
                    // A non-numeric part on either side makes the versions not compatible. The
                    // loop stops because its condition checks isMglCompatible.
                    isMglCompatible = false;
                }
            }

            return isMglCompatible;
        }
    }

    /// <summary>
    /// GameLastPlayedList class that contains a list of the most recent played game.
    /// </summary>
    [DataContract(Name = "GameLastPlayedList", Namespace = "")]
    public class GameLastPlayedList
    {
        #region Constructors

        /// <summary>
        /// Constructor
        /// </summary>
        public GameLastPlayedList()
        {
            // Starts with an empty list so that OrderLastPlayedList never sees null after default
            // construction.
            LastPlayedList = new List<GameLastPlayedInfo>();
            // The placeholder "Unknown" is used until the real machine values are assigned.
            MachineId = "Unknown";
            MachineName = "Unknown";
        }

        #endregion Constructors

        #region Properties

        /// <summary>
        /// A list of the most recent played game info.
        /// </summary>
        [DataMember(Name = "LastPlayedList")]
        public List<GameLastPlayedInfo> LastPlayedList { get; set; }

        /// <summary>
        /// Gets or sets the machine id used for resolving conflict by server.
        /// </summary>
        [DataMember(Name = "MachineId")]
        public string MachineId { get; set; }

        /// <summary>
        /// Gets or sets the machine name.
        /// </summary>
        [DataMember(Name = "MachineName")]
        public string MachineName { get; set; }

        #endregion

        #region Public methods
        /// <summary>
        /// Order last played list in a descending DateTime order.
        /// </summary>
        public void OrderLastPlayedList()
        {
            // Replaces the list with a new sorted copy, so references held to the old list do not
            // see the new order. The sort is stable, so entries with equal times keep their
            // relative order.
            LastPlayedList = LastPlayedList.OrderByDescending(g => g.LastPlayedDateTime).ToList();
        }

        #endregion Public methods
    }

    /// <summary>
    /// GameSettings class that contains a list of GameSetting.
    /// </summary>
    [DataContract(Name = "GameSettingsList", Namespace = "")]
    public class GameSettingsList
    {
        #region Constructors

        /// <summary>
        /// Default Constructor
        /// </summary> 
        public GameSettingsList() : this(string.Empty)
        {
        }

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="userId">The user id the GameSettingsList is associated with</param>
        public GameSettingsList(string userId)
        {
            // An empty user id is the default when none is given.
            UserId = userId;
            // Starts with an empty list so that callers can add settings without a null check.
            SettingsList = new List<GameSettings>();
        }

        #endregion Constructors

        #region Properties

        /// <summary>
        /// Gets or sets a list of GameSetting.
        /// </summary>
        [DataMember(Name = "SettingsList")]
        [JsonProperty("settingsList")]
        public List<GameSettings> SettingsList { get; set; }

        /// <summary>
        /// Gets or sets the machine Id used to resolve sync action to the correct user list.
        /// </summary>
        [DataMember(Name = "UserId")]
        [JsonProperty("userId")]
        public string UserId { get; set; }

        #endregion
    }

    /// <summary>
    /// GameSettings class that contains an user/app settings for a game.
    /// </summary>
    [DataContract(Name = "GameSettings", Namespace = "")]
    public class GameSettings : INotifyPropertyChanged, IEquatable<GameSettings>
    {

        #region Fields

        private string displayAlias;

        private string displayName;

        private Guid entryGUID;

        private string gameColor;

        private string gameID;

        private bool isFavorite;

        private bool isHidden;

        private bool isHWBoostON;

        private bool isOverlayON;

        private string launchExe;

        private string steamId;

        private DateTime userLastInteractTime;

        private string userLaunchParams;

        private int userTotalGameplayCount;

        private int userTotalPlayedTime;

        private string workingDirectory;

        /// <summary>
        /// Keys are app names compared case-insensitively in the current culture. Every constructor
        /// and deserialization recreates the dictionary with this comparer.
        /// </summary>
        private ConcurrentDictionary<string, bool> perAppIsOverlayON;

        #endregion Fields

        #region Constructors

        /// <summary>
        /// Constructor
        /// </summary>
        public GameSettings()
        {
            // The comparer does not survive serialization, so it is set here and again in
            // OnDeserializing.
            ATT_PerAppIsOverlayON = new ConcurrentDictionary<string, bool>(StringComparer.CurrentCultureIgnoreCase);
        }

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="gameSignature">Signature for a game</param>
        public GameSettings(GameSignature gameSignature)
        {
            // This constructor dereferences gameSignature without a null check. Overlay is on only
            // when OverlayEnabled is exactly "1".
            this.ATT_IsOverlayON = gameSignature.OverlayEnabled == "1" ? true : false;
            // here we take account into the default overlay setting of the game
            if ((gameSignature.OverlayEnabled == "1" && gameSignature.OverlayDefault == GameSignature.OverlayDefaultSetting.FALSE))
            {
                this.ATT_IsOverlayON = false;
            }
            this.INFO_DisplayName = gameSignature.DisplayName;
            this.INFO_EntryGUID = gameSignature.EntryGUID;
            this.INFO_GameID = gameSignature.GameID;
            this.INFO_LaunchExe = gameSignature.LaunchExe;
            // As in GameInfo, the SteamId is kept only for Steam-sourced signatures and is empty
            // otherwise.
            this.INFO_SteamId = gameSignature.SourceEx == GameSignature.GameSourceEx.STEAM ? gameSignature.SourceExId : string.Empty;
            ATT_PerAppIsOverlayON = new ConcurrentDictionary<string, bool>(StringComparer.CurrentCultureIgnoreCase);
        }

        /// <summary>
        /// Constructor
        /// </summary>
        public GameSettings(GameInfo gameInfo)
        {
            // This constructor dereferences gameInfo without a null check. Overlay flags are left
            // at false.
            INFO_DisplayName = gameInfo.INFO_DisplayName;
            INFO_EntryGUID = gameInfo.INFO_EntryGUID;
            INFO_GameID = gameInfo.INFO_GameID;
            INFO_LaunchExe = gameInfo.INFO_LaunchExe;
            INFO_SteamId = gameInfo.INFO_SteamId;
            // Starts with no per-app entries, so GetIsOverlayOn falls back to the global flag on
            // first read.
            ATT_PerAppIsOverlayON = new ConcurrentDictionary<string, bool>(StringComparer.CurrentCultureIgnoreCase);
        }

        #endregion Constructors

        #region Events

        /// <summary>
        /// Listener for property changed.
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;

        #endregion Events

        #region Properties

        /// <summary>
        /// Per user game display alias.
        /// </summary>
        [DataMember(Name = "ATT_DisplayAlias")]
        public string ATT_DisplayAlias
        {
            get { return displayAlias; }
            set
            {
                if (value != displayAlias)
                {
                    displayAlias = value;
                    this.NotifyPropertyChanged("ATT_DisplayAlias");
                }
            }
        }

        /// <summary>
        /// Gets or sets the attribute for the game color.
        /// </summary>
        [DataMember(Name = "ATT_GameColor")]
        public string ATT_GameColor
        {
            get { return gameColor; }
            set
            {
                if (value != gameColor)
                {
                    gameColor = value;
                    this.NotifyPropertyChanged("ATT_GameColor");
                }
            }
        }

        /// <summary>
        /// Indicates whether this game is the favorite game.
        /// </summary>
        [DataMember(Name = "ATT_IsFavorite")]
        public bool ATT_IsFavorite
        {
            get { return isFavorite; }
            set
            {
                if (value != isFavorite)
                {
                    isFavorite = value;
                    this.NotifyPropertyChanged("ATT_IsFavorite");
                }
            }
        }

        /// <summary>
        /// Indicates whether this game is Hidden.
        /// </summary>
        [DataMember(Name = "ATT_IsHidden")]
        public bool ATT_IsHidden
        {
            get { return isHidden; }
            set
            {
                if (value != isHidden)
                {
                    isHidden = value;
                    this.NotifyPropertyChanged("ATT_IsHidden");
                }
            }
        }

        /// <summary>
        /// Indicates whether the hardware boost for the game is enabled.
        /// </summary>
        [DataMember(Name = "ATT_IsHWBoostON")]
        public bool ATT_IsHWBoostON
        {
            get { return isHWBoostON; }
            set
            {
                if (value != isHWBoostON)
                {
                    isHWBoostON = value;
                    this.NotifyPropertyChanged("ATT_IsHWBoostON");
                }
            }
        }

        /// <summary>
        /// Indicates whether the Ixtelin Overlay Boost for the game is enabled.
        /// </summary>
        [DataMember(Name = "ATT_IsOverlayON")]
        [Obsolete("IsOverlayON is set per app instead of a global setting.  Use the get/set methods for getting IsOverlayON instead.")]
        public bool ATT_IsOverlayON
        {
            // This flag is still serialized and still takes part in Equals. SetIsOverlayOn keeps
            // it as the OR of all per-app values.
            get { return isOverlayON; }
            set
            {
                if (value != isOverlayON)
                {
                    isOverlayON = value;
                    this.NotifyPropertyChanged("ATT_IsOverlayON");
                }
            }
        }

        /// <summary>
        /// Indicates per app whether the overlay boost for the game is enabled.
        /// </summary>
        [DataMember(Name = "ATT_PerAppIsOverlayON")]
        public ConcurrentDictionary<string, bool> ATT_PerAppIsOverlayON
        {
            get { return perAppIsOverlayON; }
            set
            {
                // The comparison is by reference, so assigning a different dictionary with the
                // same contents still raises the event.
                if (value != perAppIsOverlayON)
                {
                    perAppIsOverlayON = value;
                    this.NotifyPropertyChanged("ATT_PerAppIsOverlayON");
                }
            }
        }

        /// <summary>
        /// Gets or set the DateTime when the user last interacted with this game.
        /// The DateTime is updated when the game is launched.
        /// </summary>
        [DataMember(Name = "ATT_UserLastInteractTime")]
        public DateTime ATT_UserLastInteractTime
        {
            get { return userLastInteractTime; }
            set
            {
                if (value != userLastInteractTime)
                {
                    userLastInteractTime = value;
                    this.NotifyPropertyChanged("ATT_UserLastInteractTime");
                }
            }
        }

        /// <summary>
        /// Gets or sets the user's custom launch parameters.
        /// </summary>
        [DataMember(Name = "ATT_UserLaunchParams")]
        public string ATT_UserLaunchParams
        {
            get { return userLaunchParams; }
            set
            {
                if (value != userLaunchParams)
                {
                    userLaunchParams = value;
                    this.NotifyPropertyChanged("ATT_UserLaunchParams");
                }
            }
        }

        /// <summary>
        /// Gets or sets the number of total game play count for this game.
        /// </summary>
        [DataMember(Name = "ATT_UserTotalGameplayCount")]
        public int ATT_UserTotalGameplayCount
        {
            get { return userTotalGameplayCount; }
            set
            {
                if (value != userTotalGameplayCount)
                {
                    userTotalGameplayCount = value;
                    this.NotifyPropertyChanged("ATT_UserTotalGameplayCount");
                }
            }
        }

        /// <summary>
        /// Gets or sets the total time this game has been played.
        /// </summary>
        [DataMember(Name = "ATT_UserTotalPlayedTime")]
        public int ATT_UserTotalPlayedTime
        {
            get { return userTotalPlayedTime; }
            set
            {
                if (value != userTotalPlayedTime)
                {
                    userTotalPlayedTime = value;
                    this.NotifyPropertyChanged("ATT_UserTotalPlayedTime");
                }
            }
        }

        /// <summary>
        /// Gets or sets the game working directory.
        /// </summary>
        [DataMember(Name = "ATT_WorkingDirectory")]
        public string ATT_WorkingDirectory
        {
            get { return workingDirectory; }
            set
            {
                if (value != workingDirectory)
                {
                    workingDirectory = value;
                    this.NotifyPropertyChanged("ATT_WorkingDirectory");
                }
            }
        }

        /// <summary>
        /// The game display name.
        /// </summary>
        [DataMember(Name = "INFO_DisplayName")]
        public string INFO_DisplayName
        {
            get { return displayName; }
            set
            {
                if (value != displayName)
                {
                    displayName = value;
                    this.NotifyPropertyChanged("INFO_DisplayName");
                }
            }
        }

        /// <summary>
        /// Gets or sets the unique identifier.
        /// </summary>
        [DataMember(Name = "INFO_EntryGUID")]
        public Guid INFO_EntryGUID
        {
            get { return entryGUID; }
            set
            {
                if (value != entryGUID)
                {
                    entryGUID = value;
                    this.NotifyPropertyChanged("INFO_EntryGUID");
                }
            }
        }

        /// <summary>
        /// Gets or sets the game ID.
        /// </summary>
        [DataMember(Name = "INFO_GameID")]
        public string INFO_GameID
        {
            get { return gameID; }
            set
            {
                if (value != gameID)
                {
                    gameID = value;
                    this.NotifyPropertyChanged("INFO_GameID");
                }
            }
        }

        /// <summary>
        /// Gets or sets the game launch path.
        /// </summary>
        [DataMember(Name = "INFO_LaunchExe")]
        public string INFO_LaunchExe
        {
            get { return launchExe; }
            set
            {
                // Launch paths are trimmed before comparison, so a quoted and an unquoted path
                // count as the same value and raise no event.
                string trimmedValue = TrimQuotesInString(value);
                if (trimmedValue != launchExe)
                {
                    launchExe = trimmedValue;
                    this.NotifyPropertyChanged("INFO_LaunchExe");
                }
            }
        }

        /// <summary>
        /// Gets or sets the Steam Id.
        /// </summary>
        [DataMember(Name = "INFO_SteamId")]
        public string INFO_SteamId
        {
            get { return steamId; }
            set
            {
                if (value != steamId)
                {
                    steamId = value;
                    this.NotifyPropertyChanged("INFO_SteamId");
                }
            }
        }
        #endregion Properties

        #region Methods
        /// <summary>
        /// Characters trimmed around a launch path.
        /// </summary>
        private static char[] quotes = new char[] { '"' };

        /// <summary>
        /// This function trims the double quotes(") before and after a string array. We need to do this cause some game id does have 
        /// double quotes around their exe path. We need to remove them to not break any game launcher logic.
        /// </summary>
        /// <param name="value"></param>
        /// <returns></returns>
        private static string TrimQuotesInString(string value)
        {
            // Null and empty values are returned unchanged.
            if (!String.IsNullOrEmpty(value))
            {
                // Outer whitespace is always removed, even when no quote is present.
                value = value.Trim();

                if (!String.IsNullOrEmpty(value))
                {
                    // Quotes are removed only when the path starts with one. Trim(quotes) then
                    // strips quotes from both ends, so a path like "C:\a.exe" becomes C:\a.exe. A
                    // path that only ends with a quote keeps that quote.
                    if (value.Length > 0 && value[0] == '"')
                    {
                        return value.Trim(quotes);
                    }
                }
            }
            return value;
        }

        /// <summary>
        /// Notifies the InfoChanged that the status of the
        /// specified info has changed.
        /// </summary>
        private void NotifyPropertyChanged(string info)
        {
            // test for PropertyChanged event handler to be set up
            if (this.PropertyChanged != null)
            {
                // event handler is set up, so lets invoke it
                this.PropertyChanged(this, new PropertyChangedEventArgs(info));
            }
        }

        /// <summary>
        /// Initializes before fields are deserialized.
        /// </summary>
        /// <param name="context"></param>
        [OnDeserializing]
        private void OnDeserializing(StreamingContext context)
        {
            // Runs before members are read, so a stream without ATT_PerAppIsOverlayON still leaves
            // an empty, case-insensitive dictionary. When the member is present, the serializer's
            // value then replaces it.
            ATT_PerAppIsOverlayON = new ConcurrentDictionary<string, bool>(StringComparer.CurrentCultureIgnoreCase);
        }

        /// <summary>
        /// Compare the INFO fields of two GameSettings objects to check if any of the info field match.
        /// </summary>
        /// <param name="gameInfo">The game info object to compare with.</param>
        /// <returns>True if any of the info match; false otherwise.</returns>
        public bool IsMatch(GameInfo gameInfo)
        {
            // guid match
            bool isGuidMatch = gameInfo.INFO_EntryGUID != Guid.Empty && this.INFO_EntryGUID == gameInfo.INFO_EntryGUID;
            // exe match
            bool isExeMatch = !String.IsNullOrEmpty(this.INFO_LaunchExe) && !String.IsNullOrEmpty(gameInfo.INFO_LaunchExe) && this.INFO_LaunchExe.Equals(gameInfo.INFO_LaunchExe, StringComparison.CurrentCultureIgnoreCase);
            // gameId match
            bool isGameIdMatch = !String.IsNullOrEmpty(this.INFO_GameID) && !String.IsNullOrEmpty(gameInfo.INFO_GameID) && this.INFO_GameID.Equals(gameInfo.INFO_GameID, StringComparison.CurrentCultureIgnoreCase);

            // A LaunchExe match alone is not enough when SteamIds disagree. If only one side has a
            // SteamId, the exe match is dropped. If both sides have one, the ids must also be
            // equal. If neither side has one, the exe match stands.
            if (isExeMatch)
            {
                // If one game has a SteamId (meaning the match we matched with LauchExe) and they both have install path, 
                // refine the match with SteamIDs, because one game can install in multiple steam libraries. 
                if (String.IsNullOrEmpty(this.INFO_SteamId) && !String.IsNullOrEmpty(gameInfo.INFO_SteamId) ||
                    !String.IsNullOrEmpty(this.INFO_SteamId) && String.IsNullOrEmpty(gameInfo.INFO_SteamId))
                {
                    isExeMatch = false;
                }
                else if (!String.IsNullOrEmpty(this.INFO_SteamId) && !String.IsNullOrEmpty(gameInfo.INFO_SteamId))
                {
                    isExeMatch = this.INFO_SteamId.Equals(gameInfo.INFO_SteamId, StringComparison.CurrentCultureIgnoreCase);
                }
            }
            // Guid and GameId matches are not narrowed by SteamId, so either one alone still
            // returns true.
            return isGuidMatch || isExeMatch || isGameIdMatch;
        }

        /// <summary>
        /// Compare the INFO fields of two GameSettings objects to check if any of the info field match.
        /// </summary>
        /// <param name="gameSettings">The game settings object to compare with.</param>
        /// <returns>True if any of the info match; false otherwise.</returns>
        public bool IsMatch(GameSettings gameSettings)
        {
            // guid match
            bool isGuidMatch = gameSettings.INFO_EntryGUID != Guid.Empty && this.INFO_EntryGUID == gameSettings.INFO_EntryGUID;
            // exe match
            bool isExeMatch = !String.IsNullOrEmpty(this.INFO_LaunchExe) && !String.IsNullOrEmpty(gameSettings.INFO_LaunchExe) && this.INFO_LaunchExe.Equals(gameSettings.INFO_LaunchExe, StringComparison.CurrentCultureIgnoreCase);
            // gameId match
            bool isGameIdMatch = !String.IsNullOrEmpty(this.INFO_GameID) && !String.IsNullOrEmpty(gameSettings.INFO_GameID) && this.INFO_GameID.Equals(gameSettings.INFO_GameID, StringComparison.CurrentCultureIgnoreCase);

            // Applies the same SteamId narrowing of the exe match as the GameInfo overload.
            if (isExeMatch)
            {
                // If one game has a SteamId (meaning the match we matched with LauchExe) and they both have install path, 
                // refine the match with SteamIDs, because one game can install in multiple steam libraries. 
                if (String.IsNullOrEmpty(this.INFO_SteamId) && !String.IsNullOrEmpty(gameSettings.INFO_SteamId) ||
                    !String.IsNullOrEmpty(this.INFO_SteamId) && String.IsNullOrEmpty(gameSettings.INFO_SteamId))
                {
                    isExeMatch = false;
                }
                else if (!String.IsNullOrEmpty(this.INFO_SteamId) && !String.IsNullOrEmpty(gameSettings.INFO_SteamId))
                {
                    isExeMatch = this.INFO_SteamId.Equals(gameSettings.INFO_SteamId, StringComparison.CurrentCultureIgnoreCase);
                }
            }
            // Matching is looser than Equals: two settings can match on one identifier while
            // differing in every attribute.
            return isGuidMatch || isExeMatch || isGameIdMatch;
        }

        /// <summary>
        /// Copy the game settings info from the given game settings.
        /// </summary>
        /// <param name="otherSettings"></param>
        public void CopyInfo(GameSettings otherSettings)
        {
            // Copies only identity fields, and the ATT_ settings stay as they are. LaunchExe
            // passes through the quote trimming in its setter.
            INFO_DisplayName = otherSettings.INFO_DisplayName;
            INFO_EntryGUID = otherSettings.INFO_EntryGUID;
            INFO_GameID = otherSettings.INFO_GameID;
            INFO_LaunchExe = otherSettings.INFO_LaunchExe;
            INFO_SteamId = otherSettings.INFO_SteamId;
        }

        /// <summary>
        /// Retrieves the overlay boost status for a given app
        /// </summary>
        /// <param name="appName"></param>
        /// <returns>Status of Boost Overlay for app</returns>
        public bool GetIsOverlayOn(string appName)
        {
            // default to global
            if (!this.ATT_PerAppIsOverlayON.TryGetValue(appName, out bool isOverlayOn))
            {
                // The first read for an app stores the current global value. Later changes to the
                // global flag no longer affect that app.
                isOverlayOn = this.ATT_IsOverlayON;
                // This write happens inside a getter, so reading can grow the dictionary and
                // change the result of Equals.
                this.ATT_PerAppIsOverlayON[appName] = isOverlayOn;
            }
            return isOverlayOn;
        }

        /// <summary>
        /// Sets the overlay boost status for a given app
        /// </summary>
        /// <param name="appName"></param>
        /// <param name="isOverlayOn"></param>
        public void SetIsOverlayOn(string appName, bool isOverlayOn)
        {
            // The per-app value is written first so that the global recomputation below includes
            // it.
            this.ATT_PerAppIsOverlayON[appName] = isOverlayOn;
            // The global flag is on when at least one app has the overlay on, and off once every
            // stored app is off.
            this.ATT_IsOverlayON = this.ATT_PerAppIsOverlayON.Values.Any(o => o);
        }
        #endregion Methods

        #region Overrides
        /// <summary>
        /// Prints the GameSettings info.
        /// </summary>
        /// <returns>Name, Guid, LaunchExe, GameId, SteamId.</returns>
        public override string ToString()
        {
            return string.Format("Name: {0}, EntryGuid: {1}, LaunchExe: {2}, GameID: {3}, SteamId: {4}", INFO_DisplayName, INFO_EntryGUID, INFO_LaunchExe, INFO_GameID, INFO_SteamId);
        }

        /// <summary>
        /// Determines whether this instance and another specified object have the same value.
        /// </summary>
        /// <param name="obj">The object to compare.</param>
        /// <returns>True if the value of this instance and the object are the same, false otherwise.</returns>
        public override bool Equals(object obj) {
            // Null and objects of other runtime types, including subclasses, are never equal.
            if (obj == null)
                return false;

            if (object.ReferenceEquals(this, obj))
                return true;

            if (obj.GetType() != this.GetType())
                return false;

            return Equals((GameSettings)obj);
        }
        /// <summary>
        /// Determines whether this instance and another specified object have the same value.
        /// </summary>
        /// <param name="other">The object to compare.</param>
        public bool Equals(GameSettings other)
        {
            bool isDictSame;
            // A null dictionary equals only another null dictionary.
            if ((this.perAppIsOverlayON != null && other.perAppIsOverlayON == null) ||
                (this.perAppIsOverlayON == null && other.perAppIsOverlayON != null))
            {
                isDictSame = false;
            }
            else if (this.perAppIsOverlayON == null && other.perAppIsOverlayON == null)
            {
                isDictSame = true;
            }
            else
            {
                // Keys and values are compared in enumeration order, not by key lookup.
                isDictSame =
                    this.perAppIsOverlayON.Count == other.perAppIsOverlayON.Count &&
                    this.perAppIsOverlayON.Keys.SequenceEqual(other.perAppIsOverlayON.Keys) &&
                    this.perAppIsOverlayON.Values.SequenceEqual(other.perAppIsOverlayON.Values);
            }

            // Every field is compared, including the attributes. Strings are compared ordinally
            // and case-sensitively here, unlike the case-insensitive IsMatch.
            return isDictSame &&
                string.Equals(this.displayAlias, other.displayAlias) &&
                string.Equals(this.displayName, other.displayName) &&
                this.entryGUID.Equals(other.entryGUID) &&
                string.Equals(this.gameColor, other.gameColor) &&
                string.Equals(this.gameID, other.gameID) &&
                string.Equals(this.steamId, other.steamId) &&
                this.isFavorite == other.isFavorite &&
                this.isHidden == other.isHidden &&
                this.isHWBoostON == other.isHWBoostON &&
                this.isOverlayON == other.isOverlayON &&
                string.Equals(this.launchExe, other.launchExe) &&
                this.userLastInteractTime.Equals(other.userLastInteractTime) &&
                string.Equals(this.userLaunchParams, other.userLaunchParams) &&
                this.userTotalGameplayCount == other.userTotalGameplayCount &&
                this.userTotalPlayedTime == other.userTotalPlayedTime &&
                string.Equals(this.workingDirectory, other.workingDirectory);
        }

        /// <summary>
        /// Returns the hash code for this instance based on entry guid.
        /// </summary>
        /// <returns></returns>
        public override int GetHashCode()
        {
            // Only the Guid feeds the hash. Equal instances always share a Guid, but all settings
            // with an empty Guid share one hash.
            return this.INFO_EntryGUID.GetHashCode();
        }
        #endregion Overrides
    }
}
