/*
 * Groups the services that the remote game-info API client needs into one object, which the
 * container fills as a singleton.
 */
using Ixtelin.GameScannerCommon;
using log4net;

namespace Ixtelin.GameManagerServiceLib
{
    public interface IEgidProxyApiDependencies
    {
        IClientRequestFactory ClientRequestFactory { get; }

        ISerializers Serializers { get; }

        ILog Logger { get; }

        IHasher Hasher { get; }

        IGameListAndSettingsManager GameListAndSettingsManager { get; }
    }
}
