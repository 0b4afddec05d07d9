/*
 * Picks the entity under the mouse cursor and pushes on grabbed entities with physics forces. A
 * camera ray is built from the cursor, either through a cached native world-to-screen calibration
 * or through a field-of-view fallback. FindTarget then scores cached vehicles, peds and objects
 * against that ray and against their projected screen rectangles. The force helpers send each kind
 * of entity to its own path: vehicles get ApplyForce, peds go through _pedImpulses, and objects
 * get a native impulse command. The caches and the projection calibration are refreshed on
 * game-time deadlines, and the Invalidate methods zero those deadlines so the next call rebuilds
 * them.
 */
using System;
using System.Drawing;
using System.Globalization;
using GTA;
using GTA.Native;
using Object = GTA.Object;

namespace LibertyHand
{
    public sealed partial class LibertyHandScript : Script
    {
        /// <summary>
        /// Game time after which TryGetProjectionCalibration measures the projection again;
        /// InvalidateProjectionCalibration sets it to 0 so the next call recalibrates.
        /// </summary>
        private int _nextProjectionCalibration;

        private static void ExecuteWorldImpulse(NativeImpulseCommand command)
        {
            // Arguments are passed in the fixed positional order the native expects, so
            // NativeImpulseCommand fields must keep this order: handle, force type, force, offset,
            // bone, then the three flags.
            Function.Call(
                command.Native,
                (Parameter)command.Handle,
                (Parameter)command.ForceType,
                (Parameter)command.Force.X,
                (Parameter)command.Force.Y,
                (Parameter)command.Force.Z,
                (Parameter)command.Offset.X,
                (Parameter)command.Offset.Y,
                (Parameter)command.Offset.Z,
                (Parameter)command.Bone,
                (Parameter)command.RelativeForce,
                (Parameter)command.RelativeOffset,
                (Parameter)command.ScaleByMass);
        }

        private void ApplyPedWorldImpulse(Ped ped, Vector3 force, Vector3 legacyOffset)
        {
            if (ped == null || !ped.Exists()) return;
            // A dead ped that this script has frozen is left alone, so an impulse cannot knock the
            // body out of its frozen pose.
            if (!ped.isAlive && _frozenByUs.ContainsKey(GetHandle(ped))) return;
            _pedImpulses.Apply(ped, force, legacyOffset, Game.GameTime);
        }

        private void ApplyTargetForce(TargetRef target, Vector3 force, Vector3 torque)
        {
            if (IsDoorForceSuspendedFor(target)) return;
            if (target.Kind == TargetKind.Vehicle)
            {
                // A squared length of at most 1e-6 means the torque is shorter than 0.001, so it
                // is treated as absent and the force-only overload is used.
                if (PhysicsMath.Dot(torque, torque) <= 1e-6f) target.Vehicle.ApplyForce(force);
                else target.Vehicle.ApplyForce(force, torque);
            }
            else if (target.Kind == TargetKind.Ped)
            {
                // For peds the torque vector is passed through as the legacy offset argument of
                // the ped impulse path, not as a rotation.
                ApplyPedWorldImpulse(target.Ped, force, torque);
            }
            else
            {
                // Objects ignore the torque and receive the force at a zero world offset.
                ApplyObjectWorldImpulse(target.Object, force, new Vector3());
            }
        }
        private void PrepareCorpseForInteraction(TargetRef target)
        {
            // Only live handles that are peds and are not in _frozenByUs get prepared; frozen ones
            // keep the state this script gave them.
            if (target == null || target.Kind != TargetKind.Ped || !target.Exists ||
                _frozenByUs.ContainsKey(target.Handle)) return;
            _pedImpulses.Prepare(target.Ped, Game.GameTime);
        }

        private static void ApplyObjectWorldImpulse(Object body, Vector3 force, Vector3 worldOffset)
        {
            if (body == null || !body.Exists()) return;
            NativeImpulseCommand command;
            if (!NativeImpulsePolicy.TryBuild(
                    NativeImpulseKind.Object, GetHandle(body), force, worldOffset, out command)) return;
            ExecuteWorldImpulse(command);
        }
        /// <summary>
        /// Stores the click point in the object's own axes so the grip follows the body as it
        /// turns. On any early return the target's grab-point fields keep whatever they held
        /// before.
        /// </summary>
        private void InitializeObjectGrabPoint(TargetRef target, Vector3 clickPoint)
        {
            if (target == null || target.Kind != TargetKind.Object || !target.Exists) return;
            // Hold state is cleared before the new grip is computed, so a failed computation never
            // leaves the previous object's hold active.
            ResetObjectHold();
            try
            {
                var body = target.Object;
                Vector3 localPoint;
                // The three offset positions are the body's origin moved one unit along its local
                // X, Y and Z, which gives the geometry helper the world-space axes it needs to
                // express the click point locally.
                if (!ObjectGripGeometry.TryGetLocalPoint(
                        clickPoint,
                        body.Position,
                        body.GetOffsetPosition(new Vector3(1.0f, 0.0f, 0.0f)),
                        body.GetOffsetPosition(new Vector3(0.0f, 1.0f, 0.0f)),
                        body.GetOffsetPosition(new Vector3(0.0f, 0.0f, 1.0f)),
                        out localPoint)) return;
                target.LocalGrabPoint = localPoint;
                target.UsesLocalGrabPoint = true;
            }
            catch (Exception exception)
            {
                SafeLog("Object local grip unavailable: " + exception.GetType().Name + ".");
            }
        }

