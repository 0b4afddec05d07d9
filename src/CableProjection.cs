/*
 * Projects a world-space line segment into normalized screen coordinates, where both axes run 0 to
 * 1 and Y grows downward, for a camera given by an origin, right/up/forward axes and the tangents
 * that map to the screen edges. Both endpoints are moved into view space by ToView, and the
 * segment is cut at a near plane so the perspective divide in Project never sees zero or negative
 * depth. The projected 2D segment is then trimmed to the unit square by four Clip calls that share
 * one parameter range, and the out flags report which ends moved.
 */
using System;
using System.Drawing;
using GTA;

namespace LibertyHand
{
    internal static class CableProjection
    {
        /// <summary>
        /// Returns false when inputs are not finite, a tangent is not positive, both ends are
        /// behind the near plane, or the segment misses the screen; the out points are meaningful
        /// only on true.
        /// </summary>
        public static bool TryProject(Vector3 worldA, Vector3 worldB, Vector3 origin, Vector3 right, Vector3 up, Vector3 forward,
            float horizontalTangent, float verticalTangent, out PointF screenA, out PointF screenB, out bool clippedA, out bool clippedB)
        {
            screenA = screenB = new PointF();
            clippedA = clippedB = false;
            // Depth below which a point is treated as behind the camera; keeping Z at least this
            // large keeps the division in Project bounded.
            const float nearZ = .1f;
            Vector3 a = ToView(worldA, origin, right, up, forward);
            Vector3 b = ToView(worldB, origin, right, up, forward);
            if (!Finite(a) || !Finite(b) || !Finite(horizontalTangent) || !Finite(verticalTangent) || horizontalTangent <= 1e-5f || verticalTangent <= 1e-5f) return false;
            if (a.Z < nearZ && b.Z < nearZ) return false;
            if (a.Z < nearZ)
            {
                // The fraction along a to b where depth reaches nearZ, e.g. a.Z = -1 and b.Z = 1.1
                // give t = 1.1 / 2.1 ≈ 0.524; the divisor cannot be zero because b.Z is at least
                // nearZ here while a.Z is below it.
                float t = (nearZ - a.Z) / (b.Z - a.Z);
                // Z is forced to nearZ afterwards so float rounding in Lerp cannot leave it just
                // under the plane.
                a = Lerp(a, b, t); a.Z = nearZ; clippedA = true;
            }
            else if (b.Z < nearZ)
            {
                float t = (nearZ - b.Z) / (a.Z - b.Z);
                b = Lerp(b, a, t); b.Z = nearZ; clippedB = true;
            }

            PointF pa = Project(a, horizontalTangent, verticalTangent);
            PointF pb = Project(b, horizontalTangent, verticalTangent);
            // The segment is parameterized as pa + (dx, dy) * t for t in [0, 1], which is the
            // range Clip narrows.
            float dx = pb.X - pa.X, dy = pb.Y - pa.Y;
            if (!Finite(pa.X) || !Finite(pa.Y) || !Finite(dx) || !Finite(dy)) return false;
            float first = 0f, last = 1f;
            // Each call bounds t by one screen edge in the form direction * t <= distance,
            // covering left, right, top and bottom in turn; e.g. pa.X = -0.5 and dx = 1 make the
            // left-edge call raise first to 0.5, so the drawn start lands on x = 0.
            if (!Clip(-dx, pa.X, ref first, ref last) || !Clip(dx, 1f - pa.X, ref first, ref last) ||
                !Clip(-dy, pa.Y, ref first, ref last) || !Clip(dy, 1f - pa.Y, ref first, ref last)) return false;
            // An end counts as clipped if either the near plane or a screen edge moved it.
            clippedA |= first > 0f; clippedB |= last < 1f;
            // Unit absorbs rounding that could leave a clipped end a hair outside the 0 to 1
            // range.
            screenA = new PointF(Unit(pa.X + dx * first), Unit(pa.Y + dy * first));
            screenB = new PointF(Unit(pa.X + dx * last), Unit(pa.Y + dy * last));
            return true;
        }

        private static Vector3 ToView(Vector3 world, Vector3 origin, Vector3 right, Vector3 up, Vector3 forward)
        {
            float x = world.X - origin.X, y = world.Y - origin.Y, z = world.Z - origin.Z;
            // Dot products of the offset with each camera axis give its right, up and forward
            // components; forward becomes the depth Z used by Project.
            return new Vector3(x * right.X + y * right.Y + z * right.Z, x * up.X + y * up.Y + z * up.Z, x * forward.X + y * forward.Y + z * forward.Z);
        }
        private static Vector3 Lerp(Vector3 a, Vector3 b, float t) { return new Vector3(a.X + (b.X - a.X) * t, a.Y + (b.Y - a.Y) * t, a.Z + (b.Z - a.Z) * t); }
        private static PointF Project(Vector3 point, float horizontal, float vertical)
        {
            // A point whose X/Z equals the horizontal tangent lands on the right edge (1), and the
            // minus sign flips Y so that up in view space is toward 0 on screen; the math runs in
            // double before narrowing.
            return new PointF((float)(.5 + point.X / ((double)point.Z * horizontal) * .5), (float)(.5 - point.Y / ((double)point.Z * vertical) * .5));
        }
        private static bool Clip(float direction, float distance, ref float first, ref float last)
        {
            // A zero direction means the segment runs parallel to this edge, so it survives only
            // if its start is already on the inner side.
            if (direction == 0f) return distance >= 0f;
            float t = distance / direction;
            // A negative direction means the segment is entering through this edge, so t raises
            // the lower bound; a positive direction means it is leaving, so t lowers the upper
            // bound, and crossing bounds reject the segment.
            if (direction < 0f)
            {
                if (t > last) return false;
                if (t > first) first = t;
            }
            else
            {
                if (t < first) return false;
                if (t < last) last = t;
            }
            return true;
        }

        private static float Unit(float value) { return Math.Max(0f, Math.Min(1f, value)); }
        private static bool Finite(float value) { return !float.IsNaN(value) && !float.IsInfinity(value); }
        private static bool Finite(Vector3 value) { return Finite(value.X) && Finite(value.Y) && Finite(value.Z); }
    }
}
