/*
 * Marks single-player, multiplayer or both; the default value, zero, is SINGLEPLAYER.
 */
namespace Ixtelin.GameScannerCommon
{
    public enum SinglePlayerMultiplayer
    {
        SINGLEPLAYER,
        MULTIPLAYER,
        BOTH
    }
}
