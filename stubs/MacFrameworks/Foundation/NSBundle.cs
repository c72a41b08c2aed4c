// Stand-in for the macOS Foundation framework on Linux: NSBundle reads a bundle folder's
// Contents/Info.plist (XML or binary) with plist-cil.
using System;
using System.Collections.Generic;
using System.IO;
using Plist = Claunia.PropertyList;

namespace Foundation
{
    public class NSBundle : NSObject
    {
        private readonly string bundlePath;
        private NSDictionary infoDictionary;

        private NSBundle(string path)
        {
            bundlePath = path;
        }

        /// <summary>The bundle at path, or null when there is no such folder.</summary>
        public static NSBundle FromPath(string path)
        {
            if (string.IsNullOrEmpty(path) || !Directory.Exists(path))
            {
                return null;
            }
            return new NSBundle(Path.GetFullPath(path).TrimEnd('/'));
        }

        /// <summary>
        /// The keys of Contents/Info.plist (of Info.plist at the top for a flat bundle); an empty
        /// dictionary when there is none or it cannot be read.
        /// </summary>
        public NSDictionary InfoDictionary => infoDictionary ?? (infoDictionary = ReadInfoDictionary());

        public string BundleIdentifier => InfoDictionary[new NSString("CFBundleIdentifier")]?.ToString();

        private NSDictionary ReadInfoDictionary()
        {
            foreach (string candidate in new[] { Path.Combine(bundlePath, "Contents", "Info.plist"), Path.Combine(bundlePath, "Info.plist") })
            {
                if (!File.Exists(candidate))
                {
                    continue;
                }
                try
                {
                    if (Convert(Plist.PropertyListParser.Parse(candidate)) is NSDictionary dict)
                    {
                        return dict;
                    }
                }
                catch (Exception)
                {
                    // An unreadable plist leaves the bundle without info, as on macOS.
                }
            }
            return new NSDictionary();
        }

        private static NSObject Convert(Plist.NSObject value)
        {
            switch (value)
            {
                case Plist.NSDictionary d:
                    var pairs = new List<KeyValuePair<NSObject, NSObject>>();
                    foreach (var pair in d)
                    {
                        pairs.Add(new KeyValuePair<NSObject, NSObject>(new NSString(pair.Key), Convert(pair.Value)));
                    }
                    return new NSDictionary(pairs);
                case Plist.NSString s:
                    return new NSString(s.Content);
                case Plist.NSNumber n:
                    if (n.isBoolean()) return new NSNumber(n.ToBool());
                    if (n.isInteger()) return new NSNumber(n.ToLong());
                    return new NSNumber(n.ToDouble());
                case Plist.NSData data:
                    return new NSData(data.Bytes);
                case Plist.NSArray a:
                    var list = new List<NSObject>();
                    foreach (var item in a)
                    {
                        list.Add(Convert(item));
                    }
                    return new PlistArray(list);
                case null:
                    return null;
                default:
                    // Dates and UIDs are not read by this project; their text stands in.
                    return new NSString(value.ToString());
            }
        }
    }

    /// <summary>A plist array value; this project only ever prints one.</summary>
    internal sealed class PlistArray : NSObject
    {
        private readonly List<NSObject> items;

        public PlistArray(List<NSObject> items)
        {
            this.items = items;
        }

        public override string ToString() => "(" + string.Join(", ", items) + ")";
    }
}
