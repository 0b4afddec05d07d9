/*
 * Runs the per-frame hold on a grabbed ped, vehicle or object. UpdateHeld turns the mouse ray into
 * a desired point, lets the per-kind hold controller smooth it, and applies a force or impulse. It
 * releases the target when the error is non-finite or beyond BreakDistance. Desired points come
 * from TryBuildDesiredHoldPoint, which can keep the cursor offset recorded by
 * InitializeHoldScreenOffset and project it through the camera at a chosen forward depth. Vehicle
 * velocity comes from GetTargetWorldVelocity, which caches one sample per handle per tick in
 * _vehicleMotion and chooses between a native speed vector and position change. Police push pulses
 * and diagnostic probes run on Game.GameTime deadlines, and ClearVehicleMotionSamples drops the
 * cache and any pending probe or pulse.
 */
using System;
using System.Drawing;
using System.Globalization;
using System.Reflection;
using System.Windows.Forms;
using GTA;
using GTA.Native;

namespace LibertyHand
{
    public sealed partial class LibertyHandScript : Script
    {
        /// <summary>
        /// Each call either releases the hold or applies at most one force for the held kind. The
        /// validity check comes first so that every later read of _held refers to an existing,
        /// allowed entity.
        /// </summary>
        private void UpdateHeld(Vector3 rayOrigin, Vector3 rayDirection)
        {
            // Object-hold state is reset together with the release, so a later grab does not
            // inherit this target's controller state.
            if (_held == null || !_held.Exists || !IsTargetAllowed(_held)) { ResetObjectHold(); ReleaseHeld("invalid or protected entity"); return; }
            // While a door hold is suspended, the frame is skipped with no controller updates and
            // no force.
            if (IsDoorHoldSuspended()) return;
            // Euphoria is refreshed only for live, ragdolled peds and throttled by
            // _nextPedEuphoriaRefresh. For example, with GameTime 10000 and a 250 ms refresh, the
            // next refresh is at 10250.
            if (_held.Kind == TargetKind.Ped && _held.Ped.isAlive && _held.Ped.isRagdoll && _config.PedEuphoriaEnabled && Game.GameTime >= _nextPedEuphoriaRefresh)
            {
                RefreshPedEuphoria(_held.Ped);
                _heldPedEuphoriaActive = true;
                _nextPedEuphoriaRefresh = Game.GameTime + _config.PedEuphoriaRefreshMs;
            }
            if (_held.Kind == TargetKind.Vehicle) SuspendHeldVehicleEngine();

            // Both defaults of 1 mean full pull and full grab offset for vehicles, and for any
            // target when close-range stabilization is off.
            Vector3 position = _held.Position;
            Vector3 grabPoint = GetHoldControlPoint(_held); float closeScale = 1f; float closeTorqueScale = 1f;
            // The MinimumDistance + 0.01 guard keeps the divisor below from being zero or
            // negative.
            if (_held.Kind != TargetKind.Vehicle && _config.CloseRangeStabilization && _config.CloseRangeDistance > _config.MinimumDistance + 0.01f)
            {
                // This is smoothstep (3t² − 2t³) of where the hold distance lies between
                // MinimumDistance and CloseRangeDistance. For example, with a minimum of 1, a
                // close range of 3 and a hold distance of 2, t is 0.5 and the scale is 0.5.
                float closeFactor = PhysicsMath.Clamp((_holdDistance - _config.MinimumDistance) / (_config.CloseRangeDistance - _config.MinimumDistance), 0f, 1f); closeTorqueScale = closeFactor * closeFactor * (3f - 2f * closeFactor);
                // Interpolates from CloseRangePullScale at the minimum distance up to 1 at the
                // close range. With a pull scale of 0.4 and a smoothstep of 0.5, the result is
                // 0.7.
                closeScale = _config.CloseRangePullScale + (1f - _config.CloseRangePullScale) * closeTorqueScale;
            }
            // Objects are steered from the clicked grab point. Peds and vehicles blend from their
            // centre toward the grab point as the distance grows, so up close their centre is
            // pulled instead.
            Vector3 holdReference = _held.Kind == TargetKind.Object ? grabPoint : position + (grabPoint - position) * closeTorqueScale;
            // Objects get close-range easing only through torque (closeTorqueScale below), not
            // through pull strength.
            if (_held.Kind == TargetKind.Object) closeScale = 1f;
            Vector3 desired;
            // If the depth-aware point fails, the point falls back to the plain ray point at the
            // hold distance.
            if (!TryBuildDesiredHoldPoint(rayOrigin, rayDirection, holdReference, out desired)) desired = rayOrigin + rayDirection * _holdDistance;
            // Peds are checked against BreakDistance before _pedHold smooths the target, so a
            // large raw jump releases them immediately.
            if (_held.Kind == TargetKind.Ped && (!PhysicsMath.IsFinite(desired) || (desired - holdReference).Length() > _config.BreakDistance)) { ReleaseHeld("break distance"); return; }

            // Boats always hold vertically. Other vehicles switch to vertical hold once the cursor
            // has moved vertically from its Y at grab time by the threshold. Police cars with
            // assist use their own lift threshold.
            bool verticalHold = _held.Kind == TargetKind.Vehicle && (_heldVehicleIsBoat || Math.Abs(_interactionCursorPosition.Y - _heldVehicleGrabMouseY) >= (_heldVehicleIsPoliceCar && _config.PoliceAssistEnabled ? _config.PoliceLiftScreenThreshold : _config.VehicleVerticalActivationScreenY));
            if (_held.Kind == TargetKind.Vehicle)
                desired = _heldVehicleIsBoat ? _vehicleHold.UpdateBoatTarget(desired, holdReference, Game.LastFrameTime, _config) : _vehicleHold.UpdateTarget(desired, holdReference, Game.LastFrameTime, _config, verticalHold, _heldVehicleIsPoliceCar && _config.PoliceAssistEnabled);
            else if (_held.Kind == TargetKind.Ped)
                desired = _pedHold.UpdateTarget(desired, holdReference, Game.LastFrameTime, _config);
            // The error is measured from the same reference point that torque uses below, so force
            // and lever arm agree.
            Vector3 error = desired - holdReference;
            // Applies to every kind after smoothing; a NaN or infinite error also releases.
            if (!PhysicsMath.IsFinite(error) || error.Length() > _config.BreakDistance) { ReleaseHeld("break distance"); return; }

            // Ordinary vehicles use velocity tracking instead of the force controllers. Boats and
            // assisted police cars keep their dedicated force paths.
            if (_held.Kind == TargetKind.Vehicle && _config.VehicleVelocityController && !_heldVehicleIsBoat && (!_heldVehicleIsPoliceCar || !_config.PoliceAssistEnabled))
            { ApplyVehicleVelocityControl(error, verticalHold); return; }

            if (_held.Kind == TargetKind.Ped)
            {
                // Peds take PullPower and closeScale into the scale here; objects take PullPower
                // through the spring strength instead.
                float pedForceScale = GetForceMultiplier(_held) * _config.PullPower * closeScale * PullStyleMultiplier();
                Vector3 pedForce = _pedHold.ComputeForce(error, _held.Ped.Velocity, Game.LastFrameTime, _config, pedForceScale);
                // Pedestrians are moved with a world-space impulse rather than a force at the clicked bone.
                ApplyPedWorldImpulse(_held.Ped, pedForce, Vector3.Zero);
                return;
            }
            if (_held.Kind == TargetKind.Vehicle)
            {
                // Only driven, non-boat vehicles are scaled down by DrivenVehiclePullScale.
                float vehiclePullScale = GetForceMultiplier(_held) * _config.PullPower * PullStyleMultiplier() * (_heldVehicleHasDriver && !_heldVehicleIsBoat ? _config.DrivenVehiclePullScale : 1f);
                Vector3 currentVelocity = GetTargetWorldVelocity(_held);
                // Chooses the boat, assisted-police or generic controller. Only the generic
                // controller receives the driven-vehicle force cap.
                Vector3 vehicleForce = _heldVehicleIsBoat
                    ? _vehicleHold.ComputeBoatForce(error, currentVelocity, Game.LastFrameTime, _config, vehiclePullScale, DampingStyleMultiplier())
                    : _heldVehicleIsPoliceCar && _config.PoliceAssistEnabled
                        ? _vehicleHold.ComputePoliceForce(error, currentVelocity, Game.LastFrameTime, _config, vehiclePullScale, DampingStyleMultiplier(), verticalHold)
                        : _vehicleHold.ComputeForce(error, currentVelocity, Game.LastFrameTime, _config, vehiclePullScale, DampingStyleMultiplier(), _heldVehicleHasDriver ? _config.DrivenVehicleMaxForceScale : 1f, verticalHold);
                // Torque stays zero unless clicked-point torque is on and the vehicle scale is
                // positive.
                Vector3 vehicleTorque = Vector3.Zero;
                // Police cars get no rotational torque.
                if (!_heldVehicleIsPoliceCar && _config.ApplyTorqueAtClickedPoint && _config.VehicleTorqueScale > 0f)
                {
                    Vector3 localGrab = holdReference - position;
                    float vehicleTorqueScale = _config.VehicleTorqueScale * TorqueStyleMultiplier();
                    // Torque is the lever arm crossed with the force, r × F. It is scaled by
                    // strength and capped in magnitude by MaximumTorque times the same scale.
                    vehicleTorque = PhysicsMath.ClampMagnitude(PhysicsMath.Cross(localGrab, vehicleForce) * _config.TorqueStrength * vehicleTorqueScale, _config.MaximumTorque * vehicleTorqueScale);
                }
                if (!PhysicsMath.IsFinite(vehicleForce) || !PhysicsMath.IsFinite(vehicleTorque)) { ReleaseHeld("non-finite vehicle force guard"); return; }
                // Logging runs before the force is applied, so each sample records the force that
                // is about to act.
                LogVehicleMotionSample(_held, error, vehicleForce);
                ApplyTargetForce(_held, vehicleForce, vehicleTorque);
                // Vehicles pass a zero force limit to UpdateKineticHold, whereas objects pass
                // their pull limit.
                UpdateKineticHold(error, vehicleForce, currentVelocity, 0f);
                return;
            }
            // A changed target resets the object controller, so accumulated state from the
            // previous object does not act on the new one.
            if (_objectHoldTarget != _held)
            {
                _objectHold.Reset();
                _objectHoldTarget = _held;
                BeginObjectMotionDiagnostics(_held);
            }
            Vector3 velocity = _held.Velocity;
            float frameScale = PullForceController.FrameScale(Game.LastFrameTime);
            float objectForceScale = GetForceMultiplier(_held) * closeScale * PullStyleMultiplier();
            // The limit already includes the frame scale; it is divided back out below because the
            // controller receives a per-frame limit.
            float objectForceLimit = GetObjectPullForceLimit(closeScale);
            // For objects reported static, the final controller argument is false.
            bool staticObject = IsObjectStaticForHolding(_held.Object);
            Vector3 force = _objectHold.ComputeForce(
                error,
                velocity,
                Game.LastFrameTime,
                _config.SpringStrength * objectForceScale * _config.PullPower,
                _config.Damping * DampingStyleMultiplier() * objectForceScale,
                objectForceLimit / Math.Max(0.0001f, frameScale),
                _config.ObjectIntegralStrength,
                !staticObject);
            Vector3 applicationOffset = Vector3.Zero;
            if (_config.ApplyTorqueAtClickedPoint)
            {
                Vector3 localGrab = holdReference - position;
                // Interpolates torque from CloseRangeTorqueScale up to 1 with the same smoothstep.
                // For example, 0.2 with a smoothstep of 0.5 gives 0.6.
                float objectTorqueScale = _config.CloseRangeTorqueScale + (1f - _config.CloseRangeTorqueScale) * closeTorqueScale;
                objectTorqueScale *= TorqueStyleMultiplier();
                // Torque is expressed as an offset at which the impulse is applied, rather than as
                // a separate torque. The maximum is multiplied by the frame scale to match the
                // impulse.
                applicationOffset = ObjectGripGeometry.ApplicationOffset(localGrab, force, true, _config.TorqueStrength * objectTorqueScale, _config.MaximumTorque * objectTorqueScale * frameScale);
            }
            if (!PhysicsMath.IsFinite(force) || !PhysicsMath.IsFinite(applicationOffset)) { ReleaseHeld("non-finite force guard"); return; }
            // The force is applied as a world impulse at the offset, so an off-centre grip both
            // moves and turns the object.
            ApplyObjectWorldImpulse(_held.Object, force, applicationOffset);
            LogObjectMotionSample(_held, error, velocity, force, staticObject);
            if (_held.Kind == TargetKind.Object) UpdateKineticHold(error, force, velocity, objectForceLimit);
        }

