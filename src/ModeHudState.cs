/*
 * Tracks which mode the HUD currently shows and animates changes between modes through a
 * HudEntranceAnimation. When the mode changes while the HUD is visible and animation is enabled,
 * the new content is parked in the pending fields and the current panel is hidden first.
 * FinishModeSwitch, called from both Show and Draw, swaps the pending content in once the hide has
 * finished and starts the show from the hide's end time. A mode of 0 means nothing is shown.
 */
using System.Drawing;
using GTA;

namespace LibertyHand
{
    internal sealed class ModeHudState
    {
        private readonly HudEntranceAnimation _animation = new HudEntranceAnimation();
        private int _mode;
        private int _pendingMode;
        private string _status = string.Empty;
        private string _controls = string.Empty;
        private Color _accent;
        private bool _slanted;
        private string _pendingStatus;
        private string _pendingControls;
        private Color _pendingAccent;
        private bool _pendingSlanted;

        public int CurrentMode { get { return _mode; } }
        public int PendingMode { get { return _pendingMode; } }

        /// <summary>
        /// A mode of 0 or below means hide; the duration is applied before any branch so the hide
        /// or show it triggers uses it.
        /// </summary>
        public void Show(int mode, string status, string controls, Color accent, int now, bool animationEnabled, int durationMs, bool slanted)
        {
            _animation.DurationMs = durationMs;
            if (mode <= 0)
            {
                Hide(now, animationEnabled, durationMs);
                return;
            }
            // Any finished hide is resolved first, so the checks below see the mode that is
            // actually on screen.
            FinishModeSwitch(now);
            // Content is replaced immediately when animation is off, nothing has been shown yet,
            // the panel is already hidden, or the mode is unchanged, so refreshing the same mode
            // updates its text without replaying the hide.
            if (!animationEnabled || _mode == 0 || _animation.IsHidden(now) || mode == _mode)
            {
                _pendingMode = 0;
                SetContent(mode, status, controls, accent, slanted);
                if (animationEnabled) _animation.Show(now);
                else _animation.Snap(true);
                return;
            }
            // A later Show with another mode before the hide finishes overwrites this pending
            // content, so only the latest request appears.
            _pendingMode = mode;
            _pendingStatus = status ?? string.Empty;
            _pendingControls = controls ?? string.Empty;
            _pendingAccent = accent;
            _pendingSlanted = slanted;
            _animation.Hide(now);
        }

        public void Hide(int now, bool animationEnabled, int durationMs)
        {
            // Clearing the pending mode cancels any queued switch, so a hide is not followed by
            // the queued content.
            _pendingMode = 0;
            _animation.DurationMs = durationMs;
            if (animationEnabled) _animation.Hide(now);
            else _animation.Snap(false);
        }

        public void Draw(GTA.Graphics graphics, Size resolution, int now)
        {
            // Draw resolves pending switches as well, so a switch completes even if Show is not
            // called again.
            FinishModeSwitch(now);
            if (_animation.IsHidden(now)) return;
            ModeHudRenderer.Draw(graphics, resolution, _status, _controls, _accent, _animation.Sample(now), _slanted);
        }

        public void Reset()
        {
            // Stop makes Sample return an all-zero frame, so Draw shows nothing until the next
            // Show.
            _animation.Stop();
            _mode = 0;
            _pendingMode = 0;
            _status = string.Empty;
            _controls = string.Empty;
        }

        private void FinishModeSwitch(int now)
        {
            if (_pendingMode == 0 || !_animation.IsHidden(now)) return;
            // Starting at the hide's end time rather than the current time keeps the timeline
            // continuous, e.g. if the hide ended 30 ms before this call, the show is already 30 ms
            // in.
            int showAt = _animation.CompletedAt;
            SetContent(_pendingMode, _pendingStatus, _pendingControls, _pendingAccent, _pendingSlanted);
            _pendingMode = 0;
            _animation.Start(showAt);
        }

        private void SetContent(int mode, string status, string controls, Color accent, bool slanted)
        {
            _mode = mode;
            _status = status ?? string.Empty;
            _controls = controls ?? string.Empty;
            _accent = accent;
            _slanted = slanted;
        }
    }
}
