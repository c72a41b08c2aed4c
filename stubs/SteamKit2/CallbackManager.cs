// Stand-in for SteamKit2 (the Steam network client library), which is not available here.
// Written from the project's call sites; it does not contact the Steam network.

using System;
using System.Collections.Generic;

namespace SteamKit2
{
    /// <summary>
    /// Hands a SteamClient's queued callbacks to the handlers subscribed for their type. Handlers
    /// run only on the thread that calls RunWaitCallbacks.
    /// </summary>
    public sealed class CallbackManager
    {
        private readonly SteamClient client;
        private readonly object subscriptionsLock = new object();
        private readonly List<Subscription> subscriptions = new List<Subscription>();

        public CallbackManager(SteamClient client)
        {
            this.client = client ?? throw new ArgumentNullException(nameof(client));
        }

        /// <summary>Calls callbackFunc for every callback of type TCallback; dispose the result to stop.</summary>
        public IDisposable Subscribe<TCallback>(Action<TCallback> callbackFunc) where TCallback : class
        {
            if (callbackFunc == null)
            {
                throw new ArgumentNullException(nameof(callbackFunc));
            }

            Subscription subscription = new Subscription(this, typeof(TCallback), callback => callbackFunc((TCallback)callback));
            lock (subscriptionsLock)
            {
                subscriptions.Add(subscription);
            }

            return subscription;
        }

        /// <summary>
        /// Waits up to timeout for a callback, then runs the handlers of every callback queued by
        /// then, in order. Returns at once when callbacks are already queued. An exception thrown
        /// by a handler propagates to the caller.
        /// </summary>
        public void RunWaitCallbacks(TimeSpan timeout)
        {
            foreach (object callback in client.WaitAndTakeCallbacks(timeout))
            {
                Subscription[] snapshot;
                lock (subscriptionsLock)
                {
                    snapshot = subscriptions.ToArray();
                }

                foreach (Subscription subscription in snapshot)
                {
                    if (subscription.CallbackType.IsInstanceOfType(callback))
                    {
                        subscription.Invoke(callback);
                    }
                }
            }
        }

        private void Remove(Subscription subscription)
        {
            lock (subscriptionsLock)
            {
                subscriptions.Remove(subscription);
            }
        }

        private sealed class Subscription : IDisposable
        {
            private readonly CallbackManager owner;
            private readonly Action<object> handler;

            public Subscription(CallbackManager owner, Type callbackType, Action<object> handler)
            {
                this.owner = owner;
                this.handler = handler;
                CallbackType = callbackType;
            }

            public Type CallbackType { get; }

            public void Invoke(object callback)
            {
                handler(callback);
            }

            public void Dispose()
            {
                owner.Remove(this);
            }
        }
    }
}
