/*
 * Runs the multi-tick sequences for breaking parts off vehicles and props, and for tether links
 * between targets. A held car door is broken in stages across ticks. The door is opened and
 * watched until its angle allows a break, then broken. The object pool is then compared with a
 * pre-break snapshot so the grab can move to the loose part. Static props are released in one call
 * and checked again a few hundred milliseconds later. Tether selection pairs two targets into the
 * link list that the winch scroll adjusts and the driver check annotates, all sharing the script's
 * held target, config and pending-state fields.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Media;
using System.Windows.Forms;
using GTA;
using GTA.Native;
using Group = GTA.Group;
using Object = GTA.Object;

namespace LibertyHand
{
    public sealed partial class LibertyHandScript : Script
    {



        /// <summary>
        /// Advances the door-break state machine by at most one step per call, using
        /// _pendingDoorBreakStage: 0 opens the door, 1 polls the door angle until DoorDetachTiming
        /// says break, reopen or cancel, and 2 looks for the detached part after the break. Each
        /// step sets _pendingDoorBreakAt for the next call, so the method has to be called every
        /// tick while a break is pending.
        /// </summary>
        private void ProcessPendingDoorBreak()
        {
            // Comparing the difference with zero, rather than comparing the two times directly,
            // keeps the schedule correct if the game timer wraps around.
            if (_pendingDoorBreakVehicle == null || Game.GameTime - _pendingDoorBreakAt < 0)
            {
                return;
            }

            Vehicle vehicle = _pendingDoorBreakVehicle;
            int handle = _pendingDoorBreakHandle;
            int model = _pendingDoorBreakModel;
            int doorIndex = _pendingDoorBreakIndex;

            try
            {
                // The break only continues while the interaction key and grab button are both
                // still down and the same source is held; releasing either abandons the break and
                // turns auto-grab off.
                if (!_interactionActive || !SafeKeyDown(_config.InteractionKey) || !SafeMouseDown(_config.GrabButton) || !IsPendingDoorSourceHeld())
                {
                    _pendingDoorAutoGrab = false;
                    ClearPendingDoorBreak("grab ended or target changed");
                    return;
                }

                // Re-checked on every step because several ticks pass between steps: the handle
                // and model must still match those recorded when the break was scheduled, so a
                // handle reused by another vehicle is not acted on.
                if (!IsPendingDoorBreakVehicleSafe(vehicle, handle, model))
                {
                    SafeLog("Kinetic door break cancelled handle=" + handle + " door=" + doorIndex + " stage=" + _pendingDoorBreakStage + " (safety check).");
                    ClearPendingDoorBreak("processing");
                    return;
                }

                // Stage 2 runs after BREAK_CAR_DOOR and is reached on later ticks only when the
                // immediate handoff tried at the end of the break step did not succeed.
                if (_pendingDoorBreakStage == 2)
                {
                    if (_pendingDoorAutoGrab && TryGrabDetachedDoorObject())
                    {
                        SafeLog("Kinetic detached component handoff completed handle=" + handle + " door=" + doorIndex + " object=" + _held.Handle + ".");
                    }
                    else if (_pendingDoorAutoGrab && _pendingDoorObjectsBefore != null && Game.GameTime - _pendingDoorBreakExecutedAt < 700)
                    {
                        // Retries every 70 ms while a snapshot exists and under 700 ms have passed
                        // since the break; a break at 10000 is retried near 10070, 10140 and so on
                        // until 10700, after which the handoff is given up.
                        _pendingDoorBreakAt = Game.GameTime + 70;
                        return;
                    }
                    else
                    {
                        // Reached when auto-grab was not requested, no snapshot could be taken, or
                        // the retry window ran out; clearing with "processing" lets
                        // ClearPendingDoorBreak restart the vehicle hold.
                        SafeLog("Kinetic door post-break handle=" + handle + " door=" + doorIndex + " autoGrabRequested=" + _pendingDoorAutoGrab + " (no unique component matched; retaining vehicle grab).");
                    }
                    ClearPendingDoorBreak("processing");
                    return;
                }

                if (_pendingDoorBreakStage == 0)
                {
                    SafeLog("Kinetic door open native begin handle=" + handle + " door=" + doorIndex + ".");
                    // The first step only opens the door; the break is deferred by
                    // OpenSettleMilliseconds so the door has time to swing before its angle is
                    // judged.
                    Function.Call("OPEN_CAR_DOOR", handle, doorIndex);
                    SafeLog("Kinetic door open native returned handle=" + handle + " door=" + doorIndex + ".");
                    _pendingDoorBreakStage = 1;
                    _pendingDoorBreakOpenedAt = Game.GameTime;
                    _pendingDoorBreakLastOpenedAt = _pendingDoorBreakOpenedAt;
                    // Attempts start at 1 because the open call above counts as the first attempt
                    // that Evaluate receives.
                    _pendingDoorOpenAttempts = 1;
                    _pendingDoorBreakAt = Game.GameTime + DoorDetachTiming.OpenSettleMilliseconds;
                    return;
                }

                float angle = vehicle.Door((VehicleDoor)doorIndex).Angle;
                int now = Game.GameTime;
                // The door angle, time since the first open, time since the latest open and the
                // attempt count are the only inputs to the decision; any result other than Wait,
                // Reopen or Cancel falls through to the break below.
                DoorDetachAction action = DoorDetachTiming.Evaluate(angle, now - _pendingDoorBreakOpenedAt, now - _pendingDoorBreakLastOpenedAt, _pendingDoorOpenAttempts);
                if (action == DoorDetachAction.Wait)
                {
                    _pendingDoorBreakAt = now + DoorDetachTiming.PollMilliseconds;
                    return;
                }

                if (action == DoorDetachAction.Reopen)
                {
                    // Reopen re-issues the open call and restarts the settle timer from now, while
                    // _pendingDoorBreakOpenedAt keeps the first open time so Evaluate still sees
                    // the total time since the first attempt.
                    Function.Call("OPEN_CAR_DOOR", handle, doorIndex);
                    _pendingDoorBreakLastOpenedAt = Game.GameTime;
                    _pendingDoorOpenAttempts++;
                    _pendingDoorBreakAt = Game.GameTime + DoorDetachTiming.OpenSettleMilliseconds;
                    SafeLog("Kinetic door opening retry handle=" + handle + " door=" + doorIndex + " attempt=" + _pendingDoorOpenAttempts + ".");
                    return;
                }

                if (action == DoorDetachAction.Cancel)
                {
                    SafeLog("Kinetic door break cancelled handle=" + handle + " door=" + doorIndex + " angle=" + angle.ToString("0.000", CultureInfo.InvariantCulture) + " attempts=" + _pendingDoorOpenAttempts + " (opening deadline or invalid state).");
                    ClearPendingDoorBreak("processing");
                    return;
                }

                SafeLog("Kinetic door break native begin handle=" + handle + " door=" + doorIndex + " angle=" + angle.ToString("0.000", CultureInfo.InvariantCulture) + " deleteDoorProp=false.");
                // The object pool is captured before the break so entries appearing afterwards can
                // be told apart as new; a null snapshot (pool missing or over 4096 objects)
                // disables the handoff.
                _pendingDoorObjectsBefore = SnapshotDoorBreakObjects();
                // The grab point is kept in vehicle-local coordinates and converted to a world
                // point here, together with the vehicle's world velocity, so later ticks can
                // extrapolate where the loose door should be.
                _pendingDoorBreakPoint = vehicle.GetOffsetPosition(_pendingDoorLocalPoint);
                _pendingDoorBreakVelocity = GetTargetWorldVelocity(new TargetRef { Kind = TargetKind.Vehicle, Vehicle = vehicle });
                _pendingDoorBreakExecutedAt = Game.GameTime;
                // The false argument matches deleteDoorProp=false in the log above; the handoff
                // below depends on the door showing up as a new object in the pool.
                Function.Call("BREAK_CAR_DOOR", handle, doorIndex, false);
                SafeLog("Kinetic door break native returned handle=" + handle + " door=" + doorIndex + ".");
                _pendingDoorBreakStage = 2;
                // Stage 2 is due on the very next call, without delay.
                _pendingDoorBreakAt = Game.GameTime;

                // An immediate handoff is tried in the same tick; if the part is not found yet,
                // stage 2 retries on later ticks.
                if (_pendingDoorAutoGrab && TryGrabDetachedDoorObject())
                {
                    SafeLog("Kinetic detached component immediate handoff object=" + _held.Handle + ".");
                    ClearPendingDoorBreak("processing");
                }
            }
            catch (Exception ex)
            {
                // Any exception from a native call or entity access ends the break instead of
                // leaving it half done; the stage in the log shows which step threw.
                SafeLog("Kinetic door native failed stage=" + _pendingDoorBreakStage + ": " + ex.GetType().Name + ".");
                ClearPendingDoorBreak("processing");
            }
        }

        /// <summary>
        /// All conditions must hold; the recorded handle and model hash together confirm the
        /// vehicle reference still points at the same game vehicle.
        /// </summary>
        private bool IsPendingDoorBreakVehicleSafe(Vehicle vehicle, int handle, int model)
        {
            return _config.KineticBreakageEnabled
                && _config.KineticDoorsEnabled
                && !_missionActiveThisTick
                && !IsUnsafeState()
                && vehicle.Exists()
                && GetHandle(vehicle) == handle
                && vehicle.Model.Hash == model;
        }

        /// <summary>
        /// Resets all pending door-break state and does nothing when no break is pending, so a
        /// second call has no effect. The reason "processing" marks a normal end from
        /// ProcessPendingDoorBreak: it is not logged as a cancel, and only with it can the vehicle
        /// grab be restarted.
        /// </summary>
        private void ClearPendingDoorBreak(string reason)
        {
            if (_pendingDoorBreakVehicle == null)
            {
                return;
            }

            // Evaluated before the fields below are reset, while the pending break is still
            // recorded.
            bool retainHeldVehicle = reason == "processing" && IsPendingDoorSourceHeld();

            if (reason != "processing")
            {
                SafeLog("Kinetic door break cancelled (" + reason + ").");
            }

            // Kinetic stress is cleared only when it has triggered and belongs to this same
            // vehicle handle, so stress on any other target is kept.
            if (_kineticStress != null && _kineticStress.IsTriggered && _kineticTargetHandle == _pendingDoorBreakHandle)
            {
                ClearKineticStress();
            }

            _pendingDoorBreakVehicle = null;
            _pendingDoorBreakHandle = 0;
            _pendingDoorBreakModel = 0;
            // -1 marks that no door is selected.
            _pendingDoorBreakIndex = -1;
            _pendingDoorBreakAt = 0;
            _pendingDoorBreakStage = 0;
            _pendingDoorBreakOpenedAt = 0;
            _pendingDoorBreakLastOpenedAt = 0;
            _pendingDoorOpenAttempts = 0;
            _pendingDoorLocalPoint = new Vector3();
            _pendingDoorBreakPoint = new Vector3();
            _pendingDoorBreakVelocity = new Vector3();
            _pendingDoorBreakExecutedAt = 0;
            _pendingDoorObjectsBefore = null;
            _pendingDoorObservedObjects.Clear();
            _pendingDoorAutoGrab = false;

            // Restarts the vehicle hold from the held target's control point, so the player keeps
            // dragging the vehicle when no detached part was taken over.
            if (retainHeldVehicle)
            {
                _vehicleHold.Begin(GetHoldControlPoint(_held));
                SafeLog("Kinetic component transfer unconfirmed; retained vehicle handle=" + _held.Handle + ".");
            }
        }

        /// <summary>
        /// Returns the handles of every non-null object in the pool, or null when the pool is
        /// unavailable, holds more than 4096 objects, or reading it throws; callers treat null as
        /// no snapshot, which turns the detached-part handoff off.
        /// </summary>
        private HashSet<int> SnapshotDoorBreakObjects()
        {
            try
            {
                Object[] objects = World.GetAllObjects();
                if (objects == null || objects.Length > 4096)
                {
                    return null;
                }

                HashSet<int> handles = new HashSet<int>();
                for (int i = 0; i < objects.Length; i++)
                {
                    if (objects[i] != null)
                    {
                        handles.Add(GetHandle(objects[i]));
                    }
                }

                SafeLog("Kinetic component pre-break pool snapshot objects=" + handles.Count + ".");
                return handles;
            }
            catch (Exception ex)
            {
                SafeLog("Kinetic component pool snapshot unavailable: " + ex.GetType().Name + ".");
                return null;
            }
        }

        /// <summary>
        /// Tries to move the grab from the vehicle to the door object left by BREAK_CAR_DOOR,
        /// returning true only after the held target has been replaced. New objects are those whose
        /// handles are absent from the pre-break snapshot. Each is scored by distance from where
        /// the door is predicted to be and by speed relative to the vehicle, and
        /// DetachedPartAssociation.TryFindUnique must pick exactly one.
        /// </summary>
        private bool TryGrabDetachedDoorObject()
        {
            if (!_pendingDoorAutoGrab || _pendingDoorObjectsBefore == null || !_config.AllowObjects || !IsPendingDoorSourceHeld())
            {
                return false;
            }

            Object[] objects = World.GetAllObjects();
            if (objects == null || objects.Length > 4096)
            {
                return false;
            }

            List<DetachedPartCandidate> candidates = new List<DetachedPartCandidate>();
            Dictionary<int, Object> byHandle = new Dictionary<int, Object>();
            // Elapsed time is capped at 0.7 s, the same window stage 2 keeps retrying for. Break
            // point (10, 0, 0) and vehicle velocity (5, 0, 0) m/s give a predicted point of (11,
            // 0, 0) after 200 ms.
            float elapsed = PhysicsMath.Clamp((Game.GameTime - _pendingDoorBreakExecutedAt) / 1000.0f, 0.0f, 0.7f);
            Vector3 predictedPoint = _pendingDoorBreakPoint + (_pendingDoorBreakVelocity * elapsed);
            for (int i = 0; i < objects.Length; i++)
            {
                Object candidateObject = objects[i];
                if (candidateObject == null)
                {
                    continue;
                }

                try
                {
                    int candidateHandle = GetHandle(candidateObject);
                    // Handle 0 and any handle already in the snapshot are skipped, so only objects
                    // that appeared after the break remain as candidates.
                    if (candidateHandle == 0 || _pendingDoorObjectsBefore.Contains(candidateHandle) || !candidateObject.Exists())
                    {
                        continue;
                    }

                    DetachedPartCandidate candidate = new DetachedPartCandidate
                    {
                        Handle = candidateHandle,
                        Model = candidateObject.Model.Hash,
                        DistanceFromComponent = (candidateObject.Position - predictedPoint).Length(),
                        RelativeSpeed = (candidateObject.Velocity - _pendingDoorBreakVelocity).Length()
                    };
                    candidates.Add(candidate);
                    byHandle[candidateHandle] = candidateObject;
                    // At most 16 distinct new objects within 6 m are logged per break; the set
                    // lives until the break is cleared, so each handle is logged once across
                    // retries.
                    if (_pendingDoorObservedObjects.Count < 16 && candidate.DistanceFromComponent <= 6.0f && _pendingDoorObservedObjects.Add(candidateHandle))
                    {
                        SafeLog("Kinetic component new object handle=" + candidateHandle + " model=" + candidate.Model + " sourceModel=" + _pendingDoorBreakModel + " distance=" + candidate.DistanceFromComponent.ToString("0.00", CultureInfo.InvariantCulture) + " relativeSpeed=" + candidate.RelativeSpeed.ToString("0.00", CultureInfo.InvariantCulture) + ".");
                    }
                }
                catch
                {
                }
            }

            int detachedHandle;
            // The vehicle's model hash and the values 2.75 and 20.0 go to the matcher; unless it
            // yields a single handle, no handoff happens this tick.
            if (!DetachedPartAssociation.TryFindUnique(_pendingDoorObjectsBefore, candidates, _pendingDoorBreakModel, 2.75f, 20.0f, out detachedHandle))
            {
                return false;
            }

            TargetRef detachedTarget = new TargetRef { Kind = TargetKind.Object, Object = byHandle[detachedHandle] };
            // The chosen object is checked again: it must still exist, keep its handle, carry the
            // same model hash as the broken vehicle and be a target the player may grab.
            if (!detachedTarget.Exists || detachedTarget.Handle != detachedHandle || detachedTarget.Object.Model.Hash != _pendingDoorBreakModel || !IsTargetAllowed(detachedTarget))
            {
                return false;
            }

            Vector3 cameraPosition;
            Vector3 forward;
            if (!TryBuildMouseRay(out cameraPosition, out forward))
            {
                return false;
            }

            Vector3 detachedPosition = detachedTarget.Position;
            // Hold distance is the part's depth along the mouse ray, not its straight-line
            // distance: a part 8 m ahead and 3 m to the side gives 8. Outside the configured
            // minimum and maximum, the vehicle stays held.
            float detachedDistance = PhysicsMath.Dot(detachedPosition - cameraPosition, _mouseRayForward);
            if (!PhysicsMath.IsFinite(detachedPosition) || !PhysicsMath.IsFinite(detachedDistance) || detachedDistance < _config.MinimumDistance || detachedDistance > _config.MaximumDistance)
            {
                return false;
            }

            // The vehicle is released first. The part then becomes both held and hovered, with no
            // grab offset, and every per-kind hold helper and vehicle flag is reset so nothing
            // from the vehicle grab carries over.
            ReleaseHeld("confirmed component detachment transfer");
            _held = detachedTarget;
            _hovered = detachedTarget;
            detachedTarget.FixedWorldOffset = new Vector3();
            detachedTarget.UsesLocalGrabPoint = false;
            _holdDistance = detachedDistance;
            _holdScreenOffsetValid = false;
            _vehicleHold.Reset();
            ResetPedHold();
            ResetObjectHold();
            _heldVehicleHasDriver = false;
            _heldVehicleIsCar = false;
            _heldVehicleIsBoat = false;
            _heldVehicleIsPoliceCar = false;
            _heldPedEuphoriaActive = false;
            ClearKineticStress();
            // Zeroing these makes the object cache refresh and the target scan run on the next
            // tick.
            _nextObjectCacheRefresh = 0;
            _scanCountdown = 0;
            return true;
        }



        /// <summary>
        /// Frees the held kinetic-target prop from its frozen or static state while keeping it
        /// held. It is detached if attached, then unfrozen, unanchored and made dynamic. A
        /// verification probe is scheduled 150 ms later for ProcessStaticReleaseVerification.
        /// </summary>
        private void UprootHeldStaticObject()
        {
            try
            {
                // Acts only on the held object that kinetic stress was tracking, matched by both
                // handle and model hash.
                if (_missionActiveThisTick || IsUnsafeState() || _held == null || !_held.Exists || _held.Kind != TargetKind.Object || _held.Handle != _kineticTargetHandle || _held.Object.Model.Hash != _kineticTargetModel)
                {
                    return;
                }

                int handle = _held.Handle;
                if (!Function.Call<bool>("DOES_OBJECT_HAVE_PHYSICS", handle))
                {
                    return;
                }

                bool wasAttached = Function.Call<bool>("IS_OBJECT_ATTACHED", handle);
                bool wasStatic = Function.Call<bool>("IS_OBJECT_STATIC", handle);
                // An object that is neither attached nor static is already free, so nothing is
                // done.
                if (!wasAttached && !wasStatic)
                {
                    return;
                }

                // The start position is taken before detaching so the later probe can measure how
                // far the prop moved.
                Vector3 releaseStart = _held.Position;
                if (wasAttached)
                {
                    _held.Object.Detach();
                }

                // Checked again after Detach; if the attachment remains, the prop is left as it is
                // and the player is told.
                if (Function.Call<bool>("IS_OBJECT_ATTACHED", handle))
                {
                    SafeLog("Kinetic prop attachment release declined handle=" + handle + ".");
                    Notify("This prop's attachment could not be released.");
                    return;
                }

                // Keep the same object held; only unfreeze it and make it dynamic.
                _held.Object.FreezePosition = false;
                // The calls run in order: unfreeze, physics activation on unfreeze, anchor
                // removal, dynamic flag. Their results are only read back for the log; success is
                // judged later by the probe.
                Function.Call("SET_ACTIVATE_OBJECT_PHYSICS_AS_SOON_AS_IT_IS_UNFROZEN", handle, true);
                Function.Call("ANCHOR_OBJECT", handle, false, 0);
                Function.Call("SET_OBJECT_DYNAMIC", handle, true);

                bool stillStatic = Function.Call<bool>("IS_OBJECT_STATIC", handle);
                bool uprooted = Function.Call<bool>("HAS_OBJECT_BEEN_UPROOTED", handle);
                SafeLog("Kinetic prop release requested handle=" + handle + " wasAttached=" + wasAttached + " stillStatic=" + stillStatic + " uprooted=" + uprooted + " (same held object retained).");
                // The probe keeps the object together with its handle and model, so the check can
                // confirm it still has the same prop before judging it.
                _staticReleaseProbe = _held.Object;
                _staticReleaseProbeHandle = handle;
                _staticReleaseProbeModel = _kineticTargetModel;
                _staticReleaseStart = releaseStart;
                _staticReleaseWasAttached = wasAttached;
                _staticReleaseRequestedAt = Game.GameTime;
                _staticReleaseProbeAt = Game.GameTime + 150;
            }
            catch (Exception ex)
            {
                SafeLog("Kinetic object unanchor failed: " + ex.GetType().Name + ".");
            }
        }

        /// <summary>
        /// Runs the delayed check started by UprootHeldStaticObject. The release counts as done
        /// when the prop has physics, is neither attached nor static, and has moved more than 0.05
        /// m from its start. Otherwise it is checked again every 175 ms until 500 ms have passed
        /// since the request: with the first check at 150 ms, checks fall near 150, 325 and 500 ms.
        /// Only a final failed check with the prop still attached, static or without physics tells
        /// the player.
        /// </summary>
        private void ProcessStaticReleaseVerification()
        {
            if (_staticReleaseProbe == null)
            {
                return;
            }

            // Any of these conditions drops the probe without a message.
            if (_missionActiveThisTick || IsUnsafeState() || !_runtimeEnabled || !_config.KineticBreakageEnabled || !_config.KineticStaticObjectsEnabled)
            {
                _staticReleaseProbe = null;
                return;
            }

            if (Game.GameTime - _staticReleaseProbeAt < 0)
            {
                return;
            }

            try
            {
                Object obj = _staticReleaseProbe;
                int handle = _staticReleaseProbeHandle;
                // A missing object, or a changed handle or model, means the probe no longer
                // describes the prop it was set for, so it is dropped.
                if (!obj.Exists() || GetHandle(obj) != handle || obj.Model.Hash != _staticReleaseProbeModel)
                {
                    _staticReleaseProbe = null;
                    return;
                }

                bool attached = Function.Call<bool>("IS_OBJECT_ATTACHED", handle);
                bool stillStatic = Function.Call<bool>("IS_OBJECT_STATIC", handle);
                bool hasPhysics = Function.Call<bool>("DOES_OBJECT_HAVE_PHYSICS", handle);
                bool uprooted = Function.Call<bool>("HAS_OBJECT_BEEN_UPROOTED", handle);
                float displacement = (obj.Position - _staticReleaseStart).Length();
                float speed = obj.Velocity.Length();
                bool freeMotion = PhysicsMath.IsFinite(displacement) && displacement > 0.05f;
                int elapsedMs = Game.GameTime - _staticReleaseRequestedAt;
                SafeLog("Kinetic prop release verified handle=" + handle + " elapsedMs=" + elapsedMs + " wasAttached=" + _staticReleaseWasAttached + " attached=" + attached + " static=" + stillStatic + " physics=" + hasPhysics + " uprooted=" + uprooted + " displacement=" + displacement.ToString("0.000", CultureInfo.InvariantCulture) + " speed=" + speed.ToString("0.000", CultureInfo.InvariantCulture) + ".");
                if (hasPhysics && !attached && !stillStatic && freeMotion)
                {
                    _staticReleaseProbe = null;
                    return;
                }

                if (elapsedMs < 500)
                {
                    _staticReleaseProbeAt = Game.GameTime + 175;
                    return;
                }

                if (attached || stillStatic || !hasPhysics)
                {
                    Notify("GTA still keeps this prop fixed.");
                }
            }
            catch (Exception ex)
            {
                SafeLog("Kinetic prop release verification failed: " + ex.GetType().Name + ".");
            }

            // Reaching this point, after the final check or an exception, clears the probe.
            _staticReleaseProbe = null;
        }

        /// <summary>
        /// Feeds the stress model an idle sample, with the hold flag off and zero inputs, covering
        /// the time since the last sample, so elapsed time is still accounted for while no hold is
        /// applied. Zero or negative deltas are skipped, but the sample time still moves to now.
        /// </summary>
        private void PauseKineticHold()
        {
            if (_kineticStress == null)
            {
                return;
            }

            int now = Game.GameTime;
            int deltaMs = now - _kineticLastSampleTime;
            if (deltaMs > 0)
            {
                _kineticStress.Update(false, 0.0f, 0.0f, deltaMs / 1000.0f);
            }

            _kineticLastSampleTime = now;
        }

        /// <summary>
        /// Forgets the kinetic target: a zero handle and model and door index -1 mean no target.
        /// The zero sample time is not used for a delta, because PauseKineticHold returns first
        /// while _kineticStress is null.
        /// </summary>
        private void ClearKineticStress()
        {
            _kineticStress = null;
            _kineticTargetHandle = 0;
            _kineticTargetModel = 0;
            _kineticDoorIndex = -1;
            _kineticLastSampleTime = 0;
            _kineticDoorOutward = new Vector3();
            _kineticDoorLocalPoint = new Vector3();
        }


        /// <summary>
        /// Reports whether the winch modifier is held while interaction is active and tethers and
        /// the winch are enabled. A ShiftKey setting also matches the left or right Shift key. When
        /// the modifier is up, the remembered winch link is forgotten, so the next winch use picks
        /// its link afresh.
        /// </summary>
        private bool IsTetherWinchModifierDown()
        {
            bool down = _config != null && _interactionActive && _config.TetherEnabled && _config.TetherWinchEnabled &&
                (SafeKeyDown(_config.TetherWinchModifierKey) ||
                 (_config.TetherWinchModifierKey == Keys.ShiftKey && (SafeKeyDown(Keys.LShiftKey) || SafeKeyDown(Keys.RShiftKey))));
            if (!down)
            {
                _winchTarget = null;
                _winchLink = null;
            }

            return down;
        }

        /// <summary>
        /// Uses one scroll step to lengthen or shorten a tether on the held target, or on the
        /// hovered one if nothing is held. Returns true only when TetherWinch.Adjust consumed the
        /// input, so false leaves the scroll for other handling.
        /// </summary>
        private bool HandleTetherWinchScroll(int direction)
        {
            if (!IsTetherWinchModifierDown())
            {
                return false;
            }

            TargetRef owner = _held != null ? _held : _hovered;
            try
            {
                if (owner == null || !owner.Exists)
                {
                    return false;
                }
            }
            catch { return false; }

            TetherLink link = null;
            float bestSlack = float.MinValue;
            float currentLength = 0.0f;
            try
            {
                // The link picked on the previous scroll is reused while the same owner is
                // targeted, the link is still in the list and both endpoints are available, so
                // repeated scrolls keep adjusting one link.
                if (_winchLink != null && SameTetherTarget(owner, _winchTarget) && _tethers.Contains(_winchLink) &&
                    IsTetherEndpointAvailable(_winchLink.A) && IsTetherEndpointAvailable(_winchLink.B))
                {
                    Vector3 currentDelta = _winchLink.A.Position - _winchLink.B.Position;
                    currentLength = currentDelta.Length();
                    if (PhysicsMath.IsFinite(currentLength))
                    {
                        link = _winchLink;
                    }
                }
            }
            catch { }

            if (link == null)
            {
                // Otherwise the link touching the owner with the most slack (current length minus
                // rest length) is chosen. Links at 10 m with rest 8 m (slack 2) and at 5 m with
                // rest 6 m (slack -1) yield the first; the first valid candidate is taken
                // unconditionally, so negative slack can still win.
                for (int i = 0; i < _tethers.Count; i++)
                {
                    TetherLink candidate = _tethers[i];
                    try
                    {
                        if (candidate == null || (!SameTetherTarget(owner, candidate.A) && !SameTetherTarget(owner, candidate.B)))
                        {
                            continue;
                        }

                        if (!IsTetherEndpointAvailable(candidate.A) || !IsTetherEndpointAvailable(candidate.B))
                        {
                            continue;
                        }

                        Vector3 delta = candidate.A.Position - candidate.B.Position;
                        float length = delta.Length();
                        if (!PhysicsMath.IsFinite(length))
                        {
                            continue;
                        }

                        float slack = length - candidate.RestLength;
                        if (link != null && slack <= bestSlack)
                        {
                            continue;
                        }

                        link = candidate;
                        bestSlack = slack;
                        currentLength = length;
                    }
                    catch { }
                }
            }

            if (link == null)
            {
                return false;
            }

            _winchTarget = owner;
            _winchLink = link;

            // Adjust gets the wheel direction and invert setting, the current rest length, step,
            // minimum and maximum length, the measured length and the maximum stretch. It returns
            // the new rest length plus whether the input was consumed and whether the length
            // changed.
            TetherWinchAdjustment adjustment = TetherWinch.Adjust(
                true,
                true,
                direction,
                _config.MouseWheelInvert,
                link.RestLength,
                _config.TetherWinchStep,
                _config.TetherWinchMinimumLength,
                _config.TetherMaximumLength,
                currentLength,
                _config.TetherMaximumStretch);
            if (!adjustment.Consumed)
            {
                return false;
            }

            // The rest length is written back even when unchanged and shown in the feedback for
            // 2.4 s; sound and log follow only an actual change.
            link.RestLength = adjustment.Length;
            _tetherFeedback = "Winch " + TetherTargetName(link.A) + " + " + TetherTargetName(link.B) + " | " + link.RestLength.ToString("0.0", CultureInfo.InvariantCulture) + " m";
            _tetherFeedbackUntil = Game.GameTime + 2400;
            _tetherFeedbackWarning = false;
            if (adjustment.Changed)
            {
                PlayTetherWinchSound();
                SafeLog("Tether winch A=" + link.A.Handle + " B=" + link.B.Handle + " length=" + link.RestLength.ToString("0.0", CultureInfo.InvariantCulture) + "m.");
            }

            return true;
        }

        /// <summary>
        /// Builds tethers over two presses: the first stores _firstTetherTarget, the second pairs
        /// it with the new target. Either press can remove links instead. The first press unlinks
        /// every tether on a target that has any, and the second removes an existing link between
        /// the same pair in either order.
        /// </summary>
        private void SelectTetherTarget(TargetRef target)
        {
            if (target == null || !target.Exists)
            {
                // No aim target: fall back to the player's linked vehicle.
                if (_firstTetherTarget == null)
                {
                    // This fallback applies only while no first target is stored; a second press
                    // with nothing aimed at reports no target and keeps the stored first target.
                    target = GetLinkedPlayerVehicle();
                }
            }

            if (target == null || !target.Exists)
            {
                SetTetherFeedback("No target. Aim at a target and press " + FriendlyKey(_config.TetherKey) + ".", true);
                return;
            }

            if (_firstTetherTarget == null)
            {
                // An already linked target is unlinked on the first press instead of being
                // selected, so pressing on it toggles its links off.
                int removed = UnlinkTarget(target);
                if (removed > 0)
                {
                    SetTetherFeedback("Unlinked " + TetherTargetName(target) + (removed > 1 ? " (" + removed + " links)" : ""), false);
                    PlayTetherLinkSound(false);
                    return;
                }

                if (!IsTargetAllowed(target))
                {
                    SetTetherFeedback("That target cannot start a tether.", true);
                    return;
                }

                _firstTetherTarget = target;
                SetTetherFeedback("First target: " + TetherTargetName(target) + "  |  Aim at a second target, press " + FriendlyKey(_config.TetherKey), false);
                return;
            }

            TargetRef first = _firstTetherTarget;
            // The stored first target is cleared before any check, so every failure below requires
            // starting the selection over.
            _firstTetherTarget = null;
            if (!first.Exists || !IsTargetAllowed(first))
            {
                SetTetherFeedback("First target is gone. Select a new one.", true);
                return;
            }

            if (SameTetherTarget(first, target))
            {
                SetTetherFeedback("Selection cancelled. Pick two targets.", true);
                return;
            }

            // The pair check runs before IsTargetAllowed on the second target, so a link can be
            // removed even when that target could not start a new one.
            for (int i = 0; i < _tethers.Count; i++)
            {
                TetherLink existing = _tethers[i];
                if ((SameTetherTarget(first, existing.A) && SameTetherTarget(target, existing.B)) ||
                    (SameTetherTarget(first, existing.B) && SameTetherTarget(target, existing.A)))
                {
                    StopTetherPedReactions(existing);
                    _tethers.RemoveAt(i);
                    SetTetherFeedback("Removed: " + TetherTargetName(first) + " + " + TetherTargetName(target), false);
                    PlayTetherLinkSound(false);
                    return;
                }
            }

            if (!IsTargetAllowed(target))
            {
                SetTetherFeedback("That target can only be unlinked while occupied.", true);
                return;
            }

            if (_tethers.Count >= _config.TetherMaxLinks)
            {
                SetTetherFeedback("Limit reached (" + _config.TetherMaxLinks + "). Unlink a pair first.", true);
                return;
            }

            // A pedestrian may belong to at most one tether.
            if ((first.Kind == TargetKind.Ped && PedAlreadyTethered(first)) ||
                (target.Kind == TargetKind.Ped && PedAlreadyTethered(target)))
            {
                SetTetherFeedback("Pedestrian already has a tether.", true);
                return;
            }

            float distance = (first.Position - target.Position).Length();
            if (!PhysicsMath.IsFinite(distance) || distance > _config.TetherMaximumLength)
            {
                SetTetherFeedback("Targets are too far apart to link.", true);
                return;
            }

            // The rest length starts at the current separation but not below 1 m: targets 0.4 m
            // apart get a 1.0 m rest length. Masses are read once here and kept on the link.
            TetherLink link = new TetherLink
            {
                A = first,
                B = target,
                RestLength = Math.Max(1.0f, distance),
                MassA = GetTetherEndpointMass(first),
                MassB = GetTetherEndpointMass(target),
                VisualA = first.Position,
                VisualB = target.Position
            };
            PrepareCorpseForInteraction(first);
            PrepareCorpseForInteraction(target);
            _tethers.Add(link);
            // A new link restarts the network log budget of 10 entries from now and makes the
            // driver check run on its next call.
            _tetherNetworkLogRemaining = 10;
            _nextTetherNetworkLogAt = Game.GameTime;
            _nextTetherDriverCheck = 0;
            SetTetherFeedback("Linked: " + TetherTargetName(first) + " + " + TetherTargetName(target), false);
            PlayTetherLinkSound(true);
            SafeLog("Tethered " + first.DisplayName + " " + first.Handle + " to " + target.DisplayName + " " + target.Handle + ".");
            SafeLog(string.Format(CultureInfo.InvariantCulture,
                "Tether solver A={0} model={1} kind={2} B={3} model={4} kind={5} masses={6:0.0},{7:0.0} spring={8:0.000} damping={9:0.000} maximumEndpointImpulseAt60Hz={10:0.000}.",
                first.Handle, first.Model.Hash, first.Kind, target.Handle, target.Model.Hash, target.Kind, link.MassA, link.MassB,
                _config.TetherSpringStrength, _config.TetherDamping, _config.TetherMaximumForce));
        }

        /// <summary>
        /// Pedestrians use a constant 75 kg. Vehicles and objects read their mass through a native
        /// into a float pointer, used only when finite and between 0.01 and 100000. Otherwise 1500
        /// for vehicles or 75 for objects is returned and logged.
        /// </summary>
        private float GetTetherEndpointMass(TargetRef target)
        {
            if (target.Kind == TargetKind.Ped)
            {
                return 75.0f;
            }

            string native = target.Kind == TargetKind.Vehicle ? "GET_CAR_MASS" : "GET_OBJECT_MASS";
            float fallback = target.Kind == TargetKind.Vehicle ? 1500.0f : 75.0f;
            try
            {
                using (Pointer massPointer = new Pointer(typeof(float)))
                {
                    Function.Call(native, target.Handle, massPointer);
                    float mass = (float)massPointer;
                    if (PhysicsMath.IsFinite(mass) && mass >= 0.01f && mass <= 100000.0f)
                    {
                        return mass;
                    }
                }
            }
            catch (Exception ex)
            {
                SafeLog("Tether " + target.Kind + " mass unavailable handle=" + target.Handle + ": " + ex.GetType().Name + ".");
            }

            SafeLog(string.Format(CultureInfo.InvariantCulture, "Tether {0} mass fallback handle={1} mass={2:0.0}.", target.Kind, target.Handle, fallback));
            return fallback;
        }

        /// <summary>
        /// Runs at most once per 250 ms. It records the player's vehicle only when the player sits
        /// in its driver seat, then marks which end of each link is that vehicle. Flags and a log
        /// line change only when they differ from the stored ones, and starting to drive either end
        /// restarts the network log budget.
        /// </summary>
        private void RefreshTetherDriverDiagnostics()
        {
            if (Game.GameTime < _nextTetherDriverCheck)
            {
                return;
            }

            _nextTetherDriverCheck = Game.GameTime + 250;
            // Reset before the lookup, so an exception or a passenger seat leaves no vehicle
            // marked.
            _tetherPlayerVehicleHandle = 0;
            try
            {
                GTA.Ped player = Player.Character;
                if (player != null && player.Exists() && player.isInVehicle())
                {
                    Vehicle vehicle = player.CurrentVehicle;
                    if (vehicle != null && vehicle.Exists())
                    {
                        Ped driver = vehicle.GetPedOnSeat(VehicleSeat.Driver);
                        if (driver != null && driver.Exists() && GetHandle(driver) == GetHandle(player))
                        {
                            _tetherPlayerVehicleHandle = GetHandle(vehicle);
                        }
                    }
                }
            }
            catch { }

            for (int i = 0; i < _tethers.Count; i++)
            {
                TetherLink link = _tethers[i];
                bool playerDrivingA = link.A.Kind == TargetKind.Vehicle && link.A.Handle == _tetherPlayerVehicleHandle;
                bool playerDrivingB = link.B.Kind == TargetKind.Vehicle && link.B.Handle == _tetherPlayerVehicleHandle;
                if (playerDrivingA != link.PlayerDrivingA || playerDrivingB != link.PlayerDrivingB)
                {
                    link.PlayerDrivingA = playerDrivingA;
                    link.PlayerDrivingB = playerDrivingB;
                    if (playerDrivingA || playerDrivingB)
                    {
                        _tetherNetworkLogRemaining = 10;
                        _nextTetherNetworkLogAt = Game.GameTime;
                    }
                    SafeLog(string.Format(CultureInfo.InvariantCulture,
                        "Tether driver changed A={0} playerDriving={1} mass={2:0.0} B={3} playerDriving={4} mass={5:0.0}.",
                        link.A.Handle, playerDrivingA, link.MassA, link.B.Handle, playerDrivingB, link.MassB));
                }
            }
        }

        /// <summary>
        /// Walks the list backwards so RemoveAt does not shift entries not yet visited. Every link
        /// with the target at either end is removed after its ped reactions are stopped, and the
        /// number removed is returned.
        /// </summary>
        private int UnlinkTarget(TargetRef target)
        {
            int removed = 0;
            for (int i = _tethers.Count - 1; i >= 0; i--)
            {
                TetherLink link = _tethers[i];
                if (SameTetherTarget(target, link.A) || SameTetherTarget(target, link.B))
                {
                    StopTetherPedReactions(link);
                    _tethers.RemoveAt(i);
                    removed++;
                }
            }

            if (removed > 0)
            {
                SafeLog("Untethered " + target.DisplayName + " handle=" + target.Handle + ", links=" + removed + ".");
            }

            return removed;
        }
    }
}
