/*
 * Forwards SteamKit2 debug output, together with its category, to the given log4net logger at
 * Debug level.
 */
using System;
using SteamKit2;
using log4net;

namespace Ixtelin.GameManagerServiceLib
{
	public class SteamKit2Logger : IDebugListener
	{
        readonly private ILog logger;
		public SteamKit2Logger(ILog logger)
		{
            this.logger = logger;
		}

        public void WriteLine(String category, String msg)
        {
			logger.DebugFormat("Category: {0} Message: {1}", category, msg);
        }
    }
}