        private void ResetObjectHold()
        {
            _objectHold.Reset();
            _objectHoldTarget = null;
        }

        /// <summary>
        /// Reads the native static flag. If the call throws, the body is reported as static.
        /// </summary>
        private static bool IsObjectStaticForHolding(Object body)
        {
            try
            {
                return Function.Call<bool>("IS_OBJECT_STATIC", (Parameter)GetHandle(body));
            }
            catch
            {
                return true;
            }
        }

        /// <summary>
        /// Arms a burst of motion samples: the deadline is set to now, so the first
        /// LogObjectMotionSample call logs at once, and up to six samples follow.
        /// </summary>
        private void BeginObjectMotionDiagnostics(TargetRef target)
        {
            _nextObjectMotionLogAt = Game.GameTime;
            _objectMotionLogsRemaining = 6;
            SafeLog(
                "Object hold model=" + target.Model.Hash + " handle=" + target.Handle +
                " localGrip=" + target.UsesLocalGrabPoint +
                " integralStrength=" + _config.ObjectIntegralStrength.ToString("0.00", CultureInfo.InvariantCulture) +
                ".");
        }

        private void LogObjectMotionSample(
            TargetRef target,
            Vector3 error,
            Vector3 velocity,
            Vector3 force,
            bool staticBody)
        {
            // Six samples at least 250 ms apart cover at least 1.25 s of the hold. After that the
            // counter sits at 0 until BeginObjectMotionDiagnostics re-arms it.
            if (_objectMotionLogsRemaining <= 0 || Game.GameTime < _nextObjectMotionLogAt) return;
            _objectMotionLogsRemaining--;
            _nextObjectMotionLogAt = Game.GameTime + 250;
            SafeLog(
                "Object hold motion handle=" + target.Handle +
                " static=" + staticBody +
                " error=" + FormatMotionVector(error) +
                " world=" + FormatMotionVector(velocity) +
                " force=" + FormatMotionVector(force) +
                " support=" + FormatMotionVector(_objectHold.Support) + ".");
        }
        /// <summary>
        /// Corpse preparation runs first for every ped target. The scenario release below applies
        /// only to living, non-player peds, only when ambient scenario peds are allowed and no
        /// mission is active this tick.
        /// </summary>
        private void PreparePedForManualInteraction(TargetRef target)
        {
            PrepareCorpseForInteraction(target);
            if (target == null || target.Kind != TargetKind.Ped || !target.Exists) return;
            if (_missionActiveThisTick || !_config.AllowAmbientScenarioPeds || target.IsPlayerPed) return;
            try
            {
                if (!target.Ped.isAlive) return;
                if (Function.Call<bool>("IS_CHAR_USING_ANY_SCENARIO", (Parameter)target.Handle))
                {
                    // Clearing all tasks pulls the ped out of its ambient scenario so it responds
                    // to the interaction instead of its scenario animation.
                    target.Ped.Task.ClearAll();
                    SafeLog("Released ambient scenario task for interaction handle=" + target.Handle + ".");
                }
            }
            catch (Exception exception)
            {
                SafeLog("Ambient scenario task release unavailable: " + exception.GetType().Name + ".");
            }
        }

