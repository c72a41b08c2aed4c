// Stand-in for the macOS Foundation framework on Linux: NSData, an immutable byte buffer.
using System;
using System.IO;

namespace Foundation
{
    public class NSData : NSObject
    {
        private readonly byte[] bytes;

        internal NSData(byte[] bytes)
        {
            this.bytes = bytes ?? throw new ArgumentNullException(nameof(bytes));
        }

        public byte[] ToArray() => (byte[])bytes.Clone();

        /// <summary>
        /// Writes the bytes to file. With auxiliaryFile the bytes go to a temporary file in the
        /// same folder first, which then replaces file, so a half-written file never appears
        /// there. Returns false when the write fails.
        /// </summary>
        public bool Save(string file, bool auxiliaryFile)
        {
            try
            {
                if (!auxiliaryFile)
                {
                    File.WriteAllBytes(file, bytes);
                    return true;
                }
                string full = Path.GetFullPath(file);
                string temp = Path.Combine(Path.GetDirectoryName(full) ?? ".",
                    "." + Path.GetFileName(full) + "." + Guid.NewGuid().ToString("N") + ".tmp");
                try
                {
                    File.WriteAllBytes(temp, bytes);
                    File.Move(temp, full, overwrite: true);
                }
                finally
                {
                    if (File.Exists(temp))
                    {
                        File.Delete(temp);
                    }
                }
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }
    }
}
