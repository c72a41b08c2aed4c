/*
 * Pairs a WMI event-arrived notification with the local time at which the wrapper was constructed.
 */
using System;
using System.Management;

namespace Ixtelin.GameManagerServiceLib
{
    public class EventQueueData
    {
        public EventQueueData(EventArrivedEventArgs args)
        {
            this.Args = args;
            this.DateTime = DateTime.Now;
        }

        public EventArrivedEventArgs Args { get; }
        public DateTime DateTime { get; }
    }
}
