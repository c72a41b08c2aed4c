/*
 * Creates client instances, numbering each session from one counter shared by every factory
 * object.
 */
namespace Ixtelin.GameManagerServiceLib
{
    public class GameManagerServiceClientInstanceFactory : IGameManagerServiceClientInstanceFactory
    {
        public IGameManagerServiceSignalRClientInstance Create(string appName, string id, int clientVersion)
        {
            return new GameManagerServiceSignalRClientInstance(appName, id, sessionCount++, clientVersion);
        }

        /// <summary>
        /// Static and starting at 1, so the first Create returns session 1, the next 2, and so on
        /// across all factories.
        /// </summary>
        private static int sessionCount = 1;
    }
}
