using System.Runtime.Serialization;

namespace Ixtelin.GameScannerCommon
{
    /// <summary>
    /// Define game signature with path.
    /// </summary>
    [DataContract(Name = "GameSignatureWithPath", Namespace = "")]
    public class GameSignatureWithPath
    {
        /// <summary>
        /// Gets or sets the path of the process.
        /// </summary>
        [DataMember(Name = "path")]
        public string Path { get; set; }

        /// <summary>
        /// Gets or sets the game signature.
        /// </summary>
        [DataMember(Name = "signature")]
        public GameSignature Signature { get; set; }

        /// <summary>
        /// Get description with string format.
        /// </summary>
        /// <returns>String represent the game signature information.</returns>
        public override string ToString()
        {
            // This text is for logs only. A null Path or Signature leaves an empty gap after its
            // label instead of throwing.
            return $"Path: {this.Path}, Signature: {this.Signature}";
        }
    }
}
