// Stand-in for the macOS Foundation framework on Linux: notifications and a notification centre
// that delivers them to block observers.
using System;
using System.Collections.Generic;

namespace Foundation
{
    public class NSNotification : NSObject
    {
        public NSNotification(NSString name, NSObject obj, NSDictionary userInfo)
        {
            Name = name;
            Object = obj;
            UserInfo = userInfo;
        }

        public NSString Name { get; }

        public NSObject Object { get; }

        public NSDictionary UserInfo { get; }
    }

    /// <summary>
    /// Delivers posted notifications to the observers registered for their name, on the thread
    /// that posts. An exception thrown by one observer is written to stderr and does not stop the
    /// others.
    /// </summary>
    public class NSNotificationCenter : NSObject
    {
        private sealed class Observer : NSObject
        {
            public NSString Name;
            public NSObject FromObject;
            public Action<NSNotification> Notify;
        }

        private readonly object gate = new object();
        private readonly List<Observer> observers = new List<Observer>();
        private readonly Action firstObserverAdded;

        internal NSNotificationCenter(Action firstObserverAdded)
        {
            this.firstObserverAdded = firstObserverAdded;
        }

        /// <summary>
        /// Calls notify for every notification posted with this name (any name when null), from
        /// fromObject only when it is not null. Returns a token that identifies the observer.
        /// </summary>
        public NSObject AddObserver(NSString aName, Action<NSNotification> notify, NSObject fromObject)
        {
            if (notify == null)
            {
                throw new ArgumentNullException(nameof(notify));
            }
            var observer = new Observer { Name = aName, FromObject = fromObject, Notify = notify };
            bool first;
            lock (gate)
            {
                first = observers.Count == 0;
                observers.Add(observer);
            }
            if (first)
            {
                firstObserverAdded?.Invoke();
            }
            return observer;
        }

        /// <summary>
        /// Stops the notifications to the observer whose token AddObserver returned.
        /// </summary>
        public void RemoveObserver(NSObject observer)
        {
            lock (gate)
            {
                observers.Remove(observer as Observer);
            }
        }

        internal void Post(NSNotification notification)
        {
            Observer[] targets;
            lock (gate)
            {
                targets = observers.ToArray();
            }
            foreach (var observer in targets)
            {
                if (observer.Name != null && !observer.Name.Equals(notification.Name))
                {
                    continue;
                }
                if (observer.FromObject != null && !ReferenceEquals(observer.FromObject, notification.Object))
                {
                    continue;
                }
                try
                {
                    observer.Notify(notification);
                }
                catch (Exception ex)
                {
                    Console.Error.WriteLine("NSNotificationCenter: observer of " + notification.Name + " threw: " + ex);
                }
            }
        }
    }
}
