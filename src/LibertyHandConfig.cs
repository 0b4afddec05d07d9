/*
 * Turns an INI file into a flat settings object for the hand, its targets, physics, visuals,
 * tether, free camera and throw features. Load fills a new instance whose field initializers act
 * as defaults, reads the file once through ReadValues into a case-insensitive "Section.Key"
 * dictionary, then sends each setting through a typed getter. Each getter returns the current
 * field value when the key is missing or cannot be parsed, and clamps numbers that parse. Warnings
 * and load failures go to an optional report callback, and no exception escapes for a bad file or
 * a bad value. Some settings use bounds taken from settings read earlier, so the order of
 * assignments in Load matters.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Windows.Forms;

namespace LibertyHand
{
    /// <summary>
    /// Holds every setting as a public mutable field. A new instance carries the defaults, and Load
    /// returns a new instance rather than updating an existing one, so code that keeps an old
    /// instance will not see a reload.
    /// </summary>
    internal sealed class LibertyHandConfig
    {
        /// <summary>
        /// These fields have no initializer, so they start as false or 0. Load passes most of them
        /// back as their own fallback, so a missing key leaves CloseRangeTorqueScale and
        /// VehicleTorqueScale at 0 and the flags off. LimbSelectionEnabled,
        /// KineticStaticObjectsEnabled and TetherHandGrabEnabled get an explicit false instead.
        /// </summary>
        public bool LimbSelectionEnabled;
        public bool AuraDiagnosticEnabled;
        public bool AllowPedsInVehicles;
        public bool AllowMissionEntities;
        public bool KineticStaticObjectsEnabled;
        public bool MouseWheelInvert;
        public bool ShowDebugInformation;
        public bool UseNativeProjectionCalibration;
        public float CloseRangeTorqueScale;
        public bool VehicleVelocityController;
        public bool SuspendDrivenVehicleEngine;
        public float VehicleTorqueScale;
        public bool TetherHandGrabEnabled;
        public bool FreeCameraInvertX;
        public bool FreeCameraInvertY;

        /// <summary>
        /// Builds the configuration. A missing file returns pure defaults after one report message.
        /// Otherwise every field is assigned from the dictionary in a fixed order, and a few
        /// derived values are worked out along the way. The report callback may be null. Each
        /// getter then skips reporting, so invalid values fall back silently.
        /// </summary>
        public static LibertyHandConfig Load(string filename, Action<string> report)
        {
            var c = new LibertyHandConfig();
            // File.Exists is checked first, so an absent file never reaches ReadValues. A file
            // that exists but fails to read is handled inside ReadValues and gives an empty
            // dictionary, which also leaves every default in place.
            if (!File.Exists(filename))
            {
                if (report != null) report("INI not found; built-in safe defaults are active.");
                return c;
            }
            // Keys in this dictionary are "Section.Key" strings compared without regard to case.
            // Every lookup below uses that same dotted form, and a key set before any section
            // header is stored without a prefix.
            var values = ReadValues(filename, report);
            c.Enabled = GetBool(values, "General.Enabled", c.Enabled, report);
            c.MenuEnabled = GetBool(values, "Menu.Enabled", c.MenuEnabled, report);
            c.MenuToggleKey = GetKey(values, "Menu.ToggleKey", c.MenuToggleKey, report);
            c.MenuAnimationEnabled = GetBool(values, "Menu.AnimationEnabled", c.MenuAnimationEnabled, report);
            c.MenuEntranceDurationMs = GetInt(values, "Menu.EntranceDurationMs", c.MenuEntranceDurationMs, 150, 1500, report);
            // The fallback is a literal false, not the field, so this experimental flag is off
            // unless the file turns it on.
            c.LimbSelectionEnabled = GetBool(values, "Experimental.LimbSelection.Enabled", false, report);
            c.AuraDiagnosticEnabled = GetBool(values, "AuraDiagnostic.Enabled", c.AuraDiagnosticEnabled, report);
            c.InteractionKey = GetKey(values, "Controls.InteractionKey", c.InteractionKey, report);
            c.ToggleKey = GetKey(values, "Controls.ToggleKey", c.ToggleKey, report);
            c.ReloadKey = GetKey(values, "Controls.ReloadKey", c.ReloadKey, report);
            c.FreeCameraToggleKey = GetKey(values, "Controls.FreeCameraToggleKey", c.FreeCameraToggleKey, report);
            c.TuningModeKey = GetKey(values, "Controls.TuningModeKey", c.TuningModeKey, report);
            c.ForceStyleKey = GetKey(values, "Controls.ForceStyleKey", c.ForceStyleKey, report);
            c.TetherKey = GetKey(values, "Controls.TetherKey", c.TetherKey, report);
            c.AdjustmentDecreaseKey = GetKey(values, "Controls.AdjustmentDecreaseKey", c.AdjustmentDecreaseKey, report);
            c.AdjustmentIncreaseKey = GetKey(values, "Controls.AdjustmentIncreaseKey", c.AdjustmentIncreaseKey, report);
            c.GrabButton = GetButton(values, "Controls.GrabButton", c.GrabButton, report);
            c.PushButton = GetButton(values, "Controls.PushButton", c.PushButton, report);
            c.FreezeButton = GetButton(values, "Controls.FreezeButton", c.FreezeButton, report);
            // Several INI keys differ from their field names, for example
            // Selection.UseScreenBounds, Projection.UseNativeCalibration,
            // Holding.UseScreenSpaceCursor and Tether.LinkSoundsEnabled. Search by the quoted key,
            // not the field name, when editing the INI format.
            c.DisablePlayerControlWhileActive = GetBool(values, "Controls.DisablePlayerControlWhileActive", c.DisablePlayerControlWhileActive, report);
            c.LockCameraWhileInteracting = GetBool(values, "Controls.LockCameraWhileInteracting", c.LockCameraWhileInteracting, report);
            c.CenterMouseOnInteractionStart = GetBool(values, "Controls.CenterMouseOnInteractionStart", c.CenterMouseOnInteractionStart, report);
            c.CenterMouseOnInteractionEnd = GetBool(values, "Controls.CenterMouseOnInteractionEnd", c.CenterMouseOnInteractionEnd, report);
            c.AllowVehicles = GetBool(values, "Targets.AllowVehicles", c.AllowVehicles, report);
            c.AllowPeds = GetBool(values, "Targets.AllowPeds", c.AllowPeds, report);
            c.AllowPlayerPed = GetBool(values, "Targets.AllowPlayerPed", c.AllowPlayerPed, report);
            c.AllowObjects = GetBool(values, "Targets.AllowObjects", c.AllowObjects, report);
            c.AllowPedsInVehicles = GetBool(values, "Targets.AllowPedsInVehicles", c.AllowPedsInVehicles, report);
            c.AllowPlayerVehicle = GetBool(values, "Targets.AllowPlayerVehicle", c.AllowPlayerVehicle, report);
            c.DisableDuringMissions = GetBool(values, "Targets.DisableDuringMissions", c.DisableDuringMissions, report);
            c.AllowMissionEntities = GetBool(values, "Targets.AllowMissionEntities", c.AllowMissionEntities, report);
            c.AllowAmbientMissionVehicles = GetBool(values, "Targets.AllowAmbientMissionVehicles", c.AllowAmbientMissionVehicles, report);
            c.AllowAmbientScenarioPeds = GetBool(values, "Targets.AllowAmbientScenarioPeds", c.AllowAmbientScenarioPeds, report);
            c.DisableInMultiplayer = GetBool(values, "Targets.DisableInMultiplayer", c.DisableInMultiplayer, report);
            // Numeric getters clamp only values that were present and parsed. When a key is
            // missing or malformed, the field default is returned unclamped. For example,
            // Physics.SpringStrength=50 becomes 10, while a missing key keeps 0.12.
            c.SpringStrength = GetFloat(values, "Physics.SpringStrength", c.SpringStrength, 0.001f, 10.0f, report);
            c.Damping = GetFloat(values, "Physics.Damping", c.Damping, 0.0f, 10.0f, report);
            c.TorqueStrength = GetFloat(values, "Physics.TorqueStrength", c.TorqueStrength, 0.0f, 10.0f, report);
            c.MaximumForce = GetFloat(values, "Physics.MaximumForce", c.MaximumForce, 0.01f, 100.0f, report);
            c.MaximumTorque = GetFloat(values, "Physics.MaximumTorque", c.MaximumTorque, 0.0f, 100.0f, report);
            c.VehicleForceMultiplier = GetFloat(values, "Physics.VehicleForceMultiplier", c.VehicleForceMultiplier, 0.0f, 20.0f, report);
            c.ObjectForceMultiplier = GetFloat(values, "Physics.ObjectForceMultiplier", c.ObjectForceMultiplier, 0.0f, 20.0f, report);
            c.ObjectIntegralStrength = GetFloat(values, "Physics.ObjectIntegralStrength", c.ObjectIntegralStrength, 0.0f, 4.0f, report);
            c.PedForceMultiplier = GetFloat(values, "Physics.PedForceMultiplier", c.PedForceMultiplier, 0.0f, 5.0f, report);
            c.PushStrength = GetFloat(values, "Physics.PushStrength", c.PushStrength, 0.0f, 100.0f, report);
            c.PushTorqueStrength = GetFloat(values, "Physics.PushTorqueStrength", c.PushTorqueStrength, 0.0f, 10.0f, report);
            c.ApplyTorqueAtClickedPoint = GetBool(values, "Physics.ApplyTorqueAtClickedPoint", c.ApplyTorqueAtClickedPoint, report);
            c.PreserveMomentumOnRelease = GetBool(values, "Physics.PreserveMomentumOnRelease", c.PreserveMomentumOnRelease, report);
            // Reads the older breakage switches. Each one uses Experimental.KineticBreakage.X when
            // that exact key exists, and otherwise KineticBreakage.X. Both default to true, so
            // when nothing legacy is present they add nothing to the hinge decision below.
            bool breakageEnabled = GetBool(values, ResolveBreakageKey(values, "Enabled"), true, report);
            bool legacyDoorsEnabled = GetBool(values, ResolveBreakageKey(values, "DetachDoors"), true, report);
            // Hinges.Enabled wins when present. Without it, doors are on only if both legacy
            // switches are on. For example, a file with only KineticBreakage.DetachDoors=false and
            // no Hinges section turns kinetic doors off.
            c.KineticDoorsEnabled = GetBool(values, "Hinges.Enabled", breakageEnabled && legacyDoorsEnabled, report);
            // The key is looked up through a chain: Hinges.Pulls first, then
            // Experimental.KineticBreakage.DoorPulls, then KineticBreakage.DoorPulls. The last one
            // is used even if it is absent, in which case the fallback applies.
            c.KineticDoorPulls = GetInt(values, ResolveHingesKey(values, "Pulls", "DoorPulls"), c.KineticDoorPulls, 1, 10, report);
            c.KineticMinimumForceRatio = GetFloat(values, ResolveHingesKey(values, "MinimumForceRatio", "MinimumForceRatio"), c.KineticMinimumForceRatio, 0.05f, 1.0f, report);
            c.KineticMinimumError = GetFloat(values, ResolveHingesKey(values, "MinimumError", "MinimumError"), c.KineticMinimumError, 0.1f, 10.0f, report);
            string speedKey = ResolveHingesKey(values, "MaximumTargetSpeed", "MaximumTargetSpeed");
            c.KineticMaximumTargetSpeed = GetFloat(values, speedKey, c.KineticMaximumTargetSpeed, 0.1f, 100.0f, report);
            // When the speed came from a legacy key or from no key, it is raised to at least 15.
            // Legacy KineticBreakage.MaximumTargetSpeed=4 ends at 15, but
            // Hinges.MaximumTargetSpeed=4 stays at 4 because this floor is skipped.
            if (!values.ContainsKey("Hinges.MaximumTargetSpeed")) c.KineticMaximumTargetSpeed = Math.Max(15.0f, c.KineticMaximumTargetSpeed);
            c.KineticDoorImpulse = GetFloat(values, ResolveHingesKey(values, "Impulse", "DoorImpulse"), c.KineticDoorImpulse, 0.01f, 10.0f, report);
            // Explicit false fallback, as for limb selection. The static-prop settings below are
            // still loaded when this is off, so they keep their values for a later enable.
            c.KineticStaticObjectsEnabled = GetBool(values, "Experimental.StaticProps.Enabled", false, report);
            c.KineticStaticPulls = GetInt(values, "Experimental.StaticProps.Pulls", c.KineticStaticPulls, 1, 10, report);
            c.KineticStaticMinimumForceRatio = GetFloat(values, "Experimental.StaticProps.MinimumForceRatio", c.KineticStaticMinimumForceRatio, 0.05f, 1.0f, report);
            c.KineticStaticMinimumError = GetFloat(values, "Experimental.StaticProps.MinimumError", c.KineticStaticMinimumError, 0.1f, 10.0f, report);
            // This cap is 10, unlike the hinge speed cap of 100, and no 15 floor applies to it. So
            // a static-prop speed of 1.5 stays 1.5.
            c.KineticStaticMaximumTargetSpeed = GetFloat(values, "Experimental.StaticProps.MaximumTargetSpeed", c.KineticStaticMaximumTargetSpeed, 0.1f, 10.0f, report);
            c.KineticStaticImpulse = GetFloat(values, "Experimental.StaticProps.Impulse", c.KineticStaticImpulse, 0.01f, 10.0f, report);
            c.KineticMaximumObjectRadius = GetFloat(values, "Experimental.StaticProps.MaximumObjectRadius", c.KineticMaximumObjectRadius, 0.5f, 25.0f, report);
            c.KineticBreakageEnabled = c.KineticDoorsEnabled || c.KineticStaticObjectsEnabled;
            c.MinimumPower = GetFloat(values, "LiveTuning.MinimumPower", c.MinimumPower, 0.05f, 100.0f, report);
            // The lower bound is the MinimumPower just loaded, so the order of these lines
            // matters. With MinimumPower=2 and MaximumPower=1 in the file, MaximumPower becomes 2.
            // If MaximumPower is absent, its default of 5 is kept unclamped even when MinimumPower
            // is higher.
            c.MaximumPower = GetFloat(values, "LiveTuning.MaximumPower", c.MaximumPower, c.MinimumPower, 100.0f, report);
            // Pull and push power are clamped into the loaded [MinimumPower, MaximumPower] range.
            // With a range of 0.25 to 5, a file value of 8 yields 5.
            c.PullPower = GetFloat(values, "LiveTuning.PullPower", c.PullPower, c.MinimumPower, c.MaximumPower, report);
            c.PushPower = GetFloat(values, "LiveTuning.PushPower", c.PushPower, c.MinimumPower, c.MaximumPower, report);
            c.PowerStep = GetFloat(values, "LiveTuning.PowerStep", c.PowerStep, 0.01f, 10.0f, report);
            c.KeyRepeatDelayMs = GetInt(values, "LiveTuning.KeyRepeatDelayMs", c.KeyRepeatDelayMs, 100, 2000, report);
            c.KeyRepeatIntervalMs = GetInt(values, "LiveTuning.KeyRepeatIntervalMs", c.KeyRepeatIntervalMs, 25, 1000, report);
            c.PersistRuntimeChanges = GetBool(values, "LiveTuning.PersistRuntimeChanges", c.PersistRuntimeChanges, report);
            c.ForceStylesEnabled = GetBool(values, "ForceStyle.Enabled", c.ForceStylesEnabled, report);
            // Any non-empty text is accepted as the current style. This method does not check it
            // against the Gentle, Heavy and Chaos names or "Normal".
            c.ForceStyle = GetString(values, "ForceStyle.Current", c.ForceStyle);
            c.GentlePullMultiplier = GetFloat(values, "ForceStyle.GentlePullMultiplier", c.GentlePullMultiplier, 0.05f, 10.0f, report);
            c.GentlePushMultiplier = GetFloat(values, "ForceStyle.GentlePushMultiplier", c.GentlePushMultiplier, 0.05f, 10.0f, report);
            c.GentleThrowMultiplier = GetFloat(values, "ForceStyle.GentleThrowMultiplier", c.GentleThrowMultiplier, 0.05f, 10.0f, report);
            c.GentleDampingMultiplier = GetFloat(values, "ForceStyle.GentleDampingMultiplier", c.GentleDampingMultiplier, 0.05f, 10.0f, report);
            // Torque multipliers may be 0 for every style, while pull, push, throw and damping
            // multipliers are floored at 0.05.
            c.GentleTorqueMultiplier = GetFloat(values, "ForceStyle.GentleTorqueMultiplier", c.GentleTorqueMultiplier, 0.0f, 10.0f, report);
            c.HeavyPullMultiplier = GetFloat(values, "ForceStyle.HeavyPullMultiplier", c.HeavyPullMultiplier, 0.05f, 10.0f, report);
            c.HeavyPushMultiplier = GetFloat(values, "ForceStyle.HeavyPushMultiplier", c.HeavyPushMultiplier, 0.05f, 10.0f, report);
            c.HeavyThrowMultiplier = GetFloat(values, "ForceStyle.HeavyThrowMultiplier", c.HeavyThrowMultiplier, 0.05f, 10.0f, report);
            c.HeavyDampingMultiplier = GetFloat(values, "ForceStyle.HeavyDampingMultiplier", c.HeavyDampingMultiplier, 0.05f, 10.0f, report);
            c.HeavyTorqueMultiplier = GetFloat(values, "ForceStyle.HeavyTorqueMultiplier", c.HeavyTorqueMultiplier, 0.0f, 10.0f, report);
            c.ChaosPullMultiplier = GetFloat(values, "ForceStyle.ChaosPullMultiplier", c.ChaosPullMultiplier, 0.05f, 10.0f, report);
            c.ChaosPushMultiplier = GetFloat(values, "ForceStyle.ChaosPushMultiplier", c.ChaosPushMultiplier, 0.05f, 10.0f, report);
            c.ChaosThrowMultiplier = GetFloat(values, "ForceStyle.ChaosThrowMultiplier", c.ChaosThrowMultiplier, 0.05f, 10.0f, report);
            c.ChaosDampingMultiplier = GetFloat(values, "ForceStyle.ChaosDampingMultiplier", c.ChaosDampingMultiplier, 0.05f, 10.0f, report);
            c.ChaosTorqueMultiplier = GetFloat(values, "ForceStyle.ChaosTorqueMultiplier", c.ChaosTorqueMultiplier, 0.0f, 10.0f, report);
            c.MinimumDistance = GetFloat(values, "Grab.MinimumDistance", c.MinimumDistance, 0.5f, 100.0f, report);
            // This depends on MinimumDistance from the previous line. With MinimumDistance=10, a
            // MaximumDistance of 5 becomes 10.
            c.MaximumDistance = GetFloat(values, "Grab.MaximumDistance", c.MaximumDistance, c.MinimumDistance, 250.0f, report);
            c.DistanceStep = GetFloat(values, "Grab.DistanceStep", c.DistanceStep, 0.05f, 25.0f, report);
            c.MouseWheelInvert = GetBool(values, "Grab.MouseWheelInvert", c.MouseWheelInvert, report);
            c.BreakDistance = GetFloat(values, "Grab.BreakDistance", c.BreakDistance, 2.0f, 500.0f, report);
            c.SelectionPadding = GetFloat(values, "Grab.SelectionPadding", c.SelectionPadding, 0.0f, 5.0f, report);
            // An int in 1 to 30, so a file value of 0 becomes 1 and 60 becomes 30.
            c.SelectionScanInterval = GetInt(values, "Grab.SelectionScanInterval", c.SelectionScanInterval, 1, 30, report);
            c.UseScreenSpaceSelection = GetBool(values, "Selection.UseScreenBounds", c.UseScreenSpaceSelection, report);
            // The screen-space values have small caps, padding at most 0.25 and tolerance at most
            // 0.5, which suggests a normalized screen fraction. The clamp enforces these caps
            // whatever unit the file assumes.
            c.SelectionScreenPadding = GetFloat(values, "Selection.ScreenPadding", c.SelectionScreenPadding, 0.0f, 0.25f, report);
            c.SelectionScreenTolerance = GetFloat(values, "Selection.ScreenTolerance", c.SelectionScreenTolerance, 0.0f, 0.5f, report);
            c.SelectionDepthWeight = GetFloat(values, "Selection.DepthWeight", c.SelectionDepthWeight, 0.0f, 1.0f, report);
            c.ShowCursor = GetBool(values, "Visuals.ShowCursor", c.ShowCursor, report);
            c.PedCenterGrip = GetBool(values, "PedStability.CenterGrip", c.PedCenterGrip, report);
            c.PedTargetSmoothing = GetFloat(values, "PedStability.TargetSmoothing", c.PedTargetSmoothing, 0.01f, 1.0f, report);
            c.PedTargetMaxStep = GetFloat(values, "PedStability.TargetMaxStep", c.PedTargetMaxStep, 0.01f, 5.0f, report);
            c.PedTargetMaxLag = GetFloat(values, "PedStability.TargetMaxLag", c.PedTargetMaxLag, 0.05f, 25.0f, report);
            c.PedVelocityGain = GetFloat(values, "PedStability.VelocityGain", c.PedVelocityGain, 0.1f, 20.0f, report);
            c.PedMaximumFollowScale = GetFloat(values, "PedStability.MaximumFollowScale", c.PedMaximumFollowScale, 0.25f, 10.0f, report);
            c.PedMaxVelocity = GetFloat(values, "PedStability.MaxVelocity", c.PedMaxVelocity, 0.5f, 60.0f, report);
            c.PedVelocityBlend = GetFloat(values, "PedStability.VelocityBlend", c.PedVelocityBlend, 0.01f, 1.0f, report);
            c.PedMaximumForce = GetFloat(values, "PedStability.MaximumForce", c.PedMaximumForce, 0.05f, 10.0f, report);
            c.ShowStatus = GetBool(values, "Visuals.ShowStatus", c.ShowStatus, report);
            c.HudAnimationEnabled = GetBool(values, "Visuals.HudAnimationEnabled", c.HudAnimationEnabled, report);
            c.HudEntranceDurationMs = GetInt(values, "Visuals.HudEntranceDurationMs", c.HudEntranceDurationMs, 150, 1000, report);
            c.HudSlantedEdge = GetBool(values, "Visuals.HudSlantedEdge", c.HudSlantedEdge, report);
            c.ShowDebugInformation = GetBool(values, "Visuals.ShowDebugInformation", c.ShowDebugInformation, report);
            c.NotifyOnLoad = GetBool(values, "Visuals.NotifyOnLoad", c.NotifyOnLoad, report);
            c.ShowHelpText = GetBool(values, "Visuals.ShowHelpText", c.ShowHelpText, report);
            c.ShowNotifications = GetBool(values, "Visuals.ShowNotifications", c.ShowNotifications, report);
            c.FeedbackSoundsEnabled = GetBool(values, "Visuals.FeedbackSoundsEnabled", c.FeedbackSoundsEnabled, report);
            c.LoadSuccessSound = GetBool(values, "Visuals.LoadSuccessSound", c.LoadSuccessSound, report);
            c.CursorSize = GetFloat(values, "Visuals.CursorSize", c.CursorSize, 0.002f, 0.1f, report);
            c.CursorLineWidth = GetFloat(values, "Visuals.CursorLineWidth", c.CursorLineWidth, 0.5f, 10.0f, report);
            c.ShowTargetOutline = GetBool(values, "Visuals.ShowTargetOutline", c.ShowTargetOutline, report);
            // Reads the raw text so it can be normalized to one of two exact spellings. An empty
            // value returns the current field through GetString and counts as valid.
            string highlightMode = GetString(values, "Visuals.TargetHighlightMode", c.TargetHighlightMode);
            // Matching ignores case, and the field is stored in canonical case, so "box" becomes
            // "Box". Any other value triggers a warning and leaves the default "Aura" unchanged.
            if (string.Equals(highlightMode, "Aura", StringComparison.OrdinalIgnoreCase)) c.TargetHighlightMode = "Aura";
            else if (string.Equals(highlightMode, "Box", StringComparison.OrdinalIgnoreCase)) c.TargetHighlightMode = "Box";
            else Warn(report, "Visuals.TargetHighlightMode", highlightMode, c.TargetHighlightMode);
            c.AuraThroughWalls = GetBool(values, "Aura.ThroughWalls", c.AuraThroughWalls, report);
            c.AuraOutlineOpacity = GetFloat(values, "Aura.OutlineOpacity", c.AuraOutlineOpacity, 0.0f, 1.0f, report);
            c.AuraGlowOpacity = GetFloat(values, "Aura.GlowOpacity", c.AuraGlowOpacity, 0.0f, 1.0f, report);
            c.AuraOutlinePixels = GetFloat(values, "Aura.OutlinePixels", c.AuraOutlinePixels, 1.0f, 8.0f, report);
            c.AuraGlowRadiusPixels = GetFloat(values, "Aura.GlowRadiusPixels", c.AuraGlowRadiusPixels, 0.0f, 32.0f, report);
            c.ShowTargetWorldGlow = GetBool(values, "Visuals.ShowTargetWorldGlow", c.ShowTargetWorldGlow, report);
            c.TargetOutlinePadding = GetFloat(values, "Visuals.TargetOutlinePadding", c.TargetOutlinePadding, 0.0f, 0.1f, report);
            c.TargetOutlineCornerSize = GetFloat(values, "Visuals.TargetOutlineCornerSize", c.TargetOutlineCornerSize, 0.005f, 0.25f, report);
            c.TargetOutlineLineWidth = GetFloat(values, "Visuals.TargetOutlineLineWidth", c.TargetOutlineLineWidth, 0.5f, 10.0f, report);
            // Alpha is an int clamped to 0 to 255. A file value of 300 becomes 255, and "235.5"
            // fails int parsing and keeps the default with a warning.
            c.TargetOutlineAlpha = GetInt(values, "Visuals.TargetOutlineAlpha", c.TargetOutlineAlpha, 0, 255, report);
            c.TargetGlowRangeMultiplier = GetFloat(values, "Visuals.TargetGlowRangeMultiplier", c.TargetGlowRangeMultiplier, 0.25f, 10.0f, report);
            c.TargetGlowIntensity = GetFloat(values, "Visuals.TargetGlowIntensity", c.TargetGlowIntensity, 0.0f, 200.0f, report);
            c.ReleaseDuringPause = GetBool(values, "Safety.ReleaseDuringPause", c.ReleaseDuringPause, report);
            c.ReleaseDuringCutscenes = GetBool(values, "Safety.ReleaseDuringCutscenes", c.ReleaseDuringCutscenes, report);
            c.ReleaseDuringFades = GetBool(values, "Safety.ReleaseDuringFades", c.ReleaseDuringFades, report);
            c.ReleaseOnEpisodeChange = GetBool(values, "Safety.ReleaseOnEpisodeChange", c.ReleaseOnEpisodeChange, report);
            c.UnfreezeOnEpisodeChange = GetBool(values, "Safety.UnfreezeOnEpisodeChange", c.UnfreezeOnEpisodeChange, report);
            c.RagdollPedsOnGrab = GetBool(values, "Safety.RagdollPedsOnGrab", c.RagdollPedsOnGrab, report);
            // Ragdoll duration is in milliseconds, clamped to 100 to 30000.
            c.PedRagdollDurationMs = GetInt(values, "Safety.PedRagdollDurationMs", c.PedRagdollDurationMs, 100, 30000, report);
            c.UseNativeProjectionCalibration = GetBool(values, "Projection.UseNativeCalibration", c.UseNativeProjectionCalibration, report);
            c.ProjectionCalibrationIntervalMs = GetInt(values, "Projection.CalibrationIntervalMs", c.ProjectionCalibrationIntervalMs, 50, 5000, report);
            c.RayHorizontalScale = GetFloat(values, "Projection.HorizontalScale", c.RayHorizontalScale, 0.25f, 4.0f, report);
            c.RayVerticalScale = GetFloat(values, "Projection.VerticalScale", c.RayVerticalScale, 0.25f, 4.0f, report);
            c.CloseRangeStabilization = GetBool(values, "Stabilization.Enabled", c.CloseRangeStabilization, report);
            // Bounded below by the loaded MinimumDistance. If that minimum goes above 50, it wins
            // over the upper bound, because Math.Max is applied last. MinimumDistance=60 therefore
            // forces CloseRangeDistance to 60 whatever the file says.
            c.CloseRangeDistance = GetFloat(values, "Stabilization.CloseRangeDistance", c.CloseRangeDistance, c.MinimumDistance, 50.0f, report);
            c.CloseRangePullScale = GetFloat(values, "Stabilization.CloseRangePullScale", c.CloseRangePullScale, 0.05f, 1.0f, report);
            // The field default is 0 because it has no initializer. Close-range torque is zero
            // unless the file sets it.
            c.CloseRangeTorqueScale = GetFloat(values, "Stabilization.CloseRangeTorqueScale", c.CloseRangeTorqueScale, 0.0f, 1.0f, report);
            c.UseScreenSpaceHolding = GetBool(values, "Holding.UseScreenSpaceCursor", c.UseScreenSpaceHolding, report);
            c.ScreenSpaceDepthStrength = GetFloat(values, "Holding.DepthStrength", c.ScreenSpaceDepthStrength, 0.0f, 2.0f, report);
            c.VehicleCenterGrip = GetBool(values, "VehicleStability.CenterGrip", c.VehicleCenterGrip, report);
            c.VehicleVelocityController = GetBool(values, "VehicleStability.VelocityController", c.VehicleVelocityController, report);
            c.VehicleTargetSmoothing = GetFloat(values, "VehicleStability.TargetSmoothing", c.VehicleTargetSmoothing, 0.01f, 1.0f, report);
            c.VehicleTargetMaxStep = GetFloat(values, "VehicleStability.TargetMaxStep", c.VehicleTargetMaxStep, 0.05f, 10.0f, report);
            c.VehicleForceDeadzone = GetFloat(values, "VehicleStability.ForceDeadzone", c.VehicleForceDeadzone, 0.0f, 5.0f, report);
            // This threshold is capped at 0.2, a much smaller range than the other vehicle values.
            c.VehicleVerticalActivationScreenY = GetFloat(values, "VehicleStability.VerticalActivationScreenY", c.VehicleVerticalActivationScreenY, 0.0f, 0.2f, report);
            c.VehicleVelocityGain = GetFloat(values, "VehicleStability.VelocityGain", c.VehicleVelocityGain, 0.05f, 20.0f, report);
            c.VehicleMaximumFollowScale = GetFloat(values, "VehicleStability.MaximumFollowScale", c.VehicleMaximumFollowScale, 0.1f, 10.0f, report);
            c.VehicleMaxVelocity = GetFloat(values, "VehicleStability.MaxVelocity", c.VehicleMaxVelocity, 0.25f, 100.0f, report);
            c.VehicleVelocityBlend = GetFloat(values, "VehicleStability.VelocityBlend", c.VehicleVelocityBlend, 0.01f, 1.0f, report);
            c.VehicleStillError = GetFloat(values, "VehicleStability.StillError", c.VehicleStillError, 0.0f, 5.0f, report);
            c.VehicleStillDamping = GetFloat(values, "VehicleStability.StillDamping", c.VehicleStillDamping, 0.0f, 1.0f, report);
            c.VehiclePullScale = GetFloat(values, "VehicleStability.PullScale", c.VehiclePullScale, 0.05f, 2.0f, report);
            // These driven-vehicle scales have a floor of 1.0, so they can only strengthen, never
            // weaken, compared with the unscaled value.
            c.DrivenVehiclePullScale = GetFloat(values, "VehicleStability.DrivenVehiclePullScale", c.DrivenVehiclePullScale, 1.0f, 4.0f, report);
            c.DrivenVehicleMaxForceScale = GetFloat(values, "VehicleStability.DrivenVehicleMaxForceScale", c.DrivenVehicleMaxForceScale, 1.0f, 3.0f, report);
            c.SuspendDrivenVehicleEngine = GetBool(values, "VehicleStability.SuspendDrivenVehicleEngine", c.SuspendDrivenVehicleEngine, report);
            c.VehicleDampingScale = GetFloat(values, "VehicleStability.DampingScale", c.VehicleDampingScale, 0.1f, 10.0f, report);
            c.VehicleMaxForceScale = GetFloat(values, "VehicleStability.MaxForceScale", c.VehicleMaxForceScale, 0.05f, 2.0f, report);
            c.VehicleTorqueScale = GetFloat(values, "VehicleStability.TorqueScale", c.VehicleTorqueScale, 0.0f, 1.0f, report);
            c.VehiclePushTorqueScale = GetFloat(values, "VehicleStability.PushTorqueScale", c.VehiclePushTorqueScale, 0.0f, 1.0f, report);
            c.PoliceAssistEnabled = GetBool(values, "VehicleStability.PoliceAssistEnabled", c.PoliceAssistEnabled, report);
            c.PoliceAssistMaxForce = GetFloat(values, "VehicleStability.PoliceAssistMaxForce", c.PoliceAssistMaxForce, 0.25f, 10.0f, report);
            c.PoliceHoldMaxSpeed = GetFloat(values, "VehicleStability.PoliceHoldMaxSpeed", c.PoliceHoldMaxSpeed, 0.5f, 15.0f, report);
            c.PoliceTargetMaxLag = GetFloat(values, "VehicleStability.PoliceTargetMaxLag", c.PoliceTargetMaxLag, 1.0f, 12.0f, report);
            c.PoliceVerticalTargetMaxLag = GetFloat(values, "VehicleStability.PoliceVerticalTargetMaxLag", c.PoliceVerticalTargetMaxLag, 0.5f, 8.0f, report);
            // Pulse length in milliseconds, and 0 is allowed by the clamp.
            c.PolicePushPulseMs = GetInt(values, "VehicleStability.PolicePushPulseMs", c.PolicePushPulseMs, 0, 1000, report);
            c.PolicePushMaxSpeed = GetFloat(values, "VehicleStability.PolicePushMaxSpeed", c.PolicePushMaxSpeed, 0.5f, 15.0f, report);
            c.PolicePushPulseForce = GetFloat(values, "VehicleStability.PolicePushPulseForce", c.PolicePushPulseForce, 0.25f, 10.0f, report);
            c.PoliceLiftScreenThreshold = GetFloat(values, "VehicleStability.PoliceLiftScreenThreshold", c.PoliceLiftScreenThreshold, 0.02f, 0.3f, report);
            c.TetherEnabled = GetBool(values, "Tether.Enabled", c.TetherEnabled, report);
            // Link count is clamped to 1 to 8, and 8 is also the default, so the default is
            // already the maximum.
            c.TetherMaxLinks = GetInt(values, "Tether.MaxLinks", c.TetherMaxLinks, 1, 8, report);
            c.TetherSpringStrength = GetFloat(values, "Tether.SpringStrength", c.TetherSpringStrength, 0.01f, 3.0f, report);
            c.TetherDamping = GetFloat(values, "Tether.Damping", c.TetherDamping, 0.0f, 3.0f, report);
            c.TetherMaximumForce = GetFloat(values, "Tether.MaximumForce", c.TetherMaximumForce, 0.05f, 3.0f, report);
            c.TetherMaximumStretch = GetFloat(values, "Tether.MaximumStretch", c.TetherMaximumStretch, 0.5f, 100.0f, report);
            c.TetherMaximumLength = GetFloat(values, "Tether.MaximumLength", c.TetherMaximumLength, 2.0f, 100.0f, report);
            c.TetherHandContactDistance = GetFloat(values, "Experimental.TetherHands.ContactDistance", c.TetherHandContactDistance, 0.05f, 1.0f, report);
            // Explicit false fallback, so hand tethering stays off unless the file enables it. The
            // contact distance on the line above is loaded either way.
            c.TetherHandGrabEnabled = GetBool(values, "Experimental.TetherHands.Enabled", false, report);
            c.TetherShowCable = GetBool(values, "Tether.ShowCable", c.TetherShowCable, report);
            c.TetherWinchEnabled = GetBool(values, "Tether.WinchEnabled", c.TetherWinchEnabled, report);
            // Uses the same alias handling as the control keys, so "LeftShift" is accepted here
            // too.
            c.TetherWinchModifierKey = GetKey(values, "Tether.WinchModifierKey", c.TetherWinchModifierKey, report);
            c.TetherWinchStep = GetFloat(values, "Tether.WinchStep", c.TetherWinchStep, 0.05f, 5.0f, report);
            // The upper bound depends on the loaded TetherMaximumLength and never exceeds 35. With
            // TetherMaximumLength=20 and a file value of 30, the result is 20.
            c.TetherWinchMinimumLength = GetFloat(values, "Tether.WinchMinimumLength", c.TetherWinchMinimumLength, 0.25f, Math.Min(c.TetherMaximumLength, 35.0f), report);
            c.TetherSnapSoundEnabled = GetBool(values, "Tether.SnapSoundEnabled", c.TetherSnapSoundEnabled, report);
            // Sound names are taken as raw non-empty strings without validation. An empty value
            // keeps the default name rather than disabling the sound, which only the matching
            // Enabled flag does.
            c.TetherSnapSoundName = GetString(values, "Tether.SnapSoundName", c.TetherSnapSoundName);
            c.TetherLinkSoundEnabled = GetBool(values, "Tether.LinkSoundsEnabled", c.TetherLinkSoundEnabled, report);
            c.TetherAttachSoundName = GetString(values, "Tether.AttachSoundName", c.TetherAttachSoundName);
            c.TetherDetachSoundName = GetString(values, "Tether.DetachSoundName", c.TetherDetachSoundName);
            c.TetherWinchSoundEnabled = GetBool(values, "Tether.WinchSoundEnabled", c.TetherWinchSoundEnabled, report);
            c.TetherWinchSoundName = GetString(values, "Tether.WinchSoundName", c.TetherWinchSoundName);
            c.TetherWinchSoundRightName = GetString(values, "Tether.WinchSoundRightName", c.TetherWinchSoundRightName);
            c.PedEuphoriaEnabled = GetBool(values, "PedEuphoria.Enabled", c.PedEuphoriaEnabled, report);
            c.PedEuphoriaDurationMs = GetInt(values, "PedEuphoria.DurationMs", c.PedEuphoriaDurationMs, 500, 60000, report);
            c.PedEuphoriaRefreshMs = GetInt(values, "PedEuphoria.RefreshMs", c.PedEuphoriaRefreshMs, 250, 30000, report);
            c.PedEuphoriaStiffness = GetFloat(values, "PedEuphoria.Stiffness", c.PedEuphoriaStiffness, 0.0f, 16.0f, report);
            c.PedEuphoriaDamping = GetFloat(values, "PedEuphoria.Damping", c.PedEuphoriaDamping, 0.0f, 4.0f, report);
            // Step count 0 is permitted, unlike the duration and refresh values, which have
            // non-zero floors.
            c.PedEuphoriaMaxSteps = GetInt(values, "PedEuphoria.MaxSteps", c.PedEuphoriaMaxSteps, 0, 20, report);
            // Cache lifetimes are in milliseconds. Dynamic entities allow 50 to 5000, and objects
            // allow 100 to 10000.
            c.DynamicEntityCacheMs = GetInt(values, "Performance.DynamicEntityCacheMs", c.DynamicEntityCacheMs, 50, 5000, report);
            c.ObjectEntityCacheMs = GetInt(values, "Performance.ObjectEntityCacheMs", c.ObjectEntityCacheMs, 100, 10000, report);
            c.CacheModelBounds = GetBool(values, "Performance.CacheModelBounds", c.CacheModelBounds, report);
            c.FreeCameraEnabled = GetBool(values, "FreeCamera.Enabled", c.FreeCameraEnabled, report);
            c.FreeCameraMoveSpeed = GetFloat(values, "FreeCamera.MoveSpeed", c.FreeCameraMoveSpeed, 0.1f, 200.0f, report);
            c.FreeCameraBoostMultiplier = GetFloat(values, "FreeCamera.BoostMultiplier", c.FreeCameraBoostMultiplier, 1.0f, 20.0f, report);
            c.FreeCameraSlowMultiplier = GetFloat(values, "FreeCamera.SlowMultiplier", c.FreeCameraSlowMultiplier, 0.05f, 1.0f, report);
            c.FreeCameraAccelerationPerSecond = GetFloat(values, "FreeCamera.AccelerationPerSecond", c.FreeCameraAccelerationPerSecond, 0.1f, 20.0f, report);
            c.FreeCameraDecelerationPerSecond = GetFloat(values, "FreeCamera.DecelerationPerSecond", c.FreeCameraDecelerationPerSecond, 0.1f, 20.0f, report);
            c.FreeCameraMouseSensitivity = GetFloat(values, "FreeCamera.MouseSensitivity", c.FreeCameraMouseSensitivity, 0.001f, 5.0f, report);
            c.FreeCameraInvertX = GetBool(values, "FreeCamera.InvertX", c.FreeCameraInvertX, report);
            c.FreeCameraInvertY = GetBool(values, "FreeCamera.InvertY", c.FreeCameraInvertY, report);
            // Free-camera keys go through GetKey, so aliases such as "LeftCtrl" resolve before
            // comparison. The collision check below therefore compares enum values, not text.
            c.FreeCameraUpKey = GetKey(values, "FreeCamera.UpKey", c.FreeCameraUpKey, report);
            c.FreeCameraDownKey = GetKey(values, "FreeCamera.DownKey", c.FreeCameraDownKey, report);
            c.FreeCameraBoostKey = GetKey(values, "FreeCamera.BoostKey", c.FreeCameraBoostKey, report);
            c.FreeCameraSlowKey = GetKey(values, "FreeCamera.SlowKey", c.FreeCameraSlowKey, report);
            c.FreeCameraReturnKey = GetKey(values, "FreeCamera.ReturnKey", c.FreeCameraReturnKey, report);
            c.FreeCameraTeleportKey = GetKey(values, "FreeCamera.TeleportKey", c.FreeCameraTeleportKey, report);
            // Descent and slow must not share a key. When they match, descent moves to Q, unless
            // slow is Q, in which case descent becomes Z. For example, both set to LControlKey
            // gives Down=Q, and both set to Q gives Down=Z. This check runs after the file has
            // been read, so it covers both defaults and file values.
            if (c.FreeCameraDownKey == c.FreeCameraSlowKey)
            {
                c.FreeCameraDownKey = c.FreeCameraSlowKey == Keys.Q ? Keys.Z : Keys.Q;
                // Reports the substitution only when a callback exists. The change to the field
                // happens either way.
                if (report != null) report("FreeCamera.DownKey matches SlowKey; using " + c.FreeCameraDownKey + " for descent.");
            }
            c.FreeCameraDisableDuringMissions = GetBool(values, "FreeCamera.DisableDuringMissions", c.FreeCameraDisableDuringMissions, report);
            c.ThrowEnabled = GetBool(values, "Throw.Enabled", c.ThrowEnabled, report);
            c.ThrowChargeTimeMs = GetInt(values, "Throw.ChargeTimeMs", c.ThrowChargeTimeMs, 100, 10000, report);
            c.ThrowMinimumForce = GetFloat(values, "Throw.MinimumForce", c.ThrowMinimumForce, 0.0f, 100.0f, report);
            // Bounded below by the loaded ThrowMinimumForce. With a minimum of 20 and a file
            // maximum of 15, the maximum becomes 20.
            c.ThrowMaximumForce = GetFloat(values, "Throw.MaximumForce", c.ThrowMaximumForce, c.ThrowMinimumForce, 200.0f, report);
            c.ThrowTorqueStrength = GetFloat(values, "Throw.TorqueStrength", c.ThrowTorqueStrength, 0.0f, 10.0f, report);
            return c;
        }

        /// <summary>
        /// Returns Experimental.KineticBreakage.&lt;setting&gt; when that exact key is present,
        /// otherwise KineticBreakage.&lt;setting&gt;. The caller then looks up whichever key is
        /// returned, so an absent key falls through to the getter fallback.
        /// </summary>
        private static string ResolveBreakageKey(Dictionary<string, string> values, string setting)
        {
            string experimentalKey = "Experimental.KineticBreakage." + setting;
            if (!values.ContainsKey(experimentalKey)) return "KineticBreakage." + setting;
            return experimentalKey;
        }

        /// <summary>
        /// Chooses Hinges.&lt;setting&gt; when present, otherwise delegates to ResolveBreakageKey
        /// with legacySetting. Setting and legacySetting differ only for renamed values such as
        /// Pulls/DoorPulls and Impulse/DoorImpulse.
        /// </summary>
        private static string ResolveHingesKey(Dictionary<string, string> values, string setting, string legacySetting)
        {
            string key = "Hinges." + setting;
            if (!values.ContainsKey(key)) return ResolveBreakageKey(values, legacySetting);
            return key;
        }

        /// <summary>
        /// Parses a simple INI into a flat dictionary. Lines are trimmed, blank lines and lines
        /// starting with ';' or '#' are skipped, and "[Name]" sets the current section. A
        /// "key=value" line is stored as "Section.key". A later duplicate overwrites an earlier
        /// one, and keys differ only when their text differs apart from case.
        /// </summary>
        private static Dictionary<string, string> ReadValues(string filename, Action<string> report)
        {
            // OrdinalIgnoreCase makes "[physics] damping=1" and "[Physics] Damping=1" land on the
            // same key. The getters rely on this for every lookup.
            var values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            string section = string.Empty;
            try
            {
                // ReadAllLines loads the whole file before the loop starts. If it throws, nothing
                // has been stored and an empty dictionary is returned.
                foreach (string rawLine in File.ReadAllLines(filename))
                {
                    string line = rawLine.Trim();
                    if (line.Length == 0 || line.StartsWith(";") || line.StartsWith("#")) continue;
                    // The section name is trimmed, and it may itself contain dots.
                    // "[Experimental.LimbSelection]" with "Enabled=1" and "[Experimental]" with
                    // "LimbSelection.Enabled=1" both produce the same key.
                    if (line.StartsWith("[") && line.EndsWith("]")) { section = line.Substring(1, line.Length - 2).Trim(); continue; }
                    int equals = line.IndexOf('=');
                    // Skips lines with no '=' and lines whose '=' is the first character, since
                    // those would give an empty key.
                    if (equals <= 0) continue;
                    string key = line.Substring(0, equals).Trim();
                    string value = line.Substring(equals + 1).Trim();
                    // Only ';' starts an inline comment, so "Damping = 0.3 ; soft" stores "0.3". A
                    // value can never contain ';', and an inline '#' is kept as part of the value.
                    int comment = value.IndexOf(';');
                    if (comment >= 0) value = value.Substring(0, comment).Trim();
                    // A key seen before any section header is stored without a prefix, so no
                    // getter in Load will match it.
                    values[section.Length == 0 ? key : section + "." + key] = value;
                }
            }
            catch (Exception ex)
            {
                // Only the exception type name is reported, without its message. The empty or
                // partial dictionary is still returned, so Load continues with defaults.
                if (report != null) report("INI read failed: " + ex.GetType().Name + ". Safe defaults are active.");
            }
            return values;
        }

        /// <summary>
        /// Accepts true/false through bool.TryParse, which ignores case. It then accepts 1/yes/on
        /// and 0/no/off, with the words ignoring case. Anything else, such as "2" or "enabled", is
        /// reported and the fallback is returned.
        /// </summary>
        private static bool GetBool(Dictionary<string, string> values, string key, bool fallback, Action<string> report)
        {
            string value;
            if (!values.TryGetValue(key, out value)) return fallback;
            bool parsed;
            if (bool.TryParse(value, out parsed)) return parsed;
            if (value == "1" || value.Equals("yes", StringComparison.OrdinalIgnoreCase) || value.Equals("on", StringComparison.OrdinalIgnoreCase)) return true;
            if (value == "0" || value.Equals("no", StringComparison.OrdinalIgnoreCase) || value.Equals("off", StringComparison.OrdinalIgnoreCase)) return false;
            Warn(report, key, value, fallback.ToString());
            return fallback;
        }

        /// <summary>
        /// Parses with the invariant culture, then clamps. "5" with bounds 25 to 1000 gives 25. A
        /// value too large for int, such as "99999999999", fails parsing and keeps the fallback
        /// instead of clamping to the maximum.
        /// </summary>
        private static int GetInt(Dictionary<string, string> values, string key, int fallback, int minimum, int maximum, Action<string> report)
        {
            string value;
            int parsed;
            if (!values.TryGetValue(key, out value)) return fallback;
            if (!int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out parsed)) { Warn(report, key, value, fallback.ToString(CultureInfo.InvariantCulture)); return fallback; }
            return Math.Max(minimum, Math.Min(maximum, parsed));
        }

        /// <summary>
        /// NumberStyles.Float with the invariant culture requires a '.' decimal point and allows no
        /// thousands separators, so "1,5" is rejected with a warning. NaN and infinity are also
        /// rejected before clamping, because they would otherwise pass through Math.Max and
        /// Math.Min.
        /// </summary>
        private static float GetFloat(Dictionary<string, string> values, string key, float fallback, float minimum, float maximum, Action<string> report)
        {
            string value;
            float parsed;
            if (!values.TryGetValue(key, out value)) return fallback;
            if (!float.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out parsed) || float.IsNaN(parsed) || float.IsInfinity(parsed)) { Warn(report, key, value, fallback.ToString(CultureInfo.InvariantCulture)); return fallback; }
            // The clamp is Max(minimum, Min(maximum, parsed)). When minimum exceeds maximum, the
            // result is always minimum.
            return Math.Max(minimum, Math.Min(maximum, parsed));
        }

        /// <summary>
        /// Returns the trimmed text. A missing or blank value yields the fallback, and no warning
        /// is raised, since any non-empty text is valid.
        /// </summary>
        private static string GetString(Dictionary<string, string> values, string key, string fallback)
        {
            string value;
            if (!values.TryGetValue(key, out value)) return fallback;
            value = value.Trim();
            return value.Length == 0 ? fallback : value;
        }

        /// <summary>
        /// Maps friendly names to Keys enum names, then parses the name ignoring case. "LeftAlt"
        /// becomes LMenu, "LeftShift" becomes LShiftKey, and "LeftCtrl" or "LeftControl" becomes
        /// LControlKey. Names that already match the enum, such as "F9" or "Space", pass straight
        /// through.
        /// </summary>
        private static Keys GetKey(Dictionary<string, string> values, string key, Keys fallback, Action<string> report)
        {
            string value;
            if (!values.TryGetValue(key, out value)) return fallback;
            string normalized = value.Trim();
            if (normalized.Equals("LeftAlt", StringComparison.OrdinalIgnoreCase)) normalized = "LMenu";
            else if (normalized.Equals("RightAlt", StringComparison.OrdinalIgnoreCase)) normalized = "RMenu";
            else if (normalized.Equals("LeftShift", StringComparison.OrdinalIgnoreCase)) normalized = "LShiftKey";
            else if (normalized.Equals("RightShift", StringComparison.OrdinalIgnoreCase)) normalized = "RShiftKey";
            else if (normalized.Equals("LeftControl", StringComparison.OrdinalIgnoreCase) || normalized.Equals("LeftCtrl", StringComparison.OrdinalIgnoreCase)) normalized = "LControlKey";
            else if (normalized.Equals("RightControl", StringComparison.OrdinalIgnoreCase) || normalized.Equals("RightCtrl", StringComparison.OrdinalIgnoreCase)) normalized = "RControlKey";
            // Enum.Parse throws for empty or unknown names. The catch turns that into a warning
            // that echoes the original text, and returns the fallback.
            try { return (Keys)Enum.Parse(typeof(Keys), normalized, true); }
            catch { Warn(report, key, value, fallback.ToString()); return fallback; }
        }

        /// <summary>
        /// Parses a MouseButtons name such as Left, Right or Middle, ignoring case. Unlike GetKey
        /// it has no aliases, so an unknown name is warned about and the fallback is used.
        /// </summary>
        private static MouseButtons GetButton(Dictionary<string, string> values, string key, MouseButtons fallback, Action<string> report)
        {
            string value;
            if (!values.TryGetValue(key, out value)) return fallback;
            try { return (MouseButtons)Enum.Parse(typeof(MouseButtons), value.Trim(), true); }
            catch { Warn(report, key, value, fallback.ToString()); return fallback; }
        }

        /// <summary>
        /// Formats a single message such as "Invalid Physics.Damping='abc'; using 0.18.". It does
        /// nothing when no callback was supplied.
        /// </summary>
        private static void Warn(Action<string> report, string key, string value, string fallback)
        {
            if (report != null) report("Invalid " + key + "='" + value + "'; using " + fallback + ".");
        }

        /// <summary>
        /// From here on, each initializer is the default used when the file is absent, the key is
        /// missing, or the value is invalid. Load passes each field back as its own fallback, so
        /// changing a value here changes behavior for those cases only.
        /// </summary>
        public bool Enabled = true;
        public bool MenuEnabled = true;
        public Keys MenuToggleKey = Keys.F9;
        public bool MenuAnimationEnabled = true;
        public int MenuEntranceDurationMs = 620;
        /// <summary>
        /// Load leaves this as either "Aura" or "Box" in canonical case, unless the default itself
        /// is changed.
        /// </summary>
        public string TargetHighlightMode = "Aura";
        public bool AuraThroughWalls = true;
        public float AuraOutlineOpacity = .75f;
        public float AuraGlowOpacity = .30f;
        public float AuraOutlinePixels = 1.5f;
        public float AuraGlowRadiusPixels = 8.0f;
        /// <summary>
        /// The default interaction key is LMenu, the left Alt key in the Keys enum. That is the
        /// target of the "LeftAlt" alias in GetKey.
        /// </summary>
        public Keys InteractionKey = Keys.LMenu;
        public Keys ToggleKey = Keys.F8;
        public Keys ReloadKey = Keys.F10;
        public Keys FreeCameraToggleKey = Keys.C;
        public Keys TuningModeKey = Keys.R;
        public Keys ForceStyleKey = Keys.T;
        public Keys TetherKey = Keys.G;
        /// <summary>
        /// The decrease key defaults to Q, the same as FreeCameraDownKey. Load does not compare
        /// these two, only the down and slow free-camera keys.
        /// </summary>
        public Keys AdjustmentDecreaseKey = Keys.Q;
        public Keys AdjustmentIncreaseKey = Keys.E;
        public MouseButtons GrabButton = MouseButtons.Left;
        public MouseButtons PushButton = MouseButtons.Right;
        public MouseButtons FreezeButton = MouseButtons.Middle;
        public bool DisablePlayerControlWhileActive = true;
        public bool LockCameraWhileInteracting = true;
        public bool CenterMouseOnInteractionStart = true;
        public bool CenterMouseOnInteractionEnd = true;
        public bool AllowVehicles = true;
        public bool AllowPeds = true;
        public bool AllowPlayerPed = true;
        public bool AllowObjects = true;
        public bool AllowPlayerVehicle = true;
        public bool DisableDuringMissions = true;
        public bool AllowAmbientMissionVehicles = true;
        public bool AllowAmbientScenarioPeds = true;
        public bool DisableInMultiplayer = true;
        public float SpringStrength = .12f;
        public float Damping = .18f;
        public float TorqueStrength = .35f;
        public float MaximumForce = 2.5f;
        public float MaximumTorque = 1.5f;
        public float VehicleForceMultiplier = 1.0f;
        public float ObjectForceMultiplier = 0.8f;
        public float ObjectIntegralStrength = 1.0f;
        public float PedForceMultiplier = .45f;
        public float PushStrength = 1.5f;
        public float PushTorqueStrength = .25f;
        public bool ApplyTorqueAtClickedPoint = true;
        public bool PreserveMomentumOnRelease = true;
        /// <summary>
        /// Load always overwrites this with the OR of the door and static-prop flags when a file is
        /// read. The initializer only matters when no file exists.
        /// </summary>
        public bool KineticBreakageEnabled = true;
        public bool KineticDoorsEnabled = true;
        public int KineticDoorPulls = 1;
        public int KineticStaticPulls = 1;
        public float KineticMinimumForceRatio = .35f;
        public float KineticMinimumError = .75f;
        /// <summary>
        /// Matches the 15 floor applied in Load when no Hinges speed key is given, so the legacy
        /// path and the default path agree.
        /// </summary>
        public float KineticMaximumTargetSpeed = 15.0f;
        public float KineticStaticMinimumForceRatio = .35f;
        public float KineticStaticMinimumError = .75f;
        public float KineticStaticMaximumTargetSpeed = 1.5f;
        public float KineticDoorImpulse = .08f;
        public float KineticStaticImpulse = .12f;
        public float KineticMaximumObjectRadius = 8.0f;
        public float PullPower = 1.0f;
        public float PushPower = 1.0f;
        public float PowerStep = .25f;
        /// <summary>
        /// MinimumPower and MaximumPower bound PullPower, PushPower and MaximumPower during Load.
        /// Defaults should keep 0.25 ≤ 1.0 ≤ 5.0, because missing keys are not re-clamped against
        /// each other.
        /// </summary>
        public float MinimumPower = .25f;
        public float MaximumPower = 5.0f;
        public int KeyRepeatDelayMs = 350;
        public int KeyRepeatIntervalMs = 100;
        public bool PersistRuntimeChanges = true;
        public bool ForceStylesEnabled = true;
        /// <summary>
        /// This is plain text and is not validated in Load.
        /// </summary>
        public string ForceStyle = "Normal";
        public float GentlePullMultiplier = .65f;
        public float GentlePushMultiplier = .65f;
        public float GentleThrowMultiplier = .60f;
        public float GentleDampingMultiplier = 1.25f;
        public float GentleTorqueMultiplier = .80f;
        public float HeavyPullMultiplier = 1.35f;
        public float HeavyPushMultiplier = 1.45f;
        public float HeavyThrowMultiplier = 1.35f;
        public float HeavyDampingMultiplier = .95f;
        public float HeavyTorqueMultiplier = 1.10f;
        public float ChaosPullMultiplier = 1.90f;
        public float ChaosPushMultiplier = 2.25f;
        public float ChaosThrowMultiplier = 2.00f;
        public float ChaosDampingMultiplier = .70f;
        public float ChaosTorqueMultiplier = 1.65f;
        /// <summary>
        /// MinimumDistance is the lower bound for both MaximumDistance and CloseRangeDistance, so
        /// raising it can move those values during Load.
        /// </summary>
        public float MinimumDistance = 2.0f;
        public float MaximumDistance = 45.0f;
        public float DistanceStep = 1.0f;
        public float BreakDistance = 60.0f;
        public float SelectionPadding = .2f;
        public int SelectionScanInterval = 2;
        public bool UseScreenSpaceSelection = true;
        public float SelectionScreenPadding = .008f;
        public float SelectionScreenTolerance = .035f;
        public float SelectionDepthWeight = .004f;
        public bool ShowCursor = true;
        public bool PedCenterGrip = true;
        public float PedTargetSmoothing = .35f;
        public float PedTargetMaxStep = .65f;
        public float PedTargetMaxLag = 4.0f;
        public float PedVelocityGain = 2.6f;
        public float PedMaximumFollowScale = 2.25f;
        public float PedMaxVelocity = 12.0f;
        public float PedVelocityBlend = .35f;
        public float PedMaximumForce = .9f;
        public bool ShowStatus = true;
        public bool HudAnimationEnabled = true;
        public int HudEntranceDurationMs = 380;
        public bool HudSlantedEdge = true;
        public bool NotifyOnLoad = true;
        public bool ShowHelpText = true;
        public bool ShowNotifications = true;
        public bool FeedbackSoundsEnabled = true;
        public bool LoadSuccessSound = true;
        public float CursorSize = .010f;
        public float CursorLineWidth = 1.5f;
        public bool ShowTargetOutline = true;
        public bool ShowTargetWorldGlow = true;
        public float TargetOutlinePadding = .006f;
        public float TargetOutlineCornerSize = .045f;
        public float TargetOutlineLineWidth = 2.2f;
        /// <summary>
        /// The alpha uses the 0 to 255 range enforced by GetInt in Load.
        /// </summary>
        public int TargetOutlineAlpha = 235;
        public float TargetGlowRangeMultiplier = 2.2f;
        public float TargetGlowIntensity = 45.0f;
        public bool ReleaseDuringPause = true;
        public bool ReleaseDuringCutscenes = true;
        public bool ReleaseDuringFades = true;
        public bool ReleaseOnEpisodeChange = true;
        public bool UnfreezeOnEpisodeChange = true;
        public bool RagdollPedsOnGrab = true;
        public int PedRagdollDurationMs = 1200;
        /// <summary>
        /// The calibration interval is in milliseconds, clamped to 50 to 5000 when read from the
        /// file.
        /// </summary>
        public int ProjectionCalibrationIntervalMs = 500;
        public float RayHorizontalScale = 1.0f;
        public float RayVerticalScale = 1.0f;
        public bool CloseRangeStabilization = true;
        public float CloseRangeDistance = 8.0f;
        public float CloseRangePullScale = .4f;
        public bool UseScreenSpaceHolding = true;
        public float ScreenSpaceDepthStrength = 1.0f;
        public bool VehicleCenterGrip = true;
        public float VehicleTargetSmoothing = .35f;
        public float VehicleTargetMaxStep = .85f;
        public float VehicleForceDeadzone = .15f;
        public float VehicleVerticalActivationScreenY = .05f;
        public float VehicleVelocityGain = 3.2f;
        public float VehicleMaximumFollowScale = 1.2f;
        public float VehicleMaxVelocity = 12.0f;
        public float VehicleVelocityBlend = .55f;
        public float VehicleStillError = .18f;
        public float VehicleStillDamping = .7f;
        public float VehiclePullScale = .35f;
        public float DrivenVehiclePullScale = 2.0f;
        public float DrivenVehicleMaxForceScale = 1.5f;
        public float VehicleDampingScale = 3.0f;
        public float VehicleMaxForceScale = .25f;
        public float VehiclePushTorqueScale = .35f;
        public bool PoliceAssistEnabled = true;
        public float PoliceAssistMaxForce = 8.0f;
        public float PoliceHoldMaxSpeed = 12.0f;
        public float PoliceTargetMaxLag = 4.0f;
        public float PoliceVerticalTargetMaxLag = 2.0f;
        public int PolicePushPulseMs = 650;
        public float PolicePushMaxSpeed = 5.0f;
        public float PolicePushPulseForce = 4.5f;
        public float PoliceLiftScreenThreshold = .18f;
        public bool TetherEnabled = true;
        public int TetherMaxLinks = 8;
        public float TetherSpringStrength = .32f;
        public float TetherDamping = .22f;
        public float TetherMaximumForce = .9f;
        public float TetherMaximumStretch = 18.0f;
        /// <summary>
        /// TetherMaximumLength also caps TetherWinchMinimumLength, together with a fixed limit of
        /// 35.
        /// </summary>
        public float TetherMaximumLength = 35.0f;
        public float TetherHandContactDistance = 0.43f;
        public bool TetherShowCable = true;
        public bool TetherWinchEnabled = true;
        /// <summary>
        /// ShiftKey is the generic Keys value, not the left or right variant, and the "LeftShift"
        /// alias would map to LShiftKey instead.
        /// </summary>
        public Keys TetherWinchModifierKey = Keys.ShiftKey;
        public float TetherWinchStep = .5f;
        public float TetherWinchMinimumLength = 1.0f;
        public bool TetherSnapSoundEnabled = true;
        /// <summary>
        /// These are names passed on as plain text. The file can replace them with any non-empty
        /// string.
        /// </summary>
        public string TetherSnapSoundName = "FRONTEND_MENU_ERROR";
        public bool TetherLinkSoundEnabled = true;
        public string TetherAttachSoundName = "MONTAGE_OPEN";
        public string TetherDetachSoundName = "MONTAGE_DELETE_CLIP";
        public bool TetherWinchSoundEnabled = true;
        public string TetherWinchSoundName = "GENERAL_FRONTEND_MENU_VOL_BAR_L";
        public string TetherWinchSoundRightName = "GENERAL_FRONTEND_MENU_VOL_BAR_R";
        public bool PedEuphoriaEnabled = true;
        public int PedEuphoriaDurationMs = 10000;
        public int PedEuphoriaRefreshMs = 3500;
        public float PedEuphoriaStiffness = 4.0f;
        public float PedEuphoriaDamping = 1.0f;
        public int PedEuphoriaMaxSteps = 3;
        public int DynamicEntityCacheMs = 300;
        public int ObjectEntityCacheMs = 1000;
        public bool CacheModelBounds = true;
        public bool FreeCameraEnabled = true;
        public float FreeCameraMoveSpeed = 10.0f;
        public float FreeCameraBoostMultiplier = 12.0f;
        public float FreeCameraSlowMultiplier = .15f;
        public float FreeCameraAccelerationPerSecond = 3.0f;
        public float FreeCameraDecelerationPerSecond = 4.0f;
        public float FreeCameraMouseSensitivity = .08f;
        public Keys FreeCameraUpKey = Keys.Space;
        /// <summary>
        /// FreeCameraDownKey and FreeCameraSlowKey default to different keys. If a file makes them
        /// equal, Load moves descent to Q or Z.
        /// </summary>
        public Keys FreeCameraDownKey = Keys.Q;
        public Keys FreeCameraBoostKey = Keys.LShiftKey;
        public Keys FreeCameraSlowKey = Keys.LControlKey;
        public Keys FreeCameraReturnKey = Keys.B;
        public Keys FreeCameraTeleportKey = Keys.J;
        public bool FreeCameraDisableDuringMissions = true;
        public bool ThrowEnabled = true;
        /// <summary>
        /// Charge time is in milliseconds, clamped to 100 to 10000 when read.
        /// </summary>
        public int ThrowChargeTimeMs = 1200;
        public float ThrowMinimumForce = 1.5f;
        /// <summary>
        /// The default maximum of 10 sits above the default minimum of 1.5. Only file values for
        /// the maximum are clamped against the loaded minimum.
        /// </summary>
        public float ThrowMaximumForce = 10.0f;
        public float ThrowTorqueStrength = .2f;
    }
}
