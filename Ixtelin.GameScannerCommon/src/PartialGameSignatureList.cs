using System.Collections.Generic;
using System.Runtime.Serialization;

using Newtonsoft.Json;

namespace Ixtelin.GameScannerCommon
{
    /// <summary>
    /// Define partial signature list.
    /// </summary>
    [DataContract(Name = "PartialGameSignatureList", Namespace = "")]
    public class PartialGameSignatureList : GameSignatureList
    {
        /// <summary>
        /// Constructor.
        /// </summary>
        public PartialGameSignatureList() : base()
        {
        }

        /// <summary>
        /// Constructor with Stream Signature
        /// </summary>
        /// <param name="userId">The current user Id</param>
        public PartialGameSignatureList(string userId) : base(userId)
        {
        }

        /// <summary>
        /// Constructor with Stream Signature
        /// </summary>
        /// <param name="userId">The current user Id</param>
        /// <param name="gameSignatures">Signature List</param>
        public PartialGameSignatureList(string userId, List<GameSignature> gameSignatures)
            : base(userId, gameSignatures)
        {
        }

        /// <summary>
        /// Constructor with GameListInfo
        /// </summary>
        public PartialGameSignatureList(string userId, GameListInfo gameListInfo) : base(userId)
        {
            // This chains to the user id constructor first, so SignatureList is already an empty
            // list before Info is set.
            this.Info = gameListInfo;
        }

        /// <summary>
        /// Constructor with Stream Signature and GameListInfo
        /// </summary>
        public PartialGameSignatureList(string userId, List<GameSignature> gameSignatures, GameListInfo gameListInfo) : base(userId, gameSignatures)
        {
            // The given list is stored by reference, as in the base class. Info is set after the
            // base constructor has run.
            this.Info = gameListInfo;
        }

        /// <summary>
        /// Offset and TotalSize are set by no constructor and default to zero. Nothing here checks
        /// them against each other or against the list length.
        /// </summary>
        [DataMember]
        [JsonProperty(PropertyName = "offset")]
        public int Offset { get; set; }

        [DataMember]
        [JsonProperty(PropertyName = "totalSize")]
        public int TotalSize { get; set; }
    }
}
