// Stand-in for SteamKit2 (the Steam network client library), which is not available here.
// Written from the project's call sites; it does not contact the Steam network.

using System;
using SteamKit2.Discovery;

namespace SteamKit2
{
    /// <summary>
    /// Settings for a SteamClient, made with Create(b => b.WithX(...)...). The stand-in keeps
    /// them but never opens a connection, so the timeout and directory fetch change nothing.
    /// </summary>
    public sealed class SteamConfiguration
    {
        private SteamConfiguration()
        {
        }

        internal TimeSpan ConnectionTimeout { get; private set; } = TimeSpan.FromSeconds(5);

        internal bool AllowDirectoryFetch { get; private set; } = true;

        /// <summary>Null when no provider was given: the client then starts with an empty server list.</summary>
        internal FileStorageServerListProvider ServerListProvider { get; private set; }

        public static SteamConfiguration Create(Action<SteamConfigurationBuilder> configurator)
        {
            if (configurator == null)
            {
                throw new ArgumentNullException(nameof(configurator));
            }

            SteamConfigurationBuilder builder = new SteamConfigurationBuilder();
            configurator(builder);
            return new SteamConfiguration
            {
                ConnectionTimeout = builder.ConnectionTimeout,
                AllowDirectoryFetch = builder.AllowDirectoryFetch,
                ServerListProvider = builder.ServerListProvider,
            };
        }
    }

    /// <summary>Fluent builder handed to SteamConfiguration.Create.</summary>
    public sealed class SteamConfigurationBuilder
    {
        internal SteamConfigurationBuilder()
        {
        }

        internal TimeSpan ConnectionTimeout { get; private set; } = TimeSpan.FromSeconds(5);

        internal bool AllowDirectoryFetch { get; private set; } = true;

        internal FileStorageServerListProvider ServerListProvider { get; private set; }

        public SteamConfigurationBuilder WithConnectionTimeout(TimeSpan connectionTimeout)
        {
            ConnectionTimeout = connectionTimeout;
            return this;
        }

        /// <summary>Whether the server list may be fetched from Steam's directory. The stand-in never fetches.</summary>
        public SteamConfigurationBuilder WithDirectoryFetch(bool allowDirectoryFetch)
        {
            AllowDirectoryFetch = allowDirectoryFetch;
            return this;
        }

        public SteamConfigurationBuilder WithServerListProvider(FileStorageServerListProvider provider)
        {
            ServerListProvider = provider ?? throw new ArgumentNullException(nameof(provider));
            return this;
        }
    }
}
