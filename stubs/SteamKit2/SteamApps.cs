// Stand-in for SteamKit2 (the Steam network client library), which is not available here.
// Written from the project's call sites; it does not contact the Steam network: product info
// comes from local files (see SteamKit2.Internal.AppInfoDirectory).

using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using SteamKit2.Internal;

namespace SteamKit2
{
    /// <summary>App and package info handler of a SteamClient (from SteamClient.GetHandler&lt;SteamApps&gt;()).</summary>
    public sealed class SteamApps
    {
        private readonly SteamClient client;

        internal SteamApps(SteamClient client)
        {
            this.client = client;
        }

        /// <summary>
        /// Asks for the product info of apps (packages are accepted but none is known). The job
        /// completes in the background with one PICSProductInfoCallback, which is also queued for
        /// the client's CallbackManager. Apps holds each requested app that has a file in
        /// AppInfoDirectory; metaDataOnly is not used. When the client is not connected and
        /// logged on, the job ends Failed, not Complete, with no results.
        /// </summary>
        public AsyncJobMultiple<PICSProductInfoCallback> PICSGetProductInfo(
            IEnumerable<PICSRequest> apps, IEnumerable<PICSRequest> packages, bool metaDataOnly = false)
        {
            if (apps == null)
            {
                throw new ArgumentNullException(nameof(apps));
            }

            if (packages == null)
            {
                throw new ArgumentNullException(nameof(packages));
            }

            uint[] appIds = apps.Select(request => request.ID).Distinct().ToArray();
            JobID jobId = JobID.Next();
            AsyncJobMultiple<PICSProductInfoCallback> job = new AsyncJobMultiple<PICSProductInfoCallback>(jobId);
            bool loggedOn = client.IsLoggedOn;

            Task.Run(() =>
            {
                if (!loggedOn)
                {
                    DebugLog.WriteLine("SteamApps", "PICSGetProductInfo job " + jobId + " failed: not logged on");
                    job.Finish(new PICSProductInfoCallback[0], complete: false, failed: true);
                    return;
                }

                Dictionary<uint, PICSProductInfoCallback.PICSProductInfo> known =
                    new Dictionary<uint, PICSProductInfoCallback.PICSProductInfo>();
                foreach (uint appId in appIds)
                {
                    KeyValue keyValues = AppInfoDirectory.Load(appId);
                    if (keyValues != null)
                    {
                        known[appId] = new PICSProductInfoCallback.PICSProductInfo(keyValues);
                    }
                }

                PICSProductInfoCallback callback = new PICSProductInfoCallback(jobId, known);
                client.PostCallback(callback);
                job.Finish(new[] { callback }, complete: true, failed: false);
            });

            return job;
        }

        /// <summary>One app or package id to ask about.</summary>
        public sealed class PICSRequest
        {
            public PICSRequest(uint id)
            {
                ID = id;
            }

            internal uint ID { get; }
        }

        /// <summary>Answer to PICSGetProductInfo.</summary>
        public sealed class PICSProductInfoCallback
        {
            internal PICSProductInfoCallback(JobID jobId, Dictionary<uint, PICSProductInfo> apps)
            {
                JobID = jobId;
                Apps = apps;
            }

            /// <summary>Same JobID as the request that this answers.</summary>
            public JobID JobID { get; }

            /// <summary>Known apps by app id.</summary>
            public Dictionary<uint, PICSProductInfo> Apps { get; }

            /// <summary>Product info of one app.</summary>
            public sealed class PICSProductInfo
            {
                internal PICSProductInfo(KeyValue keyValues)
                {
                    KeyValues = keyValues;
                }

                /// <summary>Root of the app's KeyValues (children such as "common", "config").</summary>
                public KeyValue KeyValues { get; }
            }
        }
    }
}
