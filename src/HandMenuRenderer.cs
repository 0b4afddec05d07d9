/*
 * Draws the settings menu each frame in normalized screen units and publishes the matching hit
 * map. Draw clears the old targets, creates fonts on first use, reads visibility, animation
 * progress and the eased scroll and selection positions from HandMenuState, then paints the
 * backdrop, header, tab sidebar, scrolling rows, help footer and close label in that order. Hit
 * targets are added only while the menu is open, no key is being captured and the element has
 * mostly finished its entrance. TryHitTest forwards pointer queries to the hit map, which rejects
 * frames that are stale or drawn for another tab or screen size.
 */
using System;
using System.Drawing;

namespace LibertyHand
{
    /// <summary>
    /// One menu entry: Value is called each time the row is drawn to get its display text, Change
    /// receives a step direction, and the flags choose how the value is shown and which hit targets
    /// exist.
    /// </summary>
    internal sealed class HandMenuRow
    {
        public string Label;
        public string Help;
        public Func<string> Value;
        public Action<int> Change;
        public bool Saves;
        public bool IsKeybind;
        public bool HasStepButtons;
        public HandMenuRow(string label, Func<string> value,
                Action<int> change, string help, bool saves)
        {
            Label = label;
            Value = value;
            Change = change;
            Help = help;
            Saves = saves;
        }
    }

    internal sealed class HandMenuRenderer : IDisposable
    {
        /// <summary>
        /// Rebuilt on every Draw; a frame that returns early or throws leaves it empty.
        /// </summary>
        private readonly HandMenuHitMap _hitMap = new HandMenuHitMap();
        private GTA.Font _body;
        private GTA.Font _small;
        private GTA.Font _heading;
        private GTA.Font _category;
        /// <summary>
        /// Empties the hit map so TryHitTest fails until the next Draw publishes targets.
        /// </summary>
        public void ClearHitTargets()
        {
            _hitMap.Clear();
        }

        public bool TryHitTest(PointF pointer, Size screen, int tab,
            int now, out HandMenuHit hit)
        {
            return _hitMap.TryHit(pointer, screen, tab, now, out hit);
        }

        /// <summary>
        /// Fonts are created lazily in Draw, so any of them may still be null here.
        /// </summary>
        public void Dispose()
        {
            ClearHitTargets();
            if (_body != null) _body.Dispose();
            if (_small != null) _small.Dispose();
            if (_heading != null) _heading.Dispose();
            if (_category != null) _category.Dispose();
            _body = _small = _heading = _category = null;
        }

