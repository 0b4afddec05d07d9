/*
 * Moves a grabbed vehicle toward a moving point. UpdateTarget and UpdateBoatTarget smooth a
 * persistent target toward the desired point, using a frame-rate-scaled exponential step with a
 * per-update cap. The Compute methods turn an error vector and velocity into a capped desired
 * velocity and a damped force toward it. The police path keeps the target on a leash around the
 * grab point and ramps a force cap that persists between calls. Begin and Reset clear this state
 * for a new hold.
 */
using GTA;
using System;

namespace LibertyHand
{
    internal sealed class VehicleHoldController
    {
        /// <summary>
        /// When _hasTarget is false, the next update restarts the target from the grab point.
        /// </summary>
        private Vector3 _target;
        private bool _hasTarget;
        /// <summary>
        /// The police force cap rises while the hold is far off and decays back toward the normal
        /// cap. It is zero until the first police force call.
        /// </summary>
        private float _policeForceCap;

        public float PoliceForceCap { get { return _policeForceCap; } }

        public void Begin(Vector3 grabPoint)
        {
            _target = grabPoint;
            // A non-finite grab point leaves no target, so the next update calls Begin again.
            _hasTarget = PhysicsMath.IsFinite(grabPoint);
            _policeForceCap = 0f;
        }

        public void Reset()
        {
            _hasTarget = false;
            _policeForceCap = 0f;
        }

        public Vector3 UpdateTarget(
            Vector3 desiredPoint,
            Vector3 grabPoint,
            float deltaTime,
            LibertyHandConfig config,
            bool verticalHold,
            bool policeLeash = false)
        {
            // A non-finite desired point leaves the target unchanged and returns the grab point.
            if (!PhysicsMath.IsFinite(desiredPoint)) return grabPoint;

            if (!_hasTarget || !PhysicsMath.IsFinite(_target)) Begin(grabPoint);

            // Without vertical hold, both points are pinned to the grab height so only horizontal
            // motion is smoothed.
            if (!verticalHold)
            {
                desiredPoint.Z = grabPoint.Z;
                _target.Z = grabPoint.Z;
            }

            if (policeLeash)
            {
                Vector3 currentOffset = new Vector3(
                    _target.X - grabPoint.X,
                    _target.Y - grabPoint.Y,
                    0f);
                Vector3 desiredOffset = new Vector3(
                    desiredPoint.X - grabPoint.X,
                    desiredPoint.Y - grabPoint.Y,
                    0f);
                float currentLength = currentOffset.Length();
                float desiredLength = desiredOffset.Length();
                // If the target lags more than 0.5 m one way while the desired point is more than
                // 0.5 m roughly the other way (cosine below −0.25, past about 104°), the
                // horizontal target snaps back to the grab point instead of slowly crossing it.
                if (currentLength > 0.5f && desiredLength > 0.5f &&
                    PhysicsMath.Dot(currentOffset, desiredOffset) <
                        -0.25f * currentLength * desiredLength)
                {
                    _target.X = grabPoint.X;
                    _target.Y = grabPoint.Y;
                }
                // Applies the same snap to height when the target and the desired point lie more
                // than 0.5 m on opposite sides of the grab height.
                if (verticalHold &&
                    Math.Abs(_target.Z - grabPoint.Z) > 0.5f &&
                    Math.Abs(desiredPoint.Z - grabPoint.Z) > 0.5f &&
                    (_target.Z - grabPoint.Z) * (desiredPoint.Z - grabPoint.Z) < 0f)
                    _target.Z = grabPoint.Z;
            }

            // The frame scale is 1 at 60 FPS and is clamped to 0.25 to 2.
            float frameScale = PhysicsMath.Clamp(deltaTime * 60f, 0.25f, 2f);
            // response = 1 − (1 − s)^scale, so one 30 FPS frame equals two 60 FPS frames. For
            // example, s = 0.2 at 30 FPS gives 1 − 0.8² = 0.36.
            float response = 1f - (float)Math.Pow(
                1f - config.VehicleTargetSmoothing,
                frameScale);
            // Each update's move is also capped at the maximum step times the smoothing times the
            // frame scale.
            float limit = config.VehicleTargetMaxStep *
                config.VehicleTargetSmoothing * frameScale;
            _target += PhysicsMath.ClampMagnitude(
                (desiredPoint - _target) * response,
                limit);
            // After smoothing, the police target is kept within PoliceTargetMaxLag horizontally
            // and PoliceVerticalTargetMaxLag vertically of the grab point.
            if (policeLeash)
            {
                Vector3 limitedOffset = PhysicsMath.ClampMagnitude(
                    new Vector3(_target.X - grabPoint.X, _target.Y - grabPoint.Y, 0f),
                    config.PoliceTargetMaxLag);
                _target.X = grabPoint.X + limitedOffset.X;
                _target.Y = grabPoint.Y + limitedOffset.Y;
                _target.Z = verticalHold
                    ? PhysicsMath.Clamp(
                        _target.Z,
                        grabPoint.Z - config.PoliceVerticalTargetMaxLag,
                        grabPoint.Z + config.PoliceVerticalTargetMaxLag)
                    : grabPoint.Z;
            }
            return _target;
        }

