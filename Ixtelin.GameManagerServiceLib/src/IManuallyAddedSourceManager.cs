using Ixtelin.GameScannerCommon;

namespace Ixtelin.GameManagerServiceLib
{
    /// <summary>
    /// Returns nothing, so any source update lands on the signature passed in.
    /// </summary>
    public interface IManuallyAddedSourceManager
    {
        void UpdateGameSource(GameSignature gameSignature);
    }
}
