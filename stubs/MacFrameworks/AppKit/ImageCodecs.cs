// Stand-in for the macOS AppKit framework on Linux: the PNG writer and the small TIFF writer and
// reader behind NSImage and NSBitmapImageRep, in managed code so no native library is needed.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Text;

namespace AppKit
{
    internal static class ImageCodecs
    {
        private static readonly uint[] crcTable = BuildCrcTable();

        /// <summary>A PNG of 8-bit RGBA pixels (rows top to bottom), unfiltered, zlib-compressed.</summary>
        public static byte[] EncodePng(int width, int height, byte[] rgba)
        {
            var png = new MemoryStream();
            png.Write(new byte[] { 0x89, (byte)'P', (byte)'N', (byte)'G', 0x0D, 0x0A, 0x1A, 0x0A });

            var header = new byte[13];
            WriteBigEndian(header, 0, (uint)width);
            WriteBigEndian(header, 4, (uint)height);
            header[8] = 8; // bits per sample
            header[9] = 6; // colour type: RGB with alpha
            WriteChunk(png, "IHDR", header);

            var compressed = new MemoryStream();
            using (var zlib = new ZLibStream(compressed, CompressionLevel.Optimal, leaveOpen: true))
            {
                for (int row = 0; row < height; row++)
                {
                    zlib.WriteByte(0); // filter: none
                    zlib.Write(rgba, row * width * 4, width * 4);
                }
            }
            WriteChunk(png, "IDAT", compressed.ToArray());
            WriteChunk(png, "IEND", Array.Empty<byte>());
            return png.ToArray();
        }

        private static void WriteChunk(Stream stream, string type, byte[] data)
        {
            var buffer = new byte[4];
            WriteBigEndian(buffer, 0, (uint)data.Length);
            stream.Write(buffer);
            byte[] typeBytes = Encoding.ASCII.GetBytes(type);
            stream.Write(typeBytes);
            stream.Write(data);
            uint crc = Crc32(0xFFFFFFFF, typeBytes);
            crc = Crc32(crc, data) ^ 0xFFFFFFFF;
            WriteBigEndian(buffer, 0, crc);
            stream.Write(buffer);
        }

        private static uint Crc32(uint crc, byte[] data)
        {
            foreach (byte b in data)
            {
                crc = crcTable[(crc ^ b) & 0xFF] ^ (crc >> 8);
            }
            return crc;
        }

        private static uint[] BuildCrcTable()
        {
            var table = new uint[256];
            for (uint n = 0; n < 256; n++)
            {
                uint c = n;
                for (int k = 0; k < 8; k++)
                {
                    c = (c & 1) != 0 ? 0xEDB88320 ^ (c >> 1) : c >> 1;
                }
                table[n] = c;
            }
            return table;
        }

        private static void WriteBigEndian(byte[] buffer, int offset, uint value)
        {
            buffer[offset] = (byte)(value >> 24);
            buffer[offset + 1] = (byte)(value >> 16);
            buffer[offset + 2] = (byte)(value >> 8);
            buffer[offset + 3] = (byte)value;
        }

        // TIFF tags used here.
        private const ushort ImageWidth = 256, ImageLength = 257, BitsPerSample = 258, Compression = 259,
            Photometric = 262, StripOffsets = 273, SamplesPerPixel = 277, RowsPerStrip = 278,
            StripByteCounts = 279, PlanarConfiguration = 284, ExtraSamples = 338;

        private const ushort TypeShort = 3, TypeLong = 4;

        /// <summary>A little-endian baseline TIFF: one uncompressed strip of 8-bit RGBA with unassociated alpha.</summary>
        public static byte[] EncodeTiff(int width, int height, byte[] rgba)
        {
            const int entries = 11;
            const int ifdOffset = 8;
            const int bitsOffset = ifdOffset + 2 + entries * 12 + 4;
            const int pixelOffset = bitsOffset + 8;
            var tiff = new BinaryWriter(new MemoryStream());
            tiff.Write((byte)'I');
            tiff.Write((byte)'I');
            tiff.Write((ushort)42);
            tiff.Write((uint)ifdOffset);
            tiff.Write((ushort)entries);
            void Entry(ushort tag, ushort type, uint count, uint value)
            {
                tiff.Write(tag);
                tiff.Write(type);
                tiff.Write(count);
                tiff.Write(value); // a SHORT value sits in the low bytes, as little-endian puts it
            }
            Entry(ImageWidth, TypeLong, 1, (uint)width);
            Entry(ImageLength, TypeLong, 1, (uint)height);
            Entry(BitsPerSample, TypeShort, 4, bitsOffset);
            Entry(Compression, TypeShort, 1, 1);
            Entry(Photometric, TypeShort, 1, 2);
            Entry(StripOffsets, TypeLong, 1, pixelOffset);
            Entry(SamplesPerPixel, TypeShort, 1, 4);
            Entry(RowsPerStrip, TypeLong, 1, (uint)height);
            Entry(StripByteCounts, TypeLong, 1, (uint)rgba.Length);
            Entry(PlanarConfiguration, TypeShort, 1, 1);
            Entry(ExtraSamples, TypeShort, 1, 2);
            tiff.Write((uint)0); // no next IFD
            for (int i = 0; i < 4; i++)
            {
                tiff.Write((ushort)8);
            }
            tiff.Write(rgba);
            return ((MemoryStream)tiff.BaseStream).ToArray();
        }