        /// <summary>
        /// Limit = MaximumForce × max(0.05, sensitivity) × frame scale. The 0.05 floor keeps some
        /// pull at very low sensitivity: MaximumForce 100 with sensitivity 0.02 gives 5 × frame
        /// scale.
        /// </summary>
        private float GetObjectPullForceLimit(float closePullScale)
        {
            float sensitivityScale = GetForceMultiplier(_held) * closePullScale * PullStyleMultiplier();
            return _config.MaximumForce * Math.Max(0.05f, sensitivityScale) * PullForceController.FrameScale(Game.LastFrameTime);
        }

        /// <summary>
        /// Converts position error into a target velocity and pushes the current velocity toward it
        /// by a blended fraction. Any exception is logged and swallowed, so the hold continues next
        /// frame.
        /// </summary>
        private void ApplyVehicleVelocityControl(Vector3 error, bool verticalHold)
        {
            try
            {
                Vector3 currentVelocity = GetTargetWorldVelocity(_held);
                // Without vertical hold, only horizontal motion is controlled, so gravity and
                // suspension keep the car on the ground.
                if (!verticalHold)
                    currentVelocity.Z = 0f;
                // Normalised to 60 fps and clamped to 0.25–2. A 33 ms frame gives about 1.98.
                float frameScale = PhysicsMath.Clamp(Game.LastFrameTime * 60f, 0.25f, 2f);
                // The follow scale is clamped to between 0.1 and VehicleMaximumFollowScale, so
                // stacked multipliers cannot make the car chase arbitrarily fast.
                float positionScale = PhysicsMath.Clamp(_config.PullPower * _config.VehiclePullScale * GetForceMultiplier(_held) * PullStyleMultiplier() * (_heldVehicleHasDriver ? _config.DrivenVehiclePullScale : 1f), 0.1f, _config.VehicleMaximumFollowScale);

                Vector3 desiredVelocity;
                // Inside the still zone the target is not chased; existing velocity is damped
                // instead. A StillDamping of 0.2 keeps 80% of the current velocity.
                if (error.Length() <= _config.VehicleStillError)
                {
                    desiredVelocity = currentVelocity * (1f - _config.VehicleStillDamping);
                }
                else
                {
                    // This is a proportional target velocity, capped at VehicleMaxVelocity.
                    desiredVelocity = error * (_config.VehicleVelocityGain * positionScale);
                    desiredVelocity = PhysicsMath.ClampMagnitude(desiredVelocity, _config.VehicleMaxVelocity);
                }
                if (!verticalHold)
                    desiredVelocity.Z = 0f;

                // The per-frame blend is clamped to 0.01–1. A blend of 0.3 at a frame scale of
                // 1.98 gives 0.594 of the velocity gap.
                float blend = PhysicsMath.Clamp(_config.VehicleVelocityBlend * frameScale, 0.01f, 1f);
                Vector3 force = (desiredVelocity - currentVelocity) * blend;
                // The force cap is MaximumForce × VehicleMaxForceScale, reduced further for driven
                // vehicles.
                force = PhysicsMath.ClampMagnitude(force, _config.MaximumForce * _config.VehicleMaxForceScale * (_heldVehicleHasDriver ? _config.DrivenVehicleMaxForceScale : 1f));
                if (!PhysicsMath.IsFinite(force)) { ReleaseHeld("non-finite vehicle velocity guard"); return; }
                LogVehicleMotionSample(_held, error, force);
                ApplyTargetForce(_held, force, Vector3.Zero);
                UpdateKineticHold(error, force, currentVelocity, 0f);
            }
            catch (Exception ex) { SafeLog("Vehicle velocity control failed: " + ex.GetType().Name + "."); }
        }

