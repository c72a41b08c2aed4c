/*
 * Checks the EGID proxy on a timer and fetches the latest MGL whenever the server reports it
 * modified. StartAsync starts the timer and then checks once at once, without waiting for the
 * first tick. Stop halts the timer and detaches the handler.
 */
using log4net;

using System;
using System.Timers;
using System.Threading.Tasks;

namespace Ixtelin.GameManagerServiceLib
{
    public class MglPoller : IMglPoller
    {
        private readonly IEgidProxyApi egidProxy;
        private readonly ILog logger;
        private System.Timers.Timer timer;

        public MglPoller(IEgidProxyApi egidProxy, ILog logger)
        {
            this.egidProxy = egidProxy;
            this.logger = logger;
        }

        public async Task StartAsync(int pollingInterval)
        {
            // pollingInterval is in milliseconds and must be positive, or the Timer constructor
            // throws.
            timer = new System.Timers.Timer(pollingInterval);
            timer.Elapsed += Poll;
            timer.Start();
            if (await egidProxy.IsServerMglModifiedAsync())
            {
                await egidProxy.GetLatestMglAsync();
            }
        }

        public void Stop()
        {
            timer?.Stop();
            if (timer != null)
            {
                timer.Elapsed -= Poll;
            }
        }

        /// <summary>
        /// async void because it is an Elapsed handler. The timer keeps firing on schedule, so a
        /// slow check can overlap the next one, and exceptions reach no caller.
        /// </summary>
        private async void Poll(object sender, ElapsedEventArgs elapsedEventArgs)
        {
            if (await egidProxy.IsServerMglModifiedAsync())
            {
                await egidProxy.GetLatestMglAsync();
            }
        }
    }
}
