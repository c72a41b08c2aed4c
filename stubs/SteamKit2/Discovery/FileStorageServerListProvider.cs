// Stand-in for SteamKit2 (the Steam network client library), which is not available here.
// Written from the project's call sites; it does not contact the Steam network.

using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;

namespace SteamKit2.Discovery
{
    /// <summary>
    /// Server list kept in a file. The file is the protobuf encoding of a list of records
    /// { 1: string address, 2: int32 port, 3: ProtocolTypes } (what the project writes with
    /// protobuf-net from its BasicServerListProto list). It is only read, when a SteamClient is
    /// built with this provider; no server is contacted and no name is resolved.
    /// </summary>
    public sealed class FileStorageServerListProvider
    {
        public FileStorageServerListProvider(string filename)
        {
            if (string.IsNullOrEmpty(filename))
            {
                throw new ArgumentException("A file name is required.", nameof(filename));
            }

            FileName = filename;
        }

        internal string FileName { get; }

        /// <summary>The records in the file; empty when it is missing or unreadable.</summary>
        internal IReadOnlyList<ServerRecord> Load()
        {
            try
            {
                if (!File.Exists(FileName))
                {
                    return new ServerRecord[0];
                }

                return Parse(File.ReadAllBytes(FileName));
            }
            catch (Exception ex)
            {
                DebugLog.WriteLine("FileStorageServerListProvider", "Cannot read " + FileName + ": " + ex.Message);
                return new ServerRecord[0];
            }
        }

        private static List<ServerRecord> Parse(byte[] data)
        {
            List<ServerRecord> result = new List<ServerRecord>();
            int position = 0;
            while (position < data.Length)
            {
                ulong key = ReadVarint(data, ref position);
                int field = (int)(key >> 3);
                int wireType = (int)(key & 7);
                if (field == 1 && wireType == 2)
                {
                    int length = checked((int)ReadVarint(data, ref position));
                    ServerRecord record = ParseRecord(data, position, length);
                    if (record != null)
                    {
                        result.Add(record);
                    }

                    position += length;
                }
                else
                {
                    Skip(data, ref position, wireType);
                }
            }

            return result;
        }

        private static ServerRecord ParseRecord(byte[] data, int start, int length)
        {
            if (start < 0 || length < 0 || start + length > data.Length)
            {
                throw new InvalidDataException("Truncated server record.");
            }

            string address = null;
            long port = 0;
            ProtocolTypes protocols = ProtocolTypes.Tcp | ProtocolTypes.Udp;
            int position = start;
            int end = start + length;
            while (position < end)
            {
                ulong key = ReadVarint(data, ref position);
                int field = (int)(key >> 3);
                int wireType = (int)(key & 7);
                if (field == 1 && wireType == 2)
                {
                    int size = checked((int)ReadVarint(data, ref position));
                    if (position + size > end)
                    {
                        throw new InvalidDataException("Truncated server address.");
                    }

                    address = Encoding.UTF8.GetString(data, position, size);
                    position += size;
                }
                else if (field == 2 && wireType == 0)
                {
                    port = (long)ReadVarint(data, ref position);
                }
                else if (field == 3 && wireType == 0)
                {
                    protocols = (ProtocolTypes)(int)ReadVarint(data, ref position);
                }
                else
                {
                    Skip(data, ref position, wireType);
                }
            }

            if (string.IsNullOrWhiteSpace(address) || port <= 0 || port > IPEndPoint.MaxPort)
            {
                return null;
            }

            EndPoint endPoint = IPAddress.TryParse(address, out IPAddress ip)
                ? new IPEndPoint(ip, (int)port)
                : new DnsEndPoint(address, (int)port);
            return new ServerRecord(endPoint, protocols);
        }

        private static ulong ReadVarint(byte[] data, ref int position)
        {
            ulong value = 0;
            for (int shift = 0; shift < 64; shift += 7)
            {
                if (position >= data.Length)
                {
                    throw new InvalidDataException("Truncated varint.");
                }

                byte b = data[position++];
                value |= (ulong)(b & 0x7F) << shift;
                if ((b & 0x80) == 0)
                {
                    return value;
                }
            }

            throw new InvalidDataException("Varint too long.");
        }

        private static void Skip(byte[] data, ref int position, int wireType)
        {
            switch (wireType)
            {
                case 0:
                    ReadVarint(data, ref position);
                    break;
                case 1:
                    position += 8;
                    break;
                case 2:
                    position += checked((int)ReadVarint(data, ref position));
                    break;
                case 5:
                    position += 4;
                    break;
                default:
                    throw new InvalidDataException("Unsupported wire type " + wireType + ".");
            }

            if (position > data.Length)
            {
                throw new InvalidDataException("Truncated field.");
            }
        }
    }
}
