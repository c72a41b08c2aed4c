/*
 * Starts polling with a caller-given interval as a Task; Stop ends the polling.
 */
using System.Threading.Tasks;

namespace Ixtelin.GameManagerServiceLib
{
    public interface IMglPoller
    {
        Task StartAsync(int pollingInterval);

        void Stop();
    }
}
