/*
 * Handles the settings side of the hand menu: binding keys, reacting to changed settings, saving
 * them to the INI and building menu rows. A key press during capture is first filtered by cancel
 * keys and the arming delay. Generic modifiers are then resolved to a left or right key, and the
 * key is checked against every other key binding before being written into the config by
 * reflection. Each change is queued in _menuChangedFields, and PersistHandMenuSettings later
 * rewrites only those entries in the INI. The row helpers split a "Section.Key" string before
 * creating a setting row.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Windows.Forms;
using GTA;

namespace LibertyHand
{
    public sealed partial class LibertyHandScript : Script
    {
        /// <summary>
        /// Returns false only when no key capture is active; during capture every key is consumed,
        /// whether it is bound, rejected or cancels.
        /// </summary>
        private bool HandleHandMenuKey(Keys key)
        {
            if (!_menu.Open || !_menu.CapturingKey) { return false; }
            // Escape always cancels, and so does the menu toggle key, unless the toggle key itself
            // is the setting being captured.
            if (key == Keys.Escape || (key == _config.MenuToggleKey && _menuCaptureSetting.Field.Name != nameof(LibertyHandConfig.MenuToggleKey)))
            {
                CancelMenuKeyCapture();
                _menuIgnoreUntilReleased = key;
                MenuMessage("Key change cancelled.");
                return true;
            }
            // Presses are swallowed until capture is armed and the game time reaches
            // _menuCaptureAfter; with an after time of 1000, a press at 950 gives -50 and is
            // ignored.
            if (!_menuCaptureArmed || Game.GameTime - _menuCaptureAfter < 0) { return true; }
            // Generic Alt, Shift and Control codes become the right-hand key if it is down and the
            // left-hand key otherwise, so stored bindings always name one side.
            if (key == Keys.Menu) { key = SafeKeyDown(Keys.RMenu) ? Keys.RMenu : Keys.LMenu; }
            if (key == Keys.ShiftKey) { key = SafeKeyDown(Keys.RShiftKey) ? Keys.RShiftKey : Keys.LShiftKey; }
            if (key == Keys.ControlKey) { key = SafeKeyDown(Keys.RControlKey) ? Keys.RControlKey : Keys.LControlKey; }
            if (!MenuBindingPolicy.IsUsable(key))
            {
                MenuMessage("Choose a keyboard key; Escape cancels.");
                return true;
            }

            // The current value and scope of every key setting are read live from the config, so
            // the conflict check sees bindings made earlier in this session.
            var bindings = new Dictionary<string, Keys>();
            var scopes = new Dictionary<string, MenuBindingScope>();
            foreach (var s in _menuSettings.Values)
            {
                if (!s.IsKey) { continue; }
                bindings.Add(s.Field.Name, (Keys)s.Field.GetValue(_config));
                scopes.Add(s.Field.Name, s.Scope);
            }
            string conflictingField;
            if (MenuBindingPolicy.Conflicts(key, _menuCaptureSetting.Scope, _menuCaptureSetting.Field.Name, bindings, scopes, out conflictingField))
            {
                MenuSetting conflictingSetting;
                // Falls back to the raw field name when the conflicting field has no menu setting.
                string conflictingLabel = _menuSettings.TryGetValue(conflictingField, out conflictingSetting)
                    ? conflictingSetting.Label
                    : conflictingField;
                MenuMessage(FriendlyKey(key) + " is already used for " + conflictingLabel + ". Choose another key.");
                return true;
            }

            // Kept in a local because CancelMenuKeyCapture sets _menuCaptureSetting to null before
            // the label is used.
            var setting = _menuCaptureSetting;
            setting.Field.SetValue(_config, key);
            MarkMenuChanged(setting);
            CancelMenuKeyCapture();
            _menuIgnoreUntilReleased = key;
            // Resyncs the held state with the toggle key as it now stands, which may be the key
            // just bound.
            _menuToggleHeld = SafeKeyDown(_config.MenuToggleKey);
            MenuMessage(setting.Label + " set to " + FriendlyKey(key) + ".");
            PlayFeedbackSound();
            return true;
        }

        /// <summary>
        /// Resets every piece of capture state together, including any pending pointer
        /// confirmation, so no half-finished capture survives.
        /// </summary>
        private void CancelMenuKeyCapture()
        {
            _menu.CapturingKey = false;
            _menu.CaptureLabel = string.Empty;
            _menuCaptureSetting = null;
            _menuCaptureArmed = false;
            _menuPointerInput.CancelConfirmation();
        }

        private static string MouseButtonName(MouseButtons button)
        {
            if (button == MouseButtons.Left) { return "LMB"; }
            if (button == MouseButtons.Right) { return "RMB"; }
            if (button == MouseButtons.Middle) { return "MMB"; }
            // Any other value, including XButton2, is shown as "MOUSE 5".
            return button == MouseButtons.XButton1 ? "MOUSE 4" : "MOUSE 5";
        }

        /// <summary>
        /// The row always shows "ENTER". Adjusting it in either direction runs the action and
        /// ignores the direction, then plays the sound unless feedback is false.
        /// </summary>
        private HandMenuRow MenuAction(string label, Action action, string help, bool feedback = true)
        {
            return new HandMenuRow(
                label,
                delegate { return "ENTER"; },
                delegate(int d) { action(); if (feedback) { PlayFeedbackSound(); } },
                help,
                false);
        }

        /// <summary>
        /// Applies the side effects for a single changed field name.
        /// </summary>
        private void ApplyMenuSettingChange(string field)
        {
            if (field == nameof(LibertyHandConfig.Enabled))
            {
                // Turning the script off clears tethers, unfreezes everything and stops the free
                // camera.
                _runtimeEnabled = _config.Enabled;
                if (!_runtimeEnabled)
                {
                    ClearTethers("disabled in menu");
                    UnfreezeAll();
                    StopFreeCamera("disabled in menu");
                }
            }
            if (field == nameof(LibertyHandConfig.TetherEnabled) && !_config.TetherEnabled)
            {
                ClearTethers("disabled in menu");
            }
            if (field == nameof(LibertyHandConfig.FreeCameraEnabled) && !_config.FreeCameraEnabled)
            {
                StopFreeCamera("disabled in menu");
            }
            if (field == nameof(LibertyHandConfig.ForceStyle))
            {
                ApplyConfiguredForceStyle();
            }
            if (field == nameof(LibertyHandConfig.KineticDoorsEnabled) ||
                field == nameof(LibertyHandConfig.KineticStaticObjectsEnabled))
            {
                // Derived flag: with doors off and static objects on it becomes true. Stress and
                // pending door breaks are cleared so that state from the old settings does not
                // carry over.
                _config.KineticBreakageEnabled =
                    _config.KineticDoorsEnabled || _config.KineticStaticObjectsEnabled;
                ClearKineticStress();
                ClearPendingDoorBreak("menu settings changed");
            }
            // Matched by ordinal name prefix, so any field starting with Allow or Selection
            // invalidates the target caches.
            if (field.StartsWith("Allow", StringComparison.Ordinal) ||
                field.StartsWith("Selection", StringComparison.Ordinal))
            {
                InvalidateTargetCaches();
            }
            // The animation settings are copied on every call, whatever field changed.
            _menu.AnimationEnabled = _config.MenuAnimationEnabled;
            _menu.AnimationDurationMs = _config.MenuEntranceDurationMs;
            // The startup notice is only rewritten while it is still being shown.
            if (field == nameof(LibertyHandConfig.InteractionKey) && _startupNoticeRemainingMs > 0)
            {
                _startupNotice = "Hold " + FriendlyKey(_config.InteractionKey) + " to enter Interaction Mode.";
            }
        }

        /// <summary>
        /// When immediate is true the save happens now; otherwise it waits until _menuSaveAt has
        /// passed. It does nothing when nothing is dirty.
        /// </summary>
        private void PersistHandMenuSettings(bool immediate)
        {
            if (!_menuDirty || (!immediate && Game.GameTime - _menuSaveAt < 0)) { return; }
            try
            {
                // Existing lines are kept, so unrelated entries survive and only the queued fields
                // are rewritten.
                var lines = File.Exists(_iniPath)
                    ? new List<string>(File.ReadAllLines(_iniPath))
                    : new List<string>();
                foreach (var field in _menuChangedFields)
                {
                    var s = _menuSettings[field];
                    var value = s.Field.GetValue(_config);
                    // Bools are written as lowercase true or false, and other values use the
                    // invariant culture, so 1.5 is written as "1.5" rather than "1,5".
                    string text = value is bool
                        ? ((bool)value ? "true" : "false")
                        : Convert.ToString(value, CultureInfo.InvariantCulture);
                    SetIniValue(lines, s.Section, s.Key, text);
                }
                File.WriteAllLines(_iniPath, lines.ToArray());
                // The queue is cleared only after the write succeeds; after a failure the fields
                // stay queued and dirty.
                _menuChangedFields.Clear();
                _menuDirty = false;
                SafeLog("Changed menu settings saved to LibertyHand.ini.");
            }
            catch (Exception exception)
            {
                // Pushes the next non-immediate attempt 5000 ms of game time into the future.
                _menuSaveAt = Game.GameTime + 5000;
                MenuMessage("Could not save the INI. Changes work this session; retry Save settings.");
                SafeLog("Menu save failed: " + exception.GetType().Name + ".");
            }
        }

        private HandMenuRow BoolRow(string label, string field, string ini, string help)
        {
            // Splits at the last dot, so "A.B.C" gives section "A.B" and key "C". A string with no
            // dot makes Substring throw.
            int dot = ini.LastIndexOf('.');
            return BoolSetting(ini.Substring(0, dot), ini.Substring(dot + 1), field, label, help);
        }

        private HandMenuRow NumberRow(string label, string field, string ini, float step, float min, float max, string unit, string help)
        {
            int dot = ini.LastIndexOf('.');
            return NumberSetting(ini.Substring(0, dot), ini.Substring(dot + 1), field, label, step, min, max, unit, help);
        }

        /// <summary>
        /// Same as the overload above, but takes the bounds as delegates instead of fixed numbers.
        /// </summary>
        private HandMenuRow NumberRow(string label, string field, string ini, float step, Func<float> min, Func<float> max, string unit, string help)
        {
            int dot = ini.LastIndexOf('.');
            return NumberSetting(ini.Substring(0, dot), ini.Substring(dot + 1), field, label, step, min, max, unit, help);
        }

        /// <summary>
        /// The scope given here is the one HandleHandMenuKey passes to the conflict check.
        /// </summary>
        private HandMenuRow KeyRow(string label, string field, string ini, MenuBindingScope scope, string help)
        {
            int dot = ini.LastIndexOf('.');
            return KeySetting(ini.Substring(0, dot), ini.Substring(dot + 1), field, label, scope, help);
        }
    }
}
