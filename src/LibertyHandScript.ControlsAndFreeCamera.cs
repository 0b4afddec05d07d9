/*
 * Turns keyboard, mouse-wheel and mouse-button state into live tuning of hold distance, pull
 * power, push power and force style, and debounces writing changed values back into the INI file.
 * Force-style multipliers scale pull, push, throw, damping and torque. Two owned cameras are
 * managed here: a lock camera that freezes the view during an interaction or menu, and a free
 * camera steered by mouse look and movement keys. Player control and drive-by are suppressed while
 * the menu, an interaction or the free camera is active, and the restore methods undo only what
 * the flags (_playerControlSuppressed, _driveBySuppressed, _standingTaskOwned) record as changed.
 * Most game calls sit in try/catch, and a native that throws sets an "unavailable" or "failed"
 * flag so it is not called again.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using GTA;
using GTA.Native;

namespace LibertyHand
{
    public sealed partial class LibertyHandScript : Script
    {
        #region Menu and Hold Input

        /// <summary>
        /// Routes one step to the value the current tuning mode selects. Distance steps are scaled
        /// later by DistanceStep, while pull and push are scaled here by PowerStep. Any mode other
        /// than HoldDistance or Pull adjusts push.
        /// </summary>
        private void AdjustSelectedTuning(float direction)
        {
            if (_tuningMode == LiveTuningMode.HoldDistance)
                AdjustHeldDistance(direction);
            else if (_tuningMode == LiveTuningMode.Pull)
                AdjustPullPower(direction * _config.PowerStep);
            else
                AdjustPushPower(direction * _config.PowerStep);
        }

        /// <summary>
        /// Ignored when nothing is held. Example: _holdDistance 5, steps -1 and DistanceStep 0.5
        /// give 4.5, which is then clamped into [MinimumDistance, MaximumDistance].
        /// </summary>
        private void AdjustHeldDistance(float steps)
        {
            if (_held == null)
                return;
            _holdDistance = PhysicsMath.Clamp(_holdDistance + steps * _config.DistanceStep, _config.MinimumDistance, _config.MaximumDistance);
        }

        /// <summary>
        /// Clears both wheel sources so the next native reading seeds a fresh baseline instead of
        /// being compared with a value from an earlier interaction.
        /// </summary>
        private void ResetWheelInput()
        {
            _wheelSampled = false;
            _mouseWheel.Reset();
            _previousWheelRaw = 0;
        }

        private void HandleWheelDistance()
        {
            int direction;
            if (!TryReadWheelDirection(out direction))
                return;
            // The tether winch gets first claim on a wheel step; hold distance changes only when
            // the winch does not consume it.
            if (HandleTetherWinchScroll(direction))
                return;
            // Without MouseWheelInvert, a direction of +1 becomes a step of -1, shortening the
            // hold distance.
            AdjustHeldDistance((_config.MouseWheelInvert ? 1f : -1f) * direction);
        }

        /// <summary>
        /// Prefers the buffered reader and falls back to polling the GET_MOUSE_WHEEL native.
        /// direction is zeroed first, so every false return leaves it at 0.
        /// </summary>
        private bool TryReadWheelDirection(out int direction)
        {
            direction = 0;
            if (_mouseWheel.Available)
            {
                // The buffered value can be several notches. It is passed on unchanged, so
                // AdjustHeldDistance may apply more than one step in a single tick.
                direction = _mouseWheel.Read();
                if (direction != 0 && !_wheelInputLogged)
                {
                    _wheelInputLogged = true;
                    SafeLog("Mouse-wheel input uses buffered Windows notches; steps=" + direction + ".");
                }
                return direction != 0;
            }

            // After the native has thrown once, no further calls are made; the wheel just reports
            // nothing and keyboard adjustment still works.
            if (_wheelNativeUnavailable)
                return false;

            int current;
            try
            {
                using (Pointer value = new Pointer(typeof(int)))
                {
                    Function.Call("GET_MOUSE_WHEEL", value);
                    current = (int)value.Value;
                }
            }
            catch (Exception ex)
            {
                // The flag makes this failure permanent for the instance, and the log line is
                // written only here, so it appears once.
                _wheelNativeUnavailable = true;
                SafeLog("Mouse-wheel native unavailable; keyboard controls remain: " + ex.GetType().Name + ".");
                return false;
            }

            if (!_wheelSampled)
            {
                // Seed the baseline; the first reading may carry a value from
                // before the interaction started.
                _wheelSampled = true;
                _previousWheelRaw = current;
                return false;
            }

            // A zero value or one equal to the last reading produces no step, so a value that
            // stays the same across ticks is counted once.
            if (current != 0 && current != _previousWheelRaw)
            {
                int delta = current;
                // When the previous reading had the same sign, only the change counts. Example:
                // previous 1, current 3 gives delta 2 and direction +1; previous -1, current 2 has
                // opposite signs, so the raw 2 gives +1.
                if (_previousWheelRaw != 0 && Math.Sign(current) == Math.Sign(_previousWheelRaw))
                    delta = current - _previousWheelRaw;
                // Only the sign is kept, so this path yields at most one step per tick however
                // large the raw value is.
                direction = Math.Sign(delta);
            }
            // The baseline is updated even when no step results, so the same reading is never
            // turned into a step twice.
            _previousWheelRaw = current;
            if (direction == 0)
                return false;
            if (!_wheelInputLogged)
            {
                _wheelInputLogged = true;
                SafeLog("Mouse-wheel native input received; first raw=" + current + " direction=" + direction + ".");
            }
            return true;
        }

        /// <summary>
        /// Numbers are formatted with the invariant culture so the decimal separator is always a
        /// point. Distance shows "--" when nothing is held, and the style name is appended only
        /// while force styles are enabled.
        /// </summary>
        private string TuningValueStatus()
        {
            string result;
            if (_tuningMode == LiveTuningMode.HoldDistance)
                result = _held == null ? "Dist --" : "Dist " + _holdDistance.ToString("0.0", CultureInfo.InvariantCulture) + "m";
            else if (_tuningMode == LiveTuningMode.Pull)
                result = "Pull x" + _config.PullPower.ToString("0.00", CultureInfo.InvariantCulture);
            else
                result = "Push x" + _config.PushPower.ToString("0.00", CultureInfo.InvariantCulture);
            return result + (_config.ForceStylesEnabled ? " | " + ForceStyleName(_forceStyle) : string.Empty);
        }

        /// <summary>
        /// Keeps the enum and the config string in step. Example: "HEAVY" parses to Heavy and is
        /// written back as "Heavy", while an unrecognised value becomes "Normal". With no config
        /// loaded the style falls back to Normal.
        /// </summary>
        private void ApplyConfiguredForceStyle()
        {
            if (_config == null)
            {
                _forceStyle = ForceStyle.Normal;
                return;
            }

            _forceStyle = ParseForceStyle(_config.ForceStyle);
            _config.ForceStyle = ForceStyleName(_forceStyle); // normalize bad INI values
        }

        private void CycleForceStyle()
        {
            if (!_config.ForceStylesEnabled)
                return;
            // Advances the underlying integer and wraps at 4, so 3 returns to 0. The visiting
            // order follows ForceStyle's numeric values.
            _forceStyle = (ForceStyle)(((int)_forceStyle + 1) % 4);
            _config.ForceStyle = ForceStyleName(_forceStyle);
            // Style changes go through the same debounced INI save as power changes.
            ScheduleRuntimeTuningSave();
            SafeLog("Force style changed to " + ForceStyleName(_forceStyle) + ".");
            PlayFeedbackSound();
            // With the status overlay hidden, this notification is the only visible confirmation
            // of the new style.
            if (!_config.ShowStatus)
                Notify("Liberty Hand force style: " + ForceStyleName(_forceStyle));
        }

        /// <summary>
        /// Matching ignores case. Null, empty and unknown values all map to Normal, which
        /// ForceStyleName turns back into "Normal", so parse and name round-trip.
        /// </summary>
        private static ForceStyle ParseForceStyle(string value)
        {
            if (string.IsNullOrEmpty(value))
                return ForceStyle.Normal;
            if (value.Equals("Gentle", StringComparison.OrdinalIgnoreCase))
                return ForceStyle.Gentle;
            if (value.Equals("Heavy", StringComparison.OrdinalIgnoreCase))
                return ForceStyle.Heavy;
            if (value.Equals("Chaos", StringComparison.OrdinalIgnoreCase))
                return ForceStyle.Chaos;
            return ForceStyle.Normal;
        }

        private static string ForceStyleName(ForceStyle style)
        {
            if (style == ForceStyle.Gentle)
                return "Gentle";
            if (style == ForceStyle.Heavy)
                return "Heavy";
            if (style == ForceStyle.Chaos)
                return "Chaos";
            return "Normal";
        }

        /// <summary>
        /// All five style-multiplier methods follow one pattern: 1 when config is missing or styles
        /// are disabled, the configured per-style factor for Gentle, Heavy and Chaos, and 1 for
        /// Normal.
        /// </summary>
        private float PullStyleMultiplier()
        {
            if (_config == null || !_config.ForceStylesEnabled)
                return 1f;
            if (_forceStyle == ForceStyle.Gentle)
                return _config.GentlePullMultiplier;
            if (_forceStyle == ForceStyle.Heavy)
                return _config.HeavyPullMultiplier;
            if (_forceStyle == ForceStyle.Chaos)
                return _config.ChaosPullMultiplier;
            return 1f;
        }

        private float PushStyleMultiplier()
        {
            if (_config == null || !_config.ForceStylesEnabled)
                return 1f;
            if (_forceStyle == ForceStyle.Gentle)
                return _config.GentlePushMultiplier;
            if (_forceStyle == ForceStyle.Heavy)
                return _config.HeavyPushMultiplier;
            if (_forceStyle == ForceStyle.Chaos)
                return _config.ChaosPushMultiplier;
            return 1f;
        }

        private float ThrowStyleMultiplier()
        {
            if (_config == null || !_config.ForceStylesEnabled)
                return 1f;
            if (_forceStyle == ForceStyle.Gentle)
                return _config.GentleThrowMultiplier;
            if (_forceStyle == ForceStyle.Heavy)
                return _config.HeavyThrowMultiplier;
            if (_forceStyle == ForceStyle.Chaos)
                return _config.ChaosThrowMultiplier;
            return 1f;
        }

        private float DampingStyleMultiplier()
        {
            if (_config == null || !_config.ForceStylesEnabled)
                return 1f;
            if (_forceStyle == ForceStyle.Gentle)
                return _config.GentleDampingMultiplier;
            if (_forceStyle == ForceStyle.Heavy)
                return _config.HeavyDampingMultiplier;
            if (_forceStyle == ForceStyle.Chaos)
                return _config.ChaosDampingMultiplier;
            return 1f;
        }

        private float TorqueStyleMultiplier()
        {
            if (_config == null || !_config.ForceStylesEnabled)
                return 1f;
            if (_forceStyle == ForceStyle.Gentle)
                return _config.GentleTorqueMultiplier;
            if (_forceStyle == ForceStyle.Heavy)
                return _config.HeavyTorqueMultiplier;
            if (_forceStyle == ForceStyle.Chaos)
                return _config.ChaosTorqueMultiplier;
            return 1f;
        }

        /// <summary>
        /// Builds the help line from the configured keys. The style section appears only with force
        /// styles enabled, and the winch hint needs both tether and winch enabled. The text is
        /// shown for 4500 ms unless the startup notice is still counting down.
        /// </summary>
        private void ShowInteractionHelpNotice()
        {
            if (_config == null || !_config.ShowHelpText)
                return;
            string style = _config.ForceStylesEnabled ? " | " + FriendlyKey(_config.ForceStyleKey) + ": Hand style" : string.Empty;
            string link = _config.TetherEnabled ? " | " + FriendlyKey(_config.TetherKey) + ": link/unlink" : string.Empty;
            if (_config.TetherEnabled && _config.TetherWinchEnabled)
                link += " | " + ShortKey(_config.TetherWinchModifierKey) + "+Wheel: winch";
            ShowScriptHookText(
                "Wheel: distance | " +
                FriendlyKey(_config.TuningModeKey) + ": Dist/Pull/Push | " +
                FriendlyKey(_config.AdjustmentDecreaseKey) + "/" + FriendlyKey(_config.AdjustmentIncreaseKey) + ": selected value" +
                style + link, 4500);
        }

        /// <summary>
        /// While the startup notice has time left, other text is dropped rather than queued, so it
        /// cannot replace the notice.
        /// </summary>
        private void ShowScriptHookText(string message, int duration)
        {
            if (_startupNoticeRemainingMs > 0)
                return;
            try
            {
                Game.DisplayText(message, duration);
            }
            catch
            {
                // Never let this optional notice disturb physics execution.
            }
        }

        /// <summary>
        /// -1 means "no previous tick", so the next UpdateStartupNotice does not subtract the
        /// paused interval. Example: after a 10 s pause the remaining time is unchanged.
        /// </summary>
        private void PauseStartupNotice()
        {
            _startupNoticeLastTick = -1;
        }

        /// <summary>
        /// Counts the notice down using game time between calls. Example: remaining 3000, last tick
        /// 1000 and now 1250 leave 2750. The inner Math.Max(0, ...) keeps a backwards time step
        /// from adding time.
        /// </summary>
        private void UpdateStartupNotice()
        {
            if (_startupNoticeRemainingMs <= 0)
                return;

            int now = Game.GameTime;
            if (_startupNoticeLastTick >= 0)
                _startupNoticeRemainingMs = Math.Max(0, _startupNoticeRemainingMs - Math.Max(0, now - _startupNoticeLastTick));
            else
                SafeLog("Startup notice visible; remaining=" + _startupNoticeRemainingMs + "ms.");
            _startupNoticeLastTick = now;

            if (_startupNoticeRemainingMs <= 0)
            {
                _startupNoticeLastTick = -1;
                // Help text held back while the notice was up is shown once it ends, if an
                // interaction is active and the status overlay is off.
                if (_interactionActive && !_config.ShowStatus)
                    ShowInteractionHelpNotice();
                return;
            }

            try
            {
                // Redisplayed each tick with the remaining time as its duration, so the text runs
                // out together with the countdown.
                Game.DisplayText(_startupNotice, _startupNoticeRemainingMs);
            }
            catch
            {
                // Optional startup display only.
            }
        }

        private void PlayFeedbackSound()
        {
            // Once a sound call has thrown, _feedbackSoundFailed stops further attempts.
            if (_config == null || !_config.FeedbackSoundsEnabled || _feedbackSoundFailed)
                return;
            try
            {
                Function.Call("PLAY_SOUND_FRONTEND", -1, UiSelectSoundName);
            }
            catch (Exception ex)
            {
                _feedbackSoundFailed = true;
                SafeLog("Feedback sound unavailable: " + ex.GetType().Name + ".");
            }
        }

        /// <summary>
        /// Gives a press plus auto-repeat, tracked separately for each key in _keyRepeatTimes.
        /// Example: delay 400 and interval 100 with the key held from t=0 return true at 0, 400,
        /// 500, 600 and so on. Releasing the key removes its entry, so the next press fires at
        /// once. A read that throws counts as released.
        /// </summary>
        private bool IsKeyTriggered(Keys key)
        {
            bool down;
            try
            {
                down = Game.isKeyPressed(key);
            }
            catch
            {
                down = false;
            }
            if (!down)
            {
                _keyRepeatTimes.Remove(key);
                return false;
            }

            int now = Game.GameTime;
            int nextTime;
            if (!_keyRepeatTimes.TryGetValue(key, out nextTime))
            {
                _keyRepeatTimes[key] = now + _config.KeyRepeatDelayMs;
                return true;
            }
            if (now < nextTime)
                return false;
            _keyRepeatTimes[key] = now + _config.KeyRepeatIntervalMs;
            return true;
        }

        private void AdjustPullPower(float delta)
        {
            float before = _config.PullPower;
            // Clamped into [MinimumPower, MaximumPower]. When the clamp leaves the value unchanged
            // (within 0.0001), no save is scheduled, so holding a key at a limit does not keep
            // pushing the save back.
            _config.PullPower = PhysicsMath.Clamp(_config.PullPower + delta, _config.MinimumPower, _config.MaximumPower);
            if (Math.Abs(before - _config.PullPower) < 0.0001f)
                return;
            ScheduleRuntimeTuningSave();
        }

        private void AdjustPushPower(float delta)
        {
            float before = _config.PushPower;
            _config.PushPower = PhysicsMath.Clamp(_config.PushPower + delta, _config.MinimumPower, _config.MaximumPower);
            if (Math.Abs(before - _config.PushPower) < 0.0001f)
                return;
            ScheduleRuntimeTuningSave();
        }

        /// <summary>
        /// Does nothing while PersistRuntimeChanges is off.
        /// </summary>
        private void ScheduleRuntimeTuningSave()
        {
            if (!_config.PersistRuntimeChanges)
                return;
            // Debounced save avoids rapid file I/O if scroll repeat is enabled.
            _runtimeTuningSavePending = true;
            // Each call moves the deadline to 600 ms after now, so continuous adjustment delays
            // the write until 600 ms after the last change.
            _runtimeTuningSaveTime = Game.GameTime + 600;
        }

        /// <summary>
        /// Polled until the deadline passes, then writes once. The pending flag is cleared before
        /// the file I/O, so a failing write is logged once and not retried every tick. A missing
        /// INI file starts from an empty list.
        /// </summary>
        private void TryPersistRuntimeTuning()
        {
            if (!_runtimeTuningSavePending || Game.GameTime < _runtimeTuningSaveTime)
                return;
            _runtimeTuningSavePending = false;
            try
            {
                // The existing file is read in full so unrelated sections, keys and comment lines
                // survive; only the three tuning keys are rewritten.
                List<string> lines = File.Exists(_iniPath) ? new List<string>(File.ReadAllLines(_iniPath)) : new List<string>();
                SetIniValue(lines, "LiveTuning", "PullPower", _config.PullPower.ToString("0.00", CultureInfo.InvariantCulture));
                SetIniValue(lines, "LiveTuning", "PushPower", _config.PushPower.ToString("0.00", CultureInfo.InvariantCulture));
                SetIniValue(lines, "ForceStyle", "Current", ForceStyleName(_forceStyle));
                File.WriteAllLines(_iniPath, lines.ToArray());
                SafeLog("Live tuning settings saved to INI.");
            }
            catch (Exception ex)
            {
                SafeLog("Could not save live power settings: " + ex.GetType().Name + ".");
            }
        }

        /// <summary>
        /// Edits INI lines in memory. The first pass finds the first header matching section
        /// (trimmed, case-insensitive) and ends the section at the next header or at the end of the
        /// list; a later duplicate section is never touched.
        /// </summary>
        private static void SetIniValue(List<string> lines, string section, string key, string value)
        {
            int sectionStart = -1;
            int sectionEnd = lines.Count;
            for (int i = 0; i < lines.Count; i++)
            {
                string trimmed = lines[i].Trim();
                if (trimmed.StartsWith("[") && trimmed.EndsWith("]"))
                {
                    string current = trimmed.Substring(1, trimmed.Length - 2).Trim();
                    if (sectionStart >= 0)
                    {
                        sectionEnd = i;
                        break;
                    }
                    if (current.Equals(section, StringComparison.OrdinalIgnoreCase))
                        sectionStart = i;
                }
            }

            if (sectionStart < 0)
            {
                // A missing section is appended at the end, after a blank separator line when the
                // last line is not already empty.
                if (lines.Count > 0 && lines[lines.Count - 1].Length != 0)
                    lines.Add(string.Empty);
                lines.Add("[" + section + "]");
                lines.Add(key + "=" + value);
                return;
            }

            for (int i = sectionStart + 1; i < sectionEnd; i++)
            {
                string trimmed = lines[i].Trim();
                int eq = trimmed.IndexOf('=');
                // Lines with no '=' or with '=' first have no key name and are skipped.
                if (eq <= 0)
                    continue;
                if (trimmed.Substring(0, eq).Trim().Equals(key, StringComparison.OrdinalIgnoreCase))
                {
                    // The replacement is written as key=value, so any indentation or spacing
                    // around '=' on the old line is lost.
                    lines[i] = key + "=" + value;
                    return;
                }
            }
            // A missing key goes just before the next header. Example: "[A]", "x=1", "[B]" with
            // key y in A becomes "[A]", "x=1", "y=2", "[B]".
            lines.Insert(sectionEnd, key + "=" + value);
        }

        /// <summary>
        /// Resets the last sampled state of the grab, push, freeze and tether inputs to not
        /// pressed, so later edge checks start from a known state.
        /// </summary>
        private void ResetMouseEdges()
        {
            _previousGrabDown = false;
            _previousPushDown = false;
            _previousFreezeDown = false;
            _previousTetherDown = false;
        }

        /// <summary>
        /// Acts only when the state changes. Enabling sets a one-frame warmup that
        /// UpdateInteractionCursor spends ignoring movement, so motion gathered while the cursor
        /// was off is not applied.
        /// </summary>
        private void SetMouseEnabled(bool enabled)
        {
            if (_interactionCursorEnabled == enabled)
                return;

            _interactionCursorEnabled = enabled;
            _interactionCursorWarmup = enabled ? 1 : 0;
        }

        /// <summary>
        /// Returns PointF.Empty on failure, which reads as no movement.
        /// </summary>
        private static PointF ReadMenuMouseMovement()
        {
            try
            {
                return Game.Mouse.Movement;
            }
            catch
            {
                return PointF.Empty;
            }
        }

        private bool IsMenuMouseButtonDown()
        {
            return SafeMouseDown(MouseButtons.Left) || SafeMouseDown(MouseButtons.Right) ||
                SafeMouseDown(MouseButtons.Middle) || SafeMouseDown(MouseButtons.XButton1) ||
                SafeMouseDown(MouseButtons.XButton2);
        }

        /// <summary>
        /// Records whether any mouse button is still down. While _menuInputReleasePending is set,
        /// ApplyPlayerControlState and ApplyDriveByControlState keep control suppressed. At least
        /// one free-camera warmup frame is guaranteed without shortening a longer one.
        /// </summary>
        private void BeginMenuInputRelease()
        {
            _menuInputReleasePending = IsMenuMouseButtonDown();
            _freeCameraMouseWarmup = Math.Max(1, _freeCameraMouseWarmup);
            ResetMouseEdges();
        }

        /// <summary>
        /// Keeps a virtual cursor in normalized [0,1] screen space. Each frame's delta is clamped
        /// to ±0.25 before it is added. Example: X 0.9 with delta 0.4 adds 0.25, giving 1.15, which
        /// is clamped to 1. NaN or infinite deltas are ignored.
        /// </summary>
        private void UpdateInteractionCursor()
        {
            if (!_interactionCursorEnabled)
                return;

            if (_interactionCursorWarmup > 0)
            {
                _interactionCursorWarmup--;
                return;
            }

            try
            {
                PointF delta = Game.Mouse.Movement;
                if (float.IsNaN(delta.X) || float.IsInfinity(delta.X) || float.IsNaN(delta.Y) || float.IsInfinity(delta.Y))
                    return;

                _interactionCursorPosition.X = PhysicsMath.Clamp(_interactionCursorPosition.X + PhysicsMath.Clamp(delta.X, -0.25f, 0.25f), 0f, 1f);
                _interactionCursorPosition.Y = PhysicsMath.Clamp(_interactionCursorPosition.Y + PhysicsMath.Clamp(delta.Y, -0.25f, 0.25f), 0f, 1f);
            }
            catch
            {
                // Keep the last valid cursor position rather than letting a
                // transient input failure disturb the script.
            }
        }

        /// <summary>
        /// The virtual cursor is centered first, so it is reset even when the Win32 steps below
        /// fail. The system cursor then moves to the middle of the foreground window's client area,
        /// converted to screen coordinates. Only the first failure is logged.
        /// </summary>
        private void CenterMouseCursor()
        {
            _interactionCursorPosition = new PointF(0.5f, 0.5f);
            try
            {
                IntPtr window = GetForegroundWindow();
                if (window == IntPtr.Zero)
                    return;

                NativeRect rect;
                if (!GetClientRect(window, out rect))
                    return;

                NativePoint center = new NativePoint
                {
                    X = (rect.Right - rect.Left) / 2,
                    Y = (rect.Bottom - rect.Top) / 2
                };
                if (!ClientToScreen(window, ref center))
                    return;

                SetCursorPos(center.X, center.Y);
            }
            catch (Exception ex)
            {
                if (_mouseCenterFailureLogged)
                    return;

                _mouseCenterFailureLogged = true;
                SafeLog("Mouse recenter failed: " + ex.GetType().Name + ".");
            }
        }

        /// <summary>
        /// Freezes the view by creating a camera at the current pose. It needs no lock camera
        /// already present, a menu request or LockCameraWhileInteracting, an inactive free camera,
        /// and permission from CanCreateCamera.
        /// </summary>
        private void StartInteractionCameraLock()
        {
            if (_interactionCamera != null)
                return;
            if (_config == null || (!_menuCameraLockRequested && !_config.LockCameraWhileInteracting) || _freeCameraActive)
                return;
            if (!CanCreateCamera())
                return;
            try
            {
                Vector3 pos;
                Vector3 rot;
                float fov;
                if (!TryReadCameraPose(out pos, out rot, out fov))
                    return;
                _interactionCamera = CreateOwnedCamera(pos, rot, fov, _menuCameraLockRequested ? "menu" : "interaction");
                // The rendering camera changed, so projection calibration is invalidated for the
                // new view.
                InvalidateProjectionCalibration();
                SafeLog("Interaction camera locked.");
            }
            catch (Exception ex)
            {
                SafeLog("Interaction camera lock failed: " + ex.GetType().Name + ".");
                // Cleans up a camera that may have been created before the exception.
                StopInteractionCameraLock("lock failure");
            }
        }

        /// <summary>
        /// A no-op when no lock camera exists, so repeated calls are harmless.
        /// </summary>
        private void StopInteractionCameraLock(string reason)
        {
            if (_interactionCamera == null)
                return;
            DestroyOwnedCamera(ref _interactionCamera, "interaction: " + reason);
            InvalidateProjectionCalibration();
            SafeLog("Interaction camera unlocked (" + reason + ").");
        }

        /// <summary>
        /// Drive-by and the standing task are handled first, independently of global control.
        /// Global control is suppressed while the menu is open, while a menu release is pending, or
        /// while the free camera runs outside an interaction and DisablePlayerControlWhileActive is
        /// set.
        /// </summary>
        private void ApplyPlayerControlState()
        {
            ApplyDriveByControlState();
            ApplyInteractionStandingTask();
            bool suppress = _config != null && (_menu.Open || _menuInputReleasePending ||
                (_config.DisablePlayerControlWhileActive && _freeCameraActive && !_interactionActive));
            if (suppress)
            {
                try
                {
                    // The original control state is captured only on entering suppression, so
                    // later calls do not record the already-disabled state as the original.
                    if (!_playerControlSuppressed)
                    {
                        _playerControlWasEnabled = Player.CanControlCharacter;
                        _playerControlSuppressed = true;
                    }
                    Player.CanControlCharacter = false;
                }
                catch
                {
                    // Character control is native game state.
                }
            }
            else
            {
                RestoreGlobalPlayerControl();
            }
        }

        /// <summary>
        /// Full teardown: clears the menu release and menu camera-lock flags, then restores
        /// drive-by, the standing task and global control.
        /// </summary>
        private void RestorePlayerControl()
        {
            _menuInputReleasePending = false;
            _menuCameraLockRequested = false;
            RestoreDriveByControl();
            ReleaseInteractionStandingTask();
            RestoreGlobalPlayerControl();
        }

        /// <summary>
        /// Re-enables control only if it was enabled before suppression began, so a lockout that
        /// already existed stays in place. Both flags are cleared even when the ped is missing or
        /// the call throws, so there is no later retry.
        /// </summary>
        private void RestoreGlobalPlayerControl()
        {
            if (!_playerControlSuppressed)
                return;
            try
            {
                if (_playerControlWasEnabled && Game.Exists(Player.Character))
                    Player.CanControlCharacter = true;
            }
            catch
            {
                // The player ped may be absent.
            }
            _playerControlSuppressed = false;
            _playerControlWasEnabled = false;
        }

        /// <summary>
        /// While an interaction runs with DisablePlayerControlWhileActive set, the player is kept
        /// standing by a StandStill task. It is released during a mission, in a vehicle, while
        /// ragdolled, or when the player is itself the held target or a tether end.
        /// </summary>
        private void ApplyInteractionStandingTask()
        {
            if (_config == null || !_config.DisablePlayerControlWhileActive || !_interactionActive || _missionActiveThisTick)
            {
                ReleaseInteractionStandingTask();
                return;
            }

            try
            {
                Ped ped = Player.Character;
                if (ped == null || !ped.Exists() || ped.isInVehicle() || ped.isRagdoll)
                {
                    ReleaseInteractionStandingTask();
                    return;
                }

                int pedHandle = ped.Handle;
                if (IsPedPhysicallyControlled(pedHandle))
                {
                    ReleaseInteractionStandingTask();
                    return;
                }

                int now = Game.GameTime;
                // Refreshes are throttled to every 100 ms for the same ped object; a different ped
                // object gets a task at once. The 180 ms task outlasts the 100 ms refresh by 80
                // ms, so there is no gap between tasks.
                if (_standingTaskOwned && ReferenceEquals(_standingTaskPed, ped) && now < _nextStandingTaskRefresh)
                    return;

                // Bound ownership: this is refreshed only during an interaction.
                ped.Task.StandStill(180);
                _standingTaskPed = ped;
                _standingTaskOwned = true;
                _nextStandingTaskRefresh = now + 100;
            }
            catch
            {
                ReleaseInteractionStandingTask();
            }
        }

        /// <summary>
        /// Only forgets ownership. The ped's current task is not cleared, so a StandStill already
        /// issued runs out on its own within 180 ms.
        /// </summary>
        private void ReleaseInteractionStandingTask()
        {
            // Do not force animations back to idle.
            _standingTaskOwned = false;
            _standingTaskPed = null;
            _nextStandingTaskRefresh = 0;
        }

        /// <summary>
        /// True when the ped is the held target or either end of any tether.
        /// </summary>
        private bool IsPedPhysicallyControlled(int handle)
        {
            if (_held != null && _held.Kind == TargetKind.Ped && _held.Handle == handle)
                return true;
            for (int i = 0; i < _tethers.Count; i++)
            {
                TetherLink link = _tethers[i];
                if ((link.A.Kind == TargetKind.Ped && link.A.Handle == handle) ||
                    (link.B.Kind == TargetKind.Ped && link.B.Handle == handle))
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Drive-by is disabled while interacting, in free camera, in the menu or while a menu
        /// release is pending. It is tracked per player index: if the index changes, the old slot
        /// is restored before the new one is disabled.
        /// </summary>
        private void ApplyDriveByControlState()
        {
            bool suppress = _interactionActive || _freeCameraActive || _menu.Open || _menuInputReleasePending;
            if (!suppress)
            {
                RestoreDriveByControl();
                return;
            }
            if (_driveByNativeUnavailable)
                return;
            try
            {
                int player = Player.Index;
                if (_driveBySuppressed && _driveByPlayerIndex == player)
                    return;
                RestoreDriveByControl();
                Function.Call("SET_PLAYER_CAN_DO_DRIVE_BY", player, false);
                _driveByPlayerIndex = player;
                _driveBySuppressed = true;
            }
            catch (Exception ex)
            {
                // After a failure the native is not called again for suppression, but
                // RestoreDriveByControl does not check this flag, so a slot already suppressed is
                // still restored.
                _driveByNativeUnavailable = true;
                SafeLog("Drive-by input gate unavailable: " + ex.GetType().Name + ".");
            }
        }

        /// <summary>
        /// Restores the recorded player index, not the current one. The flag is cleared even when
        /// the call throws.
        /// </summary>
        private void RestoreDriveByControl()
        {
            if (!_driveBySuppressed)
                return;
            try
            {
                Function.Call("SET_PLAYER_CAN_DO_DRIVE_BY", _driveByPlayerIndex, true);
            }
            catch
            {
                // Player slot may be invalid during a transition.
            }
            _driveBySuppressed = false;
        }

        /// <summary>
        /// Turning off restores control and plays the sound. Turning on is guarded by the config
        /// switch, the mission check and CanCreateCamera, and each refusal is logged.
        /// </summary>
        private void ToggleFreeCamera()
        {
            if (_freeCameraActive)
            {
                StopFreeCamera("toggle");
                ApplyPlayerControlState();
                PlayFreeCameraNotificationSound();
                return;
            }
            if (!_config.FreeCameraEnabled)
            {
                SafeLog("Free camera request ignored: disabled in the INI.");
                return;
            }
            if (_config.FreeCameraDisableDuringMissions && IsMissionActive())
            {
                SafeLog("Free camera request ignored during mission.");
                return;
            }
            if (!CanCreateCamera())
            {
                SafeLog("Free camera request throttled; try again shortly.");
                return;
            }
            try
            {
                Vector3 pos;
                Vector3 rot;
                float fov;
                if (!TryReadCameraPose(out pos, out rot, out fov))
                {
                    SafeLog("Free camera start cancelled: no valid source camera.");
                    return;
                }
                // The interaction lock camera is removed first, so only one owned camera is
                // active.
                StopInteractionCameraLock("free camera toggle");
                _freeCamera = CreateOwnedCamera(pos, rot, fov, "freecam");
                // Pitch is kept within ±89 degrees so the forward vector never becomes vertical,
                // which would make the right vector in UpdateFreeCamera a zero cross product.
                _freeCameraPitch = PhysicsMath.Clamp(rot.X, -89f, 89f);
                _freeCameraYaw = rot.Z;
                _freeCameraSpeedMultiplier = 1f;
                // Two warmup frames discard mouse movement from the frames around the camera
                // switch.
                _freeCameraMouseWarmup = 2;
                _freeCameraActive = true;
                InvalidateProjectionCalibration();
                ApplyPlayerControlState();
                SafeLog("Free camera enabled.");
                PlayFreeCameraNotificationSound();
            }
            catch (Exception ex)
            {
                SafeLog("Free camera start failed: " + ex.GetType().Name + ": " + ex.Message);
                // Removes a camera that may have been created before the exception.
                StopFreeCamera("start failure");
                ApplyPlayerControlState();
            }
        }

        /// <summary>
        /// The toggle request is cleared even when no camera is active. Target caches and
        /// projection calibration are invalidated because the view source reverts to the game
        /// camera.
        /// </summary>
        private void StopFreeCamera(string reason)
        {
            _freeCameraToggleRequested = false;
            if (!_freeCameraActive && _freeCamera == null)
                return;
            DestroyOwnedCamera(ref _freeCamera, "freecam: " + reason);
            _freeCameraActive = false;
            _freeCameraSpeedMultiplier = 1f;
            _freeCameraMouseWarmup = 0;
            InvalidateTargetCaches();
            InvalidateProjectionCalibration();
            SafeLog("Free camera disabled (" + reason + ").");
        }

        /// <summary>
        /// Per-frame steering. A lost camera ends free camera and restores control before any input
        /// is read.
        /// </summary>
        private void UpdateFreeCamera()
        {
            if (!_freeCameraActive || _freeCamera == null || !_freeCamera.Exists())
            {
                StopFreeCamera("invalid camera");
                ApplyPlayerControlState();
                return;
            }

            Point mouseDelta = Game.Mouse.MovementPixel;
            if (_freeCameraMouseWarmup > 0)
            {
                // Discard the delta that arrives in the same frame the camera replaces
                // gameplay.
                _freeCameraMouseWarmup--;
                mouseDelta = Point.Empty;
            }

            // Standard FPS convention: mouse X turns left/right (yaw) and
            // mouse Y looks up/down (pitch). Both are independently signed.
            float yawSign = _config.FreeCameraInvertX ? 1f : -1f;
            // With the default sign -1, moving the mouse right lowers yaw. Example: sensitivity
            // 0.1 and delta X 20 change yaw by -2 degrees.
            _freeCameraYaw += mouseDelta.X * _config.FreeCameraMouseSensitivity * yawSign;
            float pitchSign = _config.FreeCameraInvertY ? 1f : -1f;
            _freeCameraPitch = PhysicsMath.Clamp(
                _freeCameraPitch + mouseDelta.Y * _config.FreeCameraMouseSensitivity * pitchSign,
                -89f,
                89f);

            // Keep the horizontal turn in degrees and re-read the camera's
            // forward basis after the game has applied the requested pose.
            _freeCamera.Rotation = new Vector3(_freeCameraPitch, 0f, _freeCameraYaw);
            // The forward vector is read back from the camera, with the value computed from pitch
            // and yaw used when the read throws or NormalizeSafe falls back.
            Vector3 estimatedForward = DirectionFromRotation(_freeCameraPitch, _freeCameraYaw);
            Vector3 forward;
            try
            {
                forward = PhysicsMath.NormalizeSafe(_freeCamera.Direction, estimatedForward);
            }
            catch
            {
                forward = estimatedForward;
            }
            Vector3 up = new Vector3(0f, 0f, 1f);
            // Right is horizontal because it is perpendicular to world Z, so A/D never change
            // height. W/S follow the pitched forward vector, and the up/down keys move along world
            // Z.
            Vector3 right = PhysicsMath.NormalizeSafe(PhysicsMath.Cross(forward, up), new Vector3(1f, 0f, 0f));

            Vector3 movement = Vector3.Zero;
            if (SafeKeyDown(Keys.W))
                movement += forward;
            if (SafeKeyDown(Keys.S))
                movement -= forward;
            if (SafeKeyDown(Keys.D))
                movement += right;
            if (SafeKeyDown(Keys.A))
                movement -= right;
            if (SafeKeyDown(_config.FreeCameraUpKey))
                movement += up;
            if (SafeKeyDown(_config.FreeCameraDownKey))
                movement -= up;

            // dt is capped at 50 ms so a frame hitch cannot throw the camera a long way.
            float dt = PhysicsMath.Clamp(Game.LastFrameTime, 0f, 0.05f);
            // The slow key wins when both are held. The multiplier moves gradually toward the slow
            // or boost limit and keeps its value when neither key is held. Example: acceleration 2
            // per second and dt 0.05 add 0.1 per frame until the boost cap.
            if (SafeKeyDown(_config.FreeCameraSlowKey))
                _freeCameraSpeedMultiplier = Math.Max(_config.FreeCameraSlowMultiplier, _freeCameraSpeedMultiplier - _config.FreeCameraDecelerationPerSecond * dt);
            else if (SafeKeyDown(_config.FreeCameraBoostKey))
                _freeCameraSpeedMultiplier = Math.Min(_config.FreeCameraBoostMultiplier, _freeCameraSpeedMultiplier + _config.FreeCameraAccelerationPerSecond * dt);

            // Movement is normalized so diagonal input is no faster. Example: MoveSpeed 10,
            // multiplier 2 and dt 0.02 move 0.4 units per frame.
            if (PhysicsMath.Dot(movement, movement) > 0.0001f)
            {
                float speed = _config.FreeCameraMoveSpeed * _freeCameraSpeedMultiplier;
                _freeCamera.Position += PhysicsMath.NormalizeSafe(movement, Vector3.Zero) * speed * dt;
            }
        }

        /// <summary>
        /// Moves the camera to 1.7 units above the player and resets speed. Its orientation is left
        /// unchanged.
        /// </summary>
        private void ReturnFreeCameraToPlayer()
        {
            if (_freeCamera == null || !_freeCamera.Exists() || !Game.Exists(Player.Character))
                return;
            try
            {
                _freeCamera.Position = Player.Character.Position + new Vector3(0f, 0f, 1.7f);
                _freeCameraSpeedMultiplier = 1f;
                InvalidateProjectionCalibration();
                PlayFreeCameraNotificationSound();
            }
            catch (Exception ex)
            {
                SafeLog("Free camera return failed: " + ex.GetType().Name + ".");
            }
        }

        private void TeleportPlayerToFreeCamera()
        {
            try
            {
                if (_freeCamera == null || !_freeCamera.Exists() || !Game.Exists(Player.Character))
                    return;
                // Refused in multiplayer, during a mission, in an unsafe state or when the player
                // is dead. A non-finite camera position is also ignored.
                if (Game.isMultiplayer || IsMissionActive() || IsUnsafeState() ||
                    Function.Call<bool>("IS_CHAR_DEAD", Player.Character))
                {
                    SafeLog("Free camera teleport ignored by world-state guard.");
                    return;
                }

                Vector3 destination = _freeCamera.Position;
                if (!PhysicsMath.IsFinite(destination))
                    return;

                // In a vehicle the vehicle itself is moved and its velocity zeroed, so it carries
                // its occupants; on foot the player is teleported directly.
                if (Player.Character.isInVehicle())
                {
                    Vehicle vehicle = Player.Character.CurrentVehicle;
                    if (vehicle == null || !vehicle.Exists())
                    {
                        SafeLog("Free camera teleport ignored: occupied vehicle unavailable.");
                        return;
                    }
                    vehicle.Position = destination;
                    vehicle.Velocity = Vector3.Zero;
                    SafeLog("Teleported occupied vehicle and Niko to free camera position " + FormatMotionVector(destination) + ".");
                }
                else
                {
                    Player.TeleportTo(destination);
                    SafeLog("Teleported player to free camera position " + FormatMotionVector(destination) + ".");
                }
                PlayFreeCameraNotificationSound();
            }
            catch (Exception ex)
            {
                SafeLog("Free camera teleport failed: " + ex.GetType().Name + ".");
            }
        }

        // Pitch/yaw in degrees -> Z-up world direction.
        private static Vector3 DirectionFromRotation(float pitchDegrees, float yawDegrees)
        {
            // Yaw 0 points along +Y and positive pitch points up. Example: pitch 0 and yaw 90 give
            // (-1, 0, 0). Math.Abs keeps the horizontal length non-negative, and a degenerate
            // result falls back to +Y.
            double pitch = pitchDegrees * Math.PI / 180.0;
            double yaw = yawDegrees * Math.PI / 180.0;
            double horizontal = Math.Abs(Math.Cos(pitch));
            return PhysicsMath.NormalizeSafe(
                new Vector3(
                    (float)(-Math.Sin(yaw) * horizontal),
                    (float)(Math.Cos(yaw) * horizontal),
                    (float)Math.Sin(pitch)),
                new Vector3(0f, 1f, 0f));
        }

        /// <summary>
        /// A key read that throws counts as not pressed.
        /// </summary>
        private static bool SafeKeyDown(Keys key)
        {
            try
            {
                return Game.isKeyPressed(key);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// A button read that throws counts as not pressed.
        /// </summary>
        private bool SafeMouseDown(MouseButtons button)
        {
            try
            {
                return Game.Mouse.isButtonDown(button);
            }
            catch
            {
                return false;
            }
        }
        #endregion
    }
}
