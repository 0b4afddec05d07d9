/*
 * Holds the menu's open and close state, tab, row and scroll, plus the timing that animates them,
 * with times supplied by the caller in milliseconds. BeginOpen and BeginClose start animations
 * that VisualProgress measures, and IsVisible keeps the menu drawn until a close animation ends.
 * Navigation eases the scroll offset and the highlighted slot toward Scroll and Row over 125 ms,
 * restarting from the current blended position when a target changes mid-motion. ChangeTab,
 * ChangeRow and SelectPointerRow change the selection, and EnsureVisible clamps Row and Scroll and
 * must run before Row is used as an index.
 */
using System;

namespace LibertyHand
{
    internal sealed class HandMenuState
    {
        public bool Open;
        public int Tab;
        public int Row;
        public int OpenedAt;
        public int Scroll;
        public int ChangedAt;
        public bool CapturingKey;
        public bool PointerSelection;
        public string CaptureLabel;
        public bool Closing;
        public int ClosedAt;
        public int ExitDurationMs
        {
            get
            {
                // 42 percent of the open duration, limited to 100..300 ms: 620 gives 260.
                return Math.Max(100, Math.Min(300, (int)(AnimationDurationMs * 0.42f)));
            }
        }
        public bool AnimationEnabled = true;
        public int AnimationDurationMs = 620;
        private float _closeFrom;

        private bool _navigationReady;
        private int _navigationTab;
        private float _scrollFrom;
        private float _scrollTarget;
        private float _selectionFrom;
        private float _selectionTarget;
        private int _scrollStartedAt;
        private int _selectionStartedAt;
        public void BeginOpen(int now)
        {
            float currentProgress = VisualProgress(now);
            bool wasVisible = IsVisible(now);
            Open = true;
            Closing = false;
            // Backdates OpenedAt so a reopen during a close resumes from the current progress:
            // progress 0.4 at 620 ms sets OpenedAt to now - 248.
            OpenedAt = now - (int)(currentProgress * Math.Max(150, AnimationDurationMs));
            ChangedAt = now;
            // Navigation is reset only when the menu was fully hidden, so a reopen during a close
            // keeps its scroll and highlight positions.
            if (!wasVisible) _navigationReady = false;
        }

        public void BeginClose(int now)
        {
            _closeFrom = VisualProgress(now);
            Open = false;
            ClosedAt = now;
            // Without animation, or when nothing is shown, the menu disappears at once instead of
            // entering Closing.
            Closing = AnimationEnabled && _closeFrom > 0f;
        }

        public void HideNow()
        {
            Open = Closing = false;
            _closeFrom = 0f;
            _navigationReady = false;
        }

        public bool IsVisible(int now)
        {
            return Open ||
                (Closing && AnimationEnabled && TimeSince(now, ClosedAt) < ExitDurationMs);
        }

        public float VisualProgress(int now)
        {
            if (!AnimationEnabled) return Open ? 1f : 0f;
            if (Open)
            {
                return Limit(
                    (float)TimeSince(now, OpenedAt) /
                    Math.Max(150, AnimationDurationMs));
            }

            if (!Closing) return 0f;
            float value = Limit((float)TimeSince(now, ClosedAt) / ExitDurationMs);
            // Fades the close from the progress it had when closing began, along 1 - t²: slow at
            // first, faster at the end; halfway through, the progress is 0.75 of _closeFrom.
            return _closeFrom * (1f - value * value);
        }

        public void Navigation(int now, out float scroll, out float selection)
        {
            // Slot of the selected row inside the visible window, clamped to 0..6.
            float index = Math.Max(0, Math.Min(
                HandMenuLayout.VisibleRows - 1,
                Row - Scroll));
            // Snaps with no glide when animation is off, on the first frame after a hide, or after
            // a tab change.
            if (!AnimationEnabled || !_navigationReady || _navigationTab != Tab)
            {
                _navigationReady = true;
                _navigationTab = Tab;
                _scrollFrom = _scrollTarget = Scroll;
                _selectionFrom = _selectionTarget = index;
                _scrollStartedAt = _selectionStartedAt = now;
            }

            if (_scrollTarget != Scroll)
            {
                // A new target mid-motion starts from where the eased value currently is, so the
                // motion does not jump.
                _scrollFrom = Blend(_scrollFrom, _scrollTarget, now, _scrollStartedAt);
                _scrollTarget = Scroll;
                _scrollStartedAt = now;

                // Re-anchor a long jump so one settings category cannot visibly
                // scroll through hidden rows.
                if (Math.Abs(_scrollTarget - _scrollFrom) > 7f)
                {
                    _scrollFrom = _scrollTarget;
                }
            }
            if (_selectionTarget != index)
            {
                _selectionFrom = Blend(_selectionFrom, _selectionTarget,
                    now, _selectionStartedAt);
                _selectionTarget = index;
                _selectionStartedAt = now;
            }
            scroll = Blend(_scrollFrom, _scrollTarget, now, _scrollStartedAt);
            selection = Blend(_selectionFrom, _selectionTarget,
                now, _selectionStartedAt);
        }

        /// <summary>
        /// Smoothstep over 125 ms from start time: at 62.5 ms the result is halfway.
        /// </summary>
        private static float Blend(float from, float to, int now, int started)
        {
            float value = Limit(TimeSince(now, started) / 125f);
            float eased = value * value * (3f - 2f * value);
            return from + (to - from) * eased;
        }

        private static int TimeSince(int now, int started)
        {
            return Math.Max(0, now - started);
        }

        private static float Limit(float value)
        {
            return Math.Max(0f, Math.Min(1f, value));
        }
        public void ChangeTab(int direction, int tabCount)
        {
            PointerSelection = false;
            Tab = Wrap(Tab + direction, tabCount);
            Row = 0;
            Scroll = 0;
        }

        public void ChangeRow(int direction, int rowCount)
        {
            PointerSelection = false;
            Row = Wrap(Row + direction, rowCount);
        }

        /// <summary>
        /// Pointer clicks snap the highlight to the new slot instead of gliding; Navigation runs
        /// first so any scroll change caused by EnsureVisible is folded into the scroll animation.
        /// </summary>
        public void SelectPointerRow(int row, int rowCount, int now)
        {
            PointerSelection = true;
            Row = row;
            EnsureVisible(HandMenuLayout.VisibleRows, rowCount);
            float scroll, ignored;
            Navigation(now, out scroll, out ignored);
            _selectionFrom = _selectionTarget = Row - Scroll;
            _selectionStartedAt = now;
        }

        public void EnsureVisible(int visibleRows, int rowCount)
        {
            if (rowCount <= 0 || visibleRows <= 0)
            {
                Row = Scroll = 0;
                return;
            }
            Row = Math.Max(0, Math.Min(rowCount - 1, Row));
            int maximumScroll = Math.Max(0, rowCount - visibleRows);
            Scroll = Math.Max(0, Math.Min(maximumScroll, Scroll));
            // Scroll moves just enough to show Row: with 7 visible rows, Row 9 and Scroll 0,
            // Scroll becomes 3.
            if (Row < Scroll) Scroll = Row;
            if (Row >= Scroll + visibleRows)
                Scroll = Row - visibleRows + 1;
        }

        private static int Wrap(int value, int count)
        {
            if (count <= 0) return 0;
            // Wraps negatives too: -1 with 5 items gives ((-1 % 5) + 5) % 5 = 4.
            return ((value % count) + count) % count;
        }
    }
}
