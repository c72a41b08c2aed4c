namespace Ixtelin.GameScannerCommon
{
    /// <summary>
    /// This interface provides a way to use the
    /// GameSignature and IncludeInMgl outside of the Master Game List Creator.
    /// </summary>
    public interface IExtendedGameInfoMglFlag
    {
        /// <summary>
        /// Marks whether this entry is taken into the master game list.
        /// </summary>
        bool IncludeInMgl { get; set; }
    }
}
