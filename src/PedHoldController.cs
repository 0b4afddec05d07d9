/*
 * Keeps a grabbed ped moving smoothly toward a requested hold point. UpdateTarget eases an
 * internal target toward the request at a rate that does not depend on frame rate, limits how far
 * it moves per frame and how far it can lag from the ped's current point; ComputeForce then turns
 * the remaining error into a velocity-matching force. Begin seeds the target, and Reset makes the
 * next update seed it from the ped's point.
 */
using System;
using GTA;

namespace LibertyHand
{
    internal sealed class PedHoldController
    {
        private Vector3 _target;
        private bool _hasTarget;

        public void Begin(Vector3 point)
        {
            _target = point;
            _hasTarget = PhysicsMath.IsFinite(point);
        }

        public void Reset()
        {
            _hasTarget = false;
        }

        public Vector3 UpdateTarget(Vector3 requested, Vector3 point, float frameTime, LibertyHandConfig config)
        {
            if (!PhysicsMath.IsFinite(point)) return new Vector3();
            // A non-finite request or frame time returns the current point unchanged; a non-finite
            // point returns zero.
            if (!PhysicsMath.IsFinite(requested) || !PhysicsMath.IsFinite(frameTime)) return point;
            if (!_hasTarget || !PhysicsMath.IsFinite(_target)) Begin(point);
            // Scale counts 60 Hz ticks in this frame, capped at 3, e.g. 1/30 s gives 2.
            float scale = PhysicsMath.Clamp(frameTime, 0f, 0.05f) * 60f;
            // Applying the per-tick smoothing once per tick, e.g. smoothing 0.2 over 2 ticks gives
            // 1 - 0.8² = 0.36, keeps the result the same at any frame rate.
            float blend = 1f - (float)Math.Pow(1f - config.PedTargetSmoothing, scale);
            Vector3 step = (requested - _target) * blend;
            _target += PhysicsMath.ClampMagnitude(step, config.PedTargetMaxStep * config.PedTargetSmoothing * scale);
            // After stepping, the target is pulled back to within PedTargetMaxLag of the ped's
            // point so it cannot run far ahead.
            _target = point + PhysicsMath.ClampMagnitude(_target - point, config.PedTargetMaxLag);
            return _target;
        }

        public Vector3 ComputeForce(Vector3 error, Vector3 worldVelocity, float frameTime, LibertyHandConfig config, float pullMultiplier)
        {
            if (!PhysicsMath.IsFinite(error) || !PhysicsMath.IsFinite(worldVelocity) || !PhysicsMath.IsFinite(frameTime) || !PhysicsMath.IsFinite(pullMultiplier)) return new Vector3();
            float scale = PhysicsMath.Clamp(frameTime, 0f, 0.05f) * 60f;
            float multiplier = PhysicsMath.Clamp(pullMultiplier, 0.05f, config.PedMaximumFollowScale);
            // Errors under 8 cm are zeroed so the ped stops shaking in place instead of being
            // pushed for tiny offsets.
            if (error.Length() < 0.08f) error = new Vector3();
            // The wanted velocity is proportional to the error and capped at PedMaxVelocity; the
            // force blends the current velocity toward it with the same tick-based blending as
            // above and is capped at PedMaximumForce per tick.
            Vector3 velocity = PhysicsMath.ClampMagnitude(error * (config.PedVelocityGain * multiplier), config.PedMaxVelocity);
            float blend = 1f - (float)Math.Pow(1f - config.PedVelocityBlend, scale);
            Vector3 force = (velocity - worldVelocity) * blend;
            return PhysicsMath.ClampMagnitude(force, config.PedMaximumForce * scale);
        }
    }
}
