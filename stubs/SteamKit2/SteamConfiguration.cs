// Stand-in for SteamKit2 (the Steam network client library), which is not available here.
// Written from the project's call sites; it does not contact the Steam network.

using System;
using SteamKit2.Discovery;

namespace SteamKit2
{
    /// <summary>
    /// Settings for a SteamClient, made with Create(b => b.WithX(...)...). The stand-in never
    /// opens a connection, so the timeout, directory fetch and server list provider change
    /// nothing and are not kept.
    /// </summary>
    public sealed class SteamConfiguration
    {
        private SteamConfiguration()
        {
        }

        public static SteamConfiguration Create(Action<SteamConfigurationBuilder> configurator)
        {
            if (configurator == null)
            {
                throw new ArgumentNullException(nameof(configurator));
            }

            configurator(new SteamConfigurationBuilder());
            return new SteamConfiguration();
        }
    }

    /// <summary>Fluent builder handed to SteamConfiguration.Create.</summary>
    public sealed class SteamConfigurationBuilder
    {
        internal SteamConfigurationBuilder()
        {
        }

        public SteamConfigurationBuilder WithConnectionTimeout(TimeSpan connectionTimeout)
        {
            return this;
        }

        public SteamConfigurationBuilder WithDirectoryFetch(bool allowDirectoryFetch)
        {
            return this;
        }

        public SteamConfigurationBuilder WithServerListProvider(FileStorageServerListProvider provider)
        {
            return this;
        }
    }
}
