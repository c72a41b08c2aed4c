namespace Ixtelin.GameManagerServiceLib
{
    /// <summary>
    /// The keys by which a scan looks up the entry GUID of a game it already knows.
    /// </summary>
    public enum GameScanGuidMapping
    {
        SteamId,
        GameGuid,
        LaunchExe,
        LaunchHelperExe,
        BattleNetId,
        LaunchUrl,
        UwpFamilyName
    }
}