        /// <summary>
        /// Builds a world ray from the camera through _interactionCursorPosition, whose coordinates
        /// are read as 0..1 screen fractions. The basis it computes is also stored in the _mouseRay
        /// fields.
        /// </summary>
        private bool TryBuildMouseRay(out Vector3 origin, out Vector3 direction)
        {
            origin = new Vector3();
            direction = new Vector3();
            try
            {
                Camera camera = Game.CurrentCamera;
                if (camera == null || !camera.Exists()) return false;
                origin = camera.Position;
                Vector3 forward = PhysicsMath.NormalizeSafe(camera.Direction, new Vector3(0.0f, 1.0f, 0.0f));
                Vector3 worldUp = new Vector3(0.0f, 0.0f, 1.0f);
                // Right is forward crossed with world up. When the camera looks straight up or
                // down the cross product is zero, so NormalizeSafe substitutes world X.
                Vector3 right = PhysicsMath.NormalizeSafe(PhysicsMath.Cross(forward, worldUp), new Vector3(1.0f, 0.0f, 0.0f));
                Vector3 up = PhysicsMath.NormalizeSafe(PhysicsMath.Cross(right, forward), worldUp);
                _mouseRayForward = forward;
                _mouseRayRight = right;
                _mouseRayUp = up;

                PointF cursor = _interactionCursorPosition;
                if (_config.UseNativeProjectionCalibration && TryGetProjectionCalibration(origin, forward, right, up))
                {
                    // Dividing the cursor's offset from the projected centre by the calibrated
                    // scale turns screen units back into a tangent offset along right and up.
                    // Screen Y grows downward, so _projectionUpScale comes out negative and the
                    // division flips the vertical sign.
                    float screenRight = (cursor.X - _projectionCenter.X) / _projectionRightScale;
                    float screenUp = (cursor.Y - _projectionCenter.Y) / _projectionUpScale;
                    direction = PhysicsMath.NormalizeSafe(
                        forward + right * (screenRight * _config.RayHorizontalScale) + up * (screenUp * _config.RayVerticalScale),
                        forward);
                    return PhysicsMath.IsFinite(origin) && PhysicsMath.IsFinite(direction);
                }

                // Fallback path: the cursor is mapped from 0..1 to -1..1, with Y flipped so that
                // positive means up.
                float normalizedX = PhysicsMath.Clamp(cursor.X, 0.0f, 1.0f) * 2.0f - 1.0f;
                float normalizedY = 1.0f - PhysicsMath.Clamp(cursor.Y, 0.0f, 1.0f) * 2.0f;
                Size resolution = Game.Resolution;
                float aspect = resolution.Height > 0 ? (float)resolution.Width / resolution.Height : 16.0f / 9.0f;
                float fov = PhysicsMath.Clamp(camera.FOV, 10.0f, 140.0f);
                // fov * PI / 360 is half the field of view in radians. Example: FOV 60 gives tan
                // 30° ≈ 0.577. At the right screen edge (X = 1) on a 16:9 screen, the right
                // component is 1 × 0.577 × 1.778 ≈ 1.03, times RayHorizontalScale.
                float tangent = (float)Math.Tan(fov * Math.PI / 360.0);
                direction = PhysicsMath.NormalizeSafe(
                    forward +
                    right * (normalizedX * tangent * aspect * _config.RayHorizontalScale) +
                    up * (normalizedY * tangent * _config.RayVerticalScale),
                    forward);
                return PhysicsMath.IsFinite(origin) && PhysicsMath.IsFinite(direction);
            }
            catch
            {
                // Any exception from the camera or the math yields no ray; the out values are left
                // at zero vectors.
                return false;
            }
        }

        /// <summary>
        /// Measures how the native projection maps camera-space tangents to screen units and caches
        /// the result until the interval elapses. Returns false when projection fails or gives a
        /// degenerate scale.
        /// </summary>
        private bool TryGetProjectionCalibration(Vector3 origin, Vector3 forward, Vector3 right, Vector3 up)
        {
            if (_nativeProjectionUnavailable) return false;
            int now = Game.GameTime;
            // A cached calibration is reused until its deadline, so the three native projections
            // run at most once per ProjectionCalibrationIntervalMs.
            if (_projectionCalibrated && now < _nextProjectionCalibration) return true;
            // The marker sits 20 units ahead; the probes 5 units to the right and 5 units up are
            // therefore at a tangent of 5 / 20 = 0.25, which is why the pixel deltas below are
            // divided by 0.25.
            Vector3 marker = origin + forward * 20.0f;
            PointF center;
            PointF horizontal;
            PointF vertical;
            try
            {
                // A probe that merely falls off screen returns false for this call only; only an
                // exception disables native calibration.
                if (!TryProjectWorldToScreen(marker, out center)) return false;
                if (!TryProjectWorldToScreen(marker + right * 5.0f, out horizontal)) return false;
                if (!TryProjectWorldToScreen(marker + up * 5.0f, out vertical)) return false;
            }
            catch (Exception exception)
            {
                // An exception marks native projection unavailable for the rest of the session,
                // and the failure is logged only once, so every later ray uses the FOV fallback.
                _nativeProjectionUnavailable = true;
                if (!_nativeProjectionFailureLogged)
                {
                    _nativeProjectionFailureLogged = true;
                    SafeLog("Native projection calibration unavailable: " + exception.GetType().Name + ". Using FOV fallback.");
                }
                return false;
            }
            float rightScale = (horizontal.X - center.X) / 0.25f;
            float upScale = (vertical.Y - center.Y) / 0.25f;
            // A scale below 0.01 in magnitude would blow up the division in TryBuildMouseRay, so
            // such a calibration is rejected and the old values stay in place.
            if (Math.Abs(rightScale) < 0.01f || Math.Abs(upScale) < 0.01f) return false;
            _projectionCenter = center;
            _projectionRightScale = rightScale;
            _projectionUpScale = upScale;
            _projectionCalibrated = true;
            _nextProjectionCalibration = now + _config.ProjectionCalibrationIntervalMs;
            return true;
        }

