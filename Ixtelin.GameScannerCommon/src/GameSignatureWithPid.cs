using System.Runtime.Serialization;

namespace Ixtelin.GameScannerCommon
{
    /// <summary>
    /// Define game signature and pid.
    /// </summary>
    [DataContract(Name = "GameSignatureWithPid", Namespace = "")]
    public class GameSignatureWithPid
    {
        /// <summary>
        /// Gets or sets the PID.
        /// </summary>
        [DataMember(Name = "pid")]
        public uint Pid {get; set;}

        /// <summary>
        /// Gets or sets the game signature.
        /// </summary>
        [DataMember(Name = "signature")]
        public GameSignature Signature {get;set;}

        /// <summary>
        /// Get description with string format.
        /// </summary>
        /// <returns>String represent the game signature information.</returns>
        public override string ToString()
        {
            // Pid is unsigned, so it always prints as a non-negative number. A null Signature
            // prints as empty text.
            return $"Pid: {this.Pid}, Signature: {this.Signature}";
        }
    }
}
