using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Runtime.InteropServices;

namespace LibertyHand
{
    internal static class HandMenuLayout
    {
        public const int VisibleRows = 7;

        public static RectangleF Panel(Size screen)
        {
            if (screen.Width <= 0 || screen.Height <= 0) return RectangleF.Empty;
            // Width tracks the aspect ratio: at 1920x1080, 1.55*1080/1920 = 0.872, giving X =
            // 0.064; at 1280x1024 the value 1.24 is capped at 0.91.
            float width = Math.Min(0.91f, 1.55f * screen.Height / screen.Width);
            return new RectangleF((1f - width) * 0.5f, 0.06f, width, 0.88f);
        }

        public static RectangleF FitImage(RectangleF slot, Size image, Size screen)
        {
            if (image.Width <= 0 || image.Height <= 0 ||
                screen.Width <= 0 || screen.Height <= 0) return RectangleF.Empty;
            // Scale is computed in pixels so the image keeps its aspect ratio on non-square
            // screens: a 0.5 x 0.139 slot on 1920x1080 is 960 x 150.1 px; a 600x300 image takes
            // min(1.6, 0.5004) and becomes 300 x 150 px, i.e. 0.156 wide and 0.139 high, centred
            // horizontally.
            float scale = Math.Min(
                slot.Width * screen.Width / image.Width,
                slot.Height * screen.Height / image.Height);
            float width = image.Width * scale / screen.Width;
            float height = image.Height * scale / screen.Height;
            return new RectangleF(
                slot.X + (slot.Width - width) * 0.5f,
                slot.Y + (slot.Height - height) * 0.5f,
                width,
                height);
        }

        /// <summary>
        /// Decodes image bytes, redraws them into 32-bit ARGB, crops to the visible artwork and
        /// re-encodes as PNG; size reports the cropped pixel size that FitImage later needs.
        /// </summary>
        public static byte[] PrepareLogo(byte[] bytes, out Size size)
        {
            using (MemoryStream input = new MemoryStream(bytes, false))
            using (Bitmap source = new Bitmap(input))
            {
                // Rejects images over 4096 px on either side before the full-size copy is
                // allocated.
                if (source.Width > 4096 || source.Height > 4096)
                {
                    throw new InvalidDataException("Logo exceeds 4096px.");
                }
                using (Bitmap copy = new Bitmap(
                    source.Width, source.Height, PixelFormat.Format32bppArgb))
                {
                    using (Graphics graphics = Graphics.FromImage(copy))
                    {
                        // SourceCopy writes the source pixels, alpha included, straight into the
                        // blank copy instead of blending them over it.
                        graphics.CompositingMode =
                            System.Drawing.Drawing2D.CompositingMode.SourceCopy;
                        graphics.DrawImage(source, new Rectangle(0, 0, source.Width, source.Height));
                    }
                    Rectangle bounds = ArtworkBounds(copy);
                    using (Bitmap artwork = copy.Clone(
                        bounds, PixelFormat.Format32bppArgb))
                    using (MemoryStream output = new MemoryStream())
                    {
                        size = artwork.Size;
                        artwork.Save(output, ImageFormat.Png);
                        return output.ToArray();
                    }
                }
            }
        }

        /// <summary>
        /// Finds the bounding box of pixels that are visibly opaque and not near-black, then pads
        /// it by a margin; returns the whole image when no pixel qualifies.
        /// </summary>
        private static Rectangle ArtworkBounds(Bitmap bitmap)
        {
            Rectangle all = new Rectangle(
                0, 0, bitmap.Width, bitmap.Height);
            BitmapData data = bitmap.LockBits(
                all,
                ImageLockMode.ReadOnly,
                PixelFormat.Format32bppArgb);
            int left = bitmap.Width, top = bitmap.Height, right = -1, bottom = -1;
            try
            {
                // Copies one scanline at a time through Stride, which can be larger than Width*4;
                // in 32bpp ARGB memory each pixel is stored as blue, green, red, alpha, so index+3
                // is alpha.
                byte[] row = new byte[bitmap.Width * 4];
                for (int y = 0; y < bitmap.Height; y++)
                {
                    Marshal.Copy(
                        IntPtr.Add(data.Scan0, y * data.Stride), row, 0, row.Length);
                    for (int x = 0; x < bitmap.Width; x++)
                    {
                        int index = x * 4;
                        // A pixel counts as background when alpha is below 12 or all three colour
                        // channels are below 24, so dark fill around a logo is trimmed as well as
                        // transparency.
                        if (row[index + 3] < 12 ||
                            Math.Max(row[index],
                                Math.Max(row[index + 1], row[index + 2])) < 24)
                        {
                            continue;
                        }
                        left = Math.Min(left, x);
                        right = Math.Max(right, x);
                        top = Math.Min(top, y);
                        bottom = Math.Max(bottom, y);
                    }
                }
            }
            finally
            {
                bitmap.UnlockBits(data);
            }
            if (right < left || bottom < top) return all;
            // Margin is a sixtieth of the shorter side but at least 4 px: a 1200x600 image gets 10
            // px, a 200x100 image gets 4.
            int margin = Math.Max(4, Math.Min(bitmap.Width, bitmap.Height) / 60);
            left = Math.Max(0, left - margin);
            top = Math.Max(0, top - margin);
            right = Math.Min(bitmap.Width - 1, right + margin);
            bottom = Math.Min(bitmap.Height - 1, bottom + margin);
            // FromLTRB takes exclusive right and bottom edges, hence the +1 on the inclusive pixel
            // indices.
            return Rectangle.FromLTRB(left, top, right + 1, bottom + 1);
        }
    }
}
