/*
 * Drives a three-part HUD fade where accent, panel and text progress each run from 0 to 1 on
 * staggered, eased sub-intervals of one timed transition. Show and Hide call Begin, which samples
 * the current frame first so that reversing mid-transition starts from the values on screen rather
 * than jumping. Start restarts a show from nothing at a given time, Snap jumps straight to fully
 * shown or hidden without timing, and Stop deactivates the animation. Callers read frames through
 * Sample and IsHidden with the same millisecond clock they passed in, and CompletedAt gives the
 * end time of the current transition.
 */
using System;

namespace LibertyHand
{
    /// <summary>
    /// Progress values for the three HUD parts, each 0 for hidden and 1 for fully shown.
    /// </summary>
    internal struct HudEntranceFrame
    {
        public float AccentProgress;
        public float PanelProgress;
        public float TextProgress;
        public static HudEntranceFrame Complete { get { return new HudEntranceFrame { AccentProgress = 1f, PanelProgress = 1f, TextProgress = 1f }; } }
    }

    internal sealed class HudEntranceAnimation
    {
        private int _durationMs = 380;
        private int _startedAt;
        private int _transitionDurationMs;
        private bool _active;
        private bool _showing;
        private bool _transitioning;
        private HudEntranceFrame _from;

        public int DurationMs
        {
            get { return _durationMs; }
            // Clamped into 150 to 1000 ms, so e.g. 2000 becomes 1000; the value applies to the
            // next transition that begins.
            set { _durationMs = value < 150 ? 150 : (value > 1000 ? 1000 : value); }
        }

        public void Start(int now)
        {
            _startedAt = now;
            _active = true;
            _showing = true;
            _transitioning = true;
            _transitionDurationMs = _durationMs;
            // A default frame is all zeros, so this show always starts from nothing rather than
            // from what is currently drawn.
            _from = new HudEntranceFrame();
        }

        public void Show(int now)
        {
            // Repeated Show calls while already showing do not restart the timeline.
            if (_active && _showing) return;
            Begin(now, true);
        }

        public void Hide(int now)
        {
            if (!_active || !_showing) return;
            Begin(now, false);
        }

        public void Snap(bool visible)
        {
            _active = visible;
            _showing = visible;
            _transitioning = false;
            _from = visible ? HudEntranceFrame.Complete : new HudEntranceFrame();
        }

        public bool IsHidden(int now)
        {
            HudEntranceFrame frame = Sample(now);
            return frame.AccentProgress <= 0f && frame.PanelProgress <= 0f && frame.TextProgress <= 0f;
        }

        /// <summary>
        /// Time at which the current transition reaches its end values; ModeHudState starts the
        /// next show from this time rather than from the frame it notices the hide ended.
        /// </summary>
        public int CompletedAt { get { return _startedAt + _transitionDurationMs; } }

        private void Begin(int now, bool showing)
        {
            // Sampled before any field changes so the new transition begins from the frame drawn
            // under the old settings.
            HudEntranceFrame from = Sample(now);
            _startedAt = now;
            _active = true;
            _showing = showing;
            _transitioning = true;
            _from = from;
            // Hiding is shorter than showing: 58% of the duration clamped to 90 to 350 ms, e.g.
            // the default 380 ms gives 220 ms and 1000 ms gives 350 ms.
            _transitionDurationMs = showing
                ? _durationMs
                : Math.Max(90, Math.Min(350, (int)(_durationMs * 0.58f)));
        }

        public void Stop()
        {
            _active = false;
            _transitioning = false;
            _from = new HudEntranceFrame();
        }

        public HudEntranceFrame Sample(int now)
        {
            if (!_active) return new HudEntranceFrame();
            // Reached after Snap, which leaves a fixed frame instead of a timeline.
            if (!_transitioning) return _from;
            int elapsed = now - _startedAt;
            // Negative elapsed time is held at 0; raw is not capped at 1 because EaseOut clamps
            // every stage, so a finished transition keeps returning its end values.
            float raw = (elapsed < 0 ? 0f : elapsed) / _transitionDurationMs;
            if (!_showing)
            {
                // Hiding runs in reverse order: text fades over the first half, the panel over 8%
                // to 92%, and the accent only in the last 45%, each scaled down from its starting
                // value.
                return new HudEntranceFrame
                {
                    AccentProgress = _from.AccentProgress * (1f - EaseOut((raw - 0.55f) / 0.45f)),
                    PanelProgress = _from.PanelProgress * (1f - EaseOut((raw - 0.08f) / 0.84f)),
                    TextProgress = _from.TextProgress * (1f - EaseOut(raw / 0.5f))
                };
            }
            // Showing runs accent first (first 28%), then the panel from 8%, then text from 22%,
            // each blended from its starting value up to 1.
            return new HudEntranceFrame
            {
                AccentProgress = Blend(_from.AccentProgress, EaseOut(raw / 0.28f)),
                PanelProgress = Blend(_from.PanelProgress, EaseOut((raw - 0.08f) / 0.92f)),
                TextProgress = Blend(_from.TextProgress, EaseOut((raw - 0.22f) / 0.78f))
            };
        }

        private static float Blend(float from, float progress)
        {
            // Moves from the starting value toward 1, e.g. from 0.4 with progress 0.5 gives 0.7.
            return from + (1f - from) * progress;
        }

        private static float EaseOut(float time)
        {
            // Inputs outside 0 to 1 are clamped, which is what lets the staged offsets above start
            // late or finish early.
            if (time <= 0f) return 0f;
            if (time >= 1f) return 1f;
            float inverse = 1f - time;
            // Cubic ease-out, e.g. time 0.5 gives 1 - 0.125 = 0.875.
            return 1f - inverse * inverse * inverse;
        }
    }
}