        public Vector3 ComputeForce(
            Vector3 error,
            Vector3 velocity,
            float deltaTime,
            LibertyHandConfig config,
            float pullMultiplier,
            float dampingMultiplier,
            float forceLimitMultiplier,
            bool verticalHold)
        {
            if (!verticalHold)
            {
                error.Z = 0f;
                velocity.Z = 0f;
            }
            // An error inside the deadzone becomes zero, so the force then only damps velocity
            // toward zero.
            if (error.Length() <= config.VehicleForceDeadzone) error = default(Vector3);

            // Tuned at 60 FPS. Keep the response rate frame-rate independent.
            float frameScale = PhysicsMath.Clamp(deltaTime * 60f, 0.25f, 2f);
            float scaledPull = PhysicsMath.Clamp(
                pullMultiplier * config.VehiclePullScale,
                0.05f,
                config.VehicleMaximumFollowScale);
            // Normalizes the gain to a spring strength of 0.12. For example, SpringStrength 0.24
            // doubles the desired speed for the same error.
            float springReference = config.SpringStrength / 0.12f;
            Vector3 desiredVelocity = PhysicsMath.ClampMagnitude(
                error * (config.VehicleVelocityGain * scaledPull * springReference),
                config.VehicleMaxVelocity);

            // Damping never falls below SpringStrength.
            float responseDamping = Math.Max(
                config.SpringStrength,
                config.Damping * config.VehicleDampingScale * dampingMultiplier);
            // The velocity gap is scaled by frame time, then capped by the scaled maximum force.
            Vector3 requestedForce = (desiredVelocity - velocity) * responseDamping * frameScale;
            float forceLimit = config.MaximumForce *
                config.VehicleMaxForceScale * forceLimitMultiplier;
            return PhysicsMath.ClampMagnitude(requestedForce, forceLimit);
        }

        public Vector3 UpdateBoatTarget(
            Vector3 desiredPoint,
            Vector3 grabPoint,
            float deltaTime,
            LibertyHandConfig config)
        {
            // A non-finite grab point gives a zero vector, and a non-finite desired point gives
            // the grab point without updating the target.
            if (!PhysicsMath.IsFinite(grabPoint)) return default(Vector3);
            if (!PhysicsMath.IsFinite(desiredPoint)) return grabPoint;
            if (!_hasTarget || !PhysicsMath.IsFinite(_target)) Begin(grabPoint);
            // A frame scale of zero or less leaves the target untouched.
            float frameScale = PullForceController.FrameScale(deltaTime);
            if (frameScale <= 0f) return grabPoint;
            float response = 1f - (float)Math.Pow(
                1f - config.VehicleTargetSmoothing,
                frameScale);
            // Boat targets follow all three axes and are never leashed.
            _target += PhysicsMath.ClampMagnitude(
                (desiredPoint - _target) * response,
                config.VehicleTargetMaxStep *
                    config.VehicleTargetSmoothing * frameScale);
            return _target;
        }

        public Vector3 ComputeBoatForce(
            Vector3 error,
            Vector3 velocity,
            float deltaTime,
            LibertyHandConfig config,
            float pullMultiplier,
            float dampingMultiplier)
        {
            // Any non-finite input yields zero force.
            if (!PhysicsMath.IsFinite(error) || !PhysicsMath.IsFinite(velocity) ||
                !PhysicsMath.IsFinite(pullMultiplier) ||
                !PhysicsMath.IsFinite(dampingMultiplier))
                return default(Vector3);
            if (error.Length() <= config.VehicleForceDeadzone) error = default(Vector3);
            // Boat pull is clamped by MaximumPower and skips VehiclePullScale and
            // VehicleDampingScale.
            float scaledPull = PhysicsMath.Clamp(
                pullMultiplier, 0.05f, config.MaximumPower);
            Vector3 desiredVelocity = PhysicsMath.ClampMagnitude(
                error * (config.VehicleVelocityGain * scaledPull *
                    config.SpringStrength / 0.12f),
                config.VehicleMaxVelocity);
            float damping = Math.Max(
                config.SpringStrength,
                config.Damping * dampingMultiplier);
            return PullForceController.ComputeVelocityForce(
                desiredVelocity, velocity, deltaTime, damping,
                config.MaximumForce * PullForceController.FrameScale(deltaTime));
        }