        public void Draw(GTA.Graphics graphics, Size screen,
            HandMenuState state, string[] tabs, HandMenuRow[] rows,
            GTA.Texture logo, Size logoSize, int now, string feedback,
            string closeKey, Nullable<PointF> pointer = null)
        {
            // Cleared before the visibility check so a hidden menu leaves nothing clickable.
            ClearHitTargets();
            if (!state.IsVisible(now) || screen.Width <= 0 ||
                screen.Height <= 0 || tabs.Length == 0) return;
            // All four fonts are created and disposed together, so testing _body alone tells
            // whether they exist.
            if (_body == null)
            {
                _body = new GTA.Font("Arial", 0.0185f,
                    GTA.FontScaling.ScreenUnits);
                _small = new GTA.Font("Arial", 0.0145f,
                    GTA.FontScaling.ScreenUnits);
                _heading = new GTA.Font("Arial", 0.024f,
                    GTA.FontScaling.ScreenUnits, true, false);
                _category = new GTA.Font("Arial", 0.0165f,
                    GTA.FontScaling.ScreenUnits, true, false);
            }

            // Clamps Row and Scroll to the row count before anything indexes rows; rows[state.Row]
            // further down relies on it.
            state.EnsureVisible(HandMenuLayout.VisibleRows, rows.Length);
            int tab = Math.Max(0, Math.Min(tabs.Length - 1, state.Tab));
            // age is a millisecond-like timeline on a 620 scale that drives every entrance; with
            // animation off, 10000 puts every Ease at 1. At progress 0.5, age is 310: panelFade =
            // Ease(245/250) ≈ 1 and panelSlide = Ease(0.674) ≈ 0.965.
            float age = state.AnimationEnabled ?
                state.VisualProgress(now) * 620f : 10000f;
            float rowScroll, selected;
            state.Navigation(now, out rowScroll, out selected);
            float panelFade = Ease((age - 65f) / 250f);
            float panelSlide = Ease(age / 460f);
            // Short nudge after a keyboard change: 1 at ChangedAt falling to 0 over 170 ms, and 0
            // for pointer selection or when ChangedAt is not later than OpenedAt.
            float optionSwitch = !state.PointerSelection && state.AnimationEnabled &&
                state.ChangedAt > state.OpenedAt ?
                1f - Ease(Math.Max(0, now - state.ChangedAt) / 170f) : 0f;
            // unit is height over width, so a length measured in screen heights times unit becomes
            // a horizontal fraction of the same physical size: at 1920x1080, unit = 0.5625.
            float unit = (float)screen.Height / screen.Width;
            RectangleF panel = HandMenuLayout.Panel(screen);
            // The panel slides in from 0.035 heights to the left as panelSlide goes from 0 to 1.
            float panelX = panel.X - unit * 0.035f * (1f - panelSlide);
            float panelY = panel.Y;
            float line = unit * 0.035f;
            float sidebarWidth = Math.Min(panel.Width * 0.26f, unit * 0.305f);
            float bodyX = panelX + sidebarWidth + line;
            float bodyWidth = panel.Width - sidebarWidth - line * 2f;
            float valueWidth = unit * 0.235f;
            // Seven rows of 0.0535 span 0.3745, so the list ends at panelY + 0.6285, above the
            // footer at panelY + 0.649.
            float rowTop = panelY + 0.254f;
            float rowGap = 0.0535f;
            Color ink = Ink(panelFade, 244, 248, 251);
            Color muted = Ink(panelFade, 147, 162, 177);
            Color accent = Ink(panelFade, 49, 183, 245);
            GTA.FontScaling previousScaling = graphics.Scaling;
            // Set at the end of a successful draw; the finally block uses it to discard a partly
            // built hit map.
            bool complete = false;
            try
            {
                // Begin runs only when targets may be published; during a close animation or key
                // capture the map keeps the tab of -1 set by Clear, and every Add below is guarded
                // by the same test.
                if (state.Open && !state.CapturingKey)
                    _hitMap.Begin(screen, tab, now);
                graphics.Scaling = GTA.FontScaling.ScreenUnits;
                // Full-screen dimming behind the panel, fading in with the panel.
                graphics.DrawRectangle(new RectangleF(0f, 0f, 1f, 1f),
                    Ink(panelFade * 0.27f, 0, 0, 0));
                graphics.DrawRectangle(new RectangleF(
                    panelX, panelY, panel.Width, panel.Height),
                    Ink(panelFade * 0.96f, 8, 12, 17));
                graphics.DrawRectangle(new RectangleF(
                    panelX, panelY, panel.Width, 0.185f),
                    Ink(panelFade, 0, 0, 0));
                graphics.DrawRectangle(new RectangleF(
                    panelX, panelY + 0.185f, sidebarWidth,
                    panel.Height - 0.185f), Ink(panelFade, 12, 19, 25));
                graphics.DrawRectangle(new RectangleF(
                    panelX + sidebarWidth, panelY + 0.206f, unit * 0.001f, 0.616f),
                    Ink(panelFade * 0.2f, 49, 183, 245));
                // The entrance sweep is drawn after the panel backgrounds and before any text, so
                // text stays on top.
                DrawEntrance(graphics, panel, unit, age);
                SlantedBar(graphics, panelX + unit * 0.014f,
                    panelY + 0.014f, unit * 0.014f,
                    0.158f, unit * 0.024f, accent);
                RectangleF logoArea = new RectangleF(panelX + line * 1.8f,
                    panelY + 0.021f, panel.Width * 0.59f, 0.139f);
                if (logo != null)
                {
                    graphics.DrawSprite(logo,
                        HandMenuLayout.FitImage(logoArea, logoSize, screen),
                        Ink(panelFade, 255, 255, 255));
                }
                else Text(graphics, "LIBERTY HAND", logoArea, ink, _heading);
                float rightX = panelX + panel.Width * 0.74f;
                Text(graphics, "SETTINGS",
                    new RectangleF(rightX, panelY + 0.047f,
                        panel.Width * 0.23f, 0.035f), ink, _heading);
                Text(graphics, "1.1  /  AUTO SAVE", new RectangleF(
                    rightX, panelY + 0.099f, panel.Width * 0.23f, 0.029f),
                    muted, _small);
                graphics.DrawRectangle(new RectangleF(
                    panelX + line, panelY + 0.184f,
                    panel.Width - line * 2f, 0.002f), Ink(panelFade * 0.7f, 49, 183, 245));
                Text(graphics, "CATEGORIES", new RectangleF(
                    panelX + line, panelY + 0.205f,
                    sidebarWidth - line * 2f, 0.026f), muted, _small);
                for (int index = 0; index < tabs.Length; index++)
                {
                    // Tabs enter one after another: tab i starts at age 125 + 22i and takes 210.
                    // Tab 2 at age 300 gives (300 - 125 - 44)/210 = 0.624, eased to about 0.947.
                    float entrance = Ease((age - 125f - index * 22) / 210f);
                    float tabY = panelY + 0.255f + index * 0.057f;
                    bool current = index == tab;
                    RectangleF tabArea = new RectangleF(
                        panelX + unit * 0.018f, tabY - 0.006f,
                        sidebarWidth - unit * 0.036f, 0.045f);
                    // Tab targets appear once the entrance passes 0.75; priority 40 ranks above
                    // rows (10 to 21) and below the close label (50).
                    if (state.Open && !state.CapturingKey && entrance > 0.75f)
                    {
                        _hitMap.Add(tabArea, new HandMenuHit(
                            HandMenuHitKind.Tab, index, 0), 40);
                    }
                    if (pointer.HasValue && tabArea.Contains(pointer.Value) && !current)
                        graphics.DrawRectangle(tabArea, Ink(entrance * 0.07f, 49, 183, 245));
                    if (current)
                    {
                        graphics.DrawRectangle(new RectangleF(
                            panelX + unit * 0.018f, tabY - 0.006f,
                            sidebarWidth - unit * 0.036f, 0.045f),
                            Ink(entrance * 0.13f, 49, 183, 245));
                        SlantedBar(graphics, panelX + unit * 0.019f,
                            tabY - 0.007f, unit * 0.004f, 0.046f,
                            unit * 0.007f, Ink(entrance, 49, 183, 245));
                    }
                    Text(graphics, (index + 1).ToString("00"),
                        new RectangleF(panelX + line, tabY,
                            unit * 0.036f, 0.026f),
                        Ink(entrance, current ? 49 : 75,
                            current ? 183 : 97,
                            current ? 245 : 116), _small);
                    Text(graphics, tabs[index],
                        new RectangleF(panelX + line + unit * 0.05f,
                            tabY - 0.001f, sidebarWidth - line * 2f - unit * 0.05f,
                            0.03f),
                        Ink(entrance, current ? 244 : 147,
                            current ? 248 : 162,
                            current ? 251 : 177), _category);
                }

                RectangleF scrollArea = new RectangleF(bodyX, rowTop,
                    bodyWidth, rowGap * HandMenuLayout.VisibleRows);
                // One extra row is drawn on each side of the fractional scroll so rows moving into
                // or out of view during a scroll animation are painted and then clipped to
                // scrollArea. For rowScroll 2.4 the range is rows 1 to 10.
                int firstRow = Math.Max(0, (int)Math.Floor(rowScroll) - 1);
                int lastRow = Math.Min(
                    rows.Length,
                    (int)Math.Ceiling(rowScroll) +
                        HandMenuLayout.VisibleRows + 1);
                // First pass paints only row backgrounds so the selection highlight drawn next
                // lies over them; the third pass draws labels and values on top.
                for (int index = firstRow; index < lastRow; index++)
                {
                    // Position of the row relative to the top of the window in row heights;
                    // fractional or negative while scrolling.
                    float displayed = index - rowScroll;
                    float entrance = Ease((age - 160f - displayed * 30f) / 220f);
                    float x = bodyX - unit * 0.028f *
                        (1f - entrance) - unit * 0.008f * optionSwitch;
                    float y = rowTop + displayed * rowGap;
                    ClippedRectangle(graphics, new RectangleF(x, y, bodyWidth,
                        rowGap - 0.004f), scrollArea,
                        Ink(entrance * 0.43f, 19, 28, 36));
                }
                // The highlight follows the eased slot index from Navigation, not state.Row, so it
                // glides between slots on its own timing.
                float selectionEntrance = Ease((age - 160f - selected * 30f) / 220f);
                float selectionX = bodyX - unit * 0.028f *
                    (1f - selectionEntrance) - unit * 0.008f * optionSwitch;
                float selectionY = rowTop + selected * rowGap;
                RectangleF selectionRow = new RectangleF(selectionX, selectionY,
                    bodyWidth, rowGap - 0.004f);
                if (rows.Length > 0)
                {
                    ClippedRectangle(graphics, selectionRow, scrollArea,
                        Ink(selectionEntrance * (0.18f + 0.07f * optionSwitch), 49, 183, 245));
                    SlantedBar(graphics, selectionX + unit * 0.001f, selectionY,
                        unit * 0.0045f, rowGap - 0.004f, unit * 0.008f,
                        Ink(selectionEntrance, 49, 183, 245));
                }
                for (int index = firstRow; index < lastRow; index++)
                {
                    float displayed = index - rowScroll;
                    float entrance = Ease((age - 160f - displayed * 30f) / 220f);
                    float x = bodyX - unit * 0.028f *
                        (1f - entrance) - unit * 0.008f * optionSwitch;
                    float y = rowTop + displayed * rowGap;
                    // The selected row takes the highlight's position and entrance so its text
                    // moves with the highlight.
                    bool selectedRow = index == state.Row;
                    if (selectedRow)
                    {
                        x = selectionX;
                        y = selectionY;
                        entrance = selectionEntrance;
                    }
                    RectangleF visibleRow = RectangleF.Intersect(
                        new RectangleF(x, y, bodyWidth,
                            rowGap - 0.004f),
                        scrollArea);
                    float valueX = x + bodyWidth - valueWidth;
                    RectangleF valuePanel = new RectangleF(valueX,
                        y + 0.006f, valueWidth - unit * 0.007f,
                        rowGap - 0.016f);
                    // Parts of other rows that overlap the gliding highlight are skipped so they
                    // do not show through it.
                    if (selectedRow || !OverlapsVertically(valuePanel, selectionRow))
                        ClippedRectangle(graphics, valuePanel,
                            scrollArea, Ink(entrance * 0.45f, 0, 0, 0));
                    RectangleF labelRow = new RectangleF(
                        x + unit * 0.024f, y + 0.012f,
                        bodyWidth - valueWidth - unit * 0.037f, 0.03f);
                    // A label is shown only when it lies wholly inside the scroll area; a row that
                    // is partly scrolled out gets no label and no hit target.
                    bool labelVisible = FitsVertically(labelRow, scrollArea) &&
                        (selectedRow || !OverlapsVertically(labelRow, selectionRow));
                    if (state.Open && !state.CapturingKey &&
                        entrance > 0.75f)
                    {
                        if (labelVisible)
                        {
                            // Selected row 20, others 10; step buttons get one more so they win
                            // over their own row body.
                            int priority = selectedRow ? 20 : 10;
                            _hitMap.Add(visibleRow, new HandMenuHit(
                                HandMenuHitKind.Row, index, rows[index].HasStepButtons ? 1 : 0),
                                priority);
                            if (rows[index].HasStepButtons)
                            {
                                // Minus target on the left edge of the value panel, plus target on
                                // the right, each 0.038 heights wide.
                                _hitMap.Add(new RectangleF(
                                    valueX, y + 0.006f,
                                    unit * 0.038f, rowGap - 0.016f),
                                    new HandMenuHit(HandMenuHitKind.Row, index, -1),
                                    priority + 1);
                                _hitMap.Add(new RectangleF(
                                    valueX + valueWidth - unit * 0.045f,
                                    y + 0.006f, unit * 0.038f,
                                    rowGap - 0.016f),
                                    new HandMenuHit(HandMenuHitKind.Row, index, 1),
                                    priority + 1);
                            }
                        }
                    }
                    if (pointer.HasValue && visibleRow.Contains(pointer.Value) && !selectedRow)
                    {
                        if (labelVisible)
                            ClippedRectangle(graphics, visibleRow, scrollArea,
                                Ink(entrance * 0.07f, 49, 183, 245));
                    }
                    if (labelVisible)
                    {
                        Text(graphics, rows[index].Label,
                            labelRow, Ink(entrance, selectedRow ? 244 : 183,
                                selectedRow ? 248 : 196,
                                selectedRow ? 251 : 207), _body);
                    }
                    // A null Value delegate shows as empty text.
                    string value = rows[index].Value == null
                        ? string.Empty : rows[index].Value();
                    if (state.CapturingKey && selectedRow) value = "PRESS A KEY";
                    else if (selectedRow && rows[index].Change != null)
                    {
                        // Selected actionable rows show keybind and stepped values as they are,
                        // Saves rows wrapped in angle brackets, and anything else as ENTER;
                        // unselected rows show the raw value.
                        value = rows[index].IsKeybind || rows[index].HasStepButtons ? value :
                            rows[index].Saves ? "< " + value + " >" : "ENTER";
                    }
                    RectangleF valueText = new RectangleF(
                        valueX + unit * 0.012f, y + 0.013f,
                        valueWidth - unit * 0.030f, 0.028f);
                    // Stepped rows narrow the value text to leave room for the minus and plus
                    // glyphs, except during key capture.
                    if (rows[index].HasStepButtons && !state.CapturingKey)
                    {
                        valueText = new RectangleF(
                            valueX + unit * 0.042f, y + 0.013f,
                            valueWidth - unit * 0.095f, 0.028f);
                        RectangleF minus = new RectangleF(
                            valueX + unit * 0.010f, y + 0.013f,
                            unit * 0.025f, 0.028f);
                        RectangleF plus = new RectangleF(
                            valueX + valueWidth - unit * 0.035f,
                            y + 0.013f, unit * 0.025f, 0.028f);
                        // Only the minus box is tested because the plus box shares its top and
                        // height.
                        if (FitsVertically(minus, scrollArea))
                        {
                            if (labelVisible)
                            {
                                Text(graphics, "-", minus,
                                    Ink(entrance, 49, 183, 245), _small);
                                Text(graphics, "+", plus,
                                    Ink(entrance, 49, 183, 245), _small);
                            }
                        }
                    }
                    if (FitsVertically(valueText, scrollArea) &&
                        (selectedRow || !OverlapsVertically(valueText, selectionRow)))
                    {
                        Text(graphics, value, valueText,
                            Ink(entrance, selectedRow ? 49 : 147,
                                selectedRow ? 183 : 162,
                                selectedRow ? 245 : 177), _small,
                            GTA.TextAlignment.Right | GTA.TextAlignment.SingleLine);
                    }
                }
                Text(graphics, tabs[tab], new RectangleF(
                    bodyX, panelY + 0.207f, bodyWidth * 0.73f, 0.032f),
                    ink, _heading);
                // Counter such as 03 / 12, built from Row + 1 and the row count.
                Text(graphics, rows.Length == 0 ? "NO OPTIONS" :
                    (state.Row + 1).ToString("00") + " / " +
                    rows.Length.ToString("00"), new RectangleF(
                    bodyX + bodyWidth * 0.78f, panelY + 0.211f,
                    bodyWidth * 0.22f, 0.027f), muted, _small,
                    GTA.TextAlignment.Right | GTA.TextAlignment.SingleLine);
                if (rows.Length > HandMenuLayout.VisibleRows)
                {
                    float x = bodyX + bodyWidth + unit * 0.01f;
                    float length = rowGap * HandMenuLayout.VisibleRows - 0.004f;
                    graphics.DrawRectangle(
                        new RectangleF(x, rowTop, unit * 0.002f, length),
                        Ink(panelFade * 0.18f, 49, 183, 245));
                    // Thumb length is the visible share of the list and its offset follows
                    // rowScroll over the maximum scroll. With 14 rows, length 0.3705 gives a thumb
                    // of 0.185 that sits at the bottom when rowScroll reaches 7; the divisor is
                    // positive because of the guard above.
                    float thumbLength = length * HandMenuLayout.VisibleRows / rows.Length;
                    float thumbY = rowTop + (length - thumbLength) * rowScroll /
                        (rows.Length - HandMenuLayout.VisibleRows);
                    graphics.DrawRectangle(
                        new RectangleF(x, thumbY, unit * 0.002f, thumbLength), accent);
                }
                float footerY = panelY + 0.649f;
                graphics.DrawRectangle(new RectangleF(
                    bodyX, footerY, bodyWidth, 0.153f),
                    Ink(panelFade * 0.78f, 14, 23, 31));
                SlantedBar(graphics, bodyX, footerY,
                    unit * 0.0045f, 0.153f, unit * 0.019f, accent);
                // state.Row is already clamped by EnsureVisible, so this index is in range
                // whenever rows is not empty.
                HandMenuRow currentRow = rows.Length == 0 ? null : rows[state.Row];
                string label = currentRow == null ? "NO OPTIONS"
                    : currentRow.Label.ToUpperInvariant();
                if (state.CapturingKey)
                    label = "ASSIGN KEY  /  " + (state.CaptureLabel ?? label);
                Text(graphics, label, new RectangleF(
                    bodyX + unit * 0.032f, footerY + 0.018f,
                    bodyWidth - unit * 0.06f, 0.027f), accent, _category);
                string help = currentRow == null ? string.Empty : currentRow.Help;
                // Feedback overrides the row help; during key capture with no feedback, fixed
                // instructions are shown instead.
                if (!string.IsNullOrEmpty(feedback)) help = feedback;
                if (state.CapturingKey && string.IsNullOrEmpty(feedback))
                    help = "Press the keyboard key you want to use. Esc cancels without changing the current binding.";
                graphics.DrawText(help ?? string.Empty, new RectangleF(
                    bodyX + unit * 0.032f, footerY + 0.052f,
                    bodyWidth - unit * 0.065f, 0.087f),
                    GTA.TextAlignment.WordBreak, ink, _body);
                graphics.DrawRectangle(new RectangleF(
                    panelX + line, panelY + 0.827f,
                    panel.Width - line * 2f, 0.001f),
                    Ink(panelFade * 0.2f, 49, 183, 245));
                string footer = "CLICK: select / again: use | WHEEL: browse | ARROWS: select / tune | TAB: category | ENTER: use";
                if (state.CapturingKey)
                    footer = "PRESS A KEY TO ASSIGN    /    ESC  cancel";
                Text(graphics, footer, new RectangleF(
                    panelX + line, panelY + 0.844f,
                    panel.Width - line * 2f - unit * 0.18f, 0.028f), muted, _small);
                RectangleF closeArea = new RectangleF(
                    panelX + panel.Width - line - unit * 0.18f, panelY + 0.844f,
                    unit * 0.18f, 0.028f);
                Text(graphics, closeKey + "  CLOSE", closeArea, accent, _small,
                    GTA.TextAlignment.Right | GTA.TextAlignment.SingleLine);
                // Close target has the highest priority, 50, and is padded by 0.006 above and
                // below to make it easier to hit.
                if (state.Open && !state.CapturingKey && panelFade > 0.75f)
                {
                    _hitMap.Add(new RectangleF(
                        closeArea.X, closeArea.Y - 0.006f,
                        closeArea.Width, closeArea.Height + 0.012f),
                        new HandMenuHit(HandMenuHitKind.Close, 0, 0), 50);
                }
                complete = true;
            } finally
            {
                // A draw that threw part-way discards its partial targets; Scaling is restored in
                // every case.
                if (!complete) ClearHitTargets();
                graphics.Scaling = previousScaling;
            }
        }

