/*
 * Turns objects into JSON and back using DataContractJsonSerializer, reading from byte arrays,
 * file paths or strings and writing to a file path or a returned string. Each short overload adds
 * an empty known-type list and, for writers, a false serializeInterface flag, then calls the full
 * overload that does the work. Every call builds its own serializer and the instance keeps only
 * the logger, so calls share no state and need no order. Failures are logged when a logger was
 * given; readers then return null, the string writer returns an empty string, and the file writer
 * rethrows.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.Serialization.Json;
using System.Text;
using log4net;

namespace Ixtelin.GameScannerCommon
{
    /// <summary>
    /// Wraps DataContractJsonSerializer; readers return null on failure, and writers to a path
    /// rethrow.
    /// </summary>
    public class JsonSerializer : IJsonSerializer
    {
        /// <summary>
        /// Optional logger that may be null; every log call in this class checks for null first, so
        /// passing null only turns off logging.
        /// </summary>
        private readonly ILog logger;

        public JsonSerializer(ILog logger)
        {
            this.logger = logger;
        }

        public TType DeserializeBytes<TType>(byte[] data) where TType : class
        {
            return DeserializeBytes<TType>(data, new List<Type>());
        }

        /// <summary>
        /// A null array makes the MemoryStream constructor throw inside the try, so null comes back
        /// instead of an exception reaching the caller.
        /// </summary>
        public TType DeserializeBytes<TType>(byte[] data, IEnumerable<Type> knownTypes) where TType : class
        {
            TType @object;
            try
            {
                // The known types let the serializer accept subclasses where the contract declares
                // a base type; with the empty list from the short overload, only types reachable
                // from TType's own contract can be read.
                var serializer = new DataContractJsonSerializer(typeof(TType), knownTypes);
                using (var ms = new MemoryStream(data))
                {
                    // The "as" cast gives null rather than an exception when the object read back
                    // is not a TType, so a type mismatch and a parse error look the same to
                    // callers.
                    @object = serializer.ReadObject(ms) as TType;
                }
            }
            catch (Exception e)
            {
                if (logger != null)
                {
                    logger.ErrorFormat("Error deserializing data using JSON serializer: {0}\r\nType: {1}", e.Message, typeof(TType));
                }

                @object = null;
            }

            return @object;
        }

        public TType DeserializePath<TType>(string path) where TType : class
        {
            return DeserializePath<TType>(path, new List<Type>());
        }

        /// <summary>
        /// Opened with FileMode.Open and default sharing, with no retry, so a file locked elsewhere
        /// gives null.
        /// </summary>
        public TType DeserializePath<TType>(string path, IEnumerable<Type> knownTypes) where TType : class
        {
            TType @object;
            try
            {
                // A missing file makes the FileStream constructor throw FileNotFoundException,
                // which the catch below turns into null with the path in the log.
                var serializer = new DataContractJsonSerializer(typeof(TType), knownTypes);
                using (var file = new FileStream(path, FileMode.Open, FileAccess.Read))
                {
                    @object = serializer.ReadObject(file) as TType;
                }
            }
            catch (Exception e)
            {
                if (logger != null)
                {
                    logger.ErrorFormat("Error deserializing data using JSON serializer: {0}\r\nType: {1}\r\nPath: {2}", e.Message, typeof(TType), path);
                }

                @object = null;
            }

            return @object;
        }

        public TType DeserializeString<TType>(string data) where TType : class
        {
            return DeserializeString<TType>(data, new List<Type>());
        }

        public TType DeserializeString<TType>(string data, IEnumerable<Type> knownTypes) where TType : class
        {
            TType @object;
            try
            {
                var serializer = new DataContractJsonSerializer(typeof(TType), knownTypes);
                // The string is encoded as UTF-8 bytes before parsing; a null string makes
                // GetBytes throw inside the try, so the method returns null.
                using (var ms = new MemoryStream(Encoding.UTF8.GetBytes(data)))
                {
                    @object = serializer.ReadObject(ms) as TType;
                }
            }
            catch (Exception e)
            {
                if (logger != null)
                {
                    logger.ErrorFormat("Error deserializing data using JSON serializer: {0}\r\nType: {1}\r\n", e.Message, typeof(TType));
                }

                @object = null;
            }

            return @object;
        }

        public void Serialize<TType>(TType data, string path) where TType : class
        {
            // Defaults to an empty known-type list and a false serializeInterface flag before
            // calling the full overload.
            Serialize(data, path, new List<Type>(), false);
        }

        /// <summary>
        /// The serializeInterface flag is passed down but not used in any write path.
        /// </summary>
        public void Serialize<TType>(TType data, string path, bool serializeInterface) where TType : class
        {
            Serialize(data, path, new List<Type>(), serializeInterface);
        }

        public void Serialize<TType>(TType data, string path, IEnumerable<Type> knownTypes) where TType : class
        {
            Serialize(data, path, knownTypes, false);
        }

        public void Serialize<TType>(TType data, string path, IEnumerable<Type> knownTypes, bool serializeInterface) where TType : class
        {
            // The serializer is built before the try, so an error thrown while constructing it
            // reaches the caller without being logged.
            var serializer = new DataContractJsonSerializer(typeof(TType), knownTypes);
            try
            {
                // FileMode.Create truncates first, so an exception partway through leaves a
                // partial file before the rethrow.
                using (var file = new FileStream(path, FileMode.Create))
                {
                    serializer.WriteObject(file, data);
                }
            }
            catch (Exception ex)
            {
                if (logger != null)
                {
                    logger.ErrorFormat("Error serializing data using JSON serializer: {0}\r\nType: {1}\r\n{2}", ex.Message, typeof(TType), path);
                }

                // A bare throw keeps the original stack trace, so callers see the real file or
                // serialization error after it has been logged.
                throw;
            }
        }

        public string Serialize<TType>(TType data, bool serializeInterface) where TType : class
        {
            // Uses an empty known-type list, so subclasses in place of declared base types would
            // need the overload that takes known types.
            return Serialize(data, new List<Type>(), serializeInterface);
        }

        public string Serialize<TType>(TType data, IEnumerable<Type> knownTypes) where TType : class
        {
            return Serialize(data, knownTypes, false);
        }

        /// <summary>
        /// Returns an empty string on failure, so an empty result means an error, never a valid
        /// document.
        /// </summary>
        public string Serialize<TType>(TType data, IEnumerable<Type> knownTypes, bool serializeInterface) where TType : class
        {
            var serializer = new DataContractJsonSerializer(typeof(TType), knownTypes);
            string text;
            try
            {
                // The memory stream holds the whole JSON output in memory before it is turned into
                // a string, so output size is bounded only by available memory.
                using (var stream1 = new MemoryStream())
                {
                    serializer.WriteObject(stream1, data);
                    // Rewind after writing, or ReadToEnd would start at the end and return an
                    // empty string.
                    stream1.Position = 0L;
                    // The reader detects encoding from the stream; the serializer writes UTF-8 by
                    // default.
                    using (var reader = new StreamReader(stream1))
                    {
                        text = reader.ReadToEnd();
                    }
                }
            }
            catch (Exception ex)
            {
                if (logger != null)
                {
                    logger.ErrorFormat("Error serializing data using JSON serializer: {0}\r\nType: {1}", ex.Message, typeof(TType));
                }

                text = string.Empty;
            }

            return text;
        }

        public string Serialize<TType>(TType data) where TType : class
        {
            // The plain overload uses no known types and a false flag, matching the file-writing
            // default at the top of this group.
            return Serialize(data, new List<Type>(), false);
        }
    }
}
