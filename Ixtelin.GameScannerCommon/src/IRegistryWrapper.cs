namespace Ixtelin.GameScannerCommon
{
    /// <summary>
    /// Wraps the registry inspector; this macOS build has no registry, so it declares nothing.
    /// </summary>
    public interface IRegistryWrapper
    {
    }
}
