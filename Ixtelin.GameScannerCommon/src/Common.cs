namespace Ixtelin.GameScannerCommon
{
    /// <summary>
    /// Common to hold any global constants use in the library.
    /// </summary>
    public class Common
    {
        #region Constructors

        /// <summary>
        /// Initializes a new instance of the <see cref="Common"/> class.
        /// </summary>
        public Common()
        {

        }

        #endregion Constructors

        #region Constants

        /// <summary>
        /// Represents an enum for the Ixtelin Game Booster Attribute Option
        /// </summary>
        public enum GameAttributeOption
        {
            /// <summary>Attribute is set to false, 0</summary>
            FALSE = 0,
            /// <summary>Attribute is set to true, 1</summary>
            TRUE = 1,
            /// <summary>Attribute is not found!</summary>
            NOT_FOUND = 2
        }

        /// <summary>
        /// Represents an enum for the Ixtelin Game Booster Attribute State
        /// </summary>
        public enum GameAttributeState
        {
            /// <summary>Attribute is set to false</summary>
            FALSE,
            /// <summary>Attribute is set to true</summary>
            TRUE,
            /// <summary>Attribute is not found!</summary>
            NOT_FOUND
        }

        // Ixtelin Game Booster Enums

        // Root required enums

        /// <summary>
        /// Represents an enum for the Ixtelin Game Booster References.
        /// Ixtelin Game Booster contains list of game info for master, local, and user game lists.
        /// </summary>
        public enum GameListType
        {
            /// <summary>Represents Master List</summary>
            MASTER_LIST,
            /// <summary>Represents Local List</summary>
            LOCAL_LIST,
            /// <summary>Represents User List</summary>
            USER_LIST,
            /// <summary>Represents Settings List</summary>
            SETTINGS_LIST,
            /// <summary>Represents History List</summary>
            HISTORY_LIST
        };

        /// <summary>
        /// Represents an enum for the Ixtelin Game Booster Error Code.
        /// Ixtelin Game Booster Game Scanner functions can return multiple types
        /// of error codes.
        /// </summary>
        public enum GameScannerErrorCode
        {
            /// <summary>Represents success with no errors</summary>
            GS_SUCCESS,
            /// <summary>Represents fail because not configured</summary>
            GS_NOT_CONFIGURED,
            /// <summary>Represents fail because master list is not found</summary>
            GS_MASTER_LIST_NOT_FOUND,
            /// <summary>Represents fail because master list ext is not found</summary>
            GS_MASTER_LIST_EXT_NOT_FOUND,
            /// <summary>Represents fail because master list is empty</summary>
            GS_MASTER_LIST_EMPTY,
            /// <summary>Represents fail because master list ext is empty</summary>
            GS_MASTER_LIST_EXT_EMPTY,
            /// <summary>Represents fail because local list is not found</summary>
            GS_LOCAL_LIST_NOT_FOUND,
            /// <summary>Represents fail because local list is empty</summary>
            GS_LOCAL_LIST_EMPTY,
            /// <summary>Represents local list item is found</summary>
            GS_LOCAL_LIST_ITEM_FOUND,
            /// <summary>Represents local list item is not found</summary>
            GS_LOCAL_LIST_ITEM_NOT_FOUND,
            /// <summary>Represents local list item is added, but not found</summary>
            GS_LOCAL_LIST_ITEM_ADDED,
            /// <summary>Represents fail because user list is not found</summary>
            GS_USER_LIST_NOT_FOUND,
            /// <summary>Represents user list item is found</summary>
            GS_USER_LIST_ITEM_FOUND,
            /// <summary>Represents user list item is not found</summary>
            GS_USER_LIST_ITEM_NOT_FOUND,
            /// <summary>Represents fav list item is not found</summary>
            GS_FAV_LIST_ITEM_NOT_FOUND,
            /// <summary>Represents fav list item is found</summary>
            GS_FAV_LIST_ITEM_FOUND,
            /// <summary>Represents a scan in progress</summary>
            GS_SCAN_IN_PROGRESS,
            /// <summary>Represents a scan is not in progress or is idle</summary>
            GS_SCAN_IDLE,
            /// <summary>Represents game not found</summary>
            GS_GAME_NOT_FOUND,
            /// <summary>Represents update enabled</summary>
            GS_UPDATE_ENABLED,
            /// <summary>Represents update disabled</summary>
            GS_UPDATE_DISABLED,
            /// <summary>Represents game attribute not enough information</summary>
            GS_ATT_LIST_NOT_ENOUGH_INFO,
            /// <summary>Represents file issue</summary>
            GS_BAD_INFO,
            /// <summary>Represents general fail</summary>
            GS_FAILED,
            /// <summary>Represents unknown fail</summary>
            GS_UNKNOWN,
            /// <summary>Represents a service not available fail.</summary>
            GSC_IPC_SERVICE_NOT_AVAILABLE,
            /// <summary>Represents IO error occurred</summary>
            GSC_IPC_IO_ERROR,
            /// <summary>Represents GetGame is already in progress.</summary>
            GS_GETGAME_IN_PROGRESS,
            /// <summary>Represents a service is not installed fail.</summary>
            GSC_IPC_SERVICE_NOT_INSTALLED,
            /// <summary> Represends IPC request timout</summary>
            GSC_REQUEST_TIMEOUT
        };
        #endregion Constants
    }
}
