namespace Ixtelin.GameScannerCommon
{
    /// <summary>
    /// Defines game genre
    /// </summary>
    public enum Genres
    {
        /// <summary>
        /// Action
        /// </summary>
        Action,
        /// <summary>
        /// Adventure
        /// </summary>
        Adventure,
        /// <summary>
        /// First Person Shotter
        /// </summary>
        FPS,
        /// <summary>
        /// MOBA
        /// </summary>
        MOBA,
        /// <summary>
        /// Puzzle
        /// </summary>
        Puzzle,
        /// <summary>
        /// Racing
        /// </summary>
        Racing,
        /// <summary>
        /// RPG
        /// </summary>
        RPG,
        /// <summary>
        /// Simulation
        /// </summary>
        Simulation,
        /// <summary>
        /// Sports
        /// </summary>
        Sports,
        /// <summary>
        /// Strategy
        /// </summary>
        Strategy
    }
}
