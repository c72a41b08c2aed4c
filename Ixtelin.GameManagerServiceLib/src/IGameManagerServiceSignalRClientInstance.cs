/*
 * Describes one connected client by app name, id, client version and session number.
 */
namespace Ixtelin.GameManagerServiceLib
{
    public interface IGameManagerServiceSignalRClientInstance
    {
        string AppName { get; set; }
        int ClientVersion { get; set; }
        string Id { get; set; }
        int SessionNumber { get; set; }
    }
}
