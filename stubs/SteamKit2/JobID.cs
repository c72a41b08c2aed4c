// Stand-in for SteamKit2 (the Steam network client library), which is not available here.
// Written from the project's call sites; it does not contact the Steam network.

using System;
using System.Globalization;
using System.Threading;

namespace SteamKit2
{
    /// <summary>
    /// Identifies one request and the callback that answers it. Compared by value, so it can key
    /// a dictionary.
    /// </summary>
    public sealed class JobID : IEquatable<JobID>
    {
        private static long lastValue;

        private JobID(ulong value)
        {
            Value = value;
        }

        public ulong Value { get; }

        internal static JobID Next()
        {
            return new JobID((ulong)Interlocked.Increment(ref lastValue));
        }

        public bool Equals(JobID other)
        {
            return other != null && other.Value == Value;
        }

        public override bool Equals(object obj)
        {
            return Equals(obj as JobID);
        }

        public override int GetHashCode()
        {
            return Value.GetHashCode();
        }

        public override string ToString()
        {
            return Value.ToString(CultureInfo.InvariantCulture);
        }
    }
}