        private static bool TryProjectWorldToScreen(Vector3 world, out PointF screen)
        {
            screen = new PointF();
            // The native writes the screen coordinates through these float pointers; the using
            // blocks release them after the values are read.
            using (Pointer x = new Pointer(typeof(float)))
            using (Pointer y = new Pointer(typeof(float)))
            {
                bool onScreen = Function.Call<bool>(
                    "GET_SCREEN_COORD_FROM_WORLD_COORD",
                    (Parameter)world.X,
                    (Parameter)world.Y,
                    (Parameter)world.Z,
                    x,
                    y);
                float sx = (float)x;
                float sy = (float)y;
                if (float.IsNaN(sx) || float.IsInfinity(sx) || float.IsNaN(sy) || float.IsInfinity(sy)) return false;
                screen = new PointF(sx, sy);
                // A point is accepted when the native reports it on screen, or when its
                // coordinates lie within a quarter-screen margin. Near-edge probes and bone
                // samples therefore still produce usable coordinates.
                return onScreen || (sx >= -0.25f && sx <= 1.25f && sy >= -0.25f && sy <= 1.25f);
            }
        }
        /// <summary>
        /// Tries the native projection when calibration is enabled, swallowing its exceptions, and
        /// falls back to the camera-math projection on any failure.
        /// </summary>
        private bool TryProjectWorldToScreenSafe(Vector3 world, out PointF screen)
        {
            if (_config.UseNativeProjectionCalibration)
            {
                try
                {
                    if (TryProjectWorldToScreen(world, out screen)) return true;
                }
                catch
                {
                }
            }
            return TryProjectWorldToScreenFallback(world, out screen);
        }
        /// <summary>
        /// Projects with the same camera basis and FOV model as TryBuildMouseRay's fallback, so a
        /// ray built from the returned point passes back near the world point.
        /// </summary>
        private bool TryProjectWorldToScreenFallback(Vector3 world, out PointF screen)
        {
            screen = new PointF();
            try
            {
                Camera camera = Game.CurrentCamera;
                if (camera == null || !camera.Exists()) return false;
                Vector3 origin = camera.Position;
                Vector3 forward = PhysicsMath.NormalizeSafe(camera.Direction, new Vector3(0.0f, 1.0f, 0.0f));
                Vector3 worldUp = new Vector3(0.0f, 0.0f, 1.0f);
                Vector3 right = PhysicsMath.NormalizeSafe(PhysicsMath.Cross(forward, worldUp), new Vector3(1.0f, 0.0f, 0.0f));
                Vector3 up = PhysicsMath.NormalizeSafe(PhysicsMath.Cross(right, forward), worldUp);
                Vector3 delta = world - origin;
                float depth = PhysicsMath.Dot(delta, forward);
                // Points behind the camera, or within 0.1 units in front of it, have no meaningful
                // projection and are rejected before the division by depth.
                if (depth <= 0.1f) return false;

                Size resolution = Game.Resolution;
                float aspect = resolution.Height > 0 ? (float)resolution.Width / resolution.Height : 16.0f / 9.0f;
                float fov = PhysicsMath.Clamp(camera.FOV, 10.0f, 140.0f);
                float tangent = (float)Math.Tan(fov * Math.PI / 360.0);
                float normalizedX = PhysicsMath.Dot(delta, right) / Math.Max(0.001f, depth * tangent * aspect);
                float normalizedY = PhysicsMath.Dot(delta, up) / Math.Max(0.001f, depth * tangent);
                // Converts -1..1 back to 0..1 with Y pointing down. Example: a point exactly on
                // the forward axis has normalizedX and normalizedY of 0 and lands at (0.5, 0.5).
                screen = new PointF(0.5f + normalizedX * 0.5f, 0.5f - normalizedY * 0.5f);
                // The accepted window is half a screen beyond each edge, wider than the native
                // path's quarter-screen margin.
                return screen.X >= -0.5f && screen.X <= 1.5f && screen.Y >= -0.5f && screen.Y <= 1.5f;
            }
            catch
            {
                return false;
            }
        }

