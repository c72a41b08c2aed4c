/*
 * XML counterpart of the JSON contract, with the same read and write shapes. Reads from a path or
 * a string require an htmlDecode flag, while byte reads take none. Writes accept XmlWriterSettings
 * where the JSON writes take serializeInterface.
 */
using System.Collections.Generic;
using System.Xml;


namespace Ixtelin.GameScannerCommon
{
    public interface IXmlSerializer
    {
        TType DeserializeBytes<TType>(byte[] data) where TType : class;

        TType DeserializeBytes<TType>(byte[] data, IEnumerable<System.Type> knownTypes) where TType : class;

        TType DeserializePath<TType>(string path, bool htmlDecode) where TType : class;

        TType DeserializePath<TType>(string path, bool htmlDecode, IEnumerable<System.Type> knownTypes) where TType : class;

        TType DeserializeString<TType>(string data, bool htmlDecode) where TType : class;

        TType DeserializeString<TType>(string data, bool htmlDecode, IEnumerable<System.Type> knownTypes) where TType : class;

        void Serialize<TType>(TType data, string path) where TType : class;

        void Serialize<TType>(TType data, string path, IEnumerable<System.Type> knownTypes) where TType : class;

        /// <summary>
        /// XmlWriterSettings sets output options such as indentation and encoding; overloads
        /// without it leave those to the implementation.
        /// </summary>
        void Serialize<TType>(TType data, string path, XmlWriterSettings settings) where TType : class;

        void Serialize<TType>(TType data, string path, IEnumerable<System.Type> knownTypes, XmlWriterSettings settings) where TType : class;

        /// <summary>
        /// The string-returning overloads mirror the file ones without the path, with knownTypes
        /// before settings in both.
        /// </summary>
        string Serialize<TType>(TType data, IEnumerable<System.Type> knownTypes, XmlWriterSettings settings) where TType : class;

        string Serialize<TType>(TType data) where TType : class;

        string Serialize<TType>(TType data, IEnumerable<System.Type> knownTypes) where TType : class;

        string Serialize<TType>(TType data, XmlWriterSettings settings) where TType : class;
    }
}
