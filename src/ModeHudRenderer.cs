/*
 * Draws the bottom-of-screen mode HUD: a translucent panel, a colored accent line and two lines of
 * text, each driven by its own progress value from a HudEntranceFrame. Layout constants are
 * fractions of the screen, drawn under ScreenUnits scaling, except the accent line, which is drawn
 * in pixels. The font is created on first draw and kept until Dispose; the caller's scaling mode
 * is restored on every exit path.
 */
using System;
using System.Drawing;
using GTA;

namespace LibertyHand
{
    internal static class ModeHudRenderer
    {
        private const float Left = .018f;
        private const float Top = .885f;
        private const float Width = .962f;
        private const float Height = .083f;
        private const float AccentWidth = .006f;
        private const float EdgeSkew = .01f;
        /// <summary>
        /// Created lazily in Draw and released by Dispose, which allows a later Draw to create it
        /// again.
        /// </summary>
        private static GTA.Font _textFont;

        public static void Dispose()
        {
            if (_textFont == null) return;
            _textFont.Dispose();
            _textFont = null;
        }

        public static void Draw(GTA.Graphics graphics, Size resolution, string status, string controls, Color accent, HudEntranceFrame frame, bool slanted)
        {
            if (resolution.Width <= 0 || resolution.Height <= 0) return;
            float skew = slanted ? EdgeSkew : 0f;
            // Restored in the finally block so the early return below and any exception still
            // leave the caller's scaling unchanged.
            FontScaling oldScaling = graphics.Scaling;
            try
            {
                graphics.Scaling = FontScaling.ScreenUnits;
                // The panel grows rightward from Left as its progress rises, and is skipped while
                // narrower than one pixel.
                float panelWidth = Width * frame.PanelProgress;
                if (panelWidth * resolution.Width >= 1f)
                {
                    // Panel alpha tops out at 120, so even a fully shown panel stays translucent.
                    Color panelColor = Color.FromArgb((int)(120f * frame.PanelProgress), 8, 14, 22);
                    if (slanted)
                    {
                        // A slanted edge is approximated by 20 horizontal strips, each shifted
                        // right by skew times its distance from the bottom, e.g. the top strip is
                        // at 0.975 of the skew and the bottom one at 0.025.
                        const int panelSlices = 20;
                        for (int index = 0; index < panelSlices; index++)
                        {
                            float progress = (index + .5f) / panelSlices;
                            graphics.DrawRectangle(new RectangleF(Left + skew * (1f - progress),
                                Top + Height * index / panelSlices, panelWidth, Height / panelSlices), panelColor);
                        }
                    }
                    else graphics.DrawRectangle(new RectangleF(Left, Top, panelWidth, Height), panelColor);
                }

                if (frame.AccentProgress > 0f)
                {
                    // The accent grows from the vertical middle outward: at progress 0.5, near is
                    // 0.25 and far 0.75 of the panel height, and the skew along the line follows
                    // the same slant as the panel strips.
                    float near = (1f - frame.AccentProgress) * .5f;
                    float far = 1f - near;
                    // DrawLine takes pixel coordinates here, so scaling switches to Pixel and
                    // back; the thickness is at least 2 pixels.
                    graphics.Scaling = FontScaling.Pixel;
                    graphics.DrawLine((Left + skew * (1f - near) + .003f) * resolution.Width, (Top + Height * near) * resolution.Height,
                        (Left + skew * (1f - far) + .003f) * resolution.Width, (Top + Height * far) * resolution.Height,
                        Math.Max(2f, AccentWidth * resolution.Width),
                        Color.FromArgb((int)(accent.A * frame.AccentProgress), accent.R, accent.G, accent.B));
                    graphics.Scaling = FontScaling.ScreenUnits;
                }
                // Text slides right by up to 0.014 as it appears, and EdgeSkew is reserved on the
                // right side whether or not the panel is slanted.
                float x = Left + skew + .014f * frame.TextProgress;
                float panelRight = Left + panelWidth;
                float right = panelRight - EdgeSkew;
                float textWidth = right - x;
                // Text is skipped when invisible or when the remaining width is under one pixel,
                // which happens while the panel is still narrow.
                if (frame.TextProgress <= 0f || textWidth * resolution.Width < 1f) return;
                int textAlpha = (int)(255f * frame.TextProgress);
                Color textColor = Color.FromArgb(textAlpha, 255, 255, 255);
                if (_textFont == null) _textFont = new GTA.Font();
                // The font's effect color fades with the text alpha so the shadow does not outlast
                // the text.
                _textFont.EffectColor = Color.FromArgb(textAlpha, 0, 0, 0);
                graphics.DrawText(status, new RectangleF(x, .901f, textWidth, .027f), TextAlignment.SingleLine, textColor, _textFont);
                graphics.DrawText(controls, new RectangleF(x, .930f, textWidth, .030f), TextAlignment.SingleLine, textColor, _textFont);
            }
            finally
            {
                graphics.Scaling = oldScaling;
            }
        }
    }
}
