/*
 * Creates a new scanning or stopped state on every call, bound to the given controller; nothing is
 * cached or reused between calls.
 */
using Ixtelin.GameScannerCommon;
namespace Ixtelin.GameManagerServiceLib
{
    public class GameScannerStateFactory : IGameScannerStateFactory
    {
        public IGameScannerState CreateScanningState(IGameScannerController gameScannerController)
        {
            return new GameScannerScanningState(gameScannerController);
        }
        public IGameScannerState CreateStoppedState(IGameScannerController gameScannerController)
        {
            return new GameScannerStoppedState(gameScannerController);
        }
    }
}
