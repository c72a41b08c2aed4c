/*
 * Holds an injected log4net logger for IRegistryInspector and defines no other members.
 */
using log4net;

namespace Ixtelin.GameScannerCommon
{
    public class RegistryInspector : IRegistryInspector
    {
        private readonly ILog logger;

        public RegistryInspector(ILog logger)
        {
            this.logger = logger;
        }
    }
}
