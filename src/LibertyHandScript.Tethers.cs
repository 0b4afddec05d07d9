/*
 * Keeps a list of cable links between pairs of game targets and turns them into forces each frame,
 * alongside the script's constructor and many of its shared fields. UpdateTethers is the per-frame
 * path: it drops links whose ends are gone, merges shared endpoints into solver bodies, solves the
 * whole network at once, and then uses the results to snap links, start Euphoria hand grabs and
 * balance reactions on peds, and sum one clamped force per target. RemoveTetherAt and ClearTethers
 * tear links down and stop any ped behaviour a link started. DrawTethers projects the VisualA and
 * VisualB points that UpdateTethers last wrote, so the drawn cable follows the latest solved
 * state.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Windows.Forms;
using GTA;
using GTA.Euphoria;
using GTA.Native;

namespace LibertyHand
{
    public sealed partial class LibertyHandScript : Script
    {
        private readonly AuraTraceBridge _auraTrace = new AuraTraceBridge();
        private readonly AuraRendererBridge _auraRenderer = new AuraRendererBridge();
        private float _auraCadenceMinimum = float.MaxValue;
        private readonly HandMenuState _menu = new HandMenuState();
        private readonly HandMenuRenderer _menuRenderer = new HandMenuRenderer();
        private readonly HandMenuPointerInput _menuPointerInput = new HandMenuPointerInput();
        private PointF _menuCursorPosition = new PointF(0.5f, 0.5f);
        private readonly Dictionary<string, MenuSetting> _menuSettings =
            new Dictionary<string, MenuSetting>();
        private readonly HashSet<string> _menuChangedFields =
            new HashSet<string>();
        private string _menuFeedback = string.Empty;

        /// <summary>
        /// Wires the script to the game: file paths sit in the game's scripts folder, the log is
        /// reset before configuration loads, and the enabled flag is copied from configuration once
        /// here.
        /// </summary>
        public LibertyHandScript()
        {
            _pedImpulses = new PedImpulseRuntime(SafeLog);
            // An interval of zero asks for ticks with no delay between them, which the per-frame
            // tether and hold updates rely on.
            Interval = 0;
            _iniPath = Path.Combine(
                Game.InstallFolder, "scripts", "LibertyHand.ini");
            _logPath = Path.Combine(
                Game.InstallFolder, "scripts", "LibertyHand.log");
            ResetLog();
            LoadConfiguration(false);
            _runtimeEnabled = _config.Enabled;
            Tick += OnTick;
            KeyDown += OnKeyDown;
            PerFrameDrawing += OnDraw;
            // Both aura bridges are shut down when the app domain unloads, and not only when the
            // script stops.
            AppDomain.CurrentDomain.DomainUnload += delegate { _auraTrace.Shutdown(SafeLog); _auraRenderer.Shutdown(); };
            SafeLog("Loaded for GTA IV " + Game.Version +
                    "; episode=" + SafeEpisodeName() + ".");
            // The notice needs both flags set. Its 4000 ms budget is logged as whole seconds, so
            // 4000 / 1000 is reported as 4.
            if (_config.NotifyOnLoad && _config.ShowNotifications)
            {
                _startupNotice = "Hold " +
                                 FriendlyKey(_config.InteractionKey) +
                                 " to enter Interaction Mode.";
                _startupNoticeRemainingMs = 4000;
                SafeLog("Startup notice queued for " +
                        (_startupNoticeRemainingMs / 1000) +
                        " seconds of visible gameplay.");
            }
        }
        /// <summary>
        /// Returns the vehicle the player is sitting in, but only when that vehicle is an endpoint
        /// of at least one tether. It returns null when the player is on foot, when the vehicle is
        /// gone, when no link uses it, or when any game call throws.
        /// </summary>
        private TargetRef GetLinkedPlayerVehicle()
        {
            try
            {
                Ped player = Player.Character;
                if (player == null || !player.Exists() || !player.isInVehicle())
                {
                    return null;
                }
                Vehicle vehicle = player.CurrentVehicle;
                if (vehicle == null || !vehicle.Exists())
                {
                    return null;
                }
                // The wrapper is built only so SameTetherTarget can compare it against link ends
                // by kind and handle.
                TargetRef target = new TargetRef
                {
                    Kind = TargetKind.Vehicle,
                    Vehicle = vehicle
                };
                for (int i = 0; i < _tethers.Count; i++)
                {
                    if (SameTetherTarget(target, _tethers[i].A) ||
                        SameTetherTarget(target, _tethers[i].B))
                    {
                        return target;
                    }
                }
            }
            catch
            {
            }
            return null;
        }
        /// <summary>
        /// True only when player vehicles are not allowed as targets and the given vehicle target
        /// has the same handle as the vehicle the player is in. Any exception counts as not
        /// protected.
        /// </summary>
        private bool IsProtectedPlayerVehicle(TargetRef target)
        {
            if (target == null || target.Kind != TargetKind.Vehicle ||
                _config.AllowPlayerVehicle)
            {
                return false;
            }
            try
            {
                Ped player = Player.Character;
                if (player == null || !player.Exists() || !player.isInVehicle())
                {
                    return false;
                }
                Vehicle vehicle = player.CurrentVehicle;
                return vehicle != null && vehicle.Exists() &&
                       GetHandle(vehicle) == target.Handle;
            }
            catch
            {
                return false;
            }
        }
        /// <summary>
        /// An endpoint stays usable if it exists and is either allowed in general or is the
        /// protected player vehicle. That lets a tether kept on the player's own car survive even
        /// where IsTargetAllowed rejects it.
        /// </summary>
        private bool IsTetherEndpointAvailable(TargetRef target)
        {
            return target != null && target.Exists &&
                   (IsTargetAllowed(target) || IsProtectedPlayerVehicle(target));
        }
        /// <summary>
        /// Short names pass through and longer ones are cut for the HUD. For example, a
        /// 15-character name becomes its first 10 characters plus "..", 12 characters in all. A
        /// missing name shows as "target".
        /// </summary>
        private static string TetherTargetName(TargetRef target)
        {
            string display = target.DisplayName;
            if (string.IsNullOrEmpty(display))
            {
                return "target";
            }
            return display.Length <= 12 ? display : display.Substring(0, 10) + "..";
        }
        /// <summary>
        /// The message stays current for 3600 ms of game time, measured from now. When the status
        /// line is turned off, the same text is also sent as a notification.
        /// </summary>
        private void SetTetherFeedback(string message, bool warning)
        {
            _tetherFeedback = message;
            _tetherFeedbackUntil = Game.GameTime + 3600;
            _tetherFeedbackWarning = warning;
            SafeLog("Tether: " + message);
            if (!_config.ShowStatus)
            {
                Notify("Liberty Hand: " + message);
            }
        }
        /// <summary>
        /// Picks the HUD line by priority: a still-fresh feedback message first, then a prompt for
        /// the second target while a first target is pending and exists, otherwise an empty string.
        /// </summary>
        private string TetherStatusForHud()
        {
            if (!string.IsNullOrEmpty(_tetherFeedback) &&
                Game.GameTime < _tetherFeedbackUntil)
            {
                return "Tether  |  " + _tetherFeedback;
            }
            if (_firstTetherTarget != null && _firstTetherTarget.Exists)
            {
                return "Tether  |  " + TetherTargetName(_firstTetherTarget) +
                       " selected  |  Aim at second target and press " +
                       FriendlyKey(_config.TetherKey);
            }
            return string.Empty;
        }
        /// <summary>
        /// Checks the target against both ends of every link, whatever its kind. Targets that no
        /// longer exist never match.
        /// </summary>
        private bool PedAlreadyTethered(TargetRef target)
        {
            for (int i = 0; i < _tethers.Count; i++)
            {
                if (SameTetherTarget(target, _tethers[i].A) ||
                    SameTetherTarget(target, _tethers[i].B))
                {
                    return true;
                }
            }
            return false;
        }
        /// <summary>
        /// Two references match only when both exist and share kind and handle. A vanished target
        /// therefore never matches anything, not even itself.
        /// </summary>
        private static bool SameTetherTarget(TargetRef a, TargetRef b)
        {
            if (a == null || b == null || !a.Exists || !b.Exists)
            {
                return false;
            }
            return a.Kind == b.Kind && a.Handle == b.Handle;
        }
        /// <summary>
        /// Runs once per frame. Scratch lists are cleared before the early return, so no bodies or
        /// links from a previous frame leak into this one.
        /// </summary>
        private void UpdateTethers()
        {
            // A pending first selection whose entity vanished is dropped so the HUD prompt and
            // marker stop.
            if (_firstTetherTarget != null && !_firstTetherTarget.Exists)
            {
                _firstTetherTarget = null;
            }
            _tetherForceBuffer.Clear();
            _tetherBodies.Clear();
            _tetherBodyTargets.Clear();
            _tetherConstraints.Clear();
            _tetherActiveLinks.Clear();
            if (_tethers.Count == 0)
            {
                return;
            }
            RefreshTetherDriverDiagnostics();
            List<TetherForce> accumulated = _tetherForceBuffer;
            // Walks backwards so RemoveTetherAt can delete the current link without shifting links
            // not yet visited. Because of this, _tetherActiveLinks ends up in reverse order of
            // _tethers.
            for (int i = _tethers.Count - 1; i >= 0; i--)
            {
                TetherLink link = _tethers[i];
                try
                {
                    if (!IsTetherEndpointAvailable(link.A) ||
                        !IsTetherEndpointAvailable(link.B))
                    {
                        RemoveTetherAt(i, "entity unavailable");
                        continue;
                    }
                    // Endpoints shared by several links map to a single body. For example, a ped
                    // tethered to two cars yields three bodies and two constraints, not four
                    // bodies.
                    int aIndex = GetTetherNetworkBody(link.A, link.MassA);
                    int bIndex = GetTetherNetworkBody(link.B, link.MassB);
                    // Constraints and active links are appended together, so index i in
                    // _tetherConstraints, _tetherActiveLinks and the solver's _tetherResults all
                    // refer to the same link.
                    _tetherConstraints.Add(new TetherNetworkSolver.Link
                    {
                        BodyA = aIndex,
                        BodyB = bIndex,
                        RestLength = link.RestLength
                    });
                    _tetherActiveLinks.Add(link);
                }
                catch (Exception ex)
                {
                    RemoveTetherAt(i, "update failed: " + ex.GetType().Name);
                }
            }
            // Solves every link in one pass, so forces on a shared body account for all of its
            // cables, and writes one result per constraint into _tetherResults.
            _tetherNetwork.Solve(
                _tetherBodies,
                _tetherConstraints,
                Game.LastFrameTime,
                _config.TetherSpringStrength,
                _config.TetherDamping,
                _config.TetherMaximumForce,
                _config.TetherMaximumStretch,
                _tetherResults);

            // Indexes the results by active-link position, not by _tethers position, since
            // removals above changed _tethers. That is also why removal here goes through
            // RemoveSolvedTether.
            for (int i = 0; i < _tetherActiveLinks.Count; i++)
            {
                TetherLink link = _tetherActiveLinks[i];
                try
                {
                    TetherPhysics.Result result = _tetherResults[i];
                    if (result.Broken)
                    {
                        RemoveSolvedTether(link, "stretched beyond limit");
                        continue;
                    }
                    TetherNetworkSolver.Link constraint = _tetherConstraints[i];
                    // The cable is drawn between the solved body positions. UpdateTetherPedHand
                    // may then move an end onto a grabbing hand.
                    Vector3 netA = _tetherBodies[constraint.BodyA].Position;
                    Vector3 netB = _tetherBodies[constraint.BodyB].Position;
                    link.VisualA = netA;
                    link.VisualB = netB;
                    bool underTension = result.UnderTension;
                    link.HandA = UpdateTetherPedHand(
                        link, true, netA, netB, underTension, ref link.VisualA);
                    link.HandB = UpdateTetherPedHand(
                        link, false, netB, netA, underTension, ref link.VisualB);
                    // A ped end that is holding the cable by hand is passed as not under tension,
                    // so it gets no balance reaction while grabbing.
                    UpdateTetherPedBalance(
                        link.A, link.B, link.MassA, link.MassB,
                        underTension && !link.HandA,
                        result.Stretch,
                        result.ForceOnA.Length(),
                        link.ReactionA, ref link.BalanceA,
                        ref link.NextBalanceRefreshA);
                    UpdateTetherPedBalance(
                        link.B, link.A, link.MassB, link.MassA,
                        underTension && !link.HandB,
                        result.Stretch,
                        result.ForceOnB.Length(),
                        link.ReactionB, ref link.BalanceB,
                        ref link.NextBalanceRefreshB);
                    // Forces are summed per target rather than applied per link, so a body on two
                    // cables receives one combined push.
                    AddTetherForce(accumulated, link.A, result.ForceOnA);
                    AddTetherForce(accumulated, link.B, result.ForceOnB);
                }
                catch (Exception ex)
                {
                    RemoveSolvedTether(link, "update failed: " + ex.GetType().Name);
                }
            }
            LogTetherNetwork(accumulated);

            for (int i = 0; i < accumulated.Count; i++)
            {
                try
                {
                    TetherForce item = accumulated[i];
                    if (!item.Target.Exists)
                    {
                        continue;
                    }
                    // Each summed force is clamped to the per-frame limit derived from the maximum
                    // force and the frame time. Forces that are not finite are skipped, as are
                    // forces whose squared length is at most 0.000001, which means a length of at
                    // most 0.001.
                    Vector3 force = PhysicsMath.ClampMagnitude(item.Force,
                        TetherPhysics.FrameImpulseLimit(
                            _config.TetherMaximumForce, Game.LastFrameTime));
                    if (!PhysicsMath.IsFinite(force) || PhysicsMath.Dot(force, force) <= 0.000001f)
                    {
                        continue;
                    }
                    ApplyTargetForce(item.Target, force, Vector3.Zero);
                }
                catch (Exception ex)
                {
                    SafeLog("Tether force failed: " + ex.GetType().Name + ".");
                }
            }
        }
        /// <summary>
        /// Returns the index of the body for this target, creating it on first sight from the
        /// target's current position and world velocity. The mass stored is the one passed by the
        /// first link to reach the target; masses passed by later links for the same target are
        /// ignored.
        /// </summary>
        private int GetTetherNetworkBody(TargetRef target, float mass)
        {
            for (int i = 0; i < _tetherBodyTargets.Count; i++)
            {
                if (SameTetherTarget(target, _tetherBodyTargets[i]))
                {
                    return i;
                }
            }
            Vector3 position = target.Position;
            Vector3 velocity = GetTargetWorldVelocity(target);
            _tetherBodies.Add(new TetherNetworkSolver.Body
            {
                Position = position,
                Velocity = velocity,
                Mass = mass
            });
            _tetherBodyTargets.Add(target);
            return _tetherBodies.Count - 1;
        }
        /// <summary>
        /// Finds the link by reference because its position in _tethers may have moved during this
        /// frame. A link that is already gone is ignored.
        /// </summary>
        private void RemoveSolvedTether(TetherLink link, string reason)
        {
            int index = _tethers.IndexOf(link);
            if (index >= 0)
            {
                RemoveTetherAt(index, reason);
            }
        }
        /// <summary>
        /// Writes at most one network line per 700 ms of game time while the remaining-log counter
        /// is positive and at least two links exist. Only entries for the vehicle whose handle
        /// equals _tetherPlayerVehicleHandle are written.
        /// </summary>
        private void LogTetherNetwork(List<TetherForce> accumulated)
        {
            // Comparing by subtraction against the next log time keeps the check working if the
            // integer game clock wraps.
            if (_tetherNetworkLogRemaining <= 0 || _tethers.Count < 2 ||
                Game.GameTime - _nextTetherNetworkLogAt < 0)
            {
                return;
            }
            _tetherNetworkLogRemaining--;
            _nextTetherNetworkLogAt = Game.GameTime + 700;
            for (int i = 0; i < accumulated.Count; i++)
            {
                TetherForce item = accumulated[i];
                if (item.Target.Kind != TargetKind.Vehicle ||
                    item.Target.Handle != _tetherPlayerVehicleHandle)
                {
                    continue;
                }
                int body = _tetherBodyTargets.FindIndex(target =>
                    SameTetherTarget(target, item.Target));
                if (body >= 0)
                {
                    SafeLog("Tether network links=" + _tethers.Count +
                            " driver=" + item.Target.Handle +
                            " mass=" +
                            _tetherBodies[body].Mass.ToString(
                                "0.0", CultureInfo.InvariantCulture) +
                            " dt=" +
                            Game.LastFrameTime.ToString(
                                "0.000", CultureInfo.InvariantCulture) +
                            " velocity=" +
                            FormatMotionVector(_tetherBodies[body].Velocity) +
                            " netImpulse=" +
                            FormatMotionVector(item.Force) + ".");
                }
            }
        }
        /// <summary>
        /// Drops non-finite forces, then either adds into the existing entry for the same target or
        /// appends a new one. For example, (0,0,2) and (1,0,-1) on one car merge into (1,0,1).
        /// </summary>
        private static void AddTetherForce(
            List<TetherForce> forces,
            TargetRef target,
            Vector3 force)
        {
            if (!PhysicsMath.IsFinite(force))
            {
                return;
            }
            for (int i = 0; i < forces.Count; i++)
            {
                if (SameTetherTarget(target, forces[i].Target))
                {
                    // The updated entry is written back into the list slot, so the summed force is
                    // stored there.
                    TetherForce item = forces[i];
                    item.Force = item.Force + force;
                    forces[i] = item;
                    return;
                }
            }
            forces.Add(new TetherForce { Target = target, Force = force });
        }
        /// <summary>
        /// Decides whether a ped end is gripping the cable and returns the new hand flag for the
        /// link. A grab is allowed only for a living, ragdolling, on-foot ped that is not being
        /// held by the player, with a vehicle at the other end and the cable taut. Whenever any
        /// condition fails, a grab this link started earlier is stopped.
        /// </summary>
        private bool UpdateTetherPedHand(
            TetherLink link,
            bool firstEndpoint,
            Vector3 pedCenter,
            Vector3 otherCenter,
            bool underTension,
            ref Vector3 visualPoint)
        {
            TargetRef pedTarget = firstEndpoint ? link.A : link.B;
            TargetRef otherTarget = firstEndpoint ? link.B : link.A;
            bool wasGrabbed = firstEndpoint ? link.HandA : link.HandB;
            if (!underTension || !_config.TetherHandGrabEnabled ||
                pedTarget.Kind != TargetKind.Ped ||
                !pedTarget.Ped.isAlive || !pedTarget.Ped.isRagdoll ||
                otherTarget.Kind != TargetKind.Vehicle ||
                (_held != null && SameTetherTarget(_held, pedTarget)) ||
                pedTarget.Ped.isInVehicle())
            {
                if (wasGrabbed)
                {
                    StopPedTetherGrab(pedTarget);
                }
                return false;
            }
            Ped ped = pedTarget.Ped;
            // Each hand counts only if its position is finite and within 1.6 of the ped's solved
            // body position. Its distance is then measured to the cable segment between the two
            // body centres.
            Vector3 leftHand = ped.GetBonePosition(Bone.LeftHand);
            Vector3 rightHand = ped.GetBonePosition(Bone.RightHand);
            float leftDistance = ValidHandPosition(leftHand, pedCenter)
                ? TetherPhysics.PointSegmentDistance(
                    leftHand, otherCenter, pedCenter)
                : float.MaxValue;
            float rightDistance = ValidHandPosition(rightHand, pedCenter)
                ? TetherPhysics.PointSegmentDistance(
                    rightHand, otherCenter, pedCenter)
                : float.MaxValue;
            float bestDistance = Math.Min(leftDistance, rightDistance);
            if (bestDistance > _config.TetherHandContactDistance)
            {
                if (wasGrabbed)
                {
                    StopPedTetherGrab(pedTarget);
                }
                return false;
            }
            // The nearer hand wins, and the left hand wins a tie. The cable end is drawn from that
            // hand from this frame on.
            bool useLeft = leftDistance <= rightDistance;
            Vector3 handPoint = useLeft ? leftHand : rightHand;
            visualPoint = handPoint;
            int nextRefresh = firstEndpoint
                ? link.NextHandRefreshA
                : link.NextHandRefreshB;
            // While a grab is running, it is reissued only every 800 ms. Frames in between report
            // it as still held without calling Euphoria.
            if (Game.GameTime < nextRefresh)
            {
                return true;
            }
            try
            {
                // Offsets are taken in the vehicle's local space: the first is the vehicle's
                // solved centre and the second is the hand's position. The grab is moderate in
                // strength, may be released, and lasts up to 850.
                GrabHelper grab = ped.Euphoria.Grab;
                grab.GrabMethod = GrabMethod.LocalOrigin;
                grab.ItemToGrab = otherTarget.Vehicle;
                grab.Offset1 = otherTarget.Vehicle.GetOffset(otherCenter);
                grab.Offset2 = otherTarget.Vehicle.GetOffset(handPoint);
                grab.GrabStrength = 0.55f;
                grab.GrabDistance = 0.42f;
                grab.UseLeftHand = useLeft;
                grab.UseRightHand = !useLeft;
                grab.DontLetGo = false;
                grab.MaxDuration = 850;
                grab.Start();
            }
            catch (Exception ex)
            {
                SafeLog("Tether hand grab unavailable: " +
                        ex.GetType().Name + ".");
                // On failure the refresh time is not advanced, so the grab is tried again on the
                // next frame where it qualifies.
                return false;
            }
            if (firstEndpoint)
            {
                link.NextHandRefreshA = Game.GameTime + 800;
            }
            else
            {
                link.NextHandRefreshB = Game.GameTime + 800;
            }
            return true;
        }
        private static bool ValidHandPosition(Vector3 hand, Vector3 pedCenter)
        {
            return PhysicsMath.IsFinite(hand) &&
                   (hand - pedCenter).Length() < 1.6f;
        }
        /// <summary>
        /// Stops a Euphoria grab only on a living ped that still exists. Any game exception is
        /// swallowed, because removal paths call this and must not fail.
        /// </summary>
        private static void StopPedTetherGrab(TargetRef target)
        {
            if (target == null || target.Kind != TargetKind.Ped ||
                !target.Exists)
            {
                return;
            }
            try
            {
                if (target.Ped.isAlive)
                {
                    target.Ped.Euphoria.Grab.Stop();
                }
            }
            catch
            {
            }
        }
        /// <summary>
        /// Drives the Euphoria balance reaction for one ped end; other kinds of target return at
        /// once. The reaction gate is updated only on frames where a reaction is allowed and the
        /// cable is taut. A slack cable, or a disallowed reaction, stops the behaviour, clears the
        /// refresh time and resets the gate.
        /// </summary>
        private void UpdateTetherPedBalance(
            TargetRef target,
            TargetRef otherTarget,
            float pedMass,
            float otherMass,
            bool underTension,
            float stretch,
            float endpointImpulse,
            PedTetherReactionGate reaction,
            ref bool active,
            ref int nextRefresh)
        {
            if (target.Kind != TargetKind.Ped)
            {
                return;
            }
            Ped ped = target.Ped;
            bool reactionAllowed = _config.PedEuphoriaEnabled &&
                ped.isAlive && !ped.isInVehicle() &&
                (_held == null || !SameTetherTarget(_held, target)) &&
                PedTetherReactionGate.AllowsReaction(
                    pedMass, otherMass,
                    otherTarget.Kind == TargetKind.Object);
            bool reactionReady = reactionAllowed &&
                underTension &&
                reaction.Update(stretch, endpointImpulse, Game.LastFrameTime,
                    pedMass, otherMass,
                    otherTarget.Kind == TargetKind.Object,
                    otherTarget.Kind == TargetKind.Vehicle);
            if (!reactionAllowed || !underTension)
            {
                if (active)
                {
                    StopPedTetherBalance(target);
                }
                active = false;
                nextRefresh = 0;
                reaction.Reset();
                return;
            }
            // A reaction that is not active starts only once the gate reports it ready. A reaction
            // that is active refreshes only when its refresh time has come.
            if (!active && !reactionReady) return;
            if (active && Game.GameTime < nextRefresh)
            {
                return;
            }
            // A ped standing upright without a ready gate is just marked inactive. No stop is
            // sent, since nothing is running on it.
            if (!ped.isRagdoll && !reactionReady)
            {
                active = false;
                nextRefresh = 0;
                return;
            }
            // The first activation prepares the ped and starts Euphoria for the configured
            // duration. Later refreshes apply only while the ped is still ragdolling. An active
            // ped that has stood up is marked inactive and its gate is reset.
            if (!active)
            {
                PreparePedForManualInteraction(target);
                ActivatePedEuphoria(ped, _config.PedEuphoriaDurationMs);
            }
            else if (ped.isRagdoll)
            {
                RefreshPedEuphoria(ped);
            }
            else
            {
                active = false;
                nextRefresh = 0;
                reaction.Reset();
                return;
            }
            active = true;
            nextRefresh = Game.GameTime + _config.PedEuphoriaRefreshMs;
        }
        /// <summary>
        /// The balance and windmill behaviours are stopped in separate try blocks, so a failure
        /// stopping one does not skip the other. Dead or missing peds are left alone.
        /// </summary>
        private static void StopPedTetherBalance(TargetRef target)
        {
            if (target == null || target.Kind != TargetKind.Ped ||
                !target.Exists)
            {
                return;
            }
            try
            {
                if (!target.Ped.isAlive)
                {
                    return;
                }
            }
            catch
            {
                return;
            }
            try
            {
                target.Ped.Euphoria.BodyBalance.Stop();
            }
            catch
            {
            }
            try
            {
                target.Ped.Euphoria.ArmsWindmill.Stop();
            }
            catch
            {
            }
        }
        /// <summary>
        /// Stops only the behaviours this link's flags say it started, on each end.
        /// </summary>
        private static void StopTetherPedReactions(TetherLink link)
        {
            if (link.HandA)
            {
                StopPedTetherGrab(link.A);
            }
            if (link.HandB)
            {
                StopPedTetherGrab(link.B);
            }
            if (link.BalanceA)
            {
                StopPedTetherBalance(link.A);
            }
            if (link.BalanceB)
            {
                StopPedTetherBalance(link.B);
            }
        }
        /// <summary>
        /// Stops the link's ped reactions before removing it. The reason strings matched here must
        /// equal the ones UpdateTethers passes: only a snap or an unavailable target produces
        /// feedback, and only a snap plays a sound. Other reasons are only logged.
        /// </summary>
        private void RemoveTetherAt(int index, string reason)
        {
            TetherLink link = _tethers[index];
            StopTetherPedReactions(link);
            _tethers.RemoveAt(index);
            SafeLog("Tether removed (" + reason + ").");
            if (reason == "stretched beyond limit")
            {
                SetTetherFeedback("Tether snapped under tension.", true);
                PlayTetherSnapSound();
            }
            else if (reason == "entity unavailable")
            {
                SetTetherFeedback("Tether removed: target unavailable.", true);
            }
        }
        private void ClearTethers(string reason)
        {
            ClearTethers(reason, false);
        }
        /// <summary>
        /// Does nothing when there are no links and no pending first target. Otherwise it stops
        /// every link's ped reactions, empties all tether and scratch lists including the solver
        /// results, turns off network logging, and drops the winch target and link. The link sound
        /// plays only when the user asked and at least one link existed.
        /// </summary>
        private void ClearTethers(string reason, bool userRequested)
        {
            if (_tethers.Count == 0 && _firstTetherTarget == null)
            {
                return;
            }
            bool linksRemoved = _tethers.Count > 0;
            for (int i = 0; i < _tethers.Count; i++)
            {
                StopTetherPedReactions(_tethers[i]);
            }
            _tethers.Clear();
            _tetherForceBuffer.Clear();
            _tetherBodies.Clear();
            _tetherBodyTargets.Clear();
            _tetherConstraints.Clear();
            _tetherActiveLinks.Clear();
            _tetherResults.Clear();
            _tetherNetworkLogRemaining = 0;
            _firstTetherTarget = null;
            _tetherFeedback = string.Empty;
            _tetherFeedbackUntil = 0;
            _winchTarget = null;
            _winchLink = null;
            SafeLog("Tethers cleared (" + reason + ").");
            if (userRequested && linksRemoved)
            {
                PlayTetherLinkSound(false);
            }
        }
        /// <summary>
        /// Builds a camera basis for projecting cables. Forward is the camera direction, falling
        /// back to +Y. Right is forward crossed with world up, and up is right crossed with
        /// forward, each with its own fallback when the cross product is degenerate.
        /// </summary>
        private void DrawTethers(GTA.Graphics graphics)
        {
            if (!_config.TetherShowCable)
            {
                return;
            }
            Camera camera = Game.CurrentCamera;
            if (camera == null || !camera.Exists())
            {
                return;
            }
            Vector3 cameraPosition = camera.Position;
            Vector3 forward = PhysicsMath.NormalizeSafe(
                camera.Direction, new Vector3(0f, 1f, 0f));
            Vector3 right = PhysicsMath.NormalizeSafe(
                PhysicsMath.Cross(forward, new Vector3(0f, 0f, 1f)),
                new Vector3(1f, 0f, 0f));
            Vector3 up = PhysicsMath.NormalizeSafe(
                PhysicsMath.Cross(right, forward), new Vector3(0f, 0f, 1f));
            Size resolution = Game.Resolution;
            // A zero screen height falls back to a 16:9 aspect ratio.
            float aspect = resolution.Height > 0
                ? resolution.Width / (float)resolution.Height
                : 16f / 9f;
            // This is the tangent of half the vertical field of view, with the FOV clamped to
            // 10–140 degrees. For example, a 60-degree FOV gives tan(30°) ≈ 0.577, and at
            // 1920×1080 the horizontal value passed becomes about 1.026.
            float verticalTangent = (float)Math.Tan(
                PhysicsMath.Clamp(camera.FOV, 10f, 140f) *
                Math.PI / 360d);
            for (int i = 0; i < _tethers.Count; i++)
            {
                TetherLink link = _tethers[i];
                PointF first, second;
                bool firstClipped, secondClipped;
                // Cables are drawn from the visual points UpdateTethers last wrote. A cable that
                // is being gripped uses the hand colour. Endpoint crosses are drawn only for ends
                // that were not clipped by the projection.
                if (CableProjection.TryProject(
                        link.VisualA, link.VisualB,
                        cameraPosition, right, up, forward,
                        verticalTangent * aspect, verticalTangent,
                        out first, out second, out firstClipped,
                        out secondClipped))
                {
                    Color color = link.HandA || link.HandB
                        ? HandTetherColor
                        : TetherColor;
                    DrawScreenLine(graphics, first.X, first.Y,
                                   second.X, second.Y, 1.7f, color);
                    if (!firstClipped)
                    {
                        DrawTetherEndpoint(graphics, first, color);
                    }
                    if (!secondClipped)
                    {
                        DrawTetherEndpoint(graphics, second, color);
                    }
                }
            }
            // A pending first selection is marked with the hand colour through the fallback
            // projection until a second target completes the link.
            if (_firstTetherTarget != null && _firstTetherTarget.Exists)
            {
                PointF point;
                if (TryProjectWorldToScreenFallback(
                        _firstTetherTarget.Position, out point))
                {
                    DrawTetherEndpoint(graphics, point, HandTetherColor);
                }
            }
        }
        /// <summary>
        /// Draws a small plus sign that reaches 0.006 screen units on each side of the point, on
        /// both axes.
        /// </summary>
        private static void DrawTetherEndpoint(
            GTA.Graphics graphics,
            PointF center,
            Color color)
        {
            DrawScreenLine(graphics,
                           center.X - 0.006f, center.Y,
                           center.X + 0.006f, center.Y,
                           1.5f, color);
            DrawScreenLine(graphics,
                           center.X, center.Y - 0.006f,
                           center.X, center.Y + 0.006f,
                           1.5f, color);
        }
        private readonly PedHoldController _pedHold = new PedHoldController();
        private readonly ObjectHoldController _objectHold =
            new ObjectHoldController();
        /// <summary>
        /// Holds a motion sample per vehicle handle.
        /// </summary>
        private readonly Dictionary<int, VehicleMotionSample> _vehicleMotion =
            new Dictionary<int, VehicleMotionSample>();
        private string _vehiclePushProbeAction = "push";
        private readonly HashSet<int> _activatedOwnedCameraHandles =
            new HashSet<int>();
        private int _kineticDoorIndex = -1;
        private int _pendingDoorBreakIndex = -1;
        private readonly HashSet<int> _pendingDoorObservedObjects =
            new HashSet<int>();
        private readonly List<TetherLink> _tethers = new List<TetherLink>();
        /// <summary>
        /// The small starting capacities suit a few links. Bodies get twice the capacity of links
        /// because each link has two ends.
        /// </summary>
        private readonly List<TetherForce> _tetherForceBuffer =
            new List<TetherForce>(6);
        private readonly TetherNetworkSolver _tetherNetwork = new TetherNetworkSolver();
        private readonly List<TetherNetworkSolver.Body> _tetherBodies =
            new List<TetherNetworkSolver.Body>(6);
        private readonly List<TargetRef> _tetherBodyTargets =
            new List<TargetRef>(6);
        private readonly List<TetherNetworkSolver.Link> _tetherConstraints =
            new List<TetherNetworkSolver.Link>(3);
        private readonly List<TetherLink> _tetherActiveLinks =
            new List<TetherLink>(3);
        /// <summary>
        /// The solver fills this list with one result per constraint, in constraint order.
        /// </summary>
        private readonly List<TetherPhysics.Result> _tetherResults =
            new List<TetherPhysics.Result>(3);
        private string _tetherFeedback = string.Empty;
        /// <summary>
        /// Targets frozen by this script, keyed by integer handle.
        /// </summary>
        private readonly Dictionary<int, TargetRef> _frozenByUs =
            new Dictionary<int, TargetRef>();
        private readonly Dictionary<Keys, int> _keyRepeatTimes =
            new Dictionary<Keys, int>();
        private readonly MouseWheelInput _mouseWheel = new MouseWheelInput();
        private ForceStyle _forceStyle = ForceStyle.Normal;
        private readonly List<TargetRef> _dynamicTargetCache =
            new List<TargetRef>();
        private readonly List<TargetRef> _objectTargetCache =
            new List<TargetRef>();
        private readonly Dictionary<int, ModelBounds> _modelBoundsCache =
            new Dictionary<int, ModelBounds>();
        private float _freeCameraSpeedMultiplier = 1f;
        private PointF _interactionCursorPosition = new PointF(0.5f, 0.5f);
        private readonly ModeHudState _modeHud = new ModeHudState();
        private readonly VehicleHoldController _vehicleHold =
            new VehicleHoldController();
        private int _startupNoticeLastTick = -1;
    }
}