        /// <summary>
        /// Starts from the plain ray point, so every early return still leaves a usable point.
        /// Without screen-space holding, non-vehicles use that point directly. Vehicles are placed
        /// so that their camera-forward depth equals the hold distance.
        /// </summary>
        private bool TryBuildDesiredHoldPoint(Vector3 rayOrigin, Vector3 rayDirection, Vector3 grabPoint, out Vector3 desiredPoint)
        {
            desiredPoint = rayOrigin + rayDirection * _holdDistance;
            if (!_config.UseScreenSpaceHolding)
            {
                return _held == null || _held.Kind != TargetKind.Vehicle ? PhysicsMath.IsFinite(desiredPoint) : TryBuildHoldPointAtDepth(rayOrigin, rayDirection, PhysicsMath.NormalizeSafe(_mouseRayForward, rayDirection), _holdDistance, out desiredPoint);
            }

            // Falls back to the world axes when the stored camera basis cannot be normalised.
            Vector3 forward = PhysicsMath.NormalizeSafe(_mouseRayForward, rayDirection);
            Vector3 right = PhysicsMath.NormalizeSafe(_mouseRayRight, new Vector3(1f, 0f, 0f));
            Vector3 up = PhysicsMath.NormalizeSafe(_mouseRayUp, new Vector3(0f, 0f, 1f));
            float depth = _holdDistance;
            // A strength below 1 blends the current forward depth of the grab point toward the
            // hold distance. For example, a current depth of 6, a hold distance of 10 and a
            // strength of 0.25 give 7. Depths of 0.25 or less are ignored.
            if (_config.ScreenSpaceDepthStrength < 0.999f)
            {
                // Depth follows the camera forward axis continuously.
                float currentDepth = PhysicsMath.Dot(grabPoint - rayOrigin, forward);
                if (PhysicsMath.IsFinite(currentDepth) && currentDepth > 0.25f)
                    depth = currentDepth + (_holdDistance - currentDepth) * _config.ScreenSpaceDepthStrength;
            }
            // This is the cursor plus the offset recorded at grab time, so the entity keeps its
            // on-screen position relative to the cursor.
            PointF screen = GetHoldTargetScreen();
            Vector3 worldDirection;
            if (!TryBuildScreenDirection(rayOrigin, screen, forward, right, up, out worldDirection))
                worldDirection = rayDirection;
            return TryBuildHoldPointAtDepth(rayOrigin, worldDirection, forward, depth, out desiredPoint);
        }

