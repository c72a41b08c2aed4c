// Stand-in for the macOS AppKit framework on Linux: an NSImage is an RGBA pixel grid (one pixel
// per point) that can be drawn, scaled, into another image between LockFocus and UnlockFocus,
// and saved as TIFF or PNG.
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using CoreGraphics;
using Foundation;

namespace AppKit
{
    public enum NSCompositingOperation
    {
        Copy,
        SourceOver,
    }

    public enum NSBitmapImageFileType
    {
        Tiff,
        Png,
    }

    public class NSImage : NSObject
    {
        [ThreadStatic]
        private static Stack<NSImage> focusStack;

        // Rows from top to bottom, 4 bytes (R, G, B, A; not premultiplied) per pixel.
        private readonly byte[] rgba;

        /// <summary>A transparent image of the size.</summary>
        public NSImage(CGSize size)
        {
            Size = size;
            PixelWidth = Math.Max(0, (int)Math.Ceiling((double)size.Width));
            PixelHeight = Math.Max(0, (int)Math.Ceiling((double)size.Height));
            rgba = new byte[PixelWidth * PixelHeight * 4];
        }

        public CGSize Size { get; }

        internal int PixelWidth { get; }

        internal int PixelHeight { get; }

        internal static NSImage Solid(int width, int height, byte r, byte g, byte b)
        {
            var image = new NSImage(new CGSize(width, height));
            for (int i = 0; i < image.rgba.Length; i += 4)
            {
                image.rgba[i] = r;
                image.rgba[i + 1] = g;
                image.rgba[i + 2] = b;
                image.rgba[i + 3] = 255;
            }
            return image;
        }

        /// <summary>Makes this image the target of Draw calls on this thread until UnlockFocus.</summary>
        public void LockFocus()
        {
            (focusStack ??= new Stack<NSImage>()).Push(this);
        }

        public void UnlockFocus()
        {
            if (focusStack == null || focusStack.Count == 0 || !ReferenceEquals(focusStack.Peek(), this))
            {
                throw new InvalidOperationException("UnlockFocus called on an image that does not have the focus.");
            }
            focusStack.Pop();
        }

        /// <summary>
        /// Draws the srcRect part of this image, scaled to fill dstRect, into the image that has
        /// the focus, at opacity delta (0 to 1). Rectangles are in points, origin at the lower
        /// left. With no image focused nothing is drawn.
        /// </summary>
        public void Draw(CGRect dstRect, CGRect srcRect, NSCompositingOperation op, NFloat delta)
        {
            NSImage target = focusStack != null && focusStack.Count > 0 ? focusStack.Peek() : null;
            if (target == null || dstRect.Width <= 0 || dstRect.Height <= 0 || PixelWidth == 0 || PixelHeight == 0)
            {
                return;
            }
            double opacity = Math.Clamp((double)delta, 0, 1);
            // Top and bottom rows of the target covered by dstRect (the target's y axis points up).
            int x0 = Math.Max(0, (int)Math.Floor((double)dstRect.X));
            int x1 = Math.Min(target.PixelWidth, (int)Math.Ceiling((double)(dstRect.X + dstRect.Width)));
            int y0 = Math.Max(0, (int)Math.Floor((double)dstRect.Y));
            int y1 = Math.Min(target.PixelHeight, (int)Math.Ceiling((double)(dstRect.Y + dstRect.Height)));
            for (int y = y0; y < y1; y++)
            {
                double v = (y + 0.5 - dstRect.Y) / dstRect.Height;
                if (v < 0 || v >= 1)
                {
                    continue;
                }
                int sy = (int)Math.Floor(srcRect.Y + v * srcRect.Height);
                if (sy < 0 || sy >= PixelHeight)
                {
                    continue;
                }
                int sourceRow = PixelHeight - 1 - sy;
                int targetRow = target.PixelHeight - 1 - y;
                for (int x = x0; x < x1; x++)
                {
                    double u = (x + 0.5 - dstRect.X) / dstRect.Width;
                    if (u < 0 || u >= 1)
                    {
                        continue;
                    }
                    int sx = (int)Math.Floor(srcRect.X + u * srcRect.Width);
                    if (sx < 0 || sx >= PixelWidth)
                    {
                        continue;
                    }
                    Blend(rgba, (sourceRow * PixelWidth + sx) * 4, target.rgba, (targetRow * target.PixelWidth + x) * 4, op, opacity);
                }
            }
        }

        private static void Blend(byte[] src, int s, byte[] dst, int d, NSCompositingOperation op, double opacity)
        {
            double sa = src[s + 3] / 255.0 * opacity;
            if (op == NSCompositingOperation.Copy)
            {
                dst[d] = src[s];
                dst[d + 1] = src[s + 1];
                dst[d + 2] = src[s + 2];
                dst[d + 3] = (byte)Math.Round(sa * 255);
                return;
            }
            double da = dst[d + 3] / 255.0;
            double oa = sa + da * (1 - sa);
            for (int c = 0; c < 3; c++)
            {
                dst[d + c] = oa <= 0 ? (byte)0 : (byte)Math.Round((src[s + c] * sa + dst[d + c] * da * (1 - sa)) / oa);
            }
            dst[d + 3] = (byte)Math.Round(oa * 255);
        }

        /// <summary>The pixels as an uncompressed RGBA TIFF; null for an empty image.</summary>
        public NSData AsTiff()
        {
            if (PixelWidth == 0 || PixelHeight == 0)
            {
                return null;
            }
            return new NSData(ImageCodecs.EncodeTiff(PixelWidth, PixelHeight, rgba));
        }
    }

    /// <summary>A bitmap read from image data; it can write itself out in another file format.</summary>
    public class NSBitmapImageRep : NSObject
    {
        private readonly int width;
        private readonly int height;
        private readonly byte[] rgba;

        /// <summary>Reads an uncompressed 8-bit RGB or RGBA TIFF, as NSImage.AsTiff writes.</summary>
        public NSBitmapImageRep(NSData data)
        {
            if (data == null)
            {
                throw new ArgumentNullException(nameof(data));
            }
            ImageCodecs.DecodeTiff(data.ToArray(), out width, out height, out rgba);
        }

        /// <summary>The bitmap encoded as PNG or TIFF; properties are not used.</summary>
        public NSData RepresentationUsingTypeProperties(NSBitmapImageFileType storageType, NSDictionary properties)
        {
            switch (storageType)
            {
                case NSBitmapImageFileType.Png:
                    return new NSData(ImageCodecs.EncodePng(width, height, rgba));
                case NSBitmapImageFileType.Tiff:
                    return new NSData(ImageCodecs.EncodeTiff(width, height, rgba));
                default:
                    return null;
            }
        }
    }
}