        private void InvalidateProjectionCalibration()
        {
            _projectionCalibrated = false;
            _nextProjectionCalibration = 0;
        }
        /// <summary>
        /// Returns the candidate with the lowest score, or null. When null is returned,
        /// nearestDistance stays float.MaxValue. bestScore is shared across both lists, so an
        /// object can beat a vehicle or ped and the reverse.
        /// </summary>
        private TargetRef FindTarget(Vector3 rayOrigin, Vector3 rayDirection, out float nearestDistance)
        {
            nearestDistance = float.MaxValue;
            float bestScore = float.MaxValue;
            TargetRef nearest = null;
            RefreshTargetCaches(rayOrigin);
            for (int i = 0; i < _dynamicTargetCache.Count; i++)
                ConsiderTarget(_dynamicTargetCache[i], rayOrigin, rayDirection, ref nearest, ref nearestDistance, ref bestScore);
            for (int i = 0; i < _objectTargetCache.Count; i++)
                ConsiderTarget(_objectTargetCache[i], rayOrigin, rayDirection, ref nearest, ref nearestDistance, ref bestScore);
            return nearest;
        }
        /// <summary>
        /// The dynamic list (vehicles and peds) and the object list are rebuilt on separate
        /// deadlines. Between rebuilds the same TargetRef instances are reused, and each is
        /// re-checked in ConsiderTarget.
        /// </summary>
        private void RefreshTargetCaches(Vector3 center)
        {
            int now = Game.GameTime;
            if (now >= _nextDynamicCacheRefresh)
            {
                _dynamicTargetCache.Clear();
                // The cache radius is 20 units beyond MaximumDistance, so entities just out of
                // range are already cached if they move closer before the next rebuild.
                float maxDistance = _config.MaximumDistance + 20.0f;
                if (_config.AllowVehicles)
                {
                    Vehicle[] vehicles = World.GetVehicles(center, maxDistance);
                    if (vehicles != null)
                        for (int i = 0; i < vehicles.Length; i++)
                            if (vehicles[i] != null) _dynamicTargetCache.Add(new TargetRef { Kind = TargetKind.Vehicle, Vehicle = vehicles[i] });
                }
                if (_config.AllowPeds)
                {
                    Ped player = Player.Character;
                    int playerHandle = GetHandle(player);
                    bool playerCached = false;
                    // Peds come from a world-wide list and are filtered by distance here. A ped
                    // that throws while being read is skipped rather than ending the rebuild.
                    Ped[] peds = World.GetAllPeds();
                    if (peds != null)
                    {
                        for (int i = 0; i < peds.Length; i++)
                        {
                            Ped ped = peds[i];
                            if (ped == null) continue;
                            try
                            {
                                if (!ped.Exists() || !PhysicsMath.IsFinite(ped.Position)) continue;
                                if ((ped.Position - center).Length() > maxDistance) continue;
                                bool isPlayer = GetHandle(ped) == playerHandle;
                                if (isPlayer) playerCached = true;
                                _dynamicTargetCache.Add(new TargetRef { Kind = TargetKind.Ped, Ped = ped, IsPlayerPed = isPlayer });
                            }
                            catch
                            {
                            }
                        }
                    }
                    // The player is appended when AllowPlayerPed is set and the distance filter
                    // dropped them or they were missing from the world list, so the player can
                    // still be picked.
                    if (_config.AllowPlayerPed && !playerCached && player != null)
                        _dynamicTargetCache.Add(new TargetRef { Kind = TargetKind.Ped, Ped = player, IsPlayerPed = true });
                }
                else if (_config.AllowPlayerPed && Player.Character != null)
                {
                    _dynamicTargetCache.Add(new TargetRef { Kind = TargetKind.Ped, Ped = Player.Character, IsPlayerPed = true });
                }
                _nextDynamicCacheRefresh = now + _config.DynamicEntityCacheMs;
            }
            // Turning AllowObjects off empties the object cache right away rather than waiting for
            // its deadline.
            if (_config.AllowObjects)
            {
                if (now >= _nextObjectCacheRefresh)
                {
                    _objectTargetCache.Clear();
                    Object[] objects = World.GetAllObjects();
                    if (objects != null)
                    {
                        float maxDistance = _config.MaximumDistance + 10.0f;
                        for (int i = 0; i < objects.Length; i++)
                        {
                            Object body = objects[i];
                            if (body == null) continue;
                            try
                            {
                                if ((body.Position - center).Length() <= maxDistance)
                                    _objectTargetCache.Add(new TargetRef { Kind = TargetKind.Object, Object = body });
                            }
                            catch
                            {
                            }
                        }
                    }
                    _nextObjectCacheRefresh = now + _config.ObjectEntityCacheMs;
                }
            }
            else
            {
                _objectTargetCache.Clear();
            }
        }
        /// <summary>
        /// Clears all three caches and zeroes both deadlines, so the next RefreshTargetCaches
        /// rebuilds immediately and model bounds are read again.
        /// </summary>
        private void InvalidateTargetCaches()
        {
            _dynamicTargetCache.Clear();
            _objectTargetCache.Clear();
            _modelBoundsCache.Clear();
            _nextDynamicCacheRefresh = 0;
            _nextObjectCacheRefresh = 0;
        }

