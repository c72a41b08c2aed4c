namespace Ixtelin.GameManagerServiceLib.Egid
{
    /// <summary>
    /// The URL paths of the remote game-info API, appended to its endpoints; a *Format path takes
    /// the game's GUID.
    /// </summary>
    public static class EgidApi
    {
        public const string GetLatestMgl = "/mgl/latest";

        public const string AddGame = "/games/staging";

        public const string ProductionGames = "/games/production";

        public const string StagedGames = "/games/staging";

        public const string EditEntryGuidFormat = "/games/staging/{0}/entry_guid";

        public const string PushStagedToProductionFormat = "/games/staging/{0}/push";

        public const string EditGameFormat = "/games/staging/{0}";
    }

    /// <summary>
    /// One value, sent as a JSON object of its own.
    /// </summary>
    public class ValueWrapper<T>
    {
        public ValueWrapper(T value)
        {
            Value = value;
        }

        public T Value { get; set; }
    }
}
