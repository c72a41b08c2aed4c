namespace Ixtelin.GameManagerServiceLib
{
    /// <summary>
    /// The key names of a Steam app info tree, the same as the DataMember names of the models
    /// that read them.
    /// </summary>
    public static class SteamKit2Resource
    {
        public const string Common = "common";
        public const string Config = "config";
        public const string ClientIcon = "clienticon";
        public const string GameId = "gameid";
        public const string Name = "name";
        public const string Type = "type";
        public const string InstallDirectory = "installdir";
        public const string Launch = "launch";
        public const string Description = "description";
        public const string Executable = "executable";
        public const string Arguments = "arguments";
        public const string OsArch = "osarch";
        public const string OsList = "oslist";
    }
}