        /// <summary>
        /// Scores one candidate and replaces the current best only if its score is strictly lower,
        /// so on a tie the earlier candidate wins. Any exception silently drops the candidate.
        /// </summary>
        private void ConsiderTarget(
            TargetRef candidate,
            Vector3 rayOrigin,
            Vector3 rayDirection,
            ref TargetRef nearest,
            ref float nearestDistance,
            ref float bestScore)
        {
            try
            {
                if (!IsTargetAllowed(candidate)) return;
                Vector3 position = candidate.Position;
                if (!PhysicsMath.IsFinite(position)) return;
                float centerDistance = (position - rayOrigin).Length();
                if (centerDistance > _config.MaximumDistance + 10.0f) return;
                ModelBounds bounds = GetModelBounds(candidate);
                Vector3 boundsCenter = bounds.LocalCenter;
                float radius = bounds.Radius + _config.SelectionPadding;
                // Selection radii are clamped per kind: peds 0.35–1.35, vehicles 0.75–8, objects
                // 0.2–5. This keeps tiny props clickable and stops huge bounds from swallowing the
                // cursor.
                if (candidate.Kind == TargetKind.Ped) radius = PhysicsMath.Clamp(radius, 0.35f, 1.35f);
                else if (candidate.Kind == TargetKind.Vehicle) radius = PhysicsMath.Clamp(radius, 0.75f, 8.0f);
                else radius = PhysicsMath.Clamp(radius, 0.2f, 5.0f);
                Vector3 worldBoundsCenter = GetOffsetPosition(candidate, boundsCenter);

                RectangleF screenBounds = new RectangleF();
                bool hasScreenBounds = false;
                bool insideScreenBounds = false;
                float screenDistance = 0.0f;
                float screenSpan = 0.0f;
                if (_config.UseScreenSpaceSelection)
                {
                    hasScreenBounds = TryGetTargetScreenBounds(candidate, out screenBounds);
                    if (hasScreenBounds)
                    {
                        RectangleF selectionBounds = ExpandScreenRect(screenBounds, _config.SelectionScreenPadding);
                        PointF cursor = _interactionCursorPosition; screenDistance = DistanceToRect(cursor, selectionBounds);
                        // With screen-space selection, a candidate whose projected rectangle
                        // exists but sits farther than the tolerance from the cursor is rejected
                        // before any ray test.
                        insideScreenBounds = screenDistance <= _config.SelectionScreenTolerance;
                        if (!insideScreenBounds) return;
                        PointF screenCenter = new PointF(
                            screenBounds.Left + screenBounds.Width * 0.5f,
                            screenBounds.Top + screenBounds.Height * 0.5f);
                        screenSpan = Distance(cursor, screenCenter);
                    }
                }

                float distance;
                bool geometryHit = TryHitTargetBounds(
                    candidate, bounds, worldBoundsCenter, radius, rayOrigin, rayDirection, out distance);
                // A candidate is kept if the ray hits its bounds or the cursor is within its
                // screen rectangle. Without a geometry hit, the distance to the entity's centre is
                // used.
                if (!geometryHit && !insideScreenBounds) return;
                if (!geometryHit) distance = centerDistance;
                if (distance < _config.MinimumDistance * 0.25f || distance > _config.MaximumDistance) return;
                float score = distance;
                if (_config.UseScreenSpaceSelection)
                {
                    if (hasScreenBounds)
                        score = screenDistance * 1000.0f + screenSpan * 4.0f +
                                distance * _config.SelectionDepthWeight;
                }
                if (score >= bestScore) return;
                nearest = candidate;
                nearestDistance = distance;
                bestScore = score;
            }
            catch
            {
            }
        }
        /// <summary>
        /// Tries the most specific shape first: pose bones for dead or ragdolling peds, then a
        /// padded local box for vehicles, then a sphere around the bounds centre. A vehicle that
        /// fails its box setup falls through to the sphere.
        /// </summary>
        private bool TryHitTargetBounds(
            TargetRef target,
            ModelBounds bounds,
            Vector3 center,
            float radius,
            Vector3 rayOrigin,
            Vector3 rayDirection,
            out float hitDistance)
        {
            hitDistance = 0.0f;
            Vector3[] posePoints;
            if (TryGetPedPosePoints(target, out posePoints))
                return PedPoseGeometry.RayHit(
                    posePoints,
                    rayOrigin,
                    rayDirection,
                    Math.Max(0.2f, _config.SelectionPadding),
                    out hitDistance);
            if (target.Kind == TargetKind.Vehicle)
            {
                try
                {
                    // Both ray endpoints are moved into the vehicle's local frame, so the box test
                    // can use the model's axis-aligned local bounds however the vehicle is
                    // rotated.
                    Vector3 localOrigin = target.Vehicle.GetOffset(rayOrigin);
                    Vector3 localEnd = target.Vehicle.GetOffset(
                        rayOrigin + rayDirection * Math.Max(
                            20.0f,
                            _config.MaximumDistance + 10.0f));
                    Vector3 localDirection = PhysicsMath.NormalizeSafe(
                        localEnd - localOrigin,
                        new Vector3());
                    // A zero local direction (the two endpoints map to the same point) cannot be
                    // box-tested, so control drops to the sphere test.
                    if (PhysicsMath.Dot(localDirection, localDirection) > 0.0001f)
                    {
                        float padding = Math.Max(0.05f, _config.SelectionPadding);
                        Vector3 boundsMin = new Vector3(
                            bounds.LocalMinimum.X - padding,
                            bounds.LocalMinimum.Y - padding,
                            bounds.LocalMinimum.Z - padding);
                        Vector3 boundsMax = new Vector3(
                            bounds.LocalMaximum.X + padding,
                            bounds.LocalMaximum.Y + padding,
                            bounds.LocalMaximum.Z + padding);
                        return PhysicsMath.RayAabb(
                            localOrigin,
                            localDirection,
                            boundsMin,
                            boundsMax,
                            out hitDistance);
                    }
                }
                catch
                {
                }
            }
            return PhysicsMath.RaySphere(rayOrigin, rayDirection, center, radius, out hitDistance);
        }

