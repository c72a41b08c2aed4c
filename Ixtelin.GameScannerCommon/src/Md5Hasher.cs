using System;
using System.IO;
using System.Runtime.Serialization;
using System.Security.Cryptography;
using System.Text;

using log4net;

using Newtonsoft.Json;

namespace Ixtelin.GameScannerCommon 
{
    // An MD5 hasher
    public class Md5Hasher: IHasher
    {
        // Log4Net logger
        private readonly ILog logger;

        // Default constructor
        public Md5Hasher(ILog logger)
        {
            this.logger = logger;
        }

        /// <summary>
        /// Convert to bytes from object
        /// </summary>
        /// <typeparam name="T">Any serializable data type</typeparam>
        /// <param name="data">Data to be serialized and convert to bytes</param>
        /// <returns>Empty bytes if exception</returns>
        public byte[] ConvertObjectToBytes<T>(T data) where T : ISerializable
        {
            // The JSON text is encoded as UTF-8 and read back through a stream, so the result
            // equals the encoded bytes. The hash therefore depends on Newtonsoft's property order
            // and formatting for the type.
            byte[] objectBytes;
            
            try
            {
                using (var memoryStream = new MemoryStream())
                {
                    var serializedResult = JsonConvert.SerializeObject(data);
                    byte[] serializedBytes = Encoding.UTF8.GetBytes(serializedResult);
                    memoryStream.Write(serializedBytes, 0, serializedBytes.Length);
                    memoryStream.Position = 0;
                    using (BinaryReader binaryReader = new BinaryReader(memoryStream))
                    {
                        // The length is cast to int, which holds for any serialized text shorter
                        // than int.MaxValue bytes.
                        objectBytes = binaryReader.ReadBytes((int)memoryStream.Length);
                    }
                }    
            }
            catch (Exception)
            {
                // Any serialization failure yields an empty array, and nothing is logged. Hashing
                // that array still gives a hash, the same one for every such failure.
                objectBytes = new byte[0];
            }

            return objectBytes;
        }
        
        /// <summary>
        /// Get the hash bytes for the given data bytes
        /// </summary>
        /// <param name="data">data to be hashed</param>
        /// <returns>bytes</returns>
        public byte[] GetHashBytes(byte[] data)
        {
            byte[] bytes;
            try
            {
                // MD5 produces 16 bytes, which BuildHashString turns into 32 lowercase hex
                // characters.
                using(MD5 md5Hasher = MD5.Create())
                {
                    bytes = md5Hasher.ComputeHash(data);
                }
            }
            catch (Exception e)
            {
                // On failure, for example null data, only the message is logged and an empty array
                // is returned.
                this.logger.Error(e.Message);
                bytes = new byte[0];
            }
            return bytes;
        }

        /// <summary>
        /// Get the hash bytes for the given serializable data
        /// </summary>
        /// <typeparam name="T">Any serializable data type</typeparam>
        /// <param name="data">The data to be used to create hash bytes</param>
        /// <returns>bytes</returns>
        public byte[] GetHashBytes<T>(T data) where T : ISerializable
        {
            byte[] bytes = ConvertObjectToBytes(data);
            return GetHashBytes(bytes);
        }

        /// <summary>
        /// Get the hash bytes for the given filepath
        /// </summary>
        /// <param name="filepath">The filepath</param>
        /// <returns>bytes</returns>
        public byte[] GetHashBytesFromFile(string filepath)
        {
            byte[] bytes;
            try
            {
                using(MD5 md5Hasher = MD5.Create())
                {
                    // The file is opened read-only. A missing or unreadable file falls into the
                    // catch below and returns an empty array.
                    using(FileStream fs = new FileStream(filepath, FileMode.Open, FileAccess.Read))
                    {
                        bytes = md5Hasher.ComputeHash(fs);
                    }
                }
            }
            catch (Exception e)
            {
                this.logger.Error(e.Message);
                bytes = new byte[0];
            }
            return bytes;
        }

        /// <summary>
        /// Get the hash string for the given serializable data
        /// </summary>
        /// <typeparam name="T">Any serializable data type</typeparam>
        /// <param name="data">The data to be used to create hash string.</param>
        /// <returns>string</returns>
        public string GetHashString<T>(T data) where T : ISerializable
        {
            byte[] bytes = GetHashBytes(data);
            return BuildHashString(bytes);
        }

        /// <summary>
        /// Get the hash string for the given byte 
        /// </summary>
        /// <param name="data">The data to be used to create hash string.</param>
        /// <returns>string</returns>
        public string GetHashString(byte[] data)
        {
            byte[] bytes = GetHashBytes(data);
            return BuildHashString(bytes);
        }

        /// <summary>
        /// Get the hash string for the given filepath 
        /// </summary>
        /// <param name="filepath">The filepath to be used to create hash string.</param>
        /// <returns>string</returns>
        public string GetHashStringFromFile(string filepath)
        {
            byte[] bytes = GetHashBytesFromFile(filepath);
            return BuildHashString(bytes);
        }

        /// <summary>
        /// Help build the hash string for shared use
        /// </summary>
        /// <param name="bytes">bytes to convert to a string </param>
        /// <returns>the hash string</returns>
        private string BuildHashString(byte[] bytes)
        {
            string hashString = string.Empty;

            // An empty array, which the hash methods return on failure, maps to an empty string
            // rather than throwing.
            if (bytes.Length != 0)
            {
                StringBuilder stringBuilder = new StringBuilder();
                foreach(byte hashByte in bytes)
                {
                    // "x2" pads each byte to two lowercase hex digits, so 0x0A becomes "0a" and a
                    // 16-byte hash yields 32 characters.
                    stringBuilder.Append(hashByte.ToString("x2"));
                }
                hashString = stringBuilder.ToString();
            }

            return hashString;
        }
    }
}