        public Vector3 ComputePoliceForce(
            Vector3 error,
            Vector3 velocity,
            float deltaTime,
            LibertyHandConfig config,
            float pullMultiplier,
            float dampingMultiplier,
            bool verticalHold)
        {
            if (!PhysicsMath.IsFinite(error) || !PhysicsMath.IsFinite(velocity) ||
                !PhysicsMath.IsFinite(pullMultiplier) ||
                !PhysicsMath.IsFinite(dampingMultiplier) ||
                PullForceController.FrameScale(deltaTime) <= 0f)
                return default(Vector3);
            if (!verticalHold)
            {
                error.Z = 0f;
                velocity.Z = 0f;
            }
            // Inside the deadzone, residual velocity under 0.2 is zeroed as well, so no damping
            // force acts on slow drift.
            if (error.Length() <= config.VehicleForceDeadzone)
            {
                error = default(Vector3);
                if (velocity.Length() <= 0.2f) velocity = default(Vector3);
            }

            float frameScale = PhysicsMath.Clamp(deltaTime * 60f, 0.25f, 2f);
            float scaledPull = PhysicsMath.Clamp(
                pullMultiplier * config.VehiclePullScale,
                0.05f,
                config.VehicleMaximumFollowScale);
            // The desired speed here is capped by PoliceHoldMaxSpeed instead of
            // VehicleMaxVelocity.
            Vector3 desiredVelocity = PhysicsMath.ClampMagnitude(
                error * (config.VehicleVelocityGain * scaledPull *
                    config.SpringStrength / 0.12f),
                config.PoliceHoldMaxSpeed);
            float damping = Math.Max(
                config.SpringStrength,
                config.Damping * config.VehicleDampingScale * dampingMultiplier);
            float requestedCap = config.PoliceAssistMaxForce;
            // normalCap is the assist cap limited by the ordinary vehicle cap, and the running cap
            // is raised to it if it is below.
            float normalCap = Math.Min(
                requestedCap,
                config.MaximumForce * config.VehicleMaxForceScale);
            if (_policeForceCap < normalCap) _policeForceCap = normalCap;
            float frameDuration = PhysicsMath.Clamp(deltaTime, 0f, 0.05f);
            // The mode is aggressive when the error exceeds the deadzone by 0.2 and the velocity
            // misses the desired value by more than 0.4. In that case the cap climbs by 8 per
            // second up to PoliceAssistMaxForce, and otherwise it decays by 8 per second to
            // normalCap. At 60 FPS that is about 0.133 per frame.
            bool aggressive = error.Length() > config.VehicleForceDeadzone + 0.2f &&
                (desiredVelocity - velocity).Length() > 0.4f;
            _policeForceCap = aggressive
                ? Math.Min(requestedCap, _policeForceCap + 8f * frameDuration)
                : Math.Max(normalCap, _policeForceCap - 8f * frameDuration);
            return PullForceController.ComputeVelocityForce(
                desiredVelocity, velocity, deltaTime, damping,
                _policeForceCap * frameScale);
        }

        public static Vector3 ComputePolicePlanarImpulse(
            Vector3 direction,
            Vector3 fallbackDirection,
            float strength,
            float maximum)
        {
            // A non-finite direction, strength or maximum, or a strength or maximum that is not
            // positive, gives zero.
            if (!PhysicsMath.IsFinite(direction) || !PhysicsMath.IsFinite(strength) ||
                !PhysicsMath.IsFinite(maximum) || strength <= 0f || maximum <= 0f)
                return default(Vector3);
            Vector3 planar = new Vector3(direction.X, direction.Y, 0f);
            // A direction whose horizontal length is under 0.2 is replaced by the fallback's
            // horizontal part.
            if (planar.Length() < 0.2f)
            {
                if (!PhysicsMath.IsFinite(fallbackDirection)) return default(Vector3);
                planar = new Vector3(fallbackDirection.X, fallbackDirection.Y, 0f);
            }
            // The magnitude is strength capped at maximum, applied along the normalized horizontal
            // direction.
            return PhysicsMath.NormalizeSafe(planar, default(Vector3)) * Math.Min(strength, maximum);
        }
    }
}
