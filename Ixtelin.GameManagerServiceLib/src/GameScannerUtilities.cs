namespace Ixtelin.GameManagerServiceLib
{
    /// <summary>
    /// Marks that a scan strips from the display names it finds.
    /// </summary>
    public static class GameScannerUtilities
    {
        public const string TrademarkString = "\u2122";

        public const string CopyrightString = "\u00A9";
    }
}
