/*
 * Plays short frontend feedback sounds, keeps the script's scripted cameras alive and torn down,
 * and runs the kinetic breakage feature that tears off held car doors or uproots anchored props.
 * Each sound has its own failure flag, so a sound that throws once stays silent, and the repeating
 * sounds are throttled by game-time gaps. Cameras go through CreateOwnedCamera and
 * DestroyOwnedCamera, which share _activatedOwnedCameraHandles and the _nextCameraAttemptAt
 * cooldown that ReconcileOwnedCameraState and CanCreateCamera read. BeginKineticHold must run on
 * grab to arm _kineticStress with the target's identity. UpdateKineticHold then feeds it each
 * frame until it triggers a door break queue or an uproot.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Windows.Forms;
using GTA;
using GTA.Native;

namespace LibertyHand
{
    public sealed partial class LibertyHandScript : Script
    {
        /// <summary>
        /// Gets the attach or detach cue; the two have separate failure flags, so a failing attach
        /// sound does not silence detach.
        /// </summary>
        private void PlayTetherLinkSound(bool attached)
        {
            // Nothing in this file clears these failure flags, so once a cue has thrown it is
            // skipped on every later call.
            if (_config == null || !_config.FeedbackSoundsEnabled || !_config.TetherLinkSoundEnabled
                || (attached ? _tetherAttachCueFailed : _tetherDetachCueFailed))
            {
                return;
            }

            string requestedName = attached
                ? _config.TetherAttachSoundName : _config.TetherDetachSoundName;
            // An empty name is treated as "no sound configured" and returns quietly rather than
            // counting as a failure.
            string soundName = ResolveTetherEditorSoundName(requestedName);
            if (string.IsNullOrEmpty(soundName))
            {
                return;
            }

            try
            {
                Function.Call("PLAY_SOUND_FRONTEND", -1, soundName);
            }
            catch (Exception error)
            {
                // Only the cue that threw is disabled, and its error type is logged once; the next
                // attempt returns at the guard above.
                if (attached) _tetherAttachCueFailed = true; else _tetherDetachCueFailed = true;
                SafeLog("Tether " + (attached ? "attach" : "detach") + " sound unavailable: "
                    + error.GetType().Name + ".");
            }
        }

        /// <summary>
        /// Maps two short aliases to full frontend sound names, ignoring case; any other non-empty
        /// name passes through unchanged, and null or empty gives an empty string that callers
        /// treat as silence.
        /// </summary>
        private static string ResolveTetherEditorSoundName(string name)
        {
            if (string.IsNullOrEmpty(name))
            {
                return string.Empty;
            }
            if (string.Equals(name, "MONTAGE_OPEN", StringComparison.OrdinalIgnoreCase))
            {
                return "FRONTEND_MENU_MONTAGE_OPEN_MT";
            }
            if (string.Equals(name, "MONTAGE_DELETE_CLIP", StringComparison.OrdinalIgnoreCase))
            {
                return "FRONTEND_MENU_MONTAGE_DELETE_MT";
            }
            return name;
        }

        /// <summary>
        /// Can be called every frame while winching; it plays at most once per 70 ms of game time
        /// and can play up to two sounds.
        /// </summary>
        private void PlayTetherWinchSound()
        {
            if (_config == null || !_config.FeedbackSoundsEnabled || !_config.TetherWinchSoundEnabled
                || _tetherWinchCueFailed)
            {
                return;
            }

            int now = Game.GameTime;
            // The elapsed-time test needs both bounds: with last=4950, a call at 5000 (gap 50) is
            // skipped and one at 5070 plays, while a negative gap, such as after the game clock
            // goes back, falls through and plays.
            if (_hasPlayedTetherWinchSound
                && now - _lastTetherWinchSoundTime >= 0 && now - _lastTetherWinchSoundTime < 70)
            {
                return;
            }

            string leftMotorName = _config.TetherWinchSoundName;
            string rightMotorName = _config.TetherWinchSoundRightName;
            // If both names are empty it returns before touching the timestamp, so the throttle
            // window is not started.
            if (string.IsNullOrEmpty(leftMotorName) && string.IsNullOrEmpty(rightMotorName))
            {
                return;
            }

            try
            {
                if (!string.IsNullOrEmpty(leftMotorName))
                {
                    Function.Call("PLAY_SOUND_FRONTEND", -1, leftMotorName);
                }
                // The right sound is skipped when it equals the left name (ordinal), so a single
                // configured sound is not played twice in the same frame.
                if (!string.IsNullOrEmpty(rightMotorName)
                    && !string.Equals(leftMotorName, rightMotorName, StringComparison.Ordinal))
                {
                    Function.Call("PLAY_SOUND_FRONTEND", -1, rightMotorName);
                }
                // The timestamp is set only after both calls succeed; if either one throws, the
                // whole winch cue is disabled.
                _lastTetherWinchSoundTime = now;
                _hasPlayedTetherWinchSound = true;
            }
            catch (Exception error)
            {
                _tetherWinchCueFailed = true;
                SafeLog("Tether winch sound unavailable: " + error.GetType().Name + ".");
            }
        }

        /// <summary>
        /// Uses the same throttle pattern as the winch sound with a 120 ms gap. Unlike the other
        /// cues, it passes the configured name without checking for empty.
        /// </summary>
        private void PlayTetherSnapSound()
        {
            if (_config == null || !_config.FeedbackSoundsEnabled || !_config.TetherSnapSoundEnabled || _tetherSnapCueFailed)
            {
                return;
            }

            int now = Game.GameTime;
            if (_hasPlayedTetherSnapSound
                && now - _lastTetherSnapSoundTime >= 0 && now - _lastTetherSnapSoundTime < 120)
            {
                return;
            }

            try
            {
                Function.Call("PLAY_SOUND_FRONTEND", -1, _config.TetherSnapSoundName);
                _lastTetherSnapSoundTime = now;
                _hasPlayedTetherSnapSound = true;
            }
            catch (Exception error)
            {
                _tetherSnapCueFailed = true;
                SafeLog("Tether snap sound unavailable: " + error.GetType().Name + ".");
            }
        }

        /// <summary>
        /// A single notification cue with no throttle, gated only by the master feedback switch and
        /// its own failure flag.
        /// </summary>
        private void PlayFreeCameraNotificationSound()
        {
            if (_config == null || !_config.FeedbackSoundsEnabled || _freeCameraCueFailed)
            {
                return;
            }

            try
            {
                Function.Call("PLAY_SOUND_FRONTEND", -1, FreeCameraNotificationSoundName);
            }
            catch (Exception error)
            {
                _freeCameraCueFailed = true;
                SafeLog("Free camera notification sound unavailable: " + error.GetType().Name + ".");
            }
        }

        /// <summary>
        /// Called repeatedly until it plays once. It needs the runtime enabled and no mission
        /// active this tick, then waits 1.5 s of game time after the first eligible call.
        /// </summary>
        private void PlayLoadSuccessSoundIfReady()
        {
            if (_loadCuePlayed || _loadCueFailed || _config == null || !_config.LoadSuccessSound
                || !_runtimeEnabled || _missionActiveThisTick)
            {
                return;
            }

            int now = Game.GameTime;
            // Zero means "not scheduled": a first eligible call at 10000 sets readyAt to 11500 and
            // returns, and later calls return until the clock reaches 11500.
            if (_loadCueReadyAt == 0)
            {
                _loadCueReadyAt = now + 1500;
                return;
            }
            if (now - _loadCueReadyAt < 0)
            {
                return;
            }

            try
            {
                // While the mission-complete audio plays, it returns without marking played or
                // failed, so the cue is retried on a later tick.
                if (Function.Call<bool>("IS_MISSION_COMPLETE_PLAYING"))
                {
                    return;
                }
                Function.Call("PLAY_AUDIO_EVENT", "BODY_ARMOUR_BUY");
                _loadCuePlayed = true;
                SafeLog("Load-success audio cue requested (body armour buy).");
            }
            catch (Exception error)
            {
                _loadCueFailed = true;
                SafeLog("Load-success audio cue unavailable: " + error.GetType().Name + ".");
            }
        }

        /// <summary>
        /// Shared by throw and charge-ready feedback. Only a repeat of the same cue within 120 ms
        /// is suppressed, so switching cues plays at once.
        /// </summary>
        private void PlayActionSound(ActionSoundCue cue)
        {
            if (_config == null || !_config.FeedbackSoundsEnabled || _actionSoundFailed)
            {
                return;
            }

            int now = Game.GameTime;
            if (_hasPlayedActionSound
                && cue == _lastActionSoundCue && now - _lastActionSoundTime >= 0 && now - _lastActionSoundTime < 120)
            {
                return;
            }

            // Throw uses the health-pickup sound; every other cue value uses the UI select sound.
            string soundName = cue == ActionSoundCue.Throw ? HealthPickupSoundName : UiSelectSoundName;
            try
            {
                Function.Call("PLAY_SOUND_FRONTEND", -1, soundName);
                _lastActionSoundCue = cue;
                _lastActionSoundTime = now;
                _hasPlayedActionSound = true;
            }
            catch (Exception error)
            {
                _actionSoundFailed = true;
                SafeLog("Action sound unavailable: " + error.GetType().Name + ".");
            }
        }

        /// <summary>
        /// Re-arms the one-shot charge-ready cue at the start of a charge.
        /// </summary>
        private void BeginChargeSound()
        {
            _chargeReadySoundPlayed = false;
        }

        /// <summary>
        /// Fires the charge-ready cue once per charge, on the first call whose ratio reaches 1, for
        /// example at 1.0 but not at 0.99. Later calls do nothing until BeginChargeSound or
        /// EndChargeSound clears the flag.
        /// </summary>
        private void UpdateChargeSound(float chargeRatio)
        {
            if (_chargeReadySoundPlayed || chargeRatio < 1f)
            {
                return;
            }

            _chargeReadySoundPlayed = true;
            PlayActionSound(ActionSoundCue.ChargeReady);
        }

        private void EndChargeSound()
        {
            _chargeReadySoundPlayed = false;
        }

        /// <summary>
        /// Marks that the menu wants the camera locked, so ReconcileOwnedCameraState keeps the lock
        /// even when no interaction is active.
        /// </summary>
        private void StartHandMenuCameraLock()
        {
            _menuCameraLockRequested = true;
            StartInteractionCameraLock();
        }

        /// <summary>
        /// Releases the lock only when no interaction is running; otherwise the interaction keeps
        /// the camera.
        /// </summary>
        private void StopHandMenuCameraLock()
        {
            _menuCameraLockRequested = false;
            if (!_interactionActive)
            {
                StopInteractionCameraLock("menu closed");
            }
        }

        /// <summary>
        /// The key-held flag is cleared whenever the key is up, so a later press can be seen as
        /// new. A queued toggle is used up here, at most once per call.
        /// </summary>
        private void ProcessFreeCameraToggleRequest()
        {
            if (!SafeKeyDown(_config.FreeCameraToggleKey))
            {
                _freeCameraToggleKeyDown = false;
            }
            if (!_freeCameraToggleRequested)
            {
                return;
            }
            _freeCameraToggleRequested = false;
            ToggleFreeCamera();
        }

        #region Camera ownership

        /// <summary>
        /// Compares by subtraction against the cooldown stamp, which the failure paths set 2000 ms
        /// ahead; while that stamp is 0 and the clock is non-negative, creation is allowed.
        /// </summary>
        private bool CanCreateCamera()
        {
            return Game.GameTime - _nextCameraAttemptAt >= 0;
        }

        /// <summary>
        /// Requires both the wrapper's own check and the native check on a non-zero handle, so a
        /// wrapper whose game camera was destroyed elsewhere counts as gone.
        /// </summary>
        private bool OwnedCameraExists(GTA.Camera camera)
        {
            if (camera == null || !camera.Exists())
            {
                return false;
            }

            int handle = GetHandle(camera);
            return handle != 0 && Function.Call<bool>("DOES_CAM_EXIST", handle);
        }

        /// <summary>
        /// Re-asserts scripted camera rendering, activation and propagation on every call, then
        /// confirms the camera is active. It returns false when the camera is gone, will not
        /// activate, or any call throws.
        /// </summary>
        private bool MaintainOwnedCamera(GTA.Camera camera, string role)
        {
            try
            {
                if (!OwnedCameraExists(camera))
                {
                    return false;
                }

                int handle = GetHandle(camera);
                bool wasActive = Function.Call<bool>("IS_CAM_ACTIVE", handle);
                Function.Call("ACTIVATE_SCRIPTED_CAMS", true, true);
                Function.Call("SET_CAM_ACTIVE", handle, true);
                Function.Call("SET_CAM_PROPAGATE", handle, true);
                if (!Function.Call<bool>("IS_CAM_ACTIVE", handle))
                {
                    return false;
                }
                // Logs only when the camera had actually dropped out of the active state, so a
                // healthy camera that is maintained every frame does not flood the log.
                if (!wasActive)
                {
                    SafeLog("Restored " + role + " camera activation handle=" + handle + ".");
                }
                return true;
            }
            catch (Exception error)
            {
                SafeLog("Camera activation recovery failed (" + role + "): " + error.GetType().Name + ".");
                return false;
            }
        }

        /// <summary>
        /// Free camera takes priority over the interaction lock. On a maintenance failure it sets a
        /// 2 s creation cooldown, tears the camera down and restores player control.
        /// </summary>
        private void ReconcileOwnedCameraState()
        {
            if (_freeCameraActive)
            {
                if (!MaintainOwnedCamera(_freeCamera, "freecam"))
                {
                    _nextCameraAttemptAt = Game.GameTime + 2000;
                    StopFreeCamera("invalid or inactive camera");
                    ApplyPlayerControlState();
                }
                return;
            }

            // Continues only when the menu asked for a lock, or an interaction is active and the
            // config locks the camera during interaction.
            if (!_menuCameraLockRequested && (!_interactionActive || _config == null || !_config.LockCameraWhileInteracting))
            {
                return;
            }

            try
            {
                // A stale interaction camera is released first, so the following start request is
                // not left holding a dead handle.
                if (_interactionCamera != null && !OwnedCameraExists(_interactionCamera))
                {
                    StopInteractionCameraLock("invalid camera");
                }
                StartInteractionCameraLock();
                // If the camera still cannot be kept active, the lock is dropped and a 2 s
                // cooldown is applied, so creation is not retried every frame.
                if (_interactionCamera != null && !MaintainOwnedCamera(_interactionCamera, "interaction"))
                {
                    _nextCameraAttemptAt = Game.GameTime + 2000;
                    StopInteractionCameraLock("activation recovery failed");
                }
            }
            catch (Exception error)
            {
                _nextCameraAttemptAt = Game.GameTime + 2000;
                SafeLog("Interaction camera recovery failed: " + error.GetType().Name + ".");
                StopInteractionCameraLock("recovery failure");
            }
        }

        /// <summary>
        /// Tries the interaction camera, then the game's current camera, then its default camera,
        /// and takes the first one whose position and rotation are finite. If all three fail, it
        /// returns false with a zero pose and 65 as the field of view.
        /// </summary>
        private bool TryReadCameraPose(out GTA.Vector3 position, out GTA.Vector3 rotation, out float fov)
        {
            position = new GTA.Vector3(0f, 0f, 0f);
            rotation = new GTA.Vector3(0f, 0f, 0f);
            fov = 65f;

            GTA.Camera candidate = _interactionCamera;
            for (int attempt = 0; attempt < 3; attempt++)
            {
                try
                {
                    // Attempt 0 keeps the interaction camera assigned above; a source that has
                    // vanished mid-read throws NonExistingObjectException and falls through to the
                    // next source.
                    if (attempt == 1)
                    {
                        candidate = Game.CurrentCamera;
                    }
                    else if (attempt == 2)
                    {
                        candidate = Game.DefaultCamera;
                    }

                    if (candidate == null || !candidate.Exists())
                    {
                        continue;
                    }

                    position = candidate.Position;
                    rotation = candidate.Rotation;
                    float sourceFov = candidate.FOV;
                    if (!PhysicsMath.IsFinite(position) || !PhysicsMath.IsFinite(rotation))
                    {
                        continue;
                    }
                    // A field of view outside the open range 1 to 179, or a non-finite one, is
                    // ignored and the 65 default stays, while the pose is still used.
                    if (PhysicsMath.IsFinite(sourceFov) && sourceFov > 1f && sourceFov < 179f)
                    {
                        fov = sourceFov;
                    }
                    return true;
                }
                catch (NonExistingObjectException)
                {
                    continue;
                }
            }

            return false;
        }

        /// <summary>
        /// Allocates, places and activates a new camera and records its handle as activated by this
        /// script. On any failure it destroys whatever was created, sets the 2 s cooldown and
        /// rethrows to the caller.
        /// </summary>
        private GTA.Camera CreateOwnedCamera(GTA.Vector3 position, GTA.Vector3 rotation, float fov, string role)
        {
            GTA.Camera camera = null;
            try
            {
                camera = new GTA.Camera();
                if (!OwnedCameraExists(camera))
                {
                    throw new InvalidOperationException("Camera allocation failed.");
                }
                camera.Position = position;
                camera.Rotation = rotation;
                camera.FOV = fov;
                camera.Activate();
                // The handle goes into the activated set so DestroyOwnedCamera knows to deactivate
                // it even if the native reports it inactive.
                _activatedOwnedCameraHandles.Add(GetHandle(camera));
                SafeLog("Created " + role + " camera handle=" + GetHandle(camera)
                    + " fov=" + fov.ToString("0.0", CultureInfo.InvariantCulture) + ".");
                return camera;
            }
            catch
            {
                DestroyOwnedCamera(ref camera, role + " allocation rollback");
                _nextCameraAttemptAt = Game.GameTime + 2000;
                throw;
            }
        }

        /// <summary>
        /// Clears the caller's reference before any work, so the field is null even if cleanup
        /// throws. It removes the handle from the activated set, deactivates when needed, destroys
        /// the native camera, checks the result, and always deletes the wrapper.
        /// </summary>
        private void DestroyOwnedCamera(ref GTA.Camera camera, string reason)
        {
            GTA.Camera capturedCamera = camera;
            camera = null;
            if (capturedCamera == null)
            {
                return;
            }

            int handle = GetHandle(capturedCamera);
            // A zero handle means no game camera was ever bound, so there is nothing to deactivate
            // or destroy.
            if (handle == 0)
            {
                return;
            }

            bool activated = _activatedOwnedCameraHandles.Remove(handle);
            try
            {
                if (Function.Call<bool>("DOES_CAM_EXIST", handle))
                {
                    try
                    {
                        // Deactivation is attempted if this script activated the camera or it is
                        // still active. A failure there is logged but does not stop the destroy
                        // call below.
                        if (activated || Function.Call<bool>("IS_CAM_ACTIVE", handle))
                        {
                            capturedCamera.Deactivate();
                        }
                    }
                    catch (Exception deactivateError)
                    {
                        SafeLog("Camera deactivation failed handle=" + handle + ": " + deactivateError.GetType().Name + ".");
                    }
                    Function.Call("DESTROY_CAM", handle);
                    // Existence is checked again after DESTROY_CAM so a destroy that did not take
                    // effect is logged as such.
                    if (Function.Call<bool>("DOES_CAM_EXIST", handle))
                    {
                        SafeLog("Camera destruction did not complete handle=" + handle + " (" + reason + ").");
                    }
                    else
                    {
                        SafeLog("Destroyed camera handle=" + handle + " (" + reason + ").");
                    }
                }
            }
            catch (Exception error)
            {
                SafeLog("Camera cleanup failed handle=" + handle + " (" + reason + "): " + error.GetType().Name + ".");
            }
            finally
            {
                // The wrapper is deleted in finally even when native cleanup threw; a wrapper
                // whose object is already gone is ignored quietly.
                try { capturedCamera.Delete(); }
                catch (NonExistingObjectException) { }
                catch (Exception error) { SafeLog("Camera wrapper cleanup: " + error.GetType().Name + "."); }
            }
        }

        #endregion

        #region Kinetic breakage

        /// <summary>
        /// Runs when a grab starts. A new grab cancels any queued door break, then the target is
        /// probed. An eligible target that matches the stored handle, kind, model and door keeps
        /// its accumulator; any other eligible target gets a fresh one.
        /// </summary>
        private void BeginKineticHold(TargetRef target, GTA.Vector3 rayOrigin, GTA.Vector3 rayDirection)
        {
            if (_pendingDoorBreakVehicle != null)
            {
                ClearPendingDoorBreak("new manual grab");
            }
            // A disabled feature, null target or missing entity clears the accumulator, so
            // UpdateKineticHold finds no stress and does nothing.
            if (!_config.KineticBreakageEnabled || target == null || !target.Exists)
            {
                ClearKineticStress();
                return;
            }

            int doorIndex = -1;
            int modelHash;
            GTA.Vector3 outward = default(GTA.Vector3);
            bool eligible = false;
            SafeLog("Kinetic target probe begin kind=" + target.Kind + " handle=" + target.Handle + ".");
            try
            {
                // Doors are considered only for vehicles flagged as cars, and anchored props only
                // for objects; other kinds stay ineligible.
                if (target.Kind == TargetKind.Vehicle && _config.KineticDoorsEnabled && _heldVehicleIsCar)
                {
                    eligible = TrySelectDoorForKineticPull(target, rayOrigin, rayDirection, out doorIndex, out outward);
                }
                else if (target.Kind == TargetKind.Object && _config.KineticStaticObjectsEnabled)
                {
                    eligible = IsEligibleStaticObject(target, rayOrigin, rayDirection);
                }
                // The model hash is recorded only for eligible targets and is 0 when the probe
                // throws; it is part of the same-target identity below.
                modelHash = eligible ? target.Model.Hash : 0;
            }
            catch (Exception error)
            {
                SafeLog("Kinetic target check failed: " + error.GetType().Name + ".");
                modelHash = 0;
            }
            SafeLog("Kinetic target probe complete kind=" + target.Kind
                + " handle=" + target.Handle + " eligible=" + eligible + ".");

            if (!eligible)
            {
                ClearKineticStress();
                return;
            }

            int now = Game.GameTime;
            bool sameTarget = _kineticStress != null && _kineticTargetHandle == target.Handle
                && _kineticTargetKind == target.Kind && _kineticTargetModel == modelHash
                && _kineticDoorIndex == doorIndex;
            // When the same target is grabbed again, the time since the last sample is passed to
            // the accumulator as a not-pulling interval in seconds, for example 2500 ms becomes
            // 2.5.
            if (sameTarget)
            {
                int elapsed = now - _kineticLastSampleTime;
                if (elapsed > 0)
                {
                    _kineticStress.Update(false, 0f, 0f, elapsed / 1000f);
                }
            }
            else
            {
                // Doors and static props take their pull count and impulse thresholds from
                // separate config values.
                int requiredPulls = target.Kind == TargetKind.Vehicle
                    ? _config.KineticDoorPulls : _config.KineticStaticPulls;
                float requiredImpulse = target.Kind == TargetKind.Vehicle
                    ? _config.KineticDoorImpulse : _config.KineticStaticImpulse;
                _kineticStress = new KineticStressAccumulator(requiredPulls, requiredImpulse);
                SafeLog("Kinetic " + (target.Kind == TargetKind.Vehicle ? "door" : "static object")
                    + " armed handle=" + target.Handle + " door=" + doorIndex + " pulls=" + requiredPulls + ".");
            }

            // These identity fields are what UpdateKineticHold and KineticStatusForHud compare
            // against the held target before using _kineticStress.
            _kineticTargetHandle = target.Handle;
            _kineticTargetKind = target.Kind;
            _kineticTargetModel = modelHash;
            _kineticDoorIndex = doorIndex;
            _kineticDoorOutward = outward;
            _kineticLastSampleTime = now;
        }

        /// <summary>
        /// Casts the aim ray into the vehicle's local space, intersects it with the model's
        /// bounding box, and turns the hit point into normalized side, fore-aft and height values.
        /// It then asks KineticDoorGeometry for a door index.
        /// </summary>
        private bool TrySelectDoorForKineticPull(
            TargetRef target,
            GTA.Vector3 rayOrigin,
            GTA.Vector3 rayDirection,
            out int doorIndex,
            out GTA.Vector3 outward)
        {
            doorIndex = -1;
            outward = default(GTA.Vector3);

            ModelBounds bounds = GetModelBounds(target);
            // Two points are converted rather than the direction itself; the far point lies at
            // least 20 units out, or the maximum grab distance plus 10, and the local direction is
            // their normalized difference.
            GTA.Vector3 rayStart = target.Vehicle.GetOffset(rayOrigin);
            GTA.Vector3 rayEnd = target.Vehicle.GetOffset(rayOrigin + rayDirection
                * Math.Max(20f, _config.MaximumDistance + 10f));
            GTA.Vector3 localDirection = PhysicsMath.NormalizeSafe(rayEnd - rayStart, default(GTA.Vector3));
            float rayDistance;
            // A degenerate direction, a miss, a hit within 0.05 of the ray start, or a hit beyond
            // the grab range rejects the vehicle.
            if (PhysicsMath.Dot(localDirection, localDirection) < 0.0001f
                || !PhysicsMath.RayAabb(rayStart, localDirection, bounds.LocalMinimum, bounds.LocalMaximum, out rayDistance)
                || rayDistance <= 0.05f || rayDistance > _config.MaximumDistance)
            {
                return false;
            }

            GTA.Vector3 localPoint = rayStart + localDirection * rayDistance;
            float width = bounds.LocalMaximum.X - bounds.LocalMinimum.X;
            float length = bounds.LocalMaximum.Y - bounds.LocalMinimum.Y;
            float height = bounds.LocalMaximum.Z - bounds.LocalMinimum.Z;
            // Boxes narrower than 0.7, shorter than 1.8 or lower than 0.5 are rejected before the
            // ratios below divide by these sizes.
            if (width < 0.7f || length < 1.8f || height < 0.5f)
            {
                return false;
            }

            // Side runs from -1 at the min-X face to +1 at the max-X face and fore-aft from 0 at
            // min Y to 1 at max Y; with width 2, centre X 0 and hit X -0.9, side is -0.9, and with
            // min Y -2.4, length 4.8 and hit Y 0.6, fore-aft is 0.625.
            float side = (localPoint.X - bounds.LocalCenter.X) / (width * 0.5f);
            float foreAft = (localPoint.Y - bounds.LocalMinimum.Y) / length;
            float vertical = (localPoint.Z - bounds.LocalMinimum.Z) / height;
            int passengerSeats = target.Vehicle.PassengerSeats;
            doorIndex = KineticDoorGeometry.Select(side, foreAft, vertical, passengerSeats);
            if (doorIndex < 0)
            {
                return false;
            }

            SafeLog("Kinetic door candidate handle=" + target.Handle + " door=" + doorIndex
                + " passengerSeats=" + passengerSeats + " side=" + side.ToString("0.00", CultureInfo.InvariantCulture)
                + " foreAft=" + foreAft.ToString("0.00", CultureInfo.InvariantCulture) + ".");

            // The local hit point is kept so a queued break can carry it into
            // _pendingDoorLocalPoint.
            _kineticDoorLocalPoint = localPoint;
            outward = GetDoorOutwardDirection(target.Vehicle, doorIndex);
            // A zero-length outward vector, which comes from a failed normalization, makes the
            // door ineligible.
            return PhysicsMath.Dot(outward, outward) > 0.5f;
        }

        /// <summary>
        /// Converts a fixed local push direction into world space by offsetting it from the vehicle
        /// centre and subtracting the centre, so the vehicle's position cancels and its orientation
        /// remains. Indices 0 and 2 point to -X, 1 and 3 to +X, 4 up and slightly toward +Y, and 5
        /// up and slightly toward -Y.
        /// </summary>
        private static GTA.Vector3 GetDoorOutwardDirection(GTA.Vehicle vehicle, int doorIndex)
        {
            GTA.Vector3 centerWorld = vehicle.GetOffsetPosition(new GTA.Vector3(0f, 0f, 0f));
            GTA.Vector3 localDirection;
            switch (doorIndex)
            {
                case 0: localDirection = new GTA.Vector3(-1f, 0f, 0f); break;
                case 1: localDirection = new GTA.Vector3(1f, 0f, 0f); break;
                case 2: localDirection = new GTA.Vector3(-1f, 0f, 0f); break;
                case 3: localDirection = new GTA.Vector3(1f, 0f, 0f); break;
                case 4: localDirection = new GTA.Vector3(0f, 0.3f, 1f); break;
                case 5: localDirection = new GTA.Vector3(0f, -0.3f, 1f); break;
                default: localDirection = new GTA.Vector3(1f, 0f, 0f); break;
            }
            GTA.Vector3 outwardWorld = vehicle.GetOffsetPosition(localDirection);
            return PhysicsMath.NormalizeSafe(outwardWorld - centerWorld, default(GTA.Vector3));
        }

        /// <summary>
        /// A prop qualifies only outside missions and unsafe states, if it is not a mission entity,
        /// and if its bounding radius is finite, positive and within the configured maximum. The
        /// aim ray must also hit its padded bounds within grab range.
        /// </summary>
        private bool IsEligibleStaticObject(TargetRef target, GTA.Vector3 rayOrigin, GTA.Vector3 rayDirection)
        {
            if (_missionActiveThisTick || IsUnsafeState() || target.IsMissionEntity)
            {
                return false;
            }
            ModelBounds bounds = GetModelBounds(target);
            if (!PhysicsMath.IsFinite(bounds.Radius) || bounds.Radius <= 0f
                || bounds.Radius > _config.KineticMaximumObjectRadius)
            {
                return false;
            }

            GTA.Vector3 center = GetOffsetPosition(target, bounds.LocalCenter);
            float distance;
            if (!TryHitTargetBounds(target, bounds, center, bounds.Radius + _config.SelectionPadding, rayOrigin,
                rayDirection, out distance) || distance <= 0.05f || distance > _config.MaximumDistance)
            {
                return false;
            }

            int handle = target.Handle;
            bool hasPhysics = Function.Call<bool>("DOES_OBJECT_HAVE_PHYSICS", handle);
            bool attached = Function.Call<bool>("IS_OBJECT_ATTACHED", handle);
            bool staticObject = Function.Call<bool>("IS_OBJECT_STATIC", handle);
            bool uprooted = Function.Call<bool>("HAS_OBJECT_BEEN_UPROOTED", handle);
            SafeLog("Kinetic prop eligibility handle=" + handle + " model=" + target.Model.Hash
                + " physics=" + hasPhysics + " attached=" + attached + " static=" + staticObject
                + " uprooted=" + uprooted + ".");
            // It must have physics and be either attached, or static and not yet uprooted; any
            // other combination is rejected.
            return hasPhysics && (attached || (staticObject && !uprooted));
        }

        /// <summary>
        /// Called each physics frame while holding. It turns the hold error and applied force into
        /// an offset factor and a force factor between 0 and 1, feeds them to the accumulator, and
        /// performs the break when the accumulator reports it has triggered.
        /// </summary>
        private void UpdateKineticHold(GTA.Vector3 error, GTA.Vector3 appliedForce, GTA.Vector3 velocity,
            float appliedForceLimit = 0f)
        {
            // Samples are ignored unless the held entity is the one armed by BeginKineticHold,
            // matched by handle and kind.
            if (_kineticStress == null || _held == null || !_held.Exists
                || _held.Handle != _kineticTargetHandle || _held.Kind != _kineticTargetKind)
            {
                return;
            }

            // The frame time is capped at 0.05 s, so a 0.1 s frame counts as 0.05; a zero frame
            // time is skipped.
            float dt = PhysicsMath.Clamp(Game.LastFrameTime, 0f, 0.05f);
            if (dt <= 0f)
            {
                return;
            }
            _kineticLastSampleTime = Game.GameTime;
            float maximumSpeed = _held.Kind == TargetKind.Vehicle
                ? _config.KineticMaximumTargetSpeed : _config.KineticStaticMaximumTargetSpeed;
            // A non-finite sample or a target moving faster than the kind's speed limit is
            // recorded as holding without pulling.
            if (!PhysicsMath.IsFinite(error) || !PhysicsMath.IsFinite(appliedForce)
                || !PhysicsMath.IsFinite(velocity) || velocity.Length() > maximumSpeed)
            {
                _kineticStress.Update(true, 0f, 0f, dt);
                return;
            }

            float offset;
            float forceNormalized;
            float forceCap;
            if (_held.Kind == TargetKind.Vehicle)
            {
                // The outward direction is recomputed each frame because the car can rotate while
                // held; only the parts of error and force along it count.
                _kineticDoorOutward = GetDoorOutwardDirection(_held.Vehicle, _kineticDoorIndex);
                float outwardOffset = PhysicsMath.Dot(error, _kineticDoorOutward);
                float outwardForce = PhysicsMath.Dot(appliedForce, _kineticDoorOutward);
                // The force scale depends on the hold: a police car with assist on uses the hold's
                // police cap, and any other car uses the maximum force times the vehicle scale,
                // further scaled when the car has a driver.
                forceCap = _heldVehicleIsPoliceCar && _config.PoliceAssistEnabled
                    ? _vehicleHold.PoliceForceCap
                    : _config.MaximumForce * _config.VehicleMaxForceScale
                        * (_heldVehicleHasDriver ? _config.DrivenVehicleMaxForceScale : 1f);
                offset = outwardOffset;
                forceNormalized = outwardForce / Math.Max(0.01f, forceCap);
            }
            else if (_held.Kind == TargetKind.Object)
            {
                float forceMultiplier = GetForceMultiplier(_held);
                float power = _config.PullPower * PullStyleMultiplier();
                // Props use the caller's force limit when it is positive and finite; otherwise the
                // limit is the maximum force times the force multiplier and pull power, which is
                // floored at 0.05.
                float limit = appliedForceLimit > 0f && PhysicsMath.IsFinite(appliedForceLimit)
                    ? appliedForceLimit : _config.MaximumForce * Math.Max(0.05f, forceMultiplier * power);
                offset = error.Length();
                forceNormalized = appliedForce.Length() / Math.Max(0.01f, limit);
            }
            else
            {
                return;
            }

            float minimumError = _held.Kind == TargetKind.Vehicle
                ? _config.KineticMinimumError : _config.KineticStaticMinimumError;
            float minimumForceRatio = _held.Kind == TargetKind.Vehicle
                ? _config.KineticMinimumForceRatio : _config.KineticStaticMinimumForceRatio;
            // Offset 0.3 with a minimum error of 0.5 gives 0.3*0.7/0.5 = 0.42, and offsets of
            // about 0.71 or more give 1.
            float offsetFactor = PhysicsMath.Clamp(offset * 0.7f / Math.Max(0.01f, minimumError), 0f, 1f);
            float forceFactor = PhysicsMath.Clamp(forceNormalized, 0f, 1f);
            // A stretch without enough force earns no offset credit, so simply dragging the entity
            // far without pulling hard does not build progress.
            if (forceFactor < minimumForceRatio)
            {
                offsetFactor = 0f;
            }

            // Comparing the pull count before and after the update lets each newly counted pull be
            // logged once.
            int previousPullCount = _kineticStress.PullCount;
            bool triggered = _kineticStress.Update(true, offsetFactor, forceFactor, dt);
            if (_kineticStress.PullCount > previousPullCount)
            {
                SafeLog("Kinetic " + (_held.Kind == TargetKind.Vehicle ? "door" : "prop")
                    + " pull handle=" + _held.Handle + " door=" + _kineticDoorIndex
                    + " progress=" + _kineticStress.PullCount + "/" + _kineticStress.RequiredPullCount
                    + " impulse=" + _kineticStress.NormalizedForceImpulse.ToString("0.00", CultureInfo.InvariantCulture) + ".");
            }
            if (!triggered)
            {
                return;
            }

            SafeLog("Kinetic threshold handle=" + _held.Handle + " door=" + _kineticDoorIndex
                + " pulls=" + _kineticStress.PullCount + " impulse="
                + _kineticStress.NormalizedForceImpulse.ToString("0.00", CultureInfo.InvariantCulture) + ".");
            // The break runs only on the frame the accumulator reports triggered: doors are queued
            // for detachment and props are uprooted.
            if (_held.Kind == TargetKind.Vehicle)
            {
                BreakHeldVehicleDoor();
            }
            else
            {
                UprootHeldStaticObject();
            }
        }

        /// <summary>
        /// Gives HUD text such as "Front-left door 2/3: pull outward". It returns empty when
        /// nothing is armed, the accumulator has already triggered, or the held entity is not the
        /// armed one.
        /// </summary>
        private string KineticStatusForHud()
        {
            if (_pendingDoorBreakVehicle != null)
            {
                return DoorName(_pendingDoorBreakIndex) + ": detaching";
            }
            if (_kineticStress == null || _kineticStress.IsTriggered || _held == null || _held.Handle != _kineticTargetHandle
                || _held.Kind != _kineticTargetKind)
            {
                return string.Empty;
            }
            string target = _held.Kind == TargetKind.Vehicle ? DoorName(_kineticDoorIndex) : "Prop";
            string hint = _held.Kind == TargetKind.Vehicle ? "pull outward" : "tug again";
            // Once the pull count reaches the requirement without a trigger, the hint changes to
            // keep pulling.
            if (_kineticStress.PullCount >= _kineticStress.RequiredPullCount)
            {
                hint = "keep pulling";
            }
            return target + " " + _kineticStress.PullCount + "/" + _kineticStress.RequiredPullCount + ": " + hint;
        }

        /// <summary>
        /// The names follow the same 0 to 5 indices used by GetDoorOutwardDirection and the range
        /// check in BreakHeldVehicleDoor.
        /// </summary>
        private static string DoorName(int doorIndex)
        {
            switch (doorIndex)
            {
                case 0: return "Front-left door";
                case 1: return "Front-right door";
                case 2: return "Rear-left door";
                case 3: return "Rear-right door";
                case 4: return "Hood";
                case 5: return "Trunk";
                default: return "Door";
            }
        }

        /// <summary>
        /// Queues the armed door for detachment instead of breaking it at once. It snapshots the
        /// vehicle, handle, model, door, hit point and due time, requests an automatic handoff
        /// grab, and resets charge and kinetic state.
        /// </summary>
        private void BreakHeldVehicleDoor()
        {
            try
            {
                // Only door indices 0 to 5 are accepted, and only one break may be queued at a
                // time.
                if (_held == null || !_held.Exists || _held.Kind != TargetKind.Vehicle
                    || _kineticDoorIndex < 0 || _kineticDoorIndex > 5
                    || _pendingDoorBreakVehicle != null)
                {
                    return;
                }

                _pendingDoorBreakVehicle = _held.Vehicle;
                _pendingDoorBreakHandle = _held.Handle;
                // The model hash is stored with the handle so a later check can tell whether the
                // handle still refers to the same vehicle.
                _pendingDoorBreakModel = _held.Vehicle.Model.Hash;
                _pendingDoorBreakIndex = _kineticDoorIndex;
                _pendingDoorLocalPoint = _kineticDoorLocalPoint;
                // The break becomes due one DoorDetachTiming.ReleaseDelayMilliseconds after now,
                // starting at stage 0 with an empty list of observed objects.
                _pendingDoorBreakAt = Game.GameTime + DoorDetachTiming.ReleaseDelayMilliseconds;
                _pendingDoorBreakStage = 0;
                _pendingDoorAutoGrab = true;
                _pendingDoorObservedObjects.Clear();
                SafeLog("Kinetic door break queued handle=" + _pendingDoorBreakHandle
                    + " door=" + _pendingDoorBreakIndex + " model=" + _pendingDoorBreakModel
                    + " (automatic component handoff requested).");

                RestoreHeldVehicleEngine();
                EndChargeSound();
                _throwCharging = false;
                _throwChargeRatio = 0f;
                // Clearing the accumulator stops UpdateKineticHold from triggering again on the
                // same hold while the break is pending.
                ClearKineticStress();
            }
            catch (Exception error)
            {
                // If queuing throws partway, the partly filled pending state is cleared.
                ClearPendingDoorBreak("queue error");
                SafeLog("Kinetic door break queue failed: " + error.GetType().Name + ".");
            }
        }

        /// <summary>
        /// True only while a break is queued and the player still holds that same vehicle, matched
        /// by handle and model; any exception from the wrappers counts as false.
        /// </summary>
        private bool IsPendingDoorSourceHeld()
        {
            try
            {
                return _pendingDoorBreakVehicle != null
                    && _held != null
                    && _held.Kind == TargetKind.Vehicle
                    && _held.Exists
                    && _held.Handle == _pendingDoorBreakHandle
                    && _held.Vehicle.Model.Hash == _pendingDoorBreakModel;
            }
            catch
            {
                return false;
            }
        }

        private bool IsDoorHoldSuspended()
        {
            return IsPendingDoorSourceHeld();
        }

        /// <summary>
        /// True only for the queued vehicle itself, matched by handle and model, and only while the
        /// player is still holding it.
        /// </summary>
        private bool IsDoorForceSuspendedFor(TargetRef target)
        {
            if (_pendingDoorBreakVehicle == null || target == null || target.Kind != TargetKind.Vehicle)
            {
                return false;
            }

            try
            {
                return target.Handle == _pendingDoorBreakHandle
                    && target.Model.Hash == _pendingDoorBreakModel
                    && IsPendingDoorSourceHeld();
            }
            catch
            {
                return false;
            }
        }

        #endregion
    }
}