        /// <summary>
        /// Builds a point set from the bones in PedPoseBones for peds that are dead or ragdolling;
        /// a living ped that is not ragdolling gets no pose points.
        /// </summary>
        private static bool TryGetPedPosePoints(TargetRef target, out Vector3[] points)
        {
            points = null;
            if (target == null || target.Kind != TargetKind.Ped || !target.Exists) return false;
            try
            {
                Ped ped = target.Ped;
                if (ped.isAlive && !ped.isRagdoll) return false;
                Vector3 fallback = ped.Position;
                Vector3[] candidate = new Vector3[PedPoseBones.Length];
                float span = 0.0f;
                int valid = 0;
                for (int i = 0; i < candidate.Length; i++)
                {
                    // Each slot starts at the ped's position, so a bone that throws, is not finite
                    // or lies more than 3 units away keeps that fallback.
                    candidate[i] = fallback;
                    try
                    {
                        Vector3 bone = ped.GetBonePosition(PedPoseBones[i]);
                        if (!PhysicsMath.IsFinite(bone) || (bone - fallback).Length() > 3.0f) continue;
                        candidate[i] = bone;
                        valid++;
                        span = Math.Max(span, (bone - fallback).Length());
                    }
                    catch
                    {
                    }
                }
                // At least three real bones, spread at least 0.2 units from the ped's position,
                // are required; otherwise the pose is treated as collapsed and the caller uses its
                // other shapes.
                if (valid < 3 || span < 0.2f) return false;
                points = candidate;
                return true;
            }
            catch
            {
                return false;
            }
        }

