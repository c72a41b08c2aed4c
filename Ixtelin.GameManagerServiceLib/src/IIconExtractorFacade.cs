using Ixtelin.GameScannerCommon;

namespace Ixtelin.GameManagerServiceLib
{
    /// <summary>
    /// Both overloads return a bool; the second also names an explicit icon source path.
    /// </summary>
    public interface IIconExtractorFacade
    {
        bool ExtractIconDisplayPath(GameSignature gameSignature, string iconDirectory);
        bool ExtractIconDisplayPath(GameSignature gameSignature, string iconDirectory, string iconSourcePath);
    }
}
