using System;
using System.Runtime.Serialization;

namespace Ixtelin.GameScannerCommon
{
    /// <summary>
    /// Define game signature with duration.
    /// </summary>
    [DataContract(Name = "GameSignatureWithDuration", Namespace = "")]
    public class GameSignatureWithDuration
    {
        /// <summary>
        /// Gets or sets the duration.
        /// </summary>
        [DataMember(Name = "duration")]
        public TimeSpan Duration { get; set; }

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
            // Duration prints in TimeSpan's default form, for example 01:30:00 for ninety minutes.
            // A null Signature prints as empty text rather than throwing.
            return $"Duration: {this.Duration}, Signature: {this.Signature}";
        }
    }
}
