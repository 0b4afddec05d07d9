using System;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Windows.Forms;
using GTA;

namespace LibertyHand
{
    public sealed partial class LibertyHandScript : Script
    {
        /// <summary>
        /// Choices that MouseSetting cycles through, in this order. Stepping past XButton2 wraps
        /// back to Left, and stepping back from Left wraps to XButton2.
        /// </summary>
        private static readonly MouseButtons[] MenuMouseButtons = new MouseButtons[]
        {
            MouseButtons.Left, MouseButtons.Right, MouseButtons.Middle, MouseButtons.XButton1, MouseButtons.XButton2
        };
        private GTA.Texture _menuLogo;
        private Size _menuLogoSize;
        private bool _menuLogoLoaded;

        /// <summary>
        /// Settings are keyed by config field name, so registering the same field twice replaces
        /// the earlier entry. The field is found by public name through reflection, so a name that
        /// matches no public field leaves Field null.
        /// </summary>
        private MenuSetting RegisterMenuSetting(string section, string key, string field, string label, MenuBindingScope scope, bool isKey)
        {
            MenuSetting setting = new MenuSetting
            {
                Section = section,
                Key = key,
                Label = label,
                Field = typeof(LibertyHandConfig).GetField(field),
                Scope = scope,
                IsKey = isKey
            };
            _menuSettings[field] = setting;
            return setting;
        }

        private void ChangeMenuSetting(MenuSetting setting, object value)
        {
            setting.Field.SetValue(_config, value);
            MarkMenuChanged(setting);
            PlayFeedbackSound();
        }

        private void CycleMenuSetting<T>(MenuSetting setting, T[] options, int direction)
        {
            // A current value that is not in the options gives -1 here. Stepping forward then
            // lands on the first option, and stepping back lands on the second-to-last.
            int index = Array.IndexOf(options, (T)setting.Field.GetValue(_config));
            // Adding Length-1 instead of subtracting 1 keeps the left side non-negative, so %
            // never returns a negative index. Example with 5 options at index 2: back gives
            // (2+4)%5 = 1, forward gives 3. A direction of 0 counts as forward.
            ChangeMenuSetting(setting, options[(index + (direction < 0 ? options.Length - 1 : 1)) % options.Length]);
        }

        /// <summary>
        /// Any adjustment toggles the value, including 0 from Enter or a click.
        /// </summary>
        private HandMenuRow BoolSetting(string section, string key, string field, string label, string help)
        {
            MenuSetting setting = RegisterMenuSetting(section, key, field, label, MenuBindingScope.Global, false);
            return new HandMenuRow(label,
                () => (bool)setting.Field.GetValue(_config) ? "ON" : "OFF",
                d => ChangeMenuSetting(setting, !(bool)setting.Field.GetValue(_config)),
                help, true);
        }

        private HandMenuRow NumberSetting(string section, string key, string field, string label, float step, float min, float max, string unit, string help)
        {
            return NumberSetting(section, key, field, label, step, () => min, () => max, unit, help);
        }

        /// <summary>
        /// The bounds are functions evaluated on every step, so a limit can depend on other
        /// settings at the moment of change.
        /// </summary>
        private HandMenuRow NumberSetting(string section, string key, string field, string label, float step, Func<float> min, Func<float> max, string unit, string help)
        {
            MenuSetting setting = RegisterMenuSetting(section, key, field, label, MenuBindingScope.Global, false);
            HandMenuRow row = new HandMenuRow(label,
                () => Convert.ToSingle(setting.Field.GetValue(_config), CultureInfo.InvariantCulture).ToString("0.###", CultureInfo.InvariantCulture) + unit,
                d =>
                {
                    // A zero adjustment (Enter or a plain click) leaves number settings unchanged.
                    // Only the arrows and step buttons move them.
                    if (d == 0) return;
                    float current = Convert.ToSingle(setting.Field.GetValue(_config), CultureInfo.InvariantCulture);
                    // Only the sign of d is used, so each input moves exactly one step. Rounding
                    // to 4 decimals removes float drift. Example: step 0.1 from 1.2 with max 1.25
                    // gives 1.3, which clamps to 1.25.
                    float next = (float)Math.Round(PhysicsMath.Clamp(current + Math.Sign(d) * step, min(), max()), 4);
                    // When the value is already at a bound, clamping returns it unchanged.
                    // Stopping here means that press does not mark the menu dirty or play a sound.
                    if (Math.Abs(next - current) < 0.00001f) return;
                    // SetValue needs the field's exact type, so the float is converted back, for
                    // example to an int for an integer field.
                    ChangeMenuSetting(setting, Convert.ChangeType(next, setting.Field.FieldType, CultureInfo.InvariantCulture));
                },
                help, true);
            row.HasStepButtons = true;
            return row;
        }

