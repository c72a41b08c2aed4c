namespace Ixtelin.GameScannerCommon
{
    /// <summary>
    /// Registry lookups; this macOS build has no registry, so it declares none.
    /// </summary>
    public interface IRegistryInspector
    {
    }
}
