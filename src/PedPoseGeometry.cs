/*
 * Tests a ray against a ped pose given as exactly 11 joint points. Each pair in Segments joins two
 * joint indices, and every segment is covered by spheres spaced no farther apart than their
 * radius, so RaySphere can stand in for a capsule test. The nearest hit across all spheres is
 * returned.
 */
using System;
using GTA;

namespace LibertyHand
{
    internal static class PedPoseGeometry
    {
        private static readonly int[,] Segments =
        {
            { 0, 1 }, { 1, 2 }, { 3, 4 }, { 4, 1 }, { 5, 6 },
            { 6, 1 }, { 2, 7 }, { 7, 8 }, { 2, 9 }, { 9, 10 }
        };

        public static bool RayHit(Vector3[] pose, Vector3 origin, Vector3 direction, float padding, out float hitDistance)
        {
            hitDistance = float.MaxValue;
            if (pose == null || pose.Length != 11 || !PhysicsMath.IsFinite(origin) || !PhysicsMath.IsFinite(direction) || !PhysicsMath.IsFinite(padding))
                return false;
            // The sphere radius follows the padding but stays within 0.2 to 0.4.
            float sampleRadius = PhysicsMath.Clamp(padding, .2f, .4f);
            for (int s = 0; s < Segments.GetLength(0); s++)
            {
                Vector3 a = pose[Segments[s, 0]], b = pose[Segments[s, 1]];
                // A segment with a non-finite end is skipped instead of failing the whole pose.
                if (!PhysicsMath.IsFinite(a) || !PhysicsMath.IsFinite(b)) continue;
                // Sample count is length over radius rounded up, between 1 and 16, e.g. a 0.5
                // segment with radius 0.2 gives 3 intervals and spheres at 0, 1/3, 2/3 and 1 of
                // the way along.
                int samples = Math.Max(1, Math.Min(16, (int)Math.Ceiling((b - a).Length() / sampleRadius)));
                for (int step = 0; step <= samples; step++)
                {
                    Vector3 sample = a + (b - a) * ((float)step / samples);
                    float distance;
                    if (PhysicsMath.RaySphere(origin, direction, sample, sampleRadius, out distance))
                        hitDistance = Math.Min(hitDistance, distance);
                }
            }
            return hitDistance != float.MaxValue;
        }
    }
}
