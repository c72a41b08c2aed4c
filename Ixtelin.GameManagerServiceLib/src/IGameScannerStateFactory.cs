/*
 * Builds the scanning and stopped states, each tied to the controller passed in.
 */
namespace Ixtelin.GameManagerServiceLib
{
    public interface IGameScannerStateFactory
    {
        IGameScannerState CreateScanningState(IGameScannerController gameScannerController);
        IGameScannerState CreateStoppedState(IGameScannerController gameScannerController);
    }
}
