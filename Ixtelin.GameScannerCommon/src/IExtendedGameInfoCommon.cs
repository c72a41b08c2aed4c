using System.ComponentModel;

namespace Ixtelin.GameScannerCommon
{
    /// <summary>
    /// Defines the <see cref="IExtendedGameInfoCommon" />
    /// </summary>
    public interface IExtendedGameInfoCommon : INotifyPropertyChanged
    {
        /// <summary>
        /// Gets or sets the Assignee.
        /// </summary>
        int Assignee { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether BuiltinVoip.
        /// </summary>
        bool BuiltinVoip { get; set; }

        /// <summary>
        /// Gets or sets the GameTitle.
        /// </summary>
        string GameTitle { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether GamepadSupport.
        /// </summary>
        bool GamepadSupport { get; set; }

        /// <summary>
        /// Gets or sets the Interface6Gameplay.
        /// </summary>
        string Interface6Gameplay { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether JoystickSupport.
        /// </summary>
        bool JoystickSupport { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether KeyboardSupport.
        /// </summary>
        bool KeyboardSupport { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether MouseSupport.
        /// </summary>
        bool MouseSupport { get; set; }


        /// <summary>
        /// Gets or sets the SaveGameLocation.
        /// </summary>
        string SaveGameLocation { get; set; }

        /// <summary>
        /// Gets or sets the SettingsLocation.
        /// </summary>
        string SettingsLocation { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether SinglePlayerMultiplayer.
        /// </summary>
        SinglePlayerMultiplayer SinglePlayerMultiplayer { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether Support4K.
        /// </summary>
        bool Support4K { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether SurroundSoundSupport.
        /// </summary>
        bool SurroundSoundSupport { get; set; }
    }
}
