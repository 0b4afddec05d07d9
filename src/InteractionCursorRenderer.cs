/*
 * Draws the pointer arrow at a normalized screen position by calling a DrawMouseArrow method found
 * by reflection on GTA.Direct3D in the assembly that defines Game. The method is looked up once
 * and cached as a delegate, and each call converts the 0 to 1 position to a pixel kept inside the
 * given resolution.
 */
using System;
using System.Reflection;
using System.Drawing;
using GTA;

namespace LibertyHand
{
    internal static class InteractionCursorRenderer
    {
        private static Action<int, int, int, int, int> _drawArrow;

        public static void Draw(PointF position, Size resolution)
        {
            // Empty resolutions or NaN/infinite positions draw nothing instead of producing
            // garbage pixel values.
            if (resolution.Width <= 0 || resolution.Height <= 0 || !Finite(position.X) || !Finite(position.Y)) return;
            if (_drawArrow == null)
            {
                // Passing true makes GetType throw when the type is absent, and the explicit check
                // below does the same for the method, so a failed lookup surfaces as an exception
                // from Draw.
                Type direct3D = typeof(Game).Assembly.GetType("GTA.Direct3D", true);
                var parameterTypes = new[] { typeof(int), typeof(int), typeof(int), typeof(int), typeof(int) };
                var method = direct3D.GetMethod("DrawMouseArrow", BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic,
                                                null, parameterTypes, null);
                if (method == null) throw new MissingMethodException(direct3D.FullName, "DrawMouseArrow");
                _drawArrow = (Action<int, int, int, int, int>)Delegate.CreateDelegate(typeof(Action<int, int, int, int, int>), method);
            }
            // The position is scaled to pixels and clamped to the last valid column, e.g. 1.2 on a
            // 1920-wide screen becomes 1919.
            int x = (int)Math.Max(0f, Math.Min(resolution.Width - 1f, position.X * resolution.Width));
            int y = (int)Math.Max(0f, Math.Min(resolution.Height - 1f, position.Y * resolution.Height));
            _drawArrow(x, y, 12, Color.White.ToArgb(), Color.Black.ToArgb());
        }

        private static bool Finite(float value) { return !float.IsNaN(value) && !float.IsInfinity(value); }
    }
}