        /// <summary>
        /// Sweeps three slanted accent bars left to right across the panel while it opens; the lead
        /// starts 0.22 heights left of the panel and crosses its width over 510. Opacity rises over
        /// 186 and falls as trail reaches 1 at age 570, after which nothing is drawn; this includes
        /// age 10000 when animation is off.
        /// </summary>
        private static void DrawEntrance(GTA.Graphics graphics, RectangleF panel,
            float unit, float age)
        {
            float reveal = Ease(age / 510f);
            float trail = Ease((age - 130f) / 440f);
            float opacity = (1f - trail) * Ease(age / 186f) * 0.95f;
            if (opacity <= 0.002f) return;
            float lead = panel.X - unit * 0.22f + panel.Width * reveal;
            for (int index = 0; index < 3; index++)
            {
                SlantedBar(graphics, lead + unit * (index * 0.075f), panel.Y,
                    unit * (index == 1 ? 0.094f : 0.04f), panel.Height,
                    unit * 0.14f, Ink(opacity * (index == 1 ? 1f : 0.42f),
                        49, 183, 245));
            }
        }
        /// <summary>
        /// Intersect returns an empty rectangle when the two do not overlap, hence the size check
        /// before drawing.
        /// </summary>
        private static void ClippedRectangle(GTA.Graphics graphics, RectangleF area,
            RectangleF viewport, Color color)
        {
            RectangleF clipped = RectangleF.Intersect(area, viewport);
            if (clipped.Width > 0f && clipped.Height > 0f)
                graphics.DrawRectangle(clipped, color);
        }

