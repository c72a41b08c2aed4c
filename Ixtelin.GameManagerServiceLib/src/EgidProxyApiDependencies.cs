/*
 * Holds five collaborators, each stored once by the constructor and exposed through a read-only
 * property of the same name, so code that takes an IEgidProxyApiDependencies reaches all of them
 * through one object.
 */
using log4net;
using Microsoft.Win32;
using Ixtelin.GameScannerCommon;
using System.Data.SqlTypes;

namespace Ixtelin.GameManagerServiceLib
{
    public class EgidProxyApiDependencies : IEgidProxyApiDependencies
    {
        private readonly IClientRequestFactory clientRequestFactory;
        private readonly ISerializers serializers;
        private readonly ILog logger;
        private readonly IHasher hasher;
        private readonly IGameListAndSettingsManager gameListAndSettingsManager;

        /// <summary>
        /// Stores each argument as given; none is checked for null, so any property can return null
        /// if it was constructed that way.
        /// </summary>
        public EgidProxyApiDependencies(IClientRequestFactory clientRequestFactory, 
            ISerializers serializers, 
            ILog logger, 
            IHasher hasher, 
            IGameListAndSettingsManager gameListAndSettingsManager)
        {
            this.clientRequestFactory = clientRequestFactory;
            this.serializers = serializers;
            this.logger = logger;
            this.hasher = hasher;
            this.gameListAndSettingsManager = gameListAndSettingsManager;
        }

        public IClientRequestFactory ClientRequestFactory { get { return clientRequestFactory; } }
        public ISerializers Serializers { get { return serializers; } }
        public ILog Logger { get { return logger; } }
        public IHasher Hasher { get { return hasher; } }
        public IGameListAndSettingsManager GameListAndSettingsManager { get { return gameListAndSettingsManager; } }
    }
}
