/*
 * Reads and writes objects as XML through DataContractSerializer, passing any known types to its
 * constructor. Byte and string reads log and return null on failure; path reads check that the
 * file exists, retry IO errors while reading the text, then hand that text to DeserializeString,
 * so decoding and parsing follow one path. Every file write goes through the four-argument path
 * overload, which retries IO errors and then waits for the file to unlock, while string writes log
 * and return an empty string. The shorter overloads only supply defaults: an empty known-type list
 * and tab-indented UTF-8 settings with CRLF line breaks.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Text;
using System.Threading;
using System.Xml;
using log4net;

namespace Ixtelin.GameScannerCommon
{
    /// <summary>
    /// DataContract XML implementation. File reads and writes retry IO errors up to 10 times with
    /// 250 ms pauses, at most about 2.5 s.
    /// </summary>
    public class XmlSerializer : IXmlSerializer
    {
        /// <summary>
        /// Bounds the read retry loop and the write retry loop, and also the separate loop that
        /// waits for a written file to unlock, so changing it changes all three.
        /// </summary>
        private const int RetryTimes = 10;
        /// <summary>
        /// Pause used after each failed read or write attempt and between unlock probes.
        /// </summary>
        private const int RetryWaitTimeMs = 250;

        /// <summary>
        /// May be null; each log call checks it first.
        /// </summary>
        private readonly ILog logger;
        public XmlSerializer(ILog logger) {
            this.logger = logger;
        }

        public TType DeserializeBytes<TType>(byte[] data) where TType : class
        {
            // An empty known-type list means only the contract of TType itself is expected.
            return DeserializeBytes<TType>(data, new List<Type>());
        }

        public TType DeserializeBytes<TType>(byte[] data, IEnumerable<Type> knownTypes) where TType : class
        {
            try
            {
                // Known types let the serializer read elements whose runtime type differs from the
                // declared member type.
                var serializer = new DataContractSerializer(typeof(TType), knownTypes);
                using (var ms = new MemoryStream(data))
                {
                    // The 'as' cast turns a root of an unexpected type into null instead of
                    // throwing, and a null array fails in MemoryStream and lands in the catch.
                    return serializer.ReadObject(ms) as TType;
                }
            }
            catch (Exception ex)
            {
                if (logger != null) {
                    logger.ErrorFormat(
                        "Error deserializing data using XML serializer: {0}\r\nType: {1}",
                        ex.Message,
                        typeof(TType));
                }
                
                // Malformed XML and a mismatched root type both give null, so the result alone
                // does not tell them apart.
                return null;
            }
        }
        /// <summary>
        /// When htmlDecode is true, HTML entities in the text are decoded before parsing.
        /// </summary>
        public TType DeserializePath<TType>(string path, bool htmlDecode) where TType : class
        {
            return DeserializePath<TType>(path, htmlDecode, new List<Type>());
        }

        public TType DeserializePath<TType>(string path, bool htmlDecode, IEnumerable<Type> knownTypes) where TType : class
        {
            try
            {
                // Existence is checked once, before the loop; a file removed afterwards raises
                // FileNotFoundException, which is an IOException and is retried like a lock.
                if (File.Exists(path))
                {
                    string readData;
                    var success = false;
                    var result = null as TType;
                    // Only IOException while reading is retried. Once the read succeeds, a parse
                    // failure gives null and is not retried.
                    for (var x = 0; x < RetryTimes && !success; x++)
                    {
                        try
                        {
                            // FileShare.Read allows other readers at the same time, but the open
                            // fails while another handle has write access, which is the
                            // IOException the loop retries.
                            using (Stream stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read))
                            using (TextReader textReader = new StreamReader(stream))
                            {
                                readData = textReader.ReadToEnd();
                            }
                            // Set before parsing, so the loop ends after this attempt even if
                            // parsing yields null; DeserializeString catches its own errors and
                            // never reaches the IOException handler.
                            success = true;
                            result = DeserializeString<TType>(readData, htmlDecode, knownTypes);
                        }
                        catch (IOException ioe)
                        {
                            if (logger != null) {
                                logger.ErrorFormat(
                                "IO error deserializing data using XML serializer, retrying: {0}\r\nType: {1}\r\nPath: {2}",
                                ioe.Message,
                                    typeof(TType),
                                    path);
                            }
                            // The pause also follows the last failed attempt, so a read that never
                            // succeeds sleeps ten times, 2500 ms in total, before returning null.
                            Thread.Sleep(RetryWaitTimeMs);
                        }
                    }
                    // Still null if all ten attempts failed.
                    return result;
                }
                else
                {
                    // A missing file is not retried; it is logged once and gives null.
                    if (logger != null) {
                        logger.ErrorFormat(
                        "Error deserializing data using XML serializer - path does not exist: \r\nType: {0}\r\nPath: {1}",
                        typeof(TType),
                        path);
                    }
                    return null;
                }
            }
            catch (Exception ex)
            {
                // Non-IO errors, such as an ArgumentException from FileStream for a malformed
                // path, leave the retry loop at once and end here.
                if (logger != null) {
                    logger.ErrorFormat(
                        "Error deserializing data using XML serializer: {0}\r\nType: {1}\r\nPath: {2}",
                        ex.Message,
                        typeof(TType),
                        path);
                }
                
                return null;
            }
        }

        public TType DeserializeString<TType>(string data, bool htmlDecode) where TType : class
        {
            return DeserializeString<TType>(data, htmlDecode, new List<Type>());
        }

        public TType DeserializeString<TType>(string data, bool htmlDecode, IEnumerable<Type> knownTypes) where TType : class
        {
            try
            {
                var serializer = new DataContractSerializer(typeof(TType), knownTypes);
                string newData;
                if (htmlDecode)
                {
                    // &amp; is escaped one more level so that decoding leaves it as &amp; and the
                    // XML stays well formed. The second Replace then finds nothing new.
                    data = data.Replace("&amp;", "&amp;amp;");
                    data = data.Replace("&amp; ", "&amp;amp; ");
                    // HtmlDecode writes into this builder through the StringWriter; for example
                    // "&lt;b&gt;" becomes "<b>", while the pre-escaped "&amp;amp;" becomes
                    // "&amp;".
                    var str = new StringBuilder();
                    using (var output = new StringWriter(str))
                    {
                        WebUtility.HtmlDecode(data, output);
                    }
                    newData = str.ToString();
                }
                else
                {
                    newData = data;
                }
                // The decoded text is parsed as it stands, so a stray '<' or '&' produced by
                // decoding makes XmlReader throw, and the catch turns that into null.
                using (TextReader tr = new StringReader(newData))
                using (var reader = XmlReader.Create(tr))
                {
                    // As in the byte overload, a root element of another type yields null rather
                    // than an exception.
                    return serializer.ReadObject(reader) as TType;
                }
            }
            catch (Exception ex)
            {
                if (logger != null) {
                    logger.ErrorFormat(
                        "Error deserializing data using XML serializer: {0}\r\nType: {1}",
                        ex.Message,
                        typeof(TType));
                }
                
                return null;
            }
        }

        public void Serialize<TType>(TType data, string path) where TType : class
        {
            // Default settings for file output: tab indentation, CRLF line breaks and UTF-8, which
            // XmlWriter uses when it creates the file.
            var settings = new XmlWriterSettings
            {
                    IndentChars = "\t",
                    Encoding = Encoding.UTF8,
                    Indent = true,
                    NewLineChars = "\r\n"
            };
            Serialize(data, path, new List<Type>(), settings);
        }

        public void Serialize<TType>(TType data, string path, IEnumerable<Type> knownTypes) where TType : class
        {
            // Same defaults as the path-only overload, built separately, so changing one copy
            // leaves the others as they are.
            var settings = new XmlWriterSettings
            {
                IndentChars = "\t",
                Encoding = Encoding.UTF8,
                Indent = true,
                NewLineChars = "\r\n"
            };
            Serialize(data, path, knownTypes, settings);
        }

        public void Serialize<TType>(TType data, string path, XmlWriterSettings settings) where TType : class
        {
            Serialize(data, path, new List<Type>(), settings);
        }

        /// <summary>
        /// Writes the file, then waits until it can be opened exclusively, so the caller can reopen
        /// it. IO errors are retried, and an IOException is thrown once every retry has failed;
        /// any other error is logged and rethrown.
        /// </summary>
        public void Serialize<TType>(TType data, string path, IEnumerable<Type> knownTypes, XmlWriterSettings settings) where TType : class
        {
            // Built outside the try, so anything the constructor throws reaches the caller without
            // logging or retry.
            var serializer = new DataContractSerializer(typeof(TType), knownTypes);
            var success = false;
            for (var x = 0; x < RetryTimes && !success; x++)
            {
                try
                {
                    // Creating the writer on a path creates or truncates the file, and disposing
                    // it flushes and closes the file before the unlock probe opens it.
                    using (var xmlWriter = XmlWriter.Create(path, settings))
                    {
                        serializer.WriteObject(xmlWriter, data);
                    }

                    var unlocked = false;
                    // If the file never unlocks, the write still counts as done after about 2.5 s.
                    for (var y = 0; y < RetryTimes && !unlocked; y++)
                    {
                        try
                        {
                            // The handle is closed at once; opening with FileShare.None only
                            // proves that no other handle holds the file at that moment.
                            using (File.Open(path, FileMode.Open, FileAccess.ReadWrite, FileShare.None))
                            {
                                unlocked = true;
                            }
                        }
                        catch (IOException)
                        {
                            //file is still locked
                        }
                        if (!unlocked)
                        {
                            Thread.Sleep(RetryWaitTimeMs);
                        }
                    }
                    
                    success = true;
                }
                catch (IOException ioe)
                {
                    if (logger != null)
                    {
                        logger.ErrorFormat(
                            "IO error serializing data using XML serializer, retrying: {0}\r\nType: {1}\r\nPath: {2}",
                            ioe.Message,
                            typeof(TType),
                            path);
                    }
                    // An IOException, for example while another process holds the file, is logged
                    // and the whole write is repeated from the start after the pause, recreating
                    // the file.
                    Thread.Sleep(RetryWaitTimeMs);
                }
                catch (Exception ex)
                {
                    // The flag is set before the rethrow, but throw leaves the loop anyway.
                    success = true;
                    if (logger != null) {
                        logger.ErrorFormat(
                            "Error serializing data using XML serializer: {0}\r\nType: {1}\r\nPath: {2}",
                            ex.Message,
                            typeof (TType),
                            path);
                    }
                    throw;
                }
            }

            // Reached only when all ten attempts ended in IOException.
            if (!success)
            {
                throw new IOException($"Unable to write file after {RetryTimes} attempts: {path}");
            }
        }

        /// <summary>
        /// Returns an empty string when serialization fails; the error is logged.
        /// </summary>
        public string Serialize<TType>(TType data, IEnumerable<Type> knownTypes, XmlWriterSettings settings) where TType : class
        {
            // As in the file overload, a constructor error escapes the try and is neither logged
            // nor turned into an empty string.
            var serializer = new DataContractSerializer(typeof(TType), knownTypes);
            try
            {
                // StringWriter reports UTF-16, so the XML declaration shows that encoding whatever
                // settings.Encoding says.
                using (var resultStream = new StringWriter())
                {
                    using (var xmlWriter = XmlWriter.Create(resultStream, settings))
                    {
                        serializer.WriteObject(xmlWriter, data);
                    }
                    // Read after the XmlWriter is disposed, because disposing flushes its buffered
                    // output into the StringWriter; reading earlier could miss the end of the
                    // document.
                    return resultStream.ToString();
                }
            }
            catch (Exception ex)
            {
                if (logger != null) {
                    logger.ErrorFormat(
                        "Error deserializing data using XML serializer: {0}\r\nType: {1}",
                        ex.Message,
                        typeof(TType));
                }
                
                return string.Empty;
            }
        }

        public string Serialize<TType>(TType data) where TType : class
        {
            // Same defaults as the file overloads; the indentation and line breaks apply, but the
            // declared encoding follows the StringWriter.
            var settings = new XmlWriterSettings
            {
                IndentChars = "\t",
                Encoding = Encoding.UTF8,
                Indent = true,
                NewLineChars = "\r\n"
            };
            return Serialize(data, new List<Type>(), settings);
        }

        public string Serialize<TType>(TType data, IEnumerable<Type> knownTypes) where TType : class
        {
            var settings = new XmlWriterSettings
            {
                IndentChars = "\t",
                Encoding = Encoding.UTF8,
                Indent = true,
                NewLineChars = "\r\n"
            };
            return Serialize(data, knownTypes, settings);
        }

        public string Serialize<TType>(TType data, XmlWriterSettings settings) where TType : class
        {
            // Lets the caller choose indentation and other writer options for the string output.
            return Serialize(data, new List<Type>(), settings);
        }
    }
}
