// Stand-in for SteamKit2 (the Steam network client library), which is not available here.
// Written from the project's call sites; it does not contact the Steam network: Connect opens
// no socket to any address.

using System;
using System.Collections.Generic;
using System.Threading;
using SteamKit2.Discovery;

namespace SteamKit2
{
    /// <summary>
    /// A simulated Steam connection. Connect and Disconnect change the state at once and queue
    /// ConnectedCallback / DisconnectedCallback, which a CallbackManager built on this client
    /// hands to its subscribers when pumped.
    /// </summary>
    public sealed class SteamClient
    {
        private readonly object stateLock = new object();
        private readonly Queue<object> callbackQueue = new Queue<object>();
        private readonly Dictionary<Type, object> handlers = new Dictionary<Type, object>();
        private bool connected;
        private bool loggedOn;

        public SteamClient() : this(SteamConfiguration.Create(b => { }))
        {
        }

        public SteamClient(SteamConfiguration configuration)
        {
            ArgumentNullException.ThrowIfNull(configuration);
            Servers = new SmartCMServerList();
            handlers[typeof(SteamUser)] = new SteamUser(this);
            handlers[typeof(SteamApps)] = new SteamApps(this);
        }

        /// <summary>The servers this client would pick from; never contacted.</summary>
        public SmartCMServerList Servers { get; }

        public bool IsConnected
        {
            get
            {
                lock (stateLock)
                {
                    return connected;
                }
            }
        }

        internal bool IsLoggedOn
        {
            get
            {
                lock (stateLock)
                {
                    return connected && loggedOn;
                }
            }
        }

        /// <summary>
        /// Marks the client connected and queues a ConnectedCallback. Connecting while already
        /// connected starts a new session: the previous logon is dropped.
        /// </summary>
        public void Connect()
        {
            DebugLog.WriteLine("SteamClient", "Connecting (stand-in, no socket opened)");
            lock (stateLock)
            {
                connected = true;
                loggedOn = false;
            }

            PostCallback(new ConnectedCallback());
        }

        /// <summary>Marks the client disconnected and queues a DisconnectedCallback, even if it was not connected.</summary>
        public void Disconnect()
        {
            DebugLog.WriteLine("SteamClient", "Disconnecting (stand-in)");
            lock (stateLock)
            {
                connected = false;
                loggedOn = false;
            }

            PostCallback(new DisconnectedCallback());
        }

        /// <summary>Returns the client's SteamUser or SteamApps handler; null for any other type.</summary>
        public T GetHandler<T>() where T : class
        {
            return handlers.TryGetValue(typeof(T), out object handler) ? (T)handler : null;
        }

        /// <summary>Logs on the current session; false when not connected.</summary>
        internal bool TryLogOn()
        {
            lock (stateLock)
            {
                if (!connected)
                {
                    return false;
                }

                loggedOn = true;
                return true;
            }
        }

        internal void PostCallback(object callback)
        {
            lock (callbackQueue)
            {
                callbackQueue.Enqueue(callback);
                Monitor.PulseAll(callbackQueue);
            }
        }

        /// <summary>
        /// Waits up to timeout for at least one queued callback, then takes every callback queued
        /// at that moment. Returns an empty array on timeout.
        /// </summary>
        internal object[] WaitAndTakeCallbacks(TimeSpan timeout)
        {
            lock (callbackQueue)
            {
                if (callbackQueue.Count == 0)
                {
                    Monitor.Wait(callbackQueue, timeout);
                }

                object[] taken = callbackQueue.ToArray();
                callbackQueue.Clear();
                return taken;
            }
        }

        /// <summary>Raised after Connect.</summary>
        public sealed class ConnectedCallback
        {
            internal ConnectedCallback()
            {
            }
        }

        /// <summary>Raised after Disconnect.</summary>
        public sealed class DisconnectedCallback
        {
            internal DisconnectedCallback()
            {
            }
        }
    }
}