        /// <summary>
        /// Returns the centre instead of the clicked point when centre grip is configured for that
        /// kind. Returns Vector3.Zero for a missing target.
        /// </summary>
        private Vector3 GetHoldControlPoint(TargetRef target)
        {
            if (target == null || !target.Exists)
                return Vector3.Zero;

            if (target.Kind == TargetKind.Vehicle && _config.VehicleCenterGrip)
                return target.Position;

            if (target.Kind == TargetKind.Ped && _config.PedCenterGrip)
                return target.Position;

            return target.GetGrabPointWorld();
        }

        /// <summary>
        /// Stores the screen offset between the control point and the cursor. If projection fails,
        /// the offset stays invalid and GetHoldTargetScreen uses the raw cursor.
        /// </summary>
        private void InitializeHoldScreenOffset(Vector3 controlPoint)
        {
            _holdScreenOffset = new PointF(0f, 0f);
            _holdScreenOffsetValid = false;

            PointF controlScreen;
            if (!TryProjectWorldToScreenSafe(controlPoint, out controlScreen))
                return;

            PointF cursor = _interactionCursorPosition;
            _holdScreenOffset = new PointF(controlScreen.X - cursor.X, controlScreen.Y - cursor.Y);
            _holdScreenOffsetValid = true;
        }

        /// <summary>
        /// The result is clamped to −0.5–1.5 in normalised screen units, allowing half a screen
        /// past each edge.
        /// </summary>
        private PointF GetHoldTargetScreen()
        {
            PointF cursor = _interactionCursorPosition;
            if (!_holdScreenOffsetValid)
                return cursor;

            return new PointF(
                PhysicsMath.Clamp(cursor.X + _holdScreenOffset.X, -0.5f, 1.5f),
                PhysicsMath.Clamp(cursor.Y + _holdScreenOffset.Y, -0.5f, 1.5f));
        }

