/*
 * Vector and geometry helpers used by the hold and projection code: dot and cross products,
 * guarded normalization and magnitude clamping, finiteness checks, and ray tests against spheres
 * and axis-aligned boxes. Both ray tests ignore hits closer than 0.05 along the ray and, when the
 * origin is inside the shape, report the exit distance instead.
 */
using System;
using GTA;

namespace LibertyHand
{
    internal static class PhysicsMath
    {
        public static float Dot(Vector3 a, Vector3 b)
        {
            return a.X * b.X + a.Y * b.Y + a.Z * b.Z;
        }

        public static Vector3 Cross(Vector3 a, Vector3 b)
        {
            return new Vector3(a.Y * b.Z - a.Z * b.Y, a.Z * b.X - a.X * b.Z, a.X * b.Y - a.Y * b.X);
        }

        public static Vector3 NormalizeSafe(Vector3 value, Vector3 fallback)
        {
            float lengthSquared = Dot(value, value);
            // Vectors shorter than 0.001, or with non-finite length, return the fallback instead
            // of dividing by a near-zero length.
            if (lengthSquared < 1.0e-6f || float.IsNaN(lengthSquared) || float.IsInfinity(lengthSquared)) return fallback;
            return value / (float)Math.Sqrt(lengthSquared);
        }

        public static Vector3 ClampMagnitude(Vector3 value, float maximum)
        {
            // A zero or negative limit yields a zero vector rather than a reversed one.
            if (maximum <= 0f) return new Vector3();
            float lengthSquared = Dot(value, value);
            float maximumSquared = maximum * maximum;
            if (lengthSquared <= maximumSquared) return value;
            if (lengthSquared < 1.0e-6f) return new Vector3();
            float scale = maximum / (float)Math.Sqrt(lengthSquared);
            return value * scale;
        }

        public static float Clamp(float value, float minimum, float maximum)
        {
            if (value < minimum) return minimum;
            if (value > maximum) return maximum;
            return value;
        }

        public static bool IsFinite(Vector3 value)
        {
            return IsFinite(value.X) && IsFinite(value.Y) && IsFinite(value.Z);
        }

        public static bool IsFinite(float value)
        {
            return !float.IsNaN(value) && !float.IsInfinity(value);
        }

        public static bool RaySphere(Vector3 rayOrigin, Vector3 rayDirection, Vector3 sphereCenter, float sphereRadius, out float distance)
        {
            Vector3 center = sphereCenter - rayOrigin;
            // Distances are measured along rayDirection, so they are in world units only when the
            // direction has unit length.
            float projection = Dot(center, rayDirection);
            float centerLengthSquared = Dot(center, center);
            float radiusSquared = sphereRadius * sphereRadius;
            // This is the squared distance from the sphere center to the ray's line; larger than
            // the squared radius means a miss.
            float discriminant = centerLengthSquared - projection * projection;
            if (discriminant > radiusSquared)
            {
                distance = 0f;
                return false;
            }

            float halfChord = (float)Math.Sqrt(Math.Max(0f, radiusSquared - discriminant));
            float near = projection - halfChord;
            float far = projection + halfChord;
            // The near hit is used unless it is within 0.05 or behind the origin, in which case
            // the far hit is used, e.g. an origin inside the sphere reports where the ray exits.
            distance = near > 0.05f ? near : far;
            return distance > 0.05f;
        }

        public static bool RayAabb(Vector3 rayOrigin, Vector3 rayDirection, Vector3 minimum, Vector3 maximum, out float distance)
        {
            distance = 0f;
            // first starts at 0 so box faces behind the origin are ignored; last shrinks as each
            // axis slab is applied.
            float first = 0f;
            float last = float.MaxValue;
            if (!IntersectAabbAxis(rayOrigin.X, rayDirection.X, minimum.X, maximum.X, ref first, ref last)) return false;
            if (!IntersectAabbAxis(rayOrigin.Y, rayDirection.Y, minimum.Y, maximum.Y, ref first, ref last)) return false;
            if (!IntersectAabbAxis(rayOrigin.Z, rayDirection.Z, minimum.Z, maximum.Z, ref first, ref last)) return false;
            // If the origin is inside the box, first stays at 0 and the exit distance is reported.
            distance = first > 0.05f ? first : last;
            return distance > 0.05f && IsFinite(distance);
        }

        private static bool IntersectAabbAxis(float origin, float direction, float minimum, float maximum, ref float tMin, ref float tMax)
        {
            // An almost-parallel axis cannot limit the range, so the ray hits only if its origin
            // already lies within that slab.
            if (Math.Abs(direction) < 1.0e-5f) return origin >= minimum && origin <= maximum;
            float inverse = 1f / direction;
            float enter = (minimum - origin) * inverse;
            float exit = (maximum - origin) * inverse;
            if (enter > exit)
            {
                float swap = enter;
                enter = exit;
                exit = swap;
            }
            // Only the latest entry and earliest exit over all axes are kept; the ray misses once
            // they cross.
            if (enter > tMin) tMin = enter;
            if (exit < tMax) tMax = exit;
            return tMin <= tMax;
        }
    }
}