        private bool TryGetPedPoseScreenBounds(TargetRef target, out RectangleF bounds, bool allowNativeProjection)
        {
            bounds = new RectangleF();
            Vector3[] points;
            if (!TryGetPedPosePoints(target, out points)) return false;
            try
            {
                Camera camera = Game.CurrentCamera;
                if (camera == null || !camera.Exists()) return false;
                Vector3 forward = PhysicsMath.NormalizeSafe(camera.Direction, new Vector3(0.0f, 1.0f, 0.0f));
                // Right and up are scaled to 0.22 units, and each bone is sampled at that distance
                // to its left, right, below and above, which pads the projected box around the
                // limbs.
                Vector3 right = PhysicsMath.NormalizeSafe(
                    PhysicsMath.Cross(forward, new Vector3(0.0f, 0.0f, 1.0f)),
                    new Vector3(1.0f, 0.0f, 0.0f)) * 0.22f;
                Vector3 up = PhysicsMath.NormalizeSafe(
                    PhysicsMath.Cross(right, forward),
                    new Vector3(0.0f, 0.0f, 1.0f)) * 0.22f;

                float left = float.MaxValue;
                float top = float.MaxValue;
                float rightEdge = float.MinValue;
                float bottom = float.MinValue;
                int projectedSamples = 0;
                for (int i = 0; i < points.Length; i++)
                {
                    for (int corner = 0; corner < 4; corner++)
                    {
                        Vector3 sample = points[i] +
                                         (corner < 2 ? right * (corner == 0 ? -1.0f : 1.0f) : up * (corner == 2 ? -1.0f : 1.0f));
                        PointF projected;
                        // When allowNativeProjection is false, only the camera-math fallback is
                        // used and the native projection is never called.
                        bool ok = allowNativeProjection
                            ? TryProjectWorldToScreenSafe(sample, out projected)
                            : TryProjectWorldToScreenFallback(sample, out projected);
                        if (!ok)
                            continue;
                        left = Math.Min(left, projected.X);
                        top = Math.Min(top, projected.Y);
                        rightEdge = Math.Max(rightEdge, projected.X);
                        bottom = Math.Max(bottom, projected.Y);
                        projectedSamples++;
                    }
                }
                // Fewer than two projected samples, or a rectangle with no width or height, gives
                // no screen bounds.
                if (projectedSamples < 2 || rightEdge <= left || bottom <= top) return false;
                bounds = RectangleF.FromLTRB(left, top, rightEdge, bottom);
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Returns 0 for a point inside or on the rectangle. Outside it, the distance is measured
        /// to the nearest edge or corner. Example: a point at (0.6, 0.5) next to a rectangle whose
        /// right edge is 0.5 and whose Y-range covers 0.5 gives 0.1.
        /// </summary>
        private static float DistanceToRect(PointF point, RectangleF bounds)
        {
            float dx = 0.0f;
            if (point.X < bounds.Left) dx = bounds.Left - point.X;
            else if (point.X > bounds.Right) dx = point.X - bounds.Right;
            float dy = 0.0f;
            if (point.Y < bounds.Top) dy = bounds.Top - point.Y;
            else if (point.Y > bounds.Bottom) dy = point.Y - bounds.Bottom;
            return (float)Math.Sqrt(dx * dx + dy * dy);
        }

        private static float Distance(PointF a, PointF b)
        {
            float dx = a.X - b.X;
            float dy = a.Y - b.Y;
            return (float)Math.Sqrt(dx * dx + dy * dy);
        }
        private ModelBounds GetModelBounds(TargetRef candidate)
        {
            // Bounds are keyed by model hash, so every entity of one model shares a cache entry
            // while CacheModelBounds is on.
            Model model = candidate.Model;
            int modelHash = model.Hash;
            ModelBounds bounds;
            if (_config.CacheModelBounds && _modelBoundsCache.TryGetValue(modelHash, out bounds)) return bounds;
            Vector3 minimum = new Vector3();
            Vector3 maximum = new Vector3();
            model.GetDimensions(ref minimum, ref maximum);
            bounds = new ModelBounds
            {
                LocalMinimum = minimum,
                LocalMaximum = maximum,
                LocalCenter = (minimum + maximum) * 0.5f,
                Radius = (maximum - minimum).Length() * 0.5f
            };
            if (_config.CacheModelBounds) _modelBoundsCache[modelHash] = bounds;
            return bounds;
        }

        private Vector3 GetOffsetPosition(TargetRef target, Vector3 localOffset)
        {
            if (target.Kind == TargetKind.Vehicle) return target.Vehicle.GetOffsetPosition(localOffset);
            if (target.Kind == TargetKind.Ped) return target.Ped.GetOffsetPosition(localOffset);
            return target.Object.GetOffsetPosition(localOffset);
        }

        /// <summary>
        /// Applies the configuration filters. Any exception, such as reading an entity that has
        /// just disappeared, counts as not allowed.
        /// </summary>
        private bool IsTargetAllowed(TargetRef target)
        {
            if (!target.Exists) return false;
            try
            {
                Ped player = Player.Character;
                bool isPlayerPed = target.Kind == TargetKind.Ped && GetHandle(target.Ped) == GetHandle(player);
                if (target.Kind == TargetKind.Ped)
                {
                    if (isPlayerPed && !_config.AllowPlayerPed) return false;
                    if (!_config.AllowPedsInVehicles && target.Ped.isInVehicle()) return false;
                }
                else if (target.Kind == TargetKind.Vehicle && !_config.AllowPlayerVehicle)
                {
                    // The player's current vehicle is excluded by handle only when
                    // AllowPlayerVehicle is off.
                    Vehicle currentVehicle = player.CurrentVehicle;
                    if (currentVehicle != null && currentVehicle.Exists() && GetHandle(currentVehicle) == GetHandle(target.Vehicle)) return false;
                }
                bool missionEntity = target.IsMissionEntity;
                bool allowedAmbientScenarioPed = false;
                // The scenario native is queried only for non-player mission peds when ambient
                // scenario peds are allowed and no mission is active. In every other case the
                // exception stays false.
                if (target.Kind == TargetKind.Ped && !isPlayerPed && missionEntity &&
                    _config.AllowAmbientScenarioPeds && !_missionActiveThisTick)
                {
                    bool usingScenario = Function.Call<bool>(
                        "IS_CHAR_USING_ANY_SCENARIO", (Parameter)target.Handle);
                    allowedAmbientScenarioPed = PedTargetPolicy.AllowsAmbientScenarioException(
                        _config.AllowAmbientScenarioPeds, _missionActiveThisTick, isPlayerPed,
                        usingScenario, missionEntity);
                }
                // With mission entities disallowed, a mission entity is rejected unless one
                // exception applies: it is an allowed ambient scenario ped, it is the player ped
                // with AllowPlayerPed set and no active mission, or it is a vehicle with
                // AllowAmbientMissionVehicles set and no active mission.
                if (!_config.AllowMissionEntities && missionEntity && !allowedAmbientScenarioPed &&
                    (!isPlayerPed || !_config.AllowPlayerPed || _missionActiveThisTick) &&
                    (target.Kind != TargetKind.Vehicle || !_config.AllowAmbientMissionVehicles || _missionActiveThisTick))
                    return false;
                // While a mission is active and mission entities are disallowed, every object is
                // rejected, whether or not it is flagged as a mission entity.
                if (!_config.AllowMissionEntities && target.Kind == TargetKind.Object && _missionActiveThisTick) return false;
                return true;
            }
            catch
            {
                return false;
            }
        }
        /// <summary>
        /// Starts ped holding from a world control point. ResetPedHold below clears that hold state
        /// again.
        /// </summary>
        private void BeginPedHold(Vector3 controlPoint)
        {
            _pedHold.Begin(controlPoint);
        }

        private void ResetPedHold()
        {
            _pedHold.Reset();
        }
    }
}
