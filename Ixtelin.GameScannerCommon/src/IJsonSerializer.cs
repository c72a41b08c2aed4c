/*
 * JSON contract for reading reference types from bytes, a file path or a string, and for writing
 * them to a file or returning text. Each form has overloads that add a knownTypes list, and writes
 * also take a serializeInterface flag.
 */
using System.Collections.Generic;

namespace Ixtelin.GameScannerCommon
{
    public interface IJsonSerializer
    {
        TType DeserializeBytes<TType>(byte[] data) where TType : class;

        /// <summary>
        /// knownTypes names types beyond TType that the data may hold.
        /// </summary>
        TType DeserializeBytes<TType>(byte[] data, IEnumerable<System.Type> knownTypes) where TType : class;

        TType DeserializePath<TType>(string path) where TType : class;

        TType DeserializePath<TType>(string path, IEnumerable<System.Type> knownTypes) where TType : class;

        TType DeserializeString<TType>(string data) where TType : class;

        TType DeserializeString<TType>(string data, IEnumerable<System.Type> knownTypes) where TType : class;

        /// <summary>
        /// Overloads with a path write the file and return nothing; the same overloads without a
        /// path return the text instead.
        /// </summary>
        void Serialize<TType>(TType data, string path) where TType : class;

        void Serialize<TType>(TType data, string path, bool serializeInterface) where TType : class;

        void Serialize<TType>(TType data, string path, IEnumerable<System.Type> knownTypes) where TType : class;

        void Serialize<TType>(TType data, string path, IEnumerable<System.Type> knownTypes, bool serializeInterface) where TType : class;

        string Serialize<TType>(TType data) where TType : class;

        string Serialize<TType>(TType data, bool serializeInterface) where TType : class;

        string Serialize<TType>(TType data, IEnumerable<System.Type> knownTypes) where TType : class;

        string Serialize<TType>(TType data, IEnumerable<System.Type> knownTypes, bool serializeInterface) where TType : class;
    }
}
