using System.Collections.Generic;
using System.Runtime.Serialization;

using Newtonsoft.Json;

namespace Ixtelin.GameScannerCommon
{
    /// <summary>
    /// Represent a list of game signature.
    /// </summary>
    [DataContract(Name = "GameSignatureList", Namespace = "")]
    public class GameSignatureList
    {
        /// <summary>
        /// The parameterless form starts with an empty user id and an empty, non-null list.
        /// SignatureList is therefore never null after default construction, while Info stays null.
        /// </summary>
        public GameSignatureList()
            : this(string.Empty, new List<GameSignature>())
        {
        }

        /// <summary>
        /// Constructor with Stream Signature
        /// </summary>
        /// <param name="userId">The current user Id</param>
        public GameSignatureList(string userId)
            : this(userId, new List<GameSignature>())
        {
            // The chained constructor has already set UserId, so this repeats the same assignment.
            // Either way UserId ends as the given value.
            this.UserId = userId;
        }

        /// <summary>
        /// Constructor with Stream Signature
        /// </summary>
        /// <param name="userId">The current user Id</param>
        /// <param name="gameSignatures">Signature List</param>
        public GameSignatureList(string userId, List<GameSignature> gameSignatures)
        {
            // The caller's list reference is stored as is, so later changes to that list show
            // through SignatureList.
            this.SignatureList = gameSignatures;
            this.UserId = userId;
        }

        /// <summary>
        /// Gets or sets the game list information.
        /// </summary>
        [DataMember(Name = "GameListInfo")]
        [JsonProperty(PropertyName = "gameListInfo")]
        public GameListInfo Info { get; set; }

        /// <summary>
        /// Gets or sets the user Id.
        /// </summary>
        [DataMember(Name = "UserId")]
        [JsonProperty(PropertyName = "userId")]
        public string UserId { get; set; }

        /// <summary>
        /// Gets or sets the list of game signature.
        /// </summary>
        [DataMember(Name = "GameSignatureList")]
        [JsonProperty(PropertyName = "gameSignatureList")]
        public List<GameSignature> SignatureList { get; set; }
    }
}