        /// <summary>
        /// Uses the calibrated projection when enabled and available. Otherwise it uses a pinhole
        /// model from the current camera. Both paths return false on any exception, and the caller
        /// then keeps the ray direction.
        /// </summary>
        private bool TryBuildScreenDirection(Vector3 origin, PointF screen, Vector3 forward, Vector3 right, Vector3 up, out Vector3 direction)
        {
            direction = forward;
            try
            {
                if (_config.UseNativeProjectionCalibration && TryGetProjectionCalibration(origin, forward, right, up))
                {
                    // Offsets from the calibrated screen centre are divided by per-axis scales to
                    // give tangent-space offsets.
                    float calibratedX = (screen.X - _projectionCenter.X) / _projectionRightScale;
                    float calibratedY = (screen.Y - _projectionCenter.Y) / _projectionUpScale;
                    direction = PhysicsMath.NormalizeSafe(forward + right * (calibratedX * _config.RayHorizontalScale) + up * (calibratedY * _config.RayVerticalScale), forward);
                    return PhysicsMath.IsFinite(direction);
                }

                Camera camera = Game.CurrentCamera;
                if (camera == null || !camera.Exists())
                    return false;

                // Maps 0–1 screen coordinates to −1–1. Y is flipped because screen Y grows
                // downward.
                float normalizedX = screen.X * 2f - 1f;
                float normalizedY = 1f - screen.Y * 2f;
                Size resolution = Game.Resolution;
                // The aspect ratio falls back to 16/9 when the reported height is zero.
                float screenAspect = resolution.Height > 0 ? resolution.Width / (float)resolution.Height : (16f / 9f);
                // FOV is clamped to 10–140 degrees so the tangent stays finite. A FOV of 60 gives
                // tan 30° ≈ 0.577.
                float fov = PhysicsMath.Clamp(camera.FOV, 10f, 140f);
                float tanHalfFov = (float)Math.Tan(fov * Math.PI / 360.0);

                // FOV is treated as vertical: the horizontal offset also multiplies by aspect. At
                // x = 1 on 16:9, that is about 1.03 units right per unit forward.
                direction = PhysicsMath.NormalizeSafe(forward + right * (normalizedX * tanHalfFov * screenAspect * _config.RayHorizontalScale) + up * (normalizedY * tanHalfFov * _config.RayVerticalScale), forward);
                return PhysicsMath.IsFinite(direction);
            }
            catch { return false; }
        }

        /// <summary>
        /// Finds the point on the ray whose projection onto forward equals forwardDepth, using t =
        /// depth / dot(ray, forward). A ray 30° off forward at depth 10 gives t ≈ 11.55.
        /// </summary>
        private bool TryBuildHoldPointAtDepth(Vector3 rayOrigin, Vector3 rayDirection, Vector3 forward, float forwardDepth, out Vector3 desiredPoint)
        {
            desiredPoint = rayOrigin + rayDirection * forwardDepth;
            float denominator = PhysicsMath.Dot(rayDirection, forward);
            // A ray that is nearly perpendicular to forward would give a huge t, so the straight
            // ray point is kept instead.
            if (Math.Abs(denominator) < 0.02f)
                return PhysicsMath.IsFinite(desiredPoint);

            // Preserve the current hold's configured forward depth while following the actual ray.
            // Unlike clamping screen coordinates, this has a continuous derivative near FOV edges.
            float alongRay = forwardDepth / denominator;
            // Rejects t below 0.05, which covers points behind or at the camera, and t beyond four
            // times MaximumDistance.
            if (!PhysicsMath.IsFinite(alongRay) || alongRay < 0.05f || alongRay > _config.MaximumDistance * 4f)
                return PhysicsMath.IsFinite(desiredPoint);

            desiredPoint = rayOrigin + rayDirection * alongRay;
            return PhysicsMath.IsFinite(desiredPoint);
        }

