// Stand-in for HazardX's .NET ScriptHook drawing (GTA.Graphics, Font, Texture, Direct3D): draws with
// System.Drawing onto the host's frame bitmap of Game.Resolution, so a frame can be saved as PNG.
// Not the real API; written from Liberty Hand's calls only.
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using SD = System.Drawing;

namespace GTA
{
    /// <summary>Draws on the frame; ScreenUnits are 0..1 of the resolution, Pixel are pixels.</summary>
    public sealed class Graphics
    {
        readonly SD.Graphics _target;
        readonly Size _size;
        internal Graphics(SD.Graphics target, Size size) { _target = target; _size = size; Scaling = FontScaling.Pixel; }

        public FontScaling Scaling { get; set; }

        float X(float x) { return Scaling == FontScaling.ScreenUnits ? x * _size.Width : x; }
        float Y(float y) { return Scaling == FontScaling.ScreenUnits ? y * _size.Height : y; }
        RectangleF Area(RectangleF r) { return RectangleF.FromLTRB(X(r.Left), Y(r.Top), X(r.Right), Y(r.Bottom)); }

        public void DrawRectangle(RectangleF rectangle, Color color)
        {
            using (SolidBrush brush = new SolidBrush(color)) _target.FillRectangle(brush, Area(rectangle));
        }

        /// <summary>Width is in pixels.</summary>
        public void DrawLine(float x1, float y1, float x2, float y2, float width, Color color)
        {
            using (Pen pen = new Pen(color, Math.Max(1f, width))) _target.DrawLine(pen, X(x1), Y(y1), X(x2), Y(y2));
        }

        public void DrawText(string text, RectangleF rectangle, TextAlignment alignment, Color color, Font font)
        {
            if (string.IsNullOrEmpty(text)) return;
            RectangleF area = Area(rectangle);
            using (StringFormat format = new StringFormat())
            {
                format.Alignment = (alignment & TextAlignment.Right) != 0 ? StringAlignment.Far : StringAlignment.Near;
                // SingleLine is ignored here, so a newline in the text still starts a new line;
                // Direct3D text drawing with the single-line flag keeps such text on one line.
                if ((alignment & TextAlignment.WordBreak) == 0) format.FormatFlags |= StringFormatFlags.NoWrap;
                SD.Font face = (font ?? Font.Default).Face(_size);
                if (font != null && font.EffectColor.A > 0)
                {
                    using (SolidBrush shadow = new SolidBrush(font.EffectColor))
                        _target.DrawString(text, face, shadow, new RectangleF(area.X + 1f, area.Y + 1f, area.Width, area.Height), format);
                }
                using (SolidBrush brush = new SolidBrush(color)) _target.DrawString(text, face, brush, area, format);
            }
        }

        /// <summary>Draws the texture stretched over the area, tinted by the colour.</summary>
        public void DrawSprite(Texture texture, RectangleF rectangle, Color color)
        {
            if (texture == null) return;
            RectangleF area = Area(rectangle);
            ColorMatrix tint = new ColorMatrix(new float[][]
            {
                new float[] { color.R / 255f, 0, 0, 0, 0 }, new float[] { 0, color.G / 255f, 0, 0, 0 },
                new float[] { 0, 0, color.B / 255f, 0, 0 }, new float[] { 0, 0, 0, color.A / 255f, 0 },
                new float[] { 0, 0, 0, 0, 1 },
            });
            using (ImageAttributes attributes = new ImageAttributes())
            {
                attributes.SetColorMatrix(tint);
                Rectangle destination = Rectangle.Round(area);
                _target.DrawImage(texture.Image, destination, 0, 0, texture.Image.Width, texture.Image.Height, GraphicsUnit.Pixel, attributes);
            }
        }
    }

    public sealed class Font : IDisposable
    {
        internal static readonly Font Default = new Font();
        readonly string _name; readonly float _height; readonly FontScaling _scaling; readonly bool _bold, _italic;
        SD.Font _face; Size _faceFor;

        /// <summary>Arial, 0.025 of the screen height.</summary>
        public Font() : this("Arial", 0.025f, FontScaling.ScreenUnits) { }
        public Font(string name, float height, FontScaling scaling) : this(name, height, scaling, false, false) { }
        public Font(string name, float height, FontScaling scaling, bool bold, bool italic)
        {
            _name = name; _height = height; _scaling = scaling; _bold = bold; _italic = italic;
        }

        /// <summary>Colour of the text's shadow; transparent = none.</summary>
        public Color EffectColor { internal get; set; }

        internal SD.Font Face(Size screen)
        {
            if (_face == null || _faceFor != screen)
            {
                if (_face != null) _face.Dispose();
                float pixels = _scaling == FontScaling.ScreenUnits ? _height * screen.Height : _height;
                FontStyle style = (_bold ? FontStyle.Bold : FontStyle.Regular) | (_italic ? FontStyle.Italic : FontStyle.Regular);
                _face = new SD.Font(_name, Math.Max(1f, pixels * 0.8f), style, GraphicsUnit.Pixel);
                _faceFor = screen;
            }
            return _face;
        }

        public void Dispose() { if (_face != null) _face.Dispose(); _face = null; }
    }

    public sealed class Texture
    {
        internal readonly Bitmap Image;
        /// <summary>From the bytes of a PNG (or another image file).</summary>
        public Texture(byte[] data)
        {
            using (MemoryStream stream = new MemoryStream(data)) using (Bitmap decoded = new Bitmap(stream)) Image = new Bitmap(decoded);
        }
    }

    /// <summary>Found by the mod through reflection; draws the mouse arrow onto the frame.</summary>
    internal static class Direct3D
    {
        static readonly PointF[] Arrow = { new PointF(0, 0), new PointF(0, 16), new PointF(4, 12.5f), new PointF(7, 19), new PointF(9.5f, 18), new PointF(6.5f, 11.5f), new PointF(11.5f, 11.5f) };

        internal static void DrawMouseArrow(int x, int y, int size, int argbFill, int argbOutline)
        {
            WorldState world = WorldState.Require();
            if (world.Frame == null) return;
            float scale = size / 12f;
            PointF[] points = Array.ConvertAll(Arrow, p => new PointF(x + p.X * scale, y + p.Y * scale));
            SD.Graphics g = world.FrameGraphics ?? SD.Graphics.FromImage(world.Frame);
            try
            {
                using (SolidBrush fill = new SolidBrush(Color.FromArgb(argbFill)))
                using (Pen outline = new Pen(Color.FromArgb(argbOutline), 1f))
                {
                    g.FillPolygon(fill, points);
                    g.DrawPolygon(outline, points);
                }
            }
            finally { if (g != world.FrameGraphics) g.Dispose(); }
        }
    }
}
