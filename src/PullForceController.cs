/*
 * Computes per-frame forces that pull a body toward a target with spring and damping terms
 * expressed per 60 Hz tick. FrameScale converts frame time into a tick count, and
 * ComputeSpringForce sums the damped response over that many ticks so results match across frame
 * rates. ComputeVelocityForce reuses the spring routine to steer an actual velocity toward a
 * wanted one.
 */
using System;
using GTA;

namespace LibertyHand
{
    internal static class PullForceController
    {
        public static float FrameScale(float deltaTime)
        {
            if (!PhysicsMath.IsFinite(deltaTime)) return 0f;
            // NaN or infinite frame times give 0, and long frames are capped at 3 ticks (0.05 s).
            return PhysicsMath.Clamp(deltaTime, 0f, 0.05f) * 60f;
        }

        public static Vector3 ComputeSpringForce(Vector3 error, Vector3 velocity, float deltaTime, float springPerTick, float dampingPerTick, float frameForceLimit)
        {
            if (!PhysicsMath.IsFinite(error) || !PhysicsMath.IsFinite(velocity) || !PhysicsMath.IsFinite(springPerTick) ||
                !PhysicsMath.IsFinite(dampingPerTick) || !PhysicsMath.IsFinite(frameForceLimit) ||
                springPerTick < 0f || dampingPerTick < 0f || frameForceLimit <= 0f) return new Vector3();

            float scale = FrameScale(deltaTime);
            if (scale <= 0f) return new Vector3();
            // Damping is kept below 1 so the power term below stays defined.
            float damping = PhysicsMath.Clamp(dampingPerTick, 0f, 0.95f);
            // Sum of (1 - damping)^k over the frame's ticks, e.g. damping 0.5 over 2 ticks gives
            // 0.75 / 0.5 = 1.5 = 1 + 0.5; with no damping it is just the tick count.
            float velocityMultiplier = damping <= 1.0e-6f ? scale : (float)((1.0 - Math.Pow(1.0 - damping, scale)) / damping);
            Vector3 force = (error * springPerTick - velocity * damping) * velocityMultiplier;
            if (!PhysicsMath.IsFinite(force)) return new Vector3();
            return PhysicsMath.ClampMagnitude(force, frameForceLimit);
        }

        public static Vector3 ComputeVelocityForce(Vector3 desiredVelocity, Vector3 velocity, float deltaTime, float dampingPerTick, float frameForceLimit)
        {
            float blend = PhysicsMath.Clamp(dampingPerTick, 0f, .95f);
            // The wanted velocity is passed as the error and the blend as both spring and damping,
            // so the force is blend × (wanted − actual) × the tick multiplier.
            return ComputeSpringForce(desiredVelocity, velocity, deltaTime, blend, blend, frameForceLimit);
        }
    }
}
