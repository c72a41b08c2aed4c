/*
 * Plain data holder for one connected client: app name, id, client version and the session number
 * assigned by the factory.
 */
namespace Ixtelin.GameManagerServiceLib
{
    public class GameManagerServiceSignalRClientInstance : IGameManagerServiceSignalRClientInstance
    {
        public GameManagerServiceSignalRClientInstance(string appName, string id, int sessionNumber, int clientVersion)
        {
            AppName = appName;
            ClientVersion = clientVersion;
            Id = id;
            SessionNumber = sessionNumber;
        }

        public string AppName { get; set; }
        public int ClientVersion { get; set; }
        public string Id { get; set; }
        /// <summary>
        /// The initializer of 0 never survives, because the only constructor always overwrites
        /// SessionNumber.
        /// </summary>
        public int SessionNumber { get; set; } = 0;
    }
}
