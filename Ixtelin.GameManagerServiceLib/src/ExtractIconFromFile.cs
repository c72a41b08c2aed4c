using System;
using System.Drawing.Imaging;
using System.Drawing;
using System.IO;
using System.Runtime.InteropServices;

namespace Ixtelin.GameManagerServiceLib
{
    public class ExtractIconFromFile
    {

        [DllImport("user32.dll", SetLastError = true)]
        public static extern int
            DestroyIcon(IntPtr hIcon);

        [DllImport("shell32.dll", CharSet = CharSet.Auto)]
        static extern IntPtr ExtractIcon(IntPtr hInst, string lpszExeFileName, int nIconIndex);

        [DllImport("Shell32", CharSet = CharSet.Auto)]
        static extern int ExtractIconEx(
              [MarshalAs(UnmanagedType.LPTStr)]
            string lpszFile,
              int nIconIndex,
              IntPtr[] phIconLarge,
              IntPtr[] phIconSmall,
              int nIcons);

        /// <summary>
        /// Returns null for any failure, including a missing file, a locked file or unreadable
        /// image data, instead of throwing.
        /// </summary>
        public Icon ExtractIconFromImage(string file)
        {
            Icon icon = null;
            try
            {
                using (var fs = new FileStream(file, FileMode.Open, FileAccess.Read))
                {
                    // The bitmap is built while the stream is open, because a GDI+ bitmap may read
                    // from its source stream lazily.
                    var bitmap = new Bitmap(fs);
                    icon = iconFromBitmap(bitmap);
                }
            }
            catch (Exception)
            {
                icon = null;
            }
            return icon;
        }
        private Icon iconFromBitmap(Bitmap SourceBitmap)
        {
            // In an ICONDIRENTRY a width byte of 0 means 256. So sizes above 255 are written as 0.
            // For example, 300 pixels is also stored as 0.
            byte width = (byte)(SourceBitmap.Width > 255 ? 0 : SourceBitmap.Width);
            byte height = (byte)(SourceBitmap.Height > 255 ? 0 : SourceBitmap.Height);

            Icon icon = null;

            // Builds an in-memory .ico holding one PNG entry: a 6-byte ICONDIR, a 16-byte
            // ICONDIRENTRY, then the PNG bytes at offset 22.
            try
            {
                using (var ms = new MemoryStream())
                {
                    //ICONDIR structure
                    ms.WriteByte(0); // reserved
                    ms.WriteByte(0); // reserved
                    ms.WriteByte(1); // image type (icon)
                    ms.WriteByte(0); // image type (high byte)
                    ms.WriteByte(1); // number of images
                    ms.WriteByte(0); // number of images (high byte)
                                     //ICONDIRENTRY structure
                    ms.WriteByte(width); // image width
                    ms.WriteByte(height); // image height
                    ms.WriteByte(0); // number of colors
                    ms.WriteByte(0); // reserved
                    ms.WriteByte(1); // color planes
                    ms.WriteByte(0); // color planes (high byte)
                    ms.WriteByte(32); // bits per pixel
                    ms.WriteByte(0); // bits per pixel (high byte)
                    // A placeholder that is overwritten with the real PNG length once the image
                    // has been saved.
                    ms.WriteByte(0); // image data length
                    ms.WriteByte(0); // image data length
                    ms.WriteByte(0); // image data length
                    ms.WriteByte(0); // image data length
                    ms.WriteByte(22); // image data offset
                    ms.WriteByte(0); // image data offset
                    ms.WriteByte(0); // image data offset
                    ms.WriteByte(0); // image data offset
                    //png image data
                    SourceBitmap.Save(ms, ImageFormat.Png);
                    //png image data length to ICONDIRENTRY structure
                    long len = ms.Length - 22; // 22 = 6 + 16 (the sum bytes of ICONDIR and ICONDIRENTRY)
                    // Byte 14 is where the entry's data-length field sits: 6 header bytes plus 8
                    // bytes into the entry. The length is written little-endian. For example, 1000
                    // = 0x3E8 is written as E8 03 00 00.
                    ms.Seek(14, SeekOrigin.Begin);
                    ms.WriteByte((byte)(len >> 0));
                    ms.WriteByte((byte)(len >> 8));
                    ms.WriteByte((byte)(len >> 16));
                    ms.WriteByte((byte)(len >> 24));

                    // The icon gets a fresh stream over a copy of the bytes, read from position 0,
                    // since ms is left positioned at 18 after the length is patched in.
                    using (var iconStream = new MemoryStream(ms.ToArray()))
                    {
                        icon = new Icon(iconStream);
                    }
                }
            }
            catch (Exception)
            {
                icon = null;
            }
            return icon;
        }
    }
}
