/*
 * Handles the hand's direct actions on the hovered or held target: grabbing, pushing, pinning,
 * throwing and releasing. It also covers ped Euphoria control, cleanup when the episode changes,
 * pause and fade checks, reloading the configuration, logging and key names. `_hovered` is the
 * source for grab, push and pin, and `GrabHovered` copies it into `_held`, which drives the hold
 * controllers. The held-vehicle flags are filled in a fixed order because
 * `SuspendHeldVehicleEngine` reads them. `ThrowHeld` and `ReleaseHeld` both end by resetting the
 * same list of held-state fields, so any new held state needs resetting in both. `_frozenByUs`
 * records pins made here, and `UnpinBeforeManualForce` removes a pin before a grab or push applies
 * force.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Windows.Forms;
using GTA;
using GTA.Euphoria;
using GTA.Native;
using Pointer = GTA.Native.Pointer;

namespace LibertyHand
{
    public sealed partial class LibertyHandScript : Script
    {
        /// <summary>
        /// Makes the hovered target the held one, then sets up the hold: grab point, vehicle or ped
        /// preparation, hold distance, controllers and the log line. An absent, vanished or
        /// disallowed hover returns before any state changes.
        /// </summary>
        private void GrabHovered(Vector3 rayOrigin, Vector3 rayDirection)
        {
            if (_hovered == null || !_hovered.Exists || !IsTargetAllowed(_hovered)) return;
            // Unpins before `_held` is assigned, so a target this script froze is not still frozen
            // while hold forces act on it.
            UnpinBeforeManualForce(_hovered);
            _held = _hovered;
            Vector3 grabPoint = GetInteractionPoint(_held, rayOrigin, rayDirection, _hoverDistance);
            // Records the grab point as a world-axis offset from the entity position.
            // `UsesLocalGrabPoint` is reset on every grab, so only the vehicle branch below can
            // turn it on again.
            _held.FixedWorldOffset = grabPoint - _held.Position;
            _held.UsesLocalGrabPoint = false;
            if (_held.Kind == TargetKind.Object) InitializeObjectGrabPoint(_held, grabPoint);
            if (_held.Kind == TargetKind.Vehicle)
            {
                try
                {
                    // With `VehicleCenterGrip` on, the local point is stored but not used. If
                    // `GetOffset` throws, the flag stays false and the fixed world offset is used
                    // instead.
                    _held.LocalGrabPoint = _held.Vehicle.GetOffset(grabPoint);
                    _held.UsesLocalGrabPoint = !_config.VehicleCenterGrip;
                }
                catch { }
            }
            if (_held.Kind == TargetKind.Vehicle)
            {
                // These flags are set before `SuspendHeldVehicleEngine`, which only acts when both
                // the driver flag and the car flag are true.
                _heldVehicleHasDriver = HasVehicleDriver(_held.Vehicle);
                _heldVehicleGrabMouseY = _interactionCursorPosition.Y;
                try { _heldVehicleIsCar = Function.Call<bool>("IS_THIS_MODEL_A_CAR", new Parameter[] { _held.Vehicle.Model.Hash }); }
                catch { _heldVehicleIsCar = false; }
                // The boat native is only asked when the model is not a car. A failing native
                // counts as false.
                try { _heldVehicleIsBoat = !_heldVehicleIsCar && Function.Call<bool>("IS_THIS_MODEL_A_BOAT", new Parameter[] { _held.Vehicle.Model.Hash }); }
                catch { _heldVehicleIsBoat = false; }
                // Only cars can get the police flag, so police boats or other vehicle types never
                // use the planar throw.
                _heldVehicleIsPoliceCar = _heldVehicleIsCar && IsPoliceRoadVehicleModel(_held.Vehicle.Model.Hash);
                SuspendHeldVehicleEngine();
            }
            else if (_held.Kind == TargetKind.Ped)
            {
                PreparePedForManualInteraction(_held);
                ActivatePedEuphoria(_held.Ped, _config.PedEuphoriaDurationMs);
                // The flag is true only if Euphoria is enabled and the ped is alive.
                // `StopHeldPedEuphoria` reads it to decide whether stop calls are needed on
                // release.
                _heldPedEuphoriaActive = _config.PedEuphoriaEnabled && _held.Ped.isAlive;
                _nextPedEuphoriaRefresh = Game.GameTime + _config.PedEuphoriaRefreshMs;
            }
            Vector3 centerHoldPoint = GetHoldControlPoint(_held);
            if (_held.Kind == TargetKind.Ped) BeginPedHold(centerHoldPoint);
            // For vehicles, peds or screen-space holding, the distance is the projection of the
            // hold point onto `_mouseRayForward`, meaning its depth in front of the camera and not
            // its straight-line range. Otherwise the hover distance is used.
            float centerDistance = _held.Kind == TargetKind.Vehicle || _held.Kind == TargetKind.Ped || _config.UseScreenSpaceHolding
                ? PhysicsMath.Dot(centerHoldPoint - rayOrigin, _mouseRayForward)
                : _hoverDistance;
            // For example, with `MinimumDistance` 2 and `MaximumDistance` 50, a projected depth of
            // 1.2 becomes 2 and a depth of 70 becomes 50.
            _holdDistance = PhysicsMath.Clamp(centerDistance, _config.MinimumDistance, _config.MaximumDistance);
            _vehicleHold.Begin(centerHoldPoint);
            InitializeHoldScreenOffset(centerHoldPoint);
            // Stays NaN when no desired hold point can be built, and then appears as "NaN" in the
            // log line.
            float initialError = float.NaN;
            Vector3 currentTargetForDiagnostic;
            if (TryBuildDesiredHoldPoint(rayOrigin, rayDirection, centerHoldPoint, out currentTargetForDiagnostic))
            {
                initialError = (currentTargetForDiagnostic - centerHoldPoint).Length();
            }
            // Starts only after the hold distance and screen offset are set, because it works from
            // the state those steps prepared.
            BeginKineticHold(_held, rayOrigin, rayDirection);
            // The vehicle details are added only for vehicles. Other kinds log just the name,
            // handle and distance.
            SafeLog("Grabbed " + _held.DisplayName + " handle=" + _held.Handle +
                " distance=" + _holdDistance.ToString("0.00", CultureInfo.InvariantCulture) +
                (_held.Kind == TargetKind.Vehicle ? " driver=" + _heldVehicleHasDriver + " car=" + _heldVehicleIsCar + " boat=" + _heldVehicleIsBoat + " engineSuspended=" + _heldVehicleEngineSuspended + " policeAssist=" + (_heldVehicleIsPoliceCar && _config.PoliceAssistEnabled) + " screenOffset=" + _holdScreenOffsetValid + " initialError=" + initialError.ToString("0.00", CultureInfo.InvariantCulture) + " velocityController=" + _config.VehicleVelocityController : string.Empty) +
                ".");
            if (_held.Kind == TargetKind.Vehicle) StartVehicleMotionDiagnostics(_held);
        }

        /// <summary>
        /// A ray hit on the padded bounds gives the contact point, but only for a hit distance
        /// above 0.05 and no more than `MaximumDistance`. For example, a hit at 0.03 is rejected.
        /// On a miss, a vehicle falls back to its finite bounds centre. Every other case, including
        /// an exception, gives the point `fallbackDistance` along the ray.
        /// </summary>
        private Vector3 GetInteractionPoint(TargetRef target, Vector3 rayOrigin, Vector3 rayDirection, float fallbackDistance)
        {
            try
            {
                ModelBounds bounds = GetModelBounds(target);
                Vector3 center = GetOffsetPosition(target, bounds.LocalCenter);
                float radius = bounds.Radius + _config.SelectionPadding;
                float hitDistance;
                if (TryHitTargetBounds(target, bounds, center, radius, rayOrigin, rayDirection, out hitDistance) &&
                    hitDistance > 0.05f && hitDistance <= _config.MaximumDistance)
                {
                    return rayOrigin + rayDirection * hitDistance;
                }

                if (target.Kind == TargetKind.Vehicle && PhysicsMath.IsFinite(center)) return center;
            }
            catch { }
            return rayOrigin + rayDirection * fallbackDistance;
        }

        /// <summary>
        /// A null entity maps to handle 0.
        /// </summary>
        private static int GetHandle(GTA.@base.iHandleObject value)
        {
            return value == null ? 0 : value.Handle;
        }

        /// <summary>
        /// Reads the driver handle through a native out pointer. A nonzero handle means someone is
        /// in the driver seat.
        /// </summary>
        private static bool HasVehicleDriver(Vehicle vehicle)
        {
            try
            {
                using (Pointer pointer = new Pointer(typeof(int)))
                {
                    Function.Call("GET_DRIVER_OF_CAR", new Parameter[] { GetHandle(vehicle), pointer });
                    return (int)pointer != 0;
                }
            }
            catch { return true; } // Never mutate an occupied/AI-controlled vehicle when native verification fails.
        }

        /// <summary>
        /// Acts only on a held, existing car that has a driver, and only when the config allows it
        /// and no earlier failure has set `_vehicleEngineSuspendUnavailable`. Repeat calls send the
        /// native again but log only on the first transition.
        /// </summary>
        private void SuspendHeldVehicleEngine()
        {
            if (_held == null || !_held.Exists || _held.Kind != TargetKind.Vehicle || !_heldVehicleHasDriver || !_heldVehicleIsCar || !_config.SuspendDrivenVehicleEngine || _vehicleEngineSuspendUnavailable) return;
            try
            {
                bool changing = !_heldVehicleEngineSuspended;
                Function.Call("SET_CAR_ENGINE_ON", new Parameter[] { _held.Handle, false, false });
                _heldVehicleEngineSuspended = true;
                if (changing) SafeLog("Temporarily stopped occupied vehicle engine handle=" + _held.Handle + ".");
            }
            catch (Exception ex)
            {
                // Keep the occupant held without further native engine calls.
                _vehicleEngineSuspendUnavailable = true;
                SafeLog("Vehicle engine hold unavailable: " + ex.GetType().Name + ".");
            }
        }

        /// <summary>
        /// Does nothing unless an engine was suspended. The flag is cleared even if the target is
        /// gone or the native fails, so a restore is never retried. This must run before `_held` is
        /// nulled, as `ThrowHeld` and `ReleaseHeld` both do.
        /// </summary>
        private void RestoreHeldVehicleEngine()
        {
            if (!_heldVehicleEngineSuspended) return;
            try
            {
                if (_held != null && _held.Exists && _held.Kind == TargetKind.Vehicle)
                {
                    Function.Call("SET_CAR_ENGINE_ON", new Parameter[] { _held.Handle, true, true });
                    SafeLog("Restored occupied vehicle engine handle=" + _held.Handle + ".");
                }
            }
            catch (Exception ex) { SafeLog("Vehicle engine restore failed: " + ex.GetType().Name + "."); }
            _heldVehicleEngineSuspended = false;
        }

        /// <summary>
        /// Objects, and any kind other than vehicle or ped, use the object multiplier.
        /// </summary>
        private float GetForceMultiplier(TargetRef target)
        {
            if (target.Kind == TargetKind.Vehicle) return _config.VehicleForceMultiplier;
            if (target.Kind == TargetKind.Ped) return _config.PedForceMultiplier;
            return _config.ObjectForceMultiplier;
        }

        /// <summary>
        /// Applies one impulse to the hovered target along the ray. Unpinning and ped ragdoll
        /// preparation happen first. A police car whose push pulse is still running is skipped
        /// after those steps.
        /// </summary>
        private void PushHovered(Vector3 rayOrigin, Vector3 rayDirection)
        {
            if (_hovered == null || !_hovered.Exists || !IsTargetAllowed(_hovered)) return;
            UnpinBeforeManualForce(_hovered);
            if (_hovered.Kind == TargetKind.Ped)
            {
                PreparePedForManualInteraction(_hovered);
                ActivatePedEuphoria(_hovered.Ped, _config.PedEuphoriaDurationMs);
            }
            bool policePlanarPush = _hovered.Kind == TargetKind.Vehicle && _config.PoliceAssistEnabled && IsPoliceRoadVehicleModel(_hovered.Vehicle.Model.Hash);
            if (policePlanarPush && IsPolicePushPulseActive(_hovered)) return;
            // For example, `PushStrength` 10 × multiplier 2 × `PushPower` 1.5 × style 1 gives 30
            // along the ray.
            float requestedPushForce = _config.PushStrength * GetForceMultiplier(_hovered) * _config.PushPower * PushStyleMultiplier();
            Vector3 force = policePlanarPush
                ? VehicleHoldController.ComputePolicePlanarImpulse(rayDirection, _hovered.Vehicle.Direction, requestedPushForce, requestedPushForce)
                : rayDirection * requestedPushForce;
            Vector3 contactPoint = GetInteractionPoint(_hovered, rayOrigin, rayDirection, _hoverDistance);
            // The torque is lever × force, scaled, and capped at `MaximumTorque` × `torqueScale`,
            // so the vehicle push torque scale changes both the torque and its cap.
            Vector3 lever = contactPoint - _hovered.Position;
            float torqueScale = (_hovered.Kind == TargetKind.Vehicle ? _config.VehiclePushTorqueScale : 1.0f) * TorqueStyleMultiplier();
            Vector3 torque = PhysicsMath.ClampMagnitude(PhysicsMath.Cross(lever, force) * _config.PushTorqueStrength * torqueScale, _config.MaximumTorque * torqueScale);
            // A planar police push uses no spin, so the computed torque is dropped.
            if (policePlanarPush) torque = default(Vector3);
            // Objects take the force at an offset point instead of a separate torque, and
            // `ObjectGripGeometry` turns the torque settings into that offset.
            if (_hovered.Kind == TargetKind.Object)
            {
                Vector3 applicationOffset = ObjectGripGeometry.ApplicationOffset(
                    lever,
                    force,
                    _config.ApplyTorqueAtClickedPoint,
                    _config.PushTorqueStrength * TorqueStyleMultiplier(),
                    _config.MaximumTorque * TorqueStyleMultiplier());
                ApplyObjectWorldImpulse(_hovered.Object, force, applicationOffset);
            }
            else ApplyTargetForce(_hovered, force, torque);
            if (_hovered.Kind == TargetKind.Vehicle)
            {
                StartVehiclePushDiagnostics(_hovered, force, "push");
                if (policePlanarPush) StartPolicePushPulse(_hovered, rayDirection);
            }
            SafeLog("Pushed " + _hovered.DisplayName + " handle=" + _hovered.Handle + ".");
            PlayActionSound(ActionSoundCue.Push);
        }

        /// <summary>
        /// Acts only on targets recorded in `_frozenByUs`. A stale record is removed without a
        /// native call. If unfreezing throws, the record stays so a later attempt can retry.
        /// </summary>
        private void UnpinBeforeManualForce(TargetRef target)
        {
            if (target == null || !target.Exists) return;
            TargetRef trackedTarget;
            if (!_frozenByUs.TryGetValue(target.Handle, out trackedTarget)) return;
            try
            {
                if (trackedTarget == null || !trackedTarget.Exists)
                {
                    _frozenByUs.Remove(target.Handle);
                    SafeLog("Discarded stale pin handle=" + target.Handle + " before manual force.");
                    return;
                }
                trackedTarget.SetFrozen(false);
                _frozenByUs.Remove(target.Handle);
                SafeLog("Automatically unpinned " + target.DisplayName + " handle=" + target.Handle + " before manual force.");
            }
            catch (Exception exception)
            {
                SafeLog("Could not unpin target handle=" + target.Handle + ": " + exception.GetType().Name + ".");
            }
        }

        /// <summary>
        /// Toggles a pin on the target. Unpinning uses the reference stored in `_frozenByUs`, not
        /// the argument. If unpinning fails, the method returns with the record kept. Pinning
        /// records the target under its handle.
        /// </summary>
        private void ToggleFreeze(TargetRef target)
        {
            if (target == null || !target.Exists || !IsTargetAllowed(target)) return;
            if (_frozenByUs.ContainsKey(target.Handle))
            {
                try { _frozenByUs[target.Handle].SetFrozen(false); }
                catch (Exception exception) { SafeLog("Could not unpin target handle=" + target.Handle + ": " + exception.GetType().Name + "."); return; }
                _frozenByUs.Remove(target.Handle);
                SafeLog("Unpinned " + target.DisplayName + " handle=" + target.Handle + ".");
                PlayPinSound(false);
                return;
            }
            // The held target is released before freezing, so hold forces stop driving an entity
            // that is about to be frozen.
            if (_held != null && _held.Handle == target.Handle) ReleaseHeld("pinning entity");
            target.SetFrozen(true);
            _frozenByUs[target.Handle] = target;
            SafeLog("Pinned " + target.DisplayName + " handle=" + target.Handle + ".");
            PlayPinSound(true);
        }

        /// <summary>
        /// Throws the held target and then always clears the hold, even when the throw itself
        /// fails. An invalid held target is released instead of thrown.
        /// </summary>
        private void ThrowHeld(Vector3 direction)
        {
            if (_held == null || !_held.Exists)
            {
                ReleaseHeld("throw target invalid");
                return;
            }

            TargetRef target = _held;
            try
            {
                if (target.Kind == TargetKind.Ped) ActivatePedEuphoria(target.Ped, _config.PedEuphoriaDurationMs);
                float charge = PhysicsMath.Clamp(_throwChargeRatio, 0.0f, 1.0f);
                // Interpolates by charge: with minimum 20, maximum 100 and charge 0.25, the
                // magnitude is 20 + 80 × 0.25 = 40 before the multipliers.
                float magnitude = _config.ThrowMinimumForce + (_config.ThrowMaximumForce - _config.ThrowMinimumForce) * charge;
                magnitude *= GetForceMultiplier(target) * _config.PushPower * ThrowStyleMultiplier();
                bool policePlanarThrow = target.Kind == TargetKind.Vehicle && _heldVehicleIsPoliceCar && _config.PoliceAssistEnabled;
                Vector3 force;
                if (policePlanarThrow)
                {
                    // The cap is `ThrowMaximumForce` × max(1, `PushPower` × style). A power of 0.5
                    // keeps a cap of 100 at maximum 100, while a power of 2 raises the cap to 200.
                    force = VehicleHoldController.ComputePolicePlanarImpulse(direction, target.Vehicle.Direction, magnitude, _config.ThrowMaximumForce * Math.Max(1.0f, _config.PushPower * ThrowStyleMultiplier()));
                }
                else
                {
                    force = PhysicsMath.ClampMagnitude(direction * magnitude, _config.ThrowMaximumForce * Math.Max(1.0f, _config.PushPower * ThrowStyleMultiplier()));
                }

                Vector3 torque;
                // Planar police throws and ped throws carry no torque. Other targets spin from the
                // grab point's lever, with double the push torque cap.
                if (policePlanarThrow)
                {
                    torque = default(Vector3);
                }
                else if (target.Kind == TargetKind.Ped)
                {
                    torque = default(Vector3);
                }
                else
                {
                    Vector3 contactPoint = target.GetGrabPointWorld();
                    Vector3 lever = contactPoint - target.Position;
                    torque = PhysicsMath.ClampMagnitude(PhysicsMath.Cross(lever, force) * _config.ThrowTorqueStrength * TorqueStyleMultiplier(), _config.MaximumTorque * 2.0f * TorqueStyleMultiplier());
                }

                if (target.Kind == TargetKind.Ped)
                {
                    // If the direction cannot be normalized, world +Y is used as the impact
                    // direction.
                    Vector3 impactDirection = PhysicsMath.NormalizeSafe(direction, new Vector3(0.0f, 1.0f, 0.0f));
                    try
                    {
                        Vector3 currentVelocity = target.Ped.Velocity;
                        if (PhysicsMath.IsFinite(currentVelocity))
                        {
                            // Preserve momentum gained by running while removing lateral drift.
                            float projectedForwardSpeed = Math.Max(0.0f, PhysicsMath.Dot(currentVelocity, impactDirection));
                            // For example, velocity (3,4,0) with impact direction (1,0,0) becomes
                            // (3,0,0). Running against the throw direction clamps the speed to 0.
                            target.Ped.Velocity = impactDirection * projectedForwardSpeed;
                        }
                    }
                    catch (Exception exception) { SafeLog("Ped throw velocity alignment unavailable: " + exception.GetType().Name + "."); }
                    // The ped impulse is applied with no offset, so the zero torque above is not
                    // passed on.
                    ApplyPedWorldImpulse(target.Ped, force, default(Vector3));
                }
                else if (target.Kind == TargetKind.Object)
                {
                    Vector3 applicationOffset = ObjectGripGeometry.ApplicationOffset(
                        target.GetGrabPointWorld() - target.Position,
                        force,
                        _config.ApplyTorqueAtClickedPoint,
                        _config.ThrowTorqueStrength * TorqueStyleMultiplier(),
                        _config.MaximumTorque * 2.0f * TorqueStyleMultiplier());
                    ApplyObjectWorldImpulse(target.Object, force, applicationOffset);
                }
                else ApplyTargetForce(target, force, torque);
                if (target.Kind == TargetKind.Vehicle) StartVehiclePushDiagnostics(target, force, "throw");
                SafeLog("Threw " + target.DisplayName + " handle=" + target.Handle + " charge=" + (charge * 100.0f).ToString("0", CultureInfo.InvariantCulture) + "% force=" + FormatMotionVector(force) + " policePlanar=" + policePlanarThrow + ".");
                PlayActionSound(ActionSoundCue.Throw);
            }
            catch (Exception exception)
            {
                SafeLog("Throw failed: " + exception.GetType().Name + ".");
            }
            // Runs after the try, so a failed throw still restores the engine and drops the hold.
            // It resets the same fields as `ReleaseHeld`, but clears kinetic stress instead of
            // pausing the kinetic hold, and it does not brake the target or stop Euphoria.
            RestoreHeldVehicleEngine();
            ClearKineticStress();
            EndChargeSound();
            _held = null;
            _holdScreenOffsetValid = false;
            _vehicleHold.Reset();
            ResetPedHold();
            ResetObjectHold();
            _heldVehicleHasDriver = false;
            _heldVehicleIsCar = false;
            _heldVehicleIsBoat = false;
            _heldVehicleIsPoliceCar = false;
            _heldPedEuphoriaActive = false;
            _vehicleMotionLogsRemaining = 0;
            _throwCharging = false;
            _throwChargeRatio = 0.0f;
            _scanCountdown = 0;
        }

        /// <summary>
        /// Returns at once if nothing is held. Euphoria is stopped while `_held` is still set,
        /// because `StopHeldPedEuphoria` reads `_held`. Any exception in the braking or logging is
        /// swallowed so the reset below always runs.
        /// </summary>
        private void ReleaseHeld(string reason)
        {
            if (_held == null) return;
            try
            {
                StopHeldPedEuphoria();
                // With `PreserveMomentumOnRelease` off, a vehicle gets an opposing force, while
                // any other target has its velocity zeroed directly.
                if (_held.Exists && !_config.PreserveMomentumOnRelease)
                {
                    if (_held.Kind == TargetKind.Vehicle)
                    {
                        // For example, a velocity of 30 with a cap of 20 gives a brake force of 20
                        // against the motion, which slows the vehicle but may not stop it.
                        Vector3 brakeForce = PhysicsMath.ClampMagnitude(GetTargetWorldVelocity(_held) * -1.0f, _config.MaximumForce * _config.VehicleMaxForceScale);
                        ApplyTargetForce(_held, brakeForce, default(Vector3));
                    }
                    else _held.Velocity = default(Vector3);
                }
                SafeLog("Released " + _held.DisplayName + " handle=" + _held.Handle + " (" + reason + ").");
            }
            catch { }
            RestoreHeldVehicleEngine();
            PauseKineticHold();
            EndChargeSound();
            _held = null;
            _holdScreenOffsetValid = false;
            _vehicleHold.Reset();
            ResetPedHold();
            ResetObjectHold();
            _heldVehicleHasDriver = false;
            _heldVehicleIsCar = false;
            _heldVehicleIsBoat = false;
            _heldVehicleIsPoliceCar = false;
            _heldPedEuphoriaActive = false;
            _vehicleMotionLogsRemaining = 0;
            _throwCharging = false;
            _throwChargeRatio = 0.0f;
            _scanCountdown = 0;
        }

        /// <summary>
        /// Skips dead peds. A ped that is already ragdolling only gets its balance refreshed, with
        /// no new ragdoll and no arm windmill. The duration is clamped to 500–60000 ms, so 100
        /// becomes 500 and 90000 becomes 60000.
        /// </summary>
        private void ActivatePedEuphoria(Ped ped, int durationMs)
        {
            if (ped == null || !ped.Exists()) return;
            try
            {
                if (!ped.isAlive) return;
                if (ped.isRagdoll)
                {
                    RefreshPedEuphoria(ped);
                    return;
                }
                int duration = Math.Max(500, Math.Min(60000, durationMs));
                // The ragdoll lasts the longer of the clamped duration and `PedRagdollDurationMs`.
                // With Euphoria disabled, the ped gets the ragdoll only.
                if (_config.RagdollPedsOnGrab) ped.ForceRagdoll(Math.Max(duration, _config.PedRagdollDurationMs), true);
                if (!_config.PedEuphoriaEnabled) return;
                BodyBalanceHelper balance = ped.Euphoria.BodyBalance;
                balance.Stiffness = _config.PedEuphoriaStiffness;
                balance.Damping = _config.PedEuphoriaDamping;
                balance.MaxSteps = _config.PedEuphoriaMaxSteps;
                balance.Start();
                ArmsWindmillHelper arms = ped.Euphoria.ArmsWindmill;
                arms.DisableOnImpact = false;
                arms.Start();
            }
            catch (Exception exception) { SafeLog("Ped Euphoria activation failed: " + exception.GetType().Name + "."); }
        }

        /// <summary>
        /// Restarts only the body-balance behaviour, and only on a living, ragdolling ped when
        /// Euphoria is enabled.
        /// </summary>
        private void RefreshPedEuphoria(Ped ped)
        {
            if (!_config.PedEuphoriaEnabled || ped == null) return;
            try
            {
                if (!ped.Exists() || !ped.isAlive || !ped.isRagdoll) return;
                BodyBalanceHelper balance = ped.Euphoria.BodyBalance;
                balance.Stiffness = _config.PedEuphoriaStiffness;
                balance.Damping = _config.PedEuphoriaDamping;
                balance.MaxSteps = _config.PedEuphoriaMaxSteps;
                balance.Start();
            }
            catch (Exception ex) { SafeLog("Ped Euphoria refresh failed: " + ex.GetType().Name + "."); }
        }

        /// <summary>
        /// A dead ped just has the flag cleared, with no stop calls. Each stop is guarded on its
        /// own, so a failure in one does not skip the other.
        /// </summary>
        private void StopHeldPedEuphoria()
        {
            if (!_heldPedEuphoriaActive || _held == null || _held.Kind != TargetKind.Ped || !_held.Exists) return;
            if (!_held.Ped.isAlive) { _heldPedEuphoriaActive = false; return; }
            try { _held.Ped.Euphoria.BodyBalance.Stop(); } catch { }
            try { _held.Ped.Euphoria.ArmsWindmill.Stop(); } catch { }
            _heldPedEuphoriaActive = false;
        }

        /// <summary>
        /// If the episode cannot be read, the method returns without touching the baseline. On a
        /// real change it tears down menus, camera, tethers, samples and caches, and it updates
        /// `_lastEpisode` last.
        /// </summary>
        private void HandleEpisodeChange()
        {
            GameEpisode episode;
            try { episode = Game.CurrentEpisode; }
            catch { return; }

            // First observation is a baseline, not a cross-episode cleanup event.
            if (!_episodeKnown)
            {
                _lastEpisode = episode;
                _episodeKnown = true;
                return;
            }

            if (episode.Equals(_lastEpisode)) return;
            SafeLog("Episode transition: " + _lastEpisode + " -> " + episode + ".");
            CloseHandMenu(false);
            _modeHud.Reset();
            // Releasing and unfreezing depend on config. The other teardown steps always run on a
            // transition.
            if (_config.ReleaseOnEpisodeChange) EndInteraction("episode transition");
            StopFreeCamera("episode transition");
            ClearTethers("episode transition");
            _pedImpulses.Clear();
            ClearVehicleMotionSamples();
            ClearKineticStress();
            ClearPendingDoorBreak("episode transition");
            if (_config.UnfreezeOnEpisodeChange) UnfreezeAll();
            InvalidateTargetCaches();
            InvalidateProjectionCalibration();
            ApplyPlayerControlState();
            _lastEpisode = episode;
        }

        /// <summary>
        /// Unfreeze failures for single entries are ignored, and the dictionary is cleared
        /// regardless.
        /// </summary>
        private void UnfreezeAll()
        {
            foreach (KeyValuePair<int, TargetRef> pair in _frozenByUs)
            {
                try { if (pair.Value != null && pair.Value.Exists) pair.Value.SetFrozen(false); }
                catch { }
            }
            _frozenByUs.Clear();
        }

        /// <summary>
        /// Returns false when the player character is missing, its position is not finite, or any
        /// call throws.
        /// </summary>
        private bool IsWorldReady()
        {
            try
            {
                if (!Game.Exists(Player.Character)) return false;
                Vector3 position = Player.Character.Position;
                return PhysicsMath.IsFinite(position);
            }
            catch { return false; }
        }

        /// <summary>
        /// Tries the mission-flag native first, then `Player.isOnMission`, and returns false if
        /// both fail.
        /// </summary>
        private bool IsMissionActive()
        {
            try { return Function.Call<bool>("GET_MISSION_FLAG"); }
            catch
            {
                try { return Player.isOnMission; }
                catch { return false; }
            }
        }

        /// <summary>
        /// Each check runs only when its config switch is on, and the first true result wins. A
        /// native that throws is treated as not unsafe for that check alone.
        /// </summary>
        private bool IsUnsafeState()
        {
            if (_config.ReleaseDuringPause)
            {
                try { if (Function.Call<bool>("IS_PAUSE_MENU_ACTIVE")) return true; }
                catch { }
            }
            if (_config.ReleaseDuringFades)
            {
                try { if (Function.Call<bool>("IS_SCREEN_FADED_OUT")) return true; }
                catch { }
                try { if (Function.Call<bool>("IS_SCREEN_FADING")) return true; }
                catch { }
                try { if (Function.Call<bool>("IS_SCREEN_FADING_OUT")) return true; }
                catch { }
                try { if (Function.Call<bool>("IS_SCREEN_FADING_IN")) return true; }
                catch { }
            }
            return false;
        }

        /// <summary>
        /// Always swaps in the new config and reapplies the force style. Only a notifying reload
        /// also applies `Enabled`, tears down all interactions and pins, and clears the projection
        /// failure flags so native projection is tried again.
        /// </summary>
        private void LoadConfiguration(bool notify)
        {
            LibertyHandConfig loaded = LibertyHandConfig.Load(_iniPath, SafeLog);
            _config = loaded;
            ClearKineticStress();
            ApplyConfiguredForceStyle();
            if (notify)
            {
                // `_runtimeEnabled` is overwritten only on a reload. A load with `notify` false
                // leaves it as it is.
                _runtimeEnabled = loaded.Enabled;
                EndInteraction("configuration reload");
                StopFreeCamera("configuration reload");
                ClearTethers("configuration reload");
                _pedImpulses.Clear();
                UnfreezeAll();
                ClearVehicleMotionSamples();
                ClearPendingDoorBreak("configuration reload");
                InvalidateTargetCaches();
                _nativeProjectionUnavailable = false;
                _nativeProjectionFailureLogged = false;
                InvalidateProjectionCalibration();
                ApplyPlayerControlState();
                Notify("Liberty Hand configuration reloaded");
                SafeLog("Configuration reloaded.");
            }
        }

        private void ResetLog()
        {
            // Overwrites any previous log with a header line. A write failure is ignored.
            try { File.WriteAllText(_logPath, "Liberty Hand 1.1 test build" + "\r\n" + "Log started " + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture) + "\r\n"); }
            catch { }
        }

        private void SafeLog(string message)
        {
            try
            {
                // Appends one timestamped line. Failures are swallowed, so logging never throws
                // into game code.
                File.AppendAllText(_logPath, DateTime.Now.ToString("HH:mm:ss.fff", CultureInfo.InvariantCulture) + "  " + message + "\r\n");
            }
            catch { }
        }

        private void Notify(string message)
        {
            // Shows the text when no config is loaded yet or notifications are on. The message is
            // logged either way.
            if (_config == null || _config.ShowNotifications) ShowScriptHookText(message, 3500);
            SafeLog("Notice: " + message);
        }

        private string SafeEpisodeName()
        {
            try { return Game.CurrentEpisode.ToString(); }
            catch { return "unknown"; }
        }

        /// <summary>
        /// Gives side-specific names for Alt, Shift and Ctrl. Any other key uses its enum name.
        /// </summary>
        private static string FriendlyKey(Keys key)
        {
            if (key == Keys.LMenu) return "Left Alt";
            if (key == Keys.Menu) return "Alt";
            if (key == Keys.RMenu) return "Right Alt";
            if (key == Keys.LShiftKey) return "Left Shift";
            if (key == Keys.RShiftKey) return "Right Shift";
            if (key == Keys.ShiftKey) return "Shift";
            if (key == Keys.ControlKey) return "Ctrl";
            if (key == Keys.LControlKey) return "Left Ctrl";
            if (key == Keys.RControlKey) return "Right Ctrl";
            return key.ToString();
        }

        private static string ShortKey(Keys key)
        {
            // Folds the left, right and generic modifiers into one short name, and defers every
            // other key to `FriendlyKey`.
            if (key == Keys.LMenu || key == Keys.RMenu || key == Keys.Menu) return "Alt";
            if (key == Keys.LShiftKey || key == Keys.RShiftKey || key == Keys.ShiftKey) return "Shift";
            if (key == Keys.LControlKey || key == Keys.RControlKey || key == Keys.ControlKey) return "Ctrl";
            return FriendlyKey(key);
        }

        /// <summary>
        /// Holds one vehicle motion record, keeping native and measured velocities side by side
        /// along with the source label, which starts as "none".
        /// </summary>
        private sealed class VehicleMotionSample
        {
            public Vector3 Position;
            public Vector3 Velocity;
            public int GameTime;
            public int Tick;
            public bool HasPosition;
            public int ModelHash;
            public bool PreferMeasured;
            public int NativeZeroSamples;
            public bool MeasuredValid;
            public Vector3 NativeVelocity;
            public Vector3 MeasuredVelocity;
            public string Source = "none";
        }
        /// <summary>
        /// Tab labels for the hand menu, in display order.
        /// </summary>
        private static readonly string[] MenuTabs = new string[] { "HAND", "TARGETS", "TETHERS", "FREECAM", "VISUALS", "KEYBINDS", "HINGES", "EXPERIMENTAL" };
        private static readonly Bone[] PedPoseBones = new Bone[] { (Bone)1205, (Bone)13984, (Bone)417, (Bone)1219, (Bone)1218, (Bone)1232, (Bone)1225, (Bone)418, (Bone)420, (Bone)423, (Bone)425 };
        /// <summary>
        /// Links a menu entry to a config field through reflection. `IsKey` marks key-binding
        /// entries.
        /// </summary>
        private sealed class MenuSetting
        {
            public string Section;
            public string Key;
            public string Label;
            public FieldInfo Field;
            public MenuBindingScope Scope;
            public bool IsKey;
        }

        /// <summary>
        /// Joins two targets A and B with a rest length and per-end masses. Every per-end field has
        /// an A and a B copy. The reaction gates are created once per link and cannot be replaced.
        /// </summary>
        private sealed class TetherLink
        {
            public TargetRef A;
            public TargetRef B;
            public float RestLength;
            public float MassA;
            public float MassB;
            public bool PlayerDrivingA;
            public bool PlayerDrivingB;
            public Vector3 VisualA;
            public Vector3 VisualB;
            public bool HandA;
            public bool HandB;
            public bool BalanceA;
            public bool BalanceB;
            public int NextHandRefreshA;
            public int NextHandRefreshB;
            public int NextBalanceRefreshA;
            public int NextBalanceRefreshB;
            public readonly PedTetherReactionGate ReactionA = new PedTetherReactionGate();
            public readonly PedTetherReactionGate ReactionB = new PedTetherReactionGate();
        }
        /// <summary>
        /// The colours are given as alpha, red, green, blue, so the first value sets the opacity.
        /// </summary>
        private static readonly Color TetherColor = Color.FromArgb(205, 159, 225, 239);
        private static readonly Color HandTetherColor = Color.FromArgb(240, 202, 245, 255);
        private static readonly Color TetherWarningColor = Color.FromArgb(235, 255, 190, 110);

        private sealed partial class TargetRef
        {
            /// <summary>
            /// Selects which of `Vehicle`, `Ped` or `Object` the other members read.
            /// </summary>
            public TargetKind Kind;
            public Vehicle Vehicle;
            public Ped Ped;
            public GTA.Object Object;
            public bool IsPlayerPed;
            public Vector3 LocalGrabPoint;
            public Vector3 FixedWorldOffset;
            public bool UsesLocalGrabPoint;
            public int Handle
            {
                // Reads the field chosen by `Kind` without the null check that `Exists` makes.
                get { return Kind == TargetKind.Vehicle ? Vehicle.Handle : (Kind == TargetKind.Ped ? Ped.Handle : Object.Handle); }
            }
            public bool Exists
            {
                get
                {
                    try
                    {
                        // A null field or any exception reports the target as not existing.
                        if (Kind == TargetKind.Vehicle) return Vehicle != null && Vehicle.Exists();
                        if (Kind == TargetKind.Ped) return Ped != null && Ped.Exists();
                        return Object != null && Object.Exists();
                    }
                    catch { return false; }
                }
            }
        }
    }
}
