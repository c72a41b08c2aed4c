// Stand-in for SteamKit2 (the Steam network client library), which is not available here.
// Written from the project's call sites; it does not contact the Steam network.

using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using ValveKeyValue;

namespace SteamKit2
{
    /// <summary>
    /// One node of a Valve KeyValues tree: a leaf has a string Value and no children, a section
    /// has a null Value and its entries in Children (in file order, duplicates kept).
    /// </summary>
    public class KeyValue
    {
        public KeyValue(string name = null, string value = null)
        {
            Name = name;
            Value = value;
            Children = new List<KeyValue>();
        }

        public string Name { get; }

        /// <summary>Null for a section; the text as written (after escapes) for a leaf.</summary>
        public string Value { get; }

        public List<KeyValue> Children { get; }

        /// <summary>
        /// Parses Valve KeyValues (KV1) text and returns its root section. Escape sequences such
        /// as \\ \" \n \t are translated, so a literal backslash must be written doubled.
        /// Returns null for null or empty text and for text that is not valid KeyValues.
        /// </summary>
        public static KeyValue LoadFromString(string input)
        {
            if (string.IsNullOrEmpty(input))
            {
                return null;
            }

            try
            {
                KVSerializer serializer = KVSerializer.Create(KVSerializationFormat.KeyValues1Text);
                KVSerializerOptions options = new KVSerializerOptions { HasEscapeSequences = true };
                using (MemoryStream stream = new MemoryStream(Encoding.UTF8.GetBytes(input)))
                {
                    KVObject root = serializer.Deserialize(stream, options);
                    return root == null ? null : FromKVObject(root);
                }
            }
            catch (Exception ex)
            {
                DebugLog.WriteLine("KeyValue", "LoadFromString failed: " + ex.Message);
                return null;
            }
        }

        private static KeyValue FromKVObject(KVObject source)
        {
            bool section = source.Value != null && source.Value.ValueType == KVValueType.Collection;
            KeyValue node = new KeyValue(source.Name, section || source.Value == null
                ? null : Convert.ToString(source.Value, CultureInfo.InvariantCulture));
            if (section)
            {
                foreach (KVObject child in source.Children)
                {
                    node.Children.Add(FromKVObject(child));
                }
            }

            return node;
        }
    }
}