        /// <summary>
        /// Non-vehicles report their own velocity. Vehicles use a per-handle sample that is rebuilt
        /// when the model hash differs, so a reused handle does not inherit old motion. The whole
        /// cache is cleared once it grows past 128 entries.
        /// </summary>
        private Vector3 GetTargetWorldVelocity(TargetRef target)
        {
            if (target == null || !target.Exists) return Vector3.Zero;
            if (target.Kind != TargetKind.Vehicle) return target.Velocity;

            int handle = target.Handle;
            int modelHash = target.Vehicle.Model.Hash;
            VehicleMotionSample sample;
            if (!_vehicleMotion.TryGetValue(handle, out sample) || sample.ModelHash != modelHash)
            {
                if (_vehicleMotion.Count > 128) _vehicleMotion.Clear();
                sample = new VehicleMotionSample();
                sample.ModelHash = modelHash;
                _vehicleMotion[handle] = sample;
            }
            // Source priority must stay stable within a frame.
            if (sample.Tick == _tickCounter && sample.HasPosition)
                return sample.Velocity;

            Vector3 current = target.Position;
            if (!PhysicsMath.IsFinite(current)) return Vector3.Zero;

            bool shouldPreferMeasured = IsPoliceRoadVehicleModel(modelHash);
            int gameTime = Game.GameTime;
            Vector3 measured = Vector3.Zero;
            bool measuredValid = false;
            bool positionUpdated = false;
            if (sample.HasPosition)
            {
                // positionUpdated means the stored baseline is under 5 ms old, so it is kept
                // rather than overwritten below.
                int elapsed = gameTime - sample.GameTime;
                positionUpdated = elapsed >= 0 && elapsed < 5;
                Vector3 displacement = current - sample.Position;
                // Measured velocity is used only for baselines 5–250 ms old with at most 12 m of
                // movement. For example, 0.5 m over 50 ms gives 10 m/s; anything above 120 m/s is
                // rejected.
                if (elapsed >= 5 && elapsed <= 250 && PhysicsMath.IsFinite(displacement) && displacement.Length() <= 12f)
                {
                    measured = displacement * (1000f / elapsed);
                    measuredValid = PhysicsMath.IsFinite(measured) && measured.Length() <= 120f;
                }
            }

            Vector3 native = Vector3.Zero;
            bool nativeValid = false;
            // After the native call fails once, the flag skips it on later calls.
            if (!_vehicleSpeedVectorUnavailable)
            {
                try
                {
                    using (GTA.Native.Pointer pointer = new GTA.Native.Pointer(typeof(Vector3)))
                    {
                        // The native call writes the vehicle's speed vector into a pointer, which
                        // is then read back as a Vector3.
                        Function.Call("GET_CAR_SPEED_VECTOR", new Parameter[] { handle, pointer, false });
                        native = (Vector3)pointer;
                    }
                    nativeValid = PhysicsMath.IsFinite(native) && native.Length() <= 120f;
                }
                catch (Exception ex)
                {
                    _vehicleSpeedVectorUnavailable = true;
                    SafeLog("Real vehicle speed native unavailable: " + ex.GetType().Name + ". Using position change instead.");
                }
            }

            // Counts consecutive samples where native reports near-zero while the position is
            // clearly moving. The count saturates at 3 and resets to 0 on a non-stale measured
            // sample.
            bool staleNativeZero = nativeValid && measuredValid && native.Length() < 0.1f && measured.Length() > 0.2f;
            if (measuredValid)
            {
                sample.NativeZeroSamples = staleNativeZero ? Math.Min(3, sample.NativeZeroSamples + 1) : 0;
            }

            // Native and measured disagree when native is under 0.25 while measured is over 1,
            // after three stale zeros, or when both exceed 0.75 and differ in direction or size.
            // Direction differs when the cosine is below 0.2. Size differs when one is more than
            // three times the other plus 2: native 10 against measured 2 disagrees because 10 > 8.
            bool disagrees = nativeValid && measuredValid && (
                (native.Length() < 0.25f && measured.Length() > 1f)
                || sample.NativeZeroSamples >= 3
                || (native.Length() > 0.75f && measured.Length() > 0.75f && (PhysicsMath.Dot(native, measured) < 0.2f * native.Length() * measured.Length() || native.Length() > measured.Length() * 3f + 2f || measured.Length() > native.Length() * 3f + 2f)));
            if (disagrees && !_vehicleSpeedVectorMismatchLogged)
            {
                _vehicleSpeedVectorMismatchLogged = true;
                SafeLog("Vehicle speed native disagreed with measured displacement; using measured world motion.");
            }
            // This method never clears PreferMeasured; only a freshly created sample starts
            // without it.
            if (disagrees)
                sample.PreferMeasured = true;

            if (shouldPreferMeasured && !sample.PreferMeasured && measuredValid)
            {
                sample.PreferMeasured = true;
                SafeLog("Police-family vehicle model=" + modelHash + " switched to position-derived velocity.");
            }

            // Smooths measured velocity with an exponential average while the source stays the
            // same. For example, a previous value of 4, a new measured value of 6 and a 0.65 blend
            // give 5.3.
            if (sample.PreferMeasured && measuredValid)
            {
                string measuredSource = shouldPreferMeasured ? "position-police" : "position";
                float blend = shouldPreferMeasured ? 0.8f : 0.65f;
                sample.Velocity = sample.Source == measuredSource ? sample.Velocity * (1f - blend) + measured * blend : measured;
                sample.Source = measuredSource;
            }
            else if (sample.PreferMeasured && positionUpdated)
            {
                sample.Source = shouldPreferMeasured ? "position-police" : "position";
            }
            else if (nativeValid && !disagrees)
            {
                sample.Velocity = native;
                sample.Source = "native";
            }
            else if (measuredValid)
            {
                // This branch handles a native value that is unavailable or disagreeing. It
                // smooths only when the previous source was also "position".
                sample.Velocity = sample.Source == "position" ? sample.Velocity * 0.35f + measured * 0.65f : measured;
                sample.Source = "position";
            }
            else
            {
                // Do not invent a movement direction when both native motion and changing
                // position are unavailable.
                sample.Velocity = Vector3.Zero;
                sample.Source = "none";
            }
            sample.NativeVelocity = native;
            sample.MeasuredVelocity = measured;
            sample.MeasuredValid = measuredValid;
            // The baseline is refreshed only once it is at least 5 ms old, so the next measurement
            // spans a usable interval.
            if (!positionUpdated)
            {
                sample.Position = current;
                sample.GameTime = gameTime;
            }
            sample.Tick = _tickCounter;
            sample.HasPosition = true;
            return sample.Velocity;
        }

        /// <summary>
        /// Returns "not sampled" when no cache entry exists for the target.
        /// </summary>
        private string GetVehicleMotionSource(TargetRef target)
        {
            VehicleMotionSample sample;
            return target == null || target.Kind != TargetKind.Vehicle || !_vehicleMotion.TryGetValue(target.Handle, out sample)
                ? "not sampled"
                : sample.Source;
        }

        /// <summary>
        /// Resets the motion cache along with the logging budget, the pending push probe and any
        /// police pulse.
        /// </summary>
        private void ClearVehicleMotionSamples()
        {
            _vehicleMotion.Clear();
            _vehicleSpeedVectorMismatchLogged = false;
            _vehicleMotionLogsRemaining = 0;
            _vehiclePushProbe = null;
            _policePushTarget = null;
        }

        /// <summary>
        /// Logs once on grab, then allows six follow-up samples spaced 200 ms apart through
        /// LogVehicleMotionSample.
        /// </summary>
        private void StartVehicleMotionDiagnostics(TargetRef target)
        {
            try
            {
                Vector3 world = GetTargetWorldVelocity(target);
                Vector3 hookHeading = target.Vehicle.Velocity;
                _nextVehicleMotionLogAt = Game.GameTime + 200;
                _vehicleMotionLogsRemaining = 6;
                SafeLog("Vehicle motion model=" + target.Vehicle.Model.Hash + " missionEntity=" + target.IsMissionEntity + " " + GetVehiclePhysicsState(target) + " world=" + FormatMotionVector(world) + " source=" + GetVehicleMotionSource(target) + " hookHeading=" + FormatMotionVector(hookHeading) + ".");
            }
            catch (Exception ex) { SafeLog("Vehicle grab diagnostic unavailable: " + ex.GetType().Name + "."); }
        }

