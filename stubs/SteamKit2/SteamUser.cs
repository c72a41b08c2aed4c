// Stand-in for SteamKit2 (the Steam network client library), which is not available here.
// Written from the project's call sites; it does not contact the Steam network.

namespace SteamKit2
{
    /// <summary>Logon handler of a SteamClient (from SteamClient.GetHandler&lt;SteamUser&gt;()).</summary>
    public sealed class SteamUser
    {
        private readonly SteamClient client;

        internal SteamUser(SteamClient client)
        {
            this.client = client;
        }

        /// <summary>
        /// Logs on anonymously and queues a LoggedOnCallback: Result is OK when the client is
        /// connected, NoConnection otherwise.
        /// </summary>
        public void LogOnAnonymous()
        {
            EResult result = client.TryLogOn() ? EResult.OK : EResult.NoConnection;
            DebugLog.WriteLine("SteamUser", "Anonymous logon (stand-in): " + result);
            client.PostCallback(new LoggedOnCallback(result));
        }

        /// <summary>Answer to LogOnAnonymous.</summary>
        public sealed class LoggedOnCallback
        {
            internal LoggedOnCallback(EResult result)
            {
                Result = result;
            }

            public EResult Result { get; }
        }
    }
}
