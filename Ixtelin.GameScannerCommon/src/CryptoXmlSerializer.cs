/*
 * Converts DataContract objects to AES-encrypted XML and back, using files, byte arrays or Base64
 * strings. Each reader builds a DataContractSerializer for the requested type and any known types,
 * then wraps the source in a CryptoStream made from the caller's Aes instance. The string reader
 * decrypts to text first so it can optionally HTML-decode it. Readers log failures and return
 * null, the file writer throws, and the string writer returns an empty string. File access retries
 * on IOException because files can be briefly locked by other handles.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Runtime.Serialization;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Xml;
using log4net;

namespace Ixtelin.GameScannerCommon
{
    /// <summary>
    /// The logger is optional: every logging call checks it for null first, so passing null only
    /// silences error output.
    /// </summary>
    public class CryptoXmlSerializer : ICryptoXmlSerializer
    {
        private readonly ILog logger;

        public CryptoXmlSerializer(ILog logger)
        {
            this.logger = logger;
        }

        /// <summary>
        /// Decrypts the whole array with the Aes key and IV and reads one TType with no extra known
        /// types registered.
        /// </summary>
        public TType DeserializeBytes<TType>(Aes encryptor, byte[] data) where TType : class
        {
            return DeserializeBytes<TType>(encryptor, data, new List<Type>());
        }

        public TType DeserializeBytes<TType>(Aes encryptor, byte[] data, IEnumerable<Type> knownTypes) where TType : class
        {
            TType @object;
            try
            {
                var serializer = new DataContractSerializer(typeof(TType), knownTypes);
                using (var ms = new MemoryStream(data))
                {
                    using (var cs = new CryptoStream(ms, encryptor.CreateDecryptor(), CryptoStreamMode.Read))
                    {
                        // Any exception from decryption or XML reading goes to the catch below, so
                        // the caller gets null instead of an error.
                        @object = serializer.ReadObject(cs) as TType;
                    }
                }
            }
            catch (Exception e)
            {
                if (logger != null)
                {
                    logger.Error($"Error deserializing data using Crypto XML serializer: {e.Message}\r\nType: {typeof(TType)}");
                }

                @object = null;
            }

            return @object;
        }

        /// <summary>
        /// Reads with no extra known types; the retry and null rules are those of the full
        /// overload.
        /// </summary>
        public TType DeserializePath<TType>(Aes encryptor, string path, bool htmlDecode) where TType : class
        {
            return DeserializePath<TType>(encryptor, path, htmlDecode, new List<Type>());
        }

        /// <summary>
        /// The file is logged and turned into null when it is missing, when every IO attempt fails,
        /// or on any other error, so this overload does not throw to its caller.
        /// </summary>
        public TType DeserializePath<TType>(Aes encryptor, string path, bool htmlDecode, IEnumerable<Type> knownTypes) where TType : class
        {
            TType @object;
            try
            {
                // File.Exists is checked once, before the loop, so a missing file is logged and
                // gives null without any retry.
                if (File.Exists(path))
                {
                    var success = false;
                    @object = null;
                    // Only IOException starts another attempt. Ten tries with a 250 ms sleep after
                    // each failure can block the calling thread for about 2.5 seconds, after which
                    // @object is still null.
                    for (var retries = 0; retries < RetryTimes && !success; retries++)
                    {
                        try
                        {
                            // A fresh decryptor is created on each attempt from the same key and
                            // IV, so a retry decrypts again from the first block.
                            var serializer = new DataContractSerializer(typeof(TType), knownTypes);
                            // FileAccess.Read with the default share mode fails with IOException
                            // while another handle is writing the file, and that failure feeds the
                            // retry.
                            using (var file = new FileStream(path, FileMode.Open, FileAccess.Read))
                            {
                                using (var cs = new CryptoStream(file, encryptor.CreateDecryptor(), CryptoStreamMode.Read))
                                {
                                    using (var reader = new StreamReader(cs))
                                    {
                                        using (var xreader = XmlReader.Create(reader))
                                        {
                                            @object = serializer.ReadObject(xreader) as TType;
                                        }
                                    }
                                }
                            }

                            // This line is reached only when reading completes, and it ends the
                            // loop. A null result from "as" still counts as success and is
                            // returned unchanged.
                            success = true;
                        }
                        catch (IOException ex)
                        {
                            // Intermittant locks here, retry
                            if (logger != null)
                            {
                                logger.ErrorFormat("IO error deserializing data using Crypto XML serializer, retrying: {0}\r\nType: {1}\r\nPath: {2}", ex.Message, typeof(TType), path);
                            }

                            Thread.Sleep(RetryWaitTimeMs);
                        }
                    }
                }
                else
                {
                    if (logger != null)
                    {
                        logger.ErrorFormat("Error deserializing data using Crypto XML serializer - path does not exist: \r\nType: {0}\r\nPath: {1}", typeof(TType), path);
                    }

                    @object = null;
                }
            }
            catch (Exception ex)
            {
                if (logger != null)
                {
                    // Non-IO errors, such as decryption or serialization failures, skip the retry
                    // loop and end here with null.
                    logger.ErrorFormat("Error deserializing data using Crypto XML serializer: {0}\r\nType: {1}\r\nPath: {2}", ex.Message, typeof(TType), path);
                }

                @object = null;
            }

            return @object;
        }

        public TType DeserializeString<TType>(Aes encryptor, string data, bool htmlDecode) where TType : class
        {
            return DeserializeString<TType>(encryptor, data, htmlDecode, new List<Type>());
        }

        /// <summary>
        /// The input string is decoded from Base64 and then decrypted, so it accepts what the
        /// string-returning Serialize produces.
        /// </summary>
        public TType DeserializeString<TType>(Aes encryptor, string data, bool htmlDecode, IEnumerable<Type> knownTypes) where TType : class
        {
            TType @object;
            try
            {
                var decrypted = string.Empty;
                // Convert.FromBase64String throws FormatException on malformed input, and the
                // catch turns that into a null result.
                using (var ms = new MemoryStream(Convert.FromBase64String(data)))
                {
                    using (var cs = new CryptoStream(ms, encryptor.CreateDecryptor(), CryptoStreamMode.Read))
                    {
                        using (var reader = new StreamReader(cs))
                        {
                            // StreamReader decodes the plaintext as UTF-8 by default, which
                            // matches the Encoding.UTF8 bytes written by the string Serialize.
                            decrypted = reader.ReadToEnd();
                        }
                    }
                }
                var serializer = new DataContractSerializer(typeof(TType), knownTypes);
                string unescapedString;
                if (htmlDecode)
                {
                    // Each "&amp;" is escaped once more before decoding, so HtmlDecode turns it
                    // back into "&amp;" and the XML stays well formed; without this a literal
                    // ampersand would break the reader.
                    decrypted = decrypted.Replace("&amp;", "&amp;amp;");
                    decrypted = decrypted.Replace("&amp; ", "&amp;amp; "); // Trailing with zero width space
                    var stringBuilder = new StringBuilder();
                    using (var sw = new StringWriter(stringBuilder))
                    {
                        // Example: after the replace, "a &amp;amp; b" decodes to "a &amp; b",
                        // which the XmlReader then reads as "a & b".
                        WebUtility.HtmlDecode(decrypted, sw);
                    }

                    unescapedString = stringBuilder.ToString();
                }
                else
                {
                    unescapedString = decrypted;
                }

                // The XML is parsed from an in-memory string, so an encoding attribute in its
                // declaration does not change how the characters are read.
                using (var reader = new StringReader(unescapedString))
                {
                    using (var xreader = XmlReader.Create(reader))
                    {
                        @object = serializer.ReadObject(xreader) as TType;
                    }
                }
            }
            catch (Exception ex)
            {
                if (logger != null)
                {
                    logger.ErrorFormat("Error deserializing data using Crypto XML serializer: {0}\r\nType: {1}", ex.Message, typeof(TType));
                }

                @object = null;
            }

            return @object;
        }

        /// <summary>
        /// The file overloads that take no settings write tab-indented UTF-8 XML with CRLF line
        /// breaks, and they register extra known types only when given.
        /// </summary>
        public void Serialize<TType>(Aes encryptor, TType data, string path) where TType : class
        {
            var settings = new XmlWriterSettings
            {
                IndentChars = "\t",
                Encoding = Encoding.UTF8,
                Indent = true,
                NewLineChars = "\r\n",
            };

            Serialize(encryptor, data, path, new List<Type>(), settings);
        }

        public void Serialize<TType>(Aes encryptor, TType data, string path, IEnumerable<Type> knownTypes) where TType : class
        {
            var settings = new XmlWriterSettings
            {
                IndentChars = "\t",
                Encoding = Encoding.UTF8,
                Indent = true,
                NewLineChars = "\r\n",
            };
            Serialize(encryptor, data, path, knownTypes, settings);
        }

        public void Serialize<TType>(Aes encryptor, TType data, string path, XmlWriterSettings settings) where TType : class
        {
            Serialize(encryptor, data, path, new List<Type>(), settings);
        }

        /// <summary>
        /// Unlike the readers, this throws any error other than IOException after logging it, and
        /// an IOException once every retry has failed, so write failures reach the caller.
        /// </summary>
        public void Serialize<TType>(Aes encryptor, TType data, string path, IEnumerable<Type> knownTypes, XmlWriterSettings settings) where TType : class
        {
            var serializer = new DataContractSerializer(typeof(TType), knownTypes);

            var success = false;
            // If all 10 attempts hit IOException the method throws, since the file may be missing
            // or partly written.
            for (var retries = 0; retries < RetryTimes && !success; retries++)
            {
                try
                {
                    // FileMode.Create truncates an existing file, so an attempt that fails partway
                    // leaves a shortened file until a later attempt rewrites it completely.
                    using (var file = new FileStream(path, FileMode.Create))
                    {
                        // The nested usings dispose from the inside out: the XmlWriter flushes its
                        // text, the CryptoStream writes the final padded block, and then the file
                        // closes. Any other order would cut off the ciphertext.
                        using (var cs = new CryptoStream(file, encryptor.CreateEncryptor(), CryptoStreamMode.Write))
                        {
                            using (var writer = XmlWriter.Create(cs, settings))
                            {
                                serializer.WriteObject(writer, data);
                            }
                        }
                    }

                    // Ensure file doesn't still have a lock on it
                    var lockReleased = false;
                    // After writing, the method waits until the file can be opened exclusively. It
                    // tries up to 10 times with 250 ms pauses, so a caller that reads right after
                    // Serialize returns is less likely to hit a lock.
                    for (var lockRetries = 0; lockRetries < RetryTimes && !lockReleased; lockRetries++)
                    {
                        try
                        {
                            // Opening with FileShare.None succeeds only when no other handle, in
                            // this process or another, has the file open.
                            using (File.Open(path, FileMode.Open, FileAccess.ReadWrite, FileShare.None))
                            {
                                lockReleased = true;
                            }
                        }
                        catch (IOException)
                        {
                        }

                        if (!lockReleased)
                        {
                            Thread.Sleep(RetryWaitTimeMs);
                        }
                    }

                    success = true;
                }
                catch (IOException ex)
                {
                    // Intermittant locks here, retry       
                    if (logger != null)
                    {
                        logger.ErrorFormat("IO error serializing data using Crypto XML serializer, retrying: {0}\r\nType: {1}\r\nPath: {2}", ex.Message, typeof(TType), path);
                    }

                    // The sleep comes before the next attempt, and each attempt recreates the file
                    // from the start.
                    Thread.Sleep(RetryWaitTimeMs);
                }
                catch (Exception ex)
                {
                    success = true;
                    if (logger != null)
                    {
                        logger.ErrorFormat("Error serializing data using Crypto XML serializer: {0}\r\nType: {1}\r\nPath: {2}", ex.Message, typeof(TType), path);
                    }

                    throw;
                }
            }

            if (!success)
            {
                throw new IOException($"Unable to write file after {RetryTimes} attempts: {path}");
            }
        }

        /// <summary>
        /// Returns Base64 ciphertext of the UTF-8 XML, the format DeserializeString expects. On any
        /// error it logs and returns an empty string instead of throwing.
        /// </summary>
        public string Serialize<TType>(Aes encryptor, TType data, IEnumerable<Type> knownTypes, XmlWriterSettings settings) where TType : class
        {
            var serializer = new DataContractSerializer(typeof(TType), knownTypes);
            string encrypted;
            try
            {
                string unecrypted;
                using (var stringWriter = new StringWriter())
                {
                    using (var writer = XmlWriter.Create(stringWriter, settings))
                    {
                        serializer.WriteObject(writer, data);
                    }

                    unecrypted = stringWriter.ToString();
                }

                using (var ms = new MemoryStream())
                {
                    using (var cs = new CryptoStream(ms, encryptor.CreateEncryptor(), CryptoStreamMode.Write))
                    {
                        var utf8Bytes = Encoding.UTF8.GetBytes(unecrypted);
                        cs.Write(utf8Bytes, 0, utf8Bytes.Length);
                        // FlushFinalBlock writes the padded last block into the memory stream.
                        // Calling ms.ToArray before it would miss that block, which is why the
                        // Base64 text is taken inside the using.
                        cs.FlushFinalBlock();
                        encrypted = Convert.ToBase64String(ms.ToArray());
                    }
                }
            }
            catch (Exception ex)
            {
                if (logger != null)
                {
                    logger.ErrorFormat("Error deserializing data using Crypto XML serializer: {0}\r\nType: {1}", ex.Message, typeof(TType));
                }

                encrypted = string.Empty;
            }

            return encrypted;
        }

        /// <summary>
        /// The string overloads that take no settings use the same tab-indented UTF-8 CRLF layout
        /// as the file writer.
        /// </summary>
        public string Serialize<TType>(Aes encryptor, TType data) where TType : class
        {
            var settings = new XmlWriterSettings
            {
                IndentChars = "\t",
                Encoding = Encoding.UTF8,
                Indent = true,
                NewLineChars = "\r\n"
            };
            return Serialize(encryptor, data, new List<Type>(), settings);
        }

        public string Serialize<TType>(Aes encryptor, TType data, IEnumerable<Type> knownTypes) where TType : class
        {
            var settings = new XmlWriterSettings
            {
                IndentChars = "\t",
                Encoding = Encoding.UTF8,
                Indent = true,
                NewLineChars = "\r\n"
            };
            return Serialize(encryptor, data, knownTypes, settings);
        }

        public string Serialize<TType>(Aes encryptor, TType data, XmlWriterSettings settings) where TType : class
        {
            return Serialize(encryptor, data, new List<Type>(), settings);
        }

        /// <summary>
        /// Every retry loop in the class shares these values: 10 attempts with 250 ms sleeps, so
        /// each loop can wait up to 2.5 seconds.
        /// </summary>
        private const int RetryTimes = 10;
        private const int RetryWaitTimeMs = 250;
    }
}