        /// <summary>
        /// The budget and the next time are consumed before the try block, so a failing log still
        /// uses one of the remaining samples.
        /// </summary>
        private void LogVehicleMotionSample(TargetRef target, Vector3 error, Vector3 appliedForce)
        {
            if (_vehicleMotionLogsRemaining <= 0 || Game.GameTime < _nextVehicleMotionLogAt) return;
            _vehicleMotionLogsRemaining--;
            _nextVehicleMotionLogAt = Game.GameTime + 200;
            try
            {
                // Within the same tick this returns the cached sample, so the logged value matches
                // what the controller used.
                Vector3 world = GetTargetWorldVelocity(target);
                VehicleMotionSample sample;
                _vehicleMotion.TryGetValue(target.Handle, out sample);
                SafeLog("Vehicle hold motion handle=" + target.Handle + " error=" + FormatMotionVector(error) + " world=" + FormatMotionVector(world) + " source=" + GetVehicleMotionSource(target) + " measured=" + (sample != null && sample.MeasuredValid ? FormatMotionVector(sample.MeasuredVelocity) : "invalid") + " native=" + (sample != null ? FormatMotionVector(sample.NativeVelocity) : "unavailable") + " hookHeading=" + FormatMotionVector(target.Vehicle.Velocity) + " carForward=" + FormatMotionVector(target.Vehicle.Direction) + " force=" + FormatMotionVector(appliedForce) + (_heldVehicleIsPoliceCar && _config.PoliceAssistEnabled ? " policeCap=" + _vehicleHold.PoliceForceCap.ToString("0.00", CultureInfo.InvariantCulture) : string.Empty) + " " + GetVehiclePhysicsState(target) + ".");
            }
            catch (Exception ex) { SafeLog("Vehicle hold diagnostic unavailable: " + ex.GetType().Name + "."); }
        }

        /// <summary>
        /// Records the start position and force. UpdateVehiclePushDiagnostics reports the
        /// displacement 350 ms later.
        /// </summary>
        private void StartVehiclePushDiagnostics(TargetRef target, Vector3 force, string action)
        {
            if (target == null || !target.Exists || target.Kind != TargetKind.Vehicle) return;
            try
            {
                _vehiclePushProbe = target;
                _vehiclePushProbeStart = target.Position;
                _vehiclePushProbeForce = force;
                _vehiclePushProbeAction = action;
                _vehiclePushProbeDueAt = Game.GameTime + 350;
                SafeLog("Vehicle " + action + " model=" + target.Vehicle.Model.Hash + " missionEntity=" + target.IsMissionEntity + " force=" + FormatMotionVector(force) + " " + GetVehiclePhysicsState(target) + ".");
            }
            catch (Exception ex) { SafeLog("Vehicle push diagnostic unavailable: " + ex.GetType().Name + "."); }
        }

        private void UpdateVehiclePushDiagnostics()
        {
            TargetRef probe = _vehiclePushProbe;
            // Comparing the difference with zero keeps the deadline check correct even if game
            // time wraps.
            if (probe == null || Game.GameTime - _vehiclePushProbeDueAt < 0) return;
            // The probe is cleared before logging, so it reports once even when logging throws.
            _vehiclePushProbe = null;
            try
            {
                if (!probe.Exists) return;
                Vector3 displacement = probe.Position - _vehiclePushProbeStart;
                SafeLog("Vehicle " + _vehiclePushProbeAction + " response model=" + probe.Vehicle.Model.Hash + " displacement350ms=" + FormatMotionVector(displacement) + " force=" + FormatMotionVector(_vehiclePushProbeForce) + " " + GetVehiclePhysicsState(probe) + ".");
            }
            catch (Exception ex) { SafeLog("Vehicle push response unavailable: " + ex.GetType().Name + "."); }
        }

        /// <summary>
        /// A pulse is active only for the same handle and only before _policePushUntil.
        /// </summary>
        private bool IsPolicePushPulseActive(TargetRef target)
        {
            return target != null && _policePushTarget != null && _policePushTarget.Handle == target.Handle && Game.GameTime - _policePushUntil < 0;
        }

        /// <summary>
        /// The push uses the horizontal part of the ray. When the ray is nearly vertical, it uses
        /// the car's facing instead. It gives up if both are under 0.2 long, and it ignores a
        /// repeat start on a target that already has an active pulse.
        /// </summary>
        private void StartPolicePushPulse(TargetRef target, Vector3 rayDirection)
        {
            if (target == null || !target.Exists || _config.PolicePushPulseMs <= 0) return;
            Vector3 direction = new Vector3(rayDirection.X, rayDirection.Y, 0f);
            if (direction.Length() < 0.2f)
            {
                Vector3 carDirection = target.Vehicle.Direction;
                direction = new Vector3(carDirection.X, carDirection.Y, 0f);
            }
            if (direction.Length() < 0.2f) return;

            if (IsPolicePushPulseActive(target))
                return;

            _policePushTarget = target;
            _policePushDirection = PhysicsMath.NormalizeSafe(direction, Vector3.Zero);
            _policePushStart = target.Position;
            // Pulse duration is capped at 1200 ms regardless of configuration.
            int pulseMs = Math.Min(1200, _config.PolicePushPulseMs);
            _policePushUntil = Game.GameTime + pulseMs;
            SafeLog("Police push pulse started handle=" + target.Handle + " durationMs=" + pulseMs + " mode=3.");
        }

