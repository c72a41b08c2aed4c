// Stand-in for SteamKit2 (the Steam network client library), which is not available here.
// Written from the project's call sites; it does not contact the Steam network.

using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;

namespace SteamKit2
{
    /// <summary>
    /// A request answered by one or more callbacks. Await it (or use GetAwaiter) to get the
    /// ResultSet; it completes without anyone pumping a CallbackManager.
    /// </summary>
    public sealed class AsyncJobMultiple<T> where T : class
    {
        private readonly TaskCompletionSource<ResultSet> completion =
            new TaskCompletionSource<ResultSet>(TaskCreationOptions.RunContinuationsAsynchronously);

        internal AsyncJobMultiple(JobID jobId)
        {
            JobID = jobId;
        }

        internal JobID JobID { get; }

        public TaskAwaiter<ResultSet> GetAwaiter()
        {
            return completion.Task.GetAwaiter();
        }

        internal void Finish(IList<T> results, bool complete, bool failed)
        {
            completion.TrySetResult(new ResultSet(complete, failed, new List<T>(results).AsReadOnly()));
        }

        /// <summary>What the job ended with. Results is never null.</summary>
        public sealed class ResultSet
        {
            internal ResultSet(bool complete, bool failed, ReadOnlyCollection<T> results)
            {
                Complete = complete;
                Failed = failed;
                Results = results;
            }

            /// <summary>True when every expected callback arrived.</summary>
            public bool Complete { get; }

            /// <summary>True when the request could not be answered (for example, not logged on).</summary>
            public bool Failed { get; }

            public ReadOnlyCollection<T> Results { get; }
        }
    }
}
