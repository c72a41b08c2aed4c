// Stand-in for SteamKit2 (the Steam network client library), which is not available here.
// Written from the project's call sites; it does not contact the Steam network.

using System;
using System.Collections.Generic;

namespace SteamKit2
{
    /// <summary>Receives the library's debug messages once added to DebugLog.</summary>
    public interface IDebugListener
    {
        void WriteLine(string category, string msg);
    }

    /// <summary>
    /// Process-wide debug output of the library. Messages reach the listeners only while Enabled
    /// is true (it starts false).
    /// </summary>
    public static class DebugLog
    {
        private static readonly object listenersLock = new object();
        private static readonly List<IDebugListener> listeners = new List<IDebugListener>();
        private static volatile bool enabled;

        public static bool Enabled
        {
            get => enabled;
            set => enabled = value;
        }

        public static void AddListener(IDebugListener listener)
        {
            if (listener == null)
            {
                throw new ArgumentNullException(nameof(listener));
            }

            lock (listenersLock)
            {
                listeners.Add(listener);
            }
        }

        internal static void WriteLine(string category, string msg)
        {
            if (!enabled)
            {
                return;
            }

            IDebugListener[] snapshot;
            lock (listenersLock)
            {
                snapshot = listeners.ToArray();
            }

            foreach (IDebugListener listener in snapshot)
            {
                try
                {
                    listener.WriteLine(category, msg);
                }
                catch (Exception)
                {
                    // A failing listener must not break the client; the others still get the message.
                }
            }
        }
    }
}
