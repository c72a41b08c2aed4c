/*
 * Wraps Json.NET to read objects from bytes, files or strings and to write them to files or
 * strings, building a fresh serializer for every call so no settings leak between calls. The
 * deserializing paths add JsonKnownTypeConverter for the caller's known types and
 * StringEnumConverter, and log and return null on any failure. Writing to a file logs and
 * rethrows, while writing to a string logs and returns an empty string. Enums are written and read
 * as names.
 */
using System;
using System.Collections.Generic;
using System.IO;
using log4net;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Newtonsoft.Json.Serialization;

namespace Ixtelin.GameScannerCommon
{
    public class NewtonsoftJsonSerializer : IJsonSerializer
    {
        /// <summary>
        /// May be null; every log call below checks it first, so the class also works without
        /// logging.
        /// </summary>
        private readonly ILog logger;
        public NewtonsoftJsonSerializer(ILog logger) {
            this.logger = logger;
        }

        /// <summary>
        /// Shorthand for the overload below with an empty known-types list.
        /// </summary>
        public TType DeserializeBytes<TType>(byte[] data) where TType : class
        {
            return DeserializeBytes<TType>(data, new List<Type>());
        }

        /// <summary>
        /// Returns null rather than throwing when the bytes cannot be read as TType.
        /// </summary>
        public TType DeserializeBytes<TType>(byte[] data, IEnumerable<Type> knownTypes) where TType : class
        {
            Newtonsoft.Json.JsonSerializer serializer = new Newtonsoft.Json.JsonSerializer();
            try
            {
                serializer.Converters.Add(new JsonKnownTypeConverter(knownTypes));
                serializer.Converters.Add(new StringEnumConverter());
                // With this handler, member-level errors are logged and skipped, so a partly bad
                // document can still yield an object with the readable members filled in.
                serializer.Error += JsonDeserializationErrorHandler;

                // StreamReader detects the encoding from a byte-order mark and otherwise reads the
                // bytes as UTF-8.
                using (var ms = new MemoryStream(data))
                using (TextReader textReader = new StreamReader(ms))
                using (JsonReader jsonReader = new JsonTextReader(textReader))
                {
                    return serializer.Deserialize<TType>(jsonReader);
                }
            }
            catch (Exception ex)
            {
                if (logger != null) {
                    logger.ErrorFormat(
                        "Error deserializing data using JSON serializer: {0}\r\nType: {1}",
                        ex.Message,
                        typeof(TType));
                }
                // Callers must handle null, which is also what they get for an empty or malformed
                // payload.
                return null;
            }
            finally
            {
                // Runs on success and on failure alike.
                serializer.Error -= JsonDeserializationErrorHandler;
            }
        }

        public TType DeserializePath<TType>(string path) where TType : class
        {
            return DeserializePath<TType>(path, new List<Type>());
        }

        /// <summary>
        /// Same as the byte variant, but reads from the file at path, which must already exist.
        /// </summary>
        public TType DeserializePath<TType>(string path, IEnumerable<Type> knownTypes) where TType : class
        {
            Newtonsoft.Json.JsonSerializer serializer = new Newtonsoft.Json.JsonSerializer();
            try
            {
                serializer.Converters.Add(new JsonKnownTypeConverter(knownTypes));
                serializer.Converters.Add(new StringEnumConverter());
                serializer.Error += JsonDeserializationErrorHandler;

                // FileMode.Open throws for a missing file; the catch turns that into a logged null
                // result.
                using (var fs = new FileStream(path, FileMode.Open, FileAccess.Read))
                using (TextReader textReader = new StreamReader(fs))
                using (JsonReader jsonReader = new JsonTextReader(textReader))
                {
                    return serializer.Deserialize<TType>(jsonReader);
                }
            }
            catch (Exception ex)
            {
                if (logger != null) {
                    logger.ErrorFormat(
                        "Error deserializing data using JSON serializer: {0}\r\nType: {1}\r\nPath: {2}",
                        ex.Message,
                        typeof(TType),
                        path);
                }
                return null;
            }
            finally
            {
                serializer.Error -= JsonDeserializationErrorHandler;
            }
        }

        public TType DeserializeString<TType>(string data) where TType : class
        {
            return DeserializeString<TType>(data, new List<Type>());
        }

