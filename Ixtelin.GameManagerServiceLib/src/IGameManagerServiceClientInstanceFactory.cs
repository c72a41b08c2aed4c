/*
 * Builds a SignalR client instance from an app name, an id and a client version.
 */
namespace Ixtelin.GameManagerServiceLib
{
    public interface IGameManagerServiceClientInstanceFactory
    {
        IGameManagerServiceSignalRClientInstance Create(string appName, string id, int clientVersion);
    }
}
