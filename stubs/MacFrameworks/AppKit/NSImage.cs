// Stand-in for the macOS AppKit framework on Linux: an NSImage is a System.Drawing bitmap (one
// pixel per point) that can be drawn, scaled, into another image between LockFocus and
// UnlockFocus, and saved as TIFF or PNG; System.Drawing.Common (libgdiplus) does the image work.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Runtime.InteropServices;
using CoreGraphics;
using Foundation;

namespace AppKit
{
    public enum NSCompositingOperation
    {
        SourceOver,
    }

    public enum NSBitmapImageFileType
    {
        Png,
    }

    public class NSImage : NSObject
    {
        [ThreadStatic]
        private static Stack<NSImage> focusStack;

        private readonly Bitmap bitmap;

        /// <summary>A transparent image of the size.</summary>
        public NSImage(CGSize size)
            : this(new Bitmap((int)Math.Ceiling((double)size.Width), (int)Math.Ceiling((double)size.Height), PixelFormat.Format32bppArgb))
        {
        }

        internal NSImage(Bitmap bitmap)
        {
            this.bitmap = bitmap;
            Size = new CGSize(bitmap.Width, bitmap.Height);
        }

        public CGSize Size { get; }

        /// <summary>The image in data of any format that System.Drawing reads (PNG, TIFF...).</summary>
        internal static NSImage FromData(byte[] data)
        {
            using (Image image = Image.FromStream(new MemoryStream(data)))
            {
                return new NSImage(new Bitmap(image));
            }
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
        /// Draws the srcRect part of this image, scaled to fill dstRect, over the image that has
        /// the focus, at opacity delta (0 to 1). Rectangles are in points, origin at the lower
        /// left. With no image focused nothing is drawn.
        /// </summary>
        public void Draw(CGRect dstRect, CGRect srcRect, NSCompositingOperation op, NFloat delta)
        {
            NSImage target = focusStack != null && focusStack.Count > 0 ? focusStack.Peek() : null;
            if (target == null)
            {
                return;
            }
            // System.Drawing's origin is at the upper left: the corners are upper left, upper
            // right and lower left.
            float top = target.bitmap.Height - (float)(dstRect.Y + dstRect.Height);
            var corners = new[]
            {
                new PointF((float)dstRect.X, top),
                new PointF((float)(dstRect.X + dstRect.Width), top),
                new PointF((float)dstRect.X, top + (float)dstRect.Height),
            };
            var source = new RectangleF((float)srcRect.X, bitmap.Height - (float)(srcRect.Y + srcRect.Height), (float)srcRect.Width, (float)srcRect.Height);
            using (Graphics graphics = Graphics.FromImage(target.bitmap))
            using (var attributes = new ImageAttributes())
            {
                attributes.SetColorMatrix(new ColorMatrix { Matrix33 = Math.Clamp((float)delta, 0, 1) });
                graphics.DrawImage(bitmap, corners, source, GraphicsUnit.Pixel, attributes);
            }
        }

        /// <summary>The pixels as a TIFF.</summary>
        public NSData AsTiff()
        {
            return Encode(ImageFormat.Tiff);
        }

        internal NSData Encode(ImageFormat format)
        {
            var data = new MemoryStream();
            bitmap.Save(data, format);
            return new NSData(data.ToArray());
        }

        protected override void Dispose(bool disposing)
        {
            bitmap.Dispose();
        }
    }

    /// <summary>A bitmap read from image data; it can write itself out in another file format.</summary>
    public class NSBitmapImageRep : NSObject
    {
        private readonly NSImage image;

        public NSBitmapImageRep(NSData data)
        {
            image = NSImage.FromData(data.ToArray());
        }

        /// <summary>The bitmap encoded as PNG; properties are not used.</summary>
        public NSData RepresentationUsingTypeProperties(NSBitmapImageFileType storageType, NSDictionary properties)
        {
            return image.Encode(ImageFormat.Png);
        }

        protected override void Dispose(bool disposing)
        {
            image.Dispose();
        }
    }
}