        /// <summary>
        /// The 0.00001 tolerance keeps rounding at the window edges from hiding a row that sits
        /// exactly on them.
        /// </summary>
        private static bool FitsVertically(RectangleF area, RectangleF viewport)
        {
            return area.Top >= viewport.Top - 0.00001f &&
                area.Bottom <= viewport.Bottom + 0.00001f;
        }

        private static bool OverlapsVertically(RectangleF a, RectangleF b)
        {
            return a.Top < b.Bottom && a.Bottom > b.Top;
        }

        /// <summary>
        /// Approximates a parallelogram by stacking horizontal strips, each shifted by a share of
        /// tilt that shrinks toward the bottom: the top strip is offset almost the full tilt, the
        /// bottom one almost none. Bars taller than half the screen use 128 strips, others 24, and
        /// each strip is clipped to 0..1 horizontally.
        /// </summary>
        private static void SlantedBar(GTA.Graphics graphics, float x,
            float y, float width, float height, float tilt, Color color)
        {
            int segments = height > 0.5f ? 128 : 24;
            float segmentHeight = height / segments;
            for (int index = 0; index < segments; index++)
            {
                float barX = x + tilt * (1f - (index + 0.5f) / segments);
                float right = Math.Min(1f, barX + width);
                barX = Math.Max(0f, barX);
                if (right > barX)
                    graphics.DrawRectangle(
                        new RectangleF(
                            barX, y + index * segmentHeight,
                            right - barX, segmentHeight), color);
            }
        }

        /// <summary>
        /// Cubic ease-out on a value clamped to 0..1: fast at first, slowing near the end;
        /// Ease(0.5) = 0.875.
        /// </summary>
        private static float Ease(float value)
        {
            value = Math.Max(0f, Math.Min(1f, value));
            return 1f - (float)Math.Pow(1f - value, 3.0);
        }

        /// <summary>
        /// Opacity is clamped to 0..1 and scaled to alpha: 0.27 gives 68.
        /// </summary>
        private static Color Ink(float opacity, int r, int g, int b)
        {
            return Color.FromArgb((int)(Math.Max(0f, Math.Min(1f, opacity)) * 255f), r, g, b);
        }

        private static void Text(GTA.Graphics graphics, string text,
            RectangleF area, Color color, GTA.Font font)
        {
            Text(graphics, text, area, color, font, GTA.TextAlignment.SingleLine);
        }

        private static void Text(GTA.Graphics graphics, string text,
            RectangleF area, Color color, GTA.Font font,
            GTA.TextAlignment alignment)
        {
            graphics.DrawText(text ?? string.Empty, area, alignment, color, font);
        }
    }
}
