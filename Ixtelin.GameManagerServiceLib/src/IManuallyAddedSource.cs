using Ixtelin.GameScannerCommon;

namespace Ixtelin.GameManagerServiceLib
{
    /// <summary>
    /// Maps a game signature to the GameSourceEx value that describes its source.
    /// </summary>
    public interface IManuallyAddedSource
    {
        GameSignature.GameSourceEx VerifyGameSource(GameSignature gameSignature);
    }
}
