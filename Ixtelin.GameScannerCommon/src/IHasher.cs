/*
 * Hashing contract for raw bytes, files and ISerializable objects, each offered as raw hash bytes
 * or as a string.
 */
using System.Runtime.Serialization;

namespace Ixtelin.GameScannerCommon
{
    public interface IHasher
    {
        byte[] ConvertObjectToBytes<T>(T data) where T : ISerializable;

        byte[] GetHashBytes(byte[] data);

        byte[] GetHashBytes<T>(T data) where T : ISerializable;

        byte[] GetHashBytesFromFile(string filepath);

        string GetHashString<T>(T data) where T : ISerializable;

        string GetHashString(byte[] data);

        string GetHashStringFromFile(string filepath);
    }
}
