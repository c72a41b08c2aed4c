using System.Collections.Generic;
using System.Security.Cryptography;
using System.Xml;

namespace Ixtelin.GameScannerCommon
{
    /// <summary>
    /// Every overload takes the Aes instance to use; the file variants write to a path, and the
    /// string variants return the serialized text.
    /// </summary>
    public interface ICryptoXmlSerializer
    {
        #region Serialization

        /// <summary>
        /// Serializes <paramref name="data" /> and encrypts the data in <paramref name="encryptor" />.
        /// </summary>
        /// <typeparam name="TType"></typeparam>
        /// <param name="data">Data for serialization.</param>
        /// <param name="path">Path to file that should hold the data only if <paramref name="data" /> is not <c>null</c>.</param>
        /// <param name="encryptor">
        /// <see cref="Aes" /> used for encrypting the written data.
        /// </param>
        void Serialize<TType>(Aes encryptor, TType data, string path) where TType : class;

        /// <summary>
        /// knownTypes lists the extra types the serializer may meet in the data.
        /// </summary>
        void Serialize<TType>(Aes encryptor, TType data, string path, IEnumerable<System.Type> knownTypes) where TType : class;

        void Serialize<TType>(Aes encryptor, TType data, string path, XmlWriterSettings settings) where TType : class;

        void Serialize<TType>(Aes encryptor, TType data, string path, IEnumerable<System.Type> knownTypes,
            XmlWriterSettings settings) where TType : class;

        /// <summary>
        /// Serializes <paramref name="data" /> and encrypts the data in <paramref name="encryptor" />.
        /// </summary>
        /// <typeparam name="TType"></typeparam>
        /// <param name="data">Data to serialize.</param>
        /// <param name="encryptor">
        /// <see cref="Aes" /> used for encrypting the written data.
        /// </param>
        /// <returns>serialized data</returns>
        string Serialize<TType>(Aes encryptor, TType data) where TType : class;

        string Serialize<TType>(Aes encryptor, TType data, IEnumerable<System.Type> knownTypes) where TType : class;

        string Serialize<TType>(Aes encryptor, TType data, XmlWriterSettings settings) where TType : class;

        string Serialize<TType>(Aes encryptor, TType data, IEnumerable<System.Type> knownTypes, XmlWriterSettings settings)
            where TType : class;

        /// <summary>
        /// htmlDecode selects whether the text is HTML-decoded.
        /// </summary>
        TType DeserializePath<TType>(Aes encryptor, string path, bool htmlDecode) where TType : class;

        TType DeserializePath<TType>(Aes encryptor, string path, bool htmlDecode, IEnumerable<System.Type> knownTypes) where TType : class;

        TType DeserializeString<TType>(Aes encryptor, string data, bool htmlDecode) where TType : class;

        TType DeserializeString<TType>(Aes encryptor, string data, bool htmlDecode, IEnumerable<System.Type> knownTypes)
            where TType : class;

        /// <summary>
        /// Takes the raw bytes, with no htmlDecode option.
        /// </summary>
        TType DeserializeBytes<TType>(Aes encryptor, byte[] data) where TType : class;

        TType DeserializeBytes<TType>(Aes encryptor, byte[] data, IEnumerable<System.Type> knownTypes) where TType : class;

        #endregion
    }
}
