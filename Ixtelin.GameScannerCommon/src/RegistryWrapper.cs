/*
 * Implements IRegistryWrapper by holding an injected IRegistryInspector and a string constant for
 * the HKEY_LOCAL_MACHINE root name.
 */
namespace Ixtelin.GameScannerCommon
{
    public class RegistryWrapper : IRegistryWrapper
    {
        private static readonly string HKLM = "HKEY_LOCAL_MACHINE";

        private readonly IRegistryInspector registryInspector;

        public RegistryWrapper(IRegistryInspector registryInspector) {
            this.registryInspector = registryInspector;
        }
    }
}