        /// <summary>
        /// Reads the first image of an uncompressed, chunky, 8-bit RGB or RGBA TIFF of either byte
        /// order; anything else throws ArgumentException.
        /// </summary>
        public static void DecodeTiff(byte[] data, out int width, out int height, out byte[] rgba)
        {
            try
            {
                bool little = data[0] == 'I' && data[1] == 'I';
                if (!(little || (data[0] == 'M' && data[1] == 'M')) || Read16(data, 2, little) != 42)
                {
                    throw new ArgumentException("Not a TIFF image.");
                }
                int ifd = (int)Read32(data, 4, little);
                int count = Read16(data, ifd, little);
                var tags = new Dictionary<ushort, uint[]>();
                for (int i = 0; i < count; i++)
                {
                    int e = ifd + 2 + i * 12;
                    ushort tag = Read16(data, e, little);
                    ushort type = Read16(data, e + 2, little);
                    int n = (int)Read32(data, e + 4, little);
                    int size = type == TypeShort ? 2 : type == TypeLong ? 4 : 0;
                    if (size == 0)
                    {
                        continue;
                    }
                    int at = n * size <= 4 ? e + 8 : (int)Read32(data, e + 8, little);
                    var values = new uint[n];
                    for (int k = 0; k < n; k++)
                    {
                        values[k] = size == 2 ? Read16(data, at + k * 2, little) : Read32(data, at + k * 4, little);
                    }
                    tags[tag] = values;
                }
                uint One(ushort tag, uint fallback) => tags.TryGetValue(tag, out var v) && v.Length > 0 ? v[0] : fallback;

                width = (int)One(ImageWidth, 0);
                height = (int)One(ImageLength, 0);
                int samples = (int)One(SamplesPerPixel, 1);
                bool eightBit = !tags.TryGetValue(BitsPerSample, out var bits) || Array.TrueForAll(bits, b => b == 8);
                if (width <= 0 || height <= 0 || (samples != 3 && samples != 4) || !eightBit
                    || One(Compression, 1) != 1 || One(Photometric, 2) != 2 || One(PlanarConfiguration, 1) != 1
                    || !tags.ContainsKey(StripOffsets) || !tags.ContainsKey(StripByteCounts))
                {
                    throw new ArgumentException("Only uncompressed 8-bit RGB or RGBA TIFF images are read.");
                }
                var pixels = new MemoryStream();
                uint[] offsets = tags[StripOffsets];
                uint[] lengths = tags[StripByteCounts];
                for (int i = 0; i < offsets.Length && i < lengths.Length; i++)
                {
                    pixels.Write(data, (int)offsets[i], (int)lengths[i]);
                }
                byte[] raw = pixels.ToArray();
                if (raw.Length < width * height * samples)
                {
                    throw new ArgumentException("The TIFF image data is truncated.");
                }
                rgba = new byte[width * height * 4];
                for (int p = 0; p < width * height; p++)
                {
                    rgba[p * 4] = raw[p * samples];
                    rgba[p * 4 + 1] = raw[p * samples + 1];
                    rgba[p * 4 + 2] = raw[p * samples + 2];
                    rgba[p * 4 + 3] = samples == 4 ? raw[p * samples + 3] : (byte)255;
                }
            }
            catch (Exception ex) when (ex is IndexOutOfRangeException || ex is ArgumentOutOfRangeException)
            {
                throw new ArgumentException("The TIFF image is truncated or malformed.", ex);
            }
        }

        private static ushort Read16(byte[] d, int at, bool little) =>
            little ? (ushort)(d[at] | d[at + 1] << 8) : (ushort)(d[at] << 8 | d[at + 1]);

        private static uint Read32(byte[] d, int at, bool little) =>
            little ? (uint)(d[at] | d[at + 1] << 8 | d[at + 2] << 16 | d[at + 3] << 24)
                   : (uint)(d[at] << 24 | d[at + 1] << 16 | d[at + 2] << 8 | d[at + 3]);
    }
}