        /// <summary>
        /// Enter on this row starts key capture instead of changing the value. The capture stays
        /// unarmed until Enter and the menu mouse buttons are released and 150 ms have passed. This
        /// keeps the key or click that opened capture from being bound.
        /// </summary>
        private HandMenuRow KeySetting(string section, string key, string field, string label, MenuBindingScope scope, string help)
        {
            MenuSetting setting = RegisterMenuSetting(section, key, field, label, scope, true);
            HandMenuRow row = new HandMenuRow(label,
                () => FriendlyKey((Keys)setting.Field.GetValue(_config)),
                d =>
                {
                    _menuCaptureSetting = setting;
                    _menuCaptureArmed = false;
                    _menuCaptureAfter = Game.GameTime + 150;
                    _menu.CapturingKey = true;
                    _menu.CaptureLabel = label;
                    _menuFeedback = string.Empty;
                },
                help, true);
            row.IsKeybind = true;
            return row;
        }

        private HandMenuRow ChoiceSetting(string section, string key, string field, string label, string[] options, string help)
        {
            MenuSetting setting = RegisterMenuSetting(section, key, field, label, MenuBindingScope.Global, false);
            return new HandMenuRow(label,
                () => (string)setting.Field.GetValue(_config),
                d => CycleMenuSetting(setting, options, d),
                help, true);
        }

        /// <summary>
        /// Mouse buttons are stored under Controls and registered with isKey false, so they take no
        /// part in keyboard conflict checks.
        /// </summary>
        private HandMenuRow MouseSetting(string iniKey, string field, string label, string help)
        {
            MenuSetting setting = RegisterMenuSetting("Controls", iniKey, field, label, MenuBindingScope.Global, false);
            return new HandMenuRow(label,
                () => MouseButtonName((MouseButtons)setting.Field.GetValue(_config)),
                d => CycleMenuSetting(setting, MenuMouseButtons, d),
                help, true);
        }

        /// <summary>
        /// Each change pushes the save deadline 1500 ms ahead, so a burst of adjustments is written
        /// once after the last one. The change is applied to the running script right away, before
        /// it is saved.
        /// </summary>
        private void MarkMenuChanged(MenuSetting setting)
        {
            _menuChangedFields.Add(setting.Field.Name);
            _menuDirty = true;
            _menuSaveAt = Game.GameTime + 1500;
            _menu.ChangedAt = Game.GameTime;
            ApplyMenuSettingChange(setting.Field.Name);
        }

        private void MenuMessage(string message)
        {
            _menuFeedback = message;
            SafeLog("Menu: " + message);
        }

        /// <summary>
        /// Rows are built on first open. The pointer state is seeded with the current left-button
        /// state. The cursor starts at screen center in 0..1 normalized coordinates.
        /// </summary>
        private void OpenHandMenu()
        {
            if (_menuRows == null) BuildHandMenuRows();
            EndInteraction("settings menu opened");
            _menu.AnimationEnabled = _config.MenuAnimationEnabled;
            _menu.AnimationDurationMs = _config.MenuEntranceDurationMs;
            _menu.BeginOpen(Game.GameTime);
            _menuFeedback = string.Empty;
            _menuCursorPosition = new PointF(0.5f, 0.5f);
            _menuPointerInput.Reset(SafeMouseDown(MouseButtons.Left));
            ResetWheelInput();
            SetMouseEnabled(true);
            StartHandMenuCameraLock();
            ApplyPlayerControlState();
            PlayFeedbackSound();
            SafeLog("Settings menu opened.");
        }

        /// <summary>
        /// This does nothing when the menu is already hidden, so repeat calls do not log again or
        /// re-release input. Capture is cancelled first so closing mid-capture leaves no pending
        /// binding.
        /// </summary>
        private void CloseHandMenu(bool animate)
        {
            if (!_menu.IsVisible(Game.GameTime)) return;
            CancelMenuKeyCapture();
            if (animate) _menu.BeginClose(Game.GameTime);
            else _menu.HideNow();
            _menuRenderer.ClearHitTargets();
            _menuFeedback = string.Empty;
            StopHandMenuCameraLock();
            BeginMenuInputRelease();
            SetMouseEnabled(false);
            ApplyPlayerControlState();
            SafeLog("Settings menu closed.");
        }

