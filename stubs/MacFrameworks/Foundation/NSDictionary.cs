// Stand-in for the macOS Foundation framework on Linux: NSDictionary, a read-only map of
// NSObject keys (NSString keys compare by value) to NSObject values.
using System.Collections.Generic;

namespace Foundation
{
    public class NSDictionary : NSObject
    {
        private readonly Dictionary<NSObject, NSObject> items = new Dictionary<NSObject, NSObject>();

        public NSDictionary()
        {
        }

        internal NSDictionary(IEnumerable<KeyValuePair<NSObject, NSObject>> pairs)
        {
            foreach (var pair in pairs)
            {
                items[pair.Key] = pair.Value;
            }
        }

        /// <summary>The value for the key, or null when the dictionary has no such key.</summary>
        public NSObject this[NSObject key] => key != null && items.TryGetValue(key, out var v) ? v : null;

        /// <summary>The value for the key, or null when the dictionary has no such key.</summary>
        public NSObject this[string key] => key == null ? null : this[new NSString(key)];

        public bool ContainsKey(NSObject key) => key != null && items.ContainsKey(key);
    }
}