        private void UpdatePolicePushPulse()
        {
            TargetRef target = _policePushTarget;
            if (target == null) return;
            // The pulse is dropped without a log when assist is off, the target is gone or
            // disallowed, or the player is now holding it.
            if (!_config.PoliceAssistEnabled || !target.Exists || !IsTargetAllowed(target) || (_held != null && _held.Handle == target.Handle))
            {
                _policePushTarget = null;
                return;
            }
            try
            {
                Vector3 displacement = target.Position - _policePushStart;
                float travel = PhysicsMath.Dot(displacement, _policePushDirection);
                float speed = PhysicsMath.Dot(GetTargetWorldVelocity(target), _policePushDirection);
                if (Game.GameTime - _policePushUntil >= 0)
                {
                    SafeLog("Police push pulse timed out handle=" + target.Handle + " travel=" + travel.ToString("0.00", CultureInfo.InvariantCulture) + " speed=" + speed.ToString("0.00", CultureInfo.InvariantCulture) + ".");
                    _policePushTarget = null;
                    return;
                }

                // Target speed = 2 + 0.7 × push power × style, capped at PolicePushMaxSpeed. A
                // push power of 4 with a style of 1 gives 4.8.
                float targetSpeed = Math.Min(_config.PolicePushMaxSpeed, 2f + 0.7f * _config.PushPower * PushStyleMultiplier());
                // The pulse ends once the car has travelled 1.5 m along the push direction or
                // reached the target speed.
                if (travel >= 1.5f || speed >= targetSpeed)
                {
                    SafeLog("Police push pulse completed handle=" + target.Handle + " travel=" + travel.ToString("0.00", CultureInfo.InvariantCulture) + " speed=" + speed.ToString("0.00", CultureInfo.InvariantCulture) + ".");
                    _policePushTarget = null;
                    return;
                }

                // The force is proportional to the speed shortfall and clamped to the smaller of
                // the pulse and assist caps. A shortfall of 3.8 gives 3.42 before clamping.
                float force = PhysicsMath.Clamp((targetSpeed - speed) * 0.9f, 0f, Math.Min(_config.PolicePushPulseForce, _config.PoliceAssistMaxForce));
                if (force > 0.05f)
                    ApplyTargetForce(target, _policePushDirection * force, Vector3.Zero);
            }
            catch (Exception ex)
            {
                SafeLog("Police push pulse stopped: " + ex.GetType().Name + ".");
                _policePushTarget = null;
            }
        }

        /// <summary>
        /// Builds a one-line physics summary for logs. Each flag reads "unavailable" when its
        /// native call fails.
        /// </summary>
        private string GetVehiclePhysicsState(TargetRef target)
        {
            int handle = target.Handle;
            return "pinnedByHand=" + _frozenByUs.ContainsKey(handle) + " attached=" + ReadVehicleStateFlag("IS_CAR_ATTACHED", handle) + " inAir=" + ReadVehicleStateFlag("IS_CAR_IN_AIR_PROPER", handle) + " onAllWheels=" + ReadVehicleStateFlag("IS_VEHICLE_ON_ALL_WHEELS", handle) + " waitingCollision=" + ReadVehicleStateFlag("IS_CAR_WAITING_FOR_WORLD_COLLISION", handle) + " stuck=" + ReadVehicleStateFlag("IS_CAR_STUCK", handle);
        }

        private static string ReadVehicleStateFlag(string nativeName, int handle)
        {
            try { return Function.Call<bool>(nativeName, handle).ToString(); }
            catch { return "unavailable"; }
        }

        /// <summary>
        /// Matches a fixed set of model hashes. The comparison uses unsigned values, so hashes with
        /// the high bit set still match.
        /// </summary>
        private static bool IsPoliceRoadVehicleModel(int modelHash)
        {
            switch ((uint)modelHash)
            {
                case 2321795001u:
                case 3944882114u:
                case 2046537925u:
                case 1912215274u:
                case 908697398u:
                case 2667966721u:
                case 148777611u:
                case 1127131465u:
                    return true;
                default:
                    return false;
            }
        }

        /// <summary>
        /// Uses the invariant culture so logs always use '.' as the decimal separator.
        /// </summary>
        private static string FormatMotionVector(Vector3 value)
        {
            return value.X.ToString("0.00", CultureInfo.InvariantCulture) + "," +
                value.Y.ToString("0.00", CultureInfo.InvariantCulture) + "," +
                value.Z.ToString("0.00", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Each cue has its own failure flag. Once a cue throws, only that cue is skipped
        /// afterwards, and an empty sound name plays nothing.
        /// </summary>
        private void PlayPinSound(bool pinned)
        {
            if (_config == null || !_config.FeedbackSoundsEnabled || (pinned ? _pinCueFailed : _unpinCueFailed)) return;

            string soundName = pinned ? UiSelectSoundName : ResolveTetherEditorSoundName(_config.TetherDetachSoundName);
            if (string.IsNullOrEmpty(soundName)) return;

            try
            {
                // 2D UI sounds do not depend on a vehicle, ped, or world position.
                Function.Call("PLAY_SOUND_FRONTEND", -1, soundName);
            }
            catch (Exception ex)
            {
                if (pinned) _pinCueFailed = true; else _unpinCueFailed = true;
                SafeLog("Pin " + (pinned ? "on" : "off") + " sound unavailable: " + ex.GetType().Name + ".");
            }
        }
    }
}