        /// <summary>
        /// The three release latches at the top run even while the menu is closed, so they can
        /// clear after it shuts.
        /// </summary>
        private void UpdateHandMenu()
        {
            if (_menuToggleHeld && !SafeKeyDown(_config.MenuToggleKey)) _menuToggleHeld = false;
            if (_menuIgnoreUntilReleased != Keys.None && !SafeKeyDown(_menuIgnoreUntilReleased)) _menuIgnoreUntilReleased = Keys.None;
            if (_menuInputReleasePending && !IsMenuMouseButtonDown()) _menuInputReleasePending = false;
            if (!_menu.Open) return;
            // Capture arms only once Enter and every menu mouse button are up.
            if (_menu.CapturingKey && !_menuCaptureArmed && !SafeKeyDown(Keys.Return) && !IsMenuMouseButtonDown()) _menuCaptureArmed = true;
            PointF movement = ReadMenuMouseMovement();
            // The cursor is clamped to the 0..1 normalized screen range on both axes.
            _menuCursorPosition = new PointF(
                PhysicsMath.Clamp(_menuCursorPosition.X + movement.X, 0f, 1f),
                PhysicsMath.Clamp(_menuCursorPosition.Y + movement.Y, 0f, 1f));
            // During key capture the cursor still moves, but clicks and the wheel are ignored.
            if (_menu.CapturingKey) return;

            HandMenuRow[] rows = _menuRows[_menu.Tab];
            HandMenuHit hit;
            // The pointer input receives a row index only for row hits, and -1 for any other hit
            // or none.
            bool hasHit = _menuRenderer.TryHitTest(_menuCursorPosition, Game.Resolution, _menu.Tab, Game.GameTime, out hit);
            bool activate = _menuPointerInput.Press(SafeMouseDown(MouseButtons.Left), _menu.Tab,
                hasHit && hit.Kind == HandMenuHitKind.Row ? hit.Index : -1);
            if (_menuPointerInput.PressedThisTick && hasHit)
            {
                if (hit.Kind == HandMenuHitKind.Close)
                {
                    CloseHandMenu(true);
                    return;
                }
                if (hit.Kind == HandMenuHitKind.Tab)
                {
                    // ChangeTab takes a delta, so jumping to a clicked tab passes its distance
                    // from the current tab.
                    _menu.ChangeTab(hit.Index - _menu.Tab, MenuTabs.Length);
                    _menuFeedback = string.Empty;
                }
                else if (hit.Kind == HandMenuHitKind.Row && hit.Index < rows.Length)
                {
                    // A click on a row that is already selected activates it. A click on any other
                    // row only selects it.
                    if (activate && hit.Index == _menu.Row) ActivateMenuRow(rows[hit.Index], hit.Adjustment);
                    else
                    {
                        _menu.SelectPointerRow(hit.Index, rows.Length, Game.GameTime);
                        _menuFeedback = string.Empty;
                    }
                }
            }
            int direction;
            // The wheel direction is negated, so a positive wheel step moves the selection up.
            if (TryReadWheelDirection(out direction)) _menu.ChangeRow(-direction, rows.Length);
        }

        private void HandleHandMenuNavigationKey(Keys key)
        {
            HandMenuRow[] rows = _menuRows[_menu.Tab];
            // The selection is clamped to the last row in case it points past the end of this tab.
            // It is null when the tab has no rows.
            HandMenuRow row = rows.Length == 0 ? null : rows[Math.Min(_menu.Row, rows.Length - 1)];
            if (key == Keys.Up || key == Keys.Down)
            {
                _menu.ChangeRow(key == Keys.Up ? -1 : 1, rows.Length);
                _menuFeedback = string.Empty;
            }
            else if (key == Keys.Tab)
            {
                _menu.ChangeTab(1, MenuTabs.Length);
                _menuFeedback = string.Empty;
            }
            else if ((key == Keys.Left || key == Keys.Right) && row != null && row.Saves && !row.IsKeybind && row.Change != null)
            {
                row.Change(key == Keys.Left ? -1 : 1);
            }
            else if (key == Keys.Return && row != null) ActivateMenuRow(row, 0);
        }

        private void ActivateMenuRow(HandMenuRow row, int adjustment)
        {
            if (row.Change == null) return;
            _menuFeedback = string.Empty;
            row.Change(adjustment);
        }

        private void DrawHandMenu(GTA.Graphics graphics, Size resolution, int now)
        {
            if (_menuRows == null || !_menu.IsVisible(now)) return;
            // The flag is set before loading, so a missing or unreadable logo is tried once and
            // not every frame. The logo is read from the INI's directory.
            if (!_menuLogoLoaded)
            {
                _menuLogoLoaded = true;
                string logoPath = Path.Combine(Path.GetDirectoryName(_iniPath), "LibertyHandLogo.png");
                try
                {
                    if (File.Exists(logoPath)) _menuLogo = new GTA.Texture(HandMenuLayout.PrepareLogo(File.ReadAllBytes(logoPath), out _menuLogoSize));
                }
                catch (Exception ex)
                {
                    SafeLog("Menu logo unavailable: " + ex.GetType().Name + ".");
                }
            }
            // The cursor is passed only while the menu is open, so none is drawn during the close
            // animation.
            _menuRenderer.Draw(graphics, resolution, _menu, MenuTabs, _menuRows[_menu.Tab], _menuLogo, _menuLogoSize, now,
                _menuFeedback, FriendlyKey(_config.MenuToggleKey), _menu.Open ? (PointF?)_menuCursorPosition : null);
            if (_menu.Open) InteractionCursorRenderer.Draw(_menuCursorPosition, resolution);
        }
    }
}