        /// <summary>
        /// Unlike the byte and path variants, no Error handler is attached here, so the first
        /// member error ends deserialization and goes to the catch.
        /// </summary>
        public TType DeserializeString<TType>(string data, IEnumerable<Type> knownTypes) where TType : class
        {
            try
            {
                Newtonsoft.Json.JsonSerializer serializer = new Newtonsoft.Json.JsonSerializer();
                serializer.Converters.Add(new JsonKnownTypeConverter(knownTypes));
                serializer.Converters.Add(new StringEnumConverter());

                // The string is encoded as UTF-8 and read back through the same reader chain the
                // byte variant uses.
                using (var ms = new MemoryStream(System.Text.Encoding.UTF8.GetBytes(data)))
                using (TextReader textReader = new StreamReader(ms))
                using (JsonReader jsonReader = new JsonTextReader(textReader))
                {
                    return serializer.Deserialize<TType>(jsonReader);
                }
            }
            catch (Exception ex)
            {
                if (logger != null) {
                    logger.ErrorFormat(
                        "Warn deserializing data using JSON serializer: {0}\r\nType: {1}\r\n",
                        ex.Message,
                        typeof(TType));
                }
                return null;
            }
        }

        public void Serialize<TType>(TType data, string path) where TType : class
        {
            Serialize(data, path, new List<Type>(), false);
        }

        public void Serialize<TType>(TType data, string path, bool serializeInterface) where TType : class
        {
            Serialize(data, path, new List<Type>(), serializeInterface);
        }


        public void Serialize<TType>(TType data, string path, IEnumerable<Type> knownTypes) where TType : class
        {
            Serialize(data, path, knownTypes, false);
        }

        /// <summary>
        /// The file overloads funnel into this one.
        /// </summary>
        public void Serialize<TType>(TType data, string path, IEnumerable<Type> knownTypes, bool serializeInterface) where TType : class
        {
            Newtonsoft.Json.JsonSerializer serializer = new Newtonsoft.Json.JsonSerializer();
            serializer.Converters.Add(new StringEnumConverter());
            // The custom contract resolver is used only when the caller asks for it and TType
            // really is an interface; otherwise the default resolver applies.
            if (serializeInterface && typeof (TType).IsInterface) {
                serializer.ContractResolver = new InterfaceContractResolver<TType>();
            }
            try
            {
                // FileMode.Create overwrites an existing file, using a 16 KB buffer.
                using (var fs = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.Write, 16384))
                using (TextWriter textWriter = new StreamWriter(fs))
                using (JsonWriter jsonWriter = new JsonTextWriter(textWriter))
                {
                    // The file output is indented, while the string overloads produce compact
                    // JSON.
                    serializer.Formatting = Formatting.Indented;
                    serializer.Serialize(jsonWriter, data);
                }
            }
            catch (Exception ex)
            {
                if (logger != null) {
                    logger.ErrorFormat(
                        "Error serializing data using JSON serializer: {0}\r\nType: {1}\r\n{2}",
                        ex.Message,
                        typeof(TType), 
                        path);
                }
                // Unlike every other method here, file writes surface their failure to the caller
                // after logging.
                throw;
            }
        }

        public string Serialize<TType>(TType data, bool serializeInterface) where TType : class
        {
            return Serialize(data, new List<Type>(), serializeInterface);
        }

        public string Serialize<TType>(TType data, IEnumerable<Type> knownTypes) where TType : class
        {
            return Serialize(data, knownTypes, false);
        }

        /// <summary>
        /// Serialization uses only StringEnumConverter; JsonKnownTypeConverter is added only on the
        /// deserialization paths.
        /// </summary>
        public string Serialize<TType>(TType data, IEnumerable<Type> knownTypes, bool serializeInterface) where TType : class
        {
            try {
                if (serializeInterface && typeof (TType).IsInterface) {
                    var settings = new JsonSerializerSettings() {
                        ContractResolver = new InterfaceContractResolver<TType>()
                    };
                    settings.Converters.Add(new StringEnumConverter());
                    return JsonConvert.SerializeObject(data, settings);
                }
                // JsonConvert writes without indentation here.
                return JsonConvert.SerializeObject(data, new StringEnumConverter());
            }
            catch (Exception ex) {
                if (logger != null) {
                    logger.ErrorFormat(
                        "Error serializing data using JSON serializer: {0}\r\nType: {1}\r\n{2}",
                        ex.Message,
                        typeof(TType));
                }
                // An empty string, not null, signals failure.
                return string.Empty;
            }
        }

        public string Serialize<TType>(TType data) where TType : class
        {
            return Serialize<TType>(data, new List<Type>());
        }

        #region Error Handlers

        /// <summary>
        /// Attached only by DeserializeBytes and DeserializePath.
        /// </summary>
        private void JsonDeserializationErrorHandler(object sender, Newtonsoft.Json.Serialization.ErrorEventArgs args)
        {
            if (logger != null)
            {
                logger.ErrorFormat("Error deserializing data using JSON serializer: {0}",args.ErrorContext.Error.Message);
            }
            // Marking the error handled tells Json.NET to skip the failing member and go on.
            args.ErrorContext.Handled = true;
        }

        #endregion
    }
}
