using System;

using Newtonsoft.Json;

namespace Ixtelin.GameScannerCommon
{
    public class GameListPathEventArgs : EventArgs
    {
        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="gameListPath">Full path to the game list</param>
        public GameListPathEventArgs(string gameListPath)
        {
            // The path is stored as given. Nothing checks that it is a full path or that the file
            // exists.
            this.GameListPath = gameListPath;
        }

        [JsonProperty(PropertyName = "gameListPath")]
        public string GameListPath {get;set;}
    }
}
