// Stand-in for the macOS CoreGraphics framework on Linux: the size and rectangle value types,
// with NFloat components as in .NET for macOS.
using System.Runtime.InteropServices;

namespace CoreGraphics
{
    public struct CGSize
    {
        public CGSize(NFloat width, NFloat height)
        {
            Width = width;
            Height = height;
        }

        public NFloat Width { get; set; }

        public NFloat Height { get; set; }
    }

    /// <summary>A rectangle whose origin (X, Y) is its lower-left corner, y growing upwards.</summary>
    public struct CGRect
    {
        public CGRect(NFloat x, NFloat y, NFloat width, NFloat height)
        {
            X = x;
            Y = y;
            Width = width;
            Height = height;
        }

        public NFloat X { get; set; }

        public NFloat Y { get; set; }

        public NFloat Width { get; set; }

        public NFloat Height { get; set; }
    }
}
