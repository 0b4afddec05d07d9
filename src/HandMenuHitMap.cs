/*
 * Keeps the clickable rectangles of one drawn menu frame, in normalized screen coordinates, and
 * resolves a pointer to the highest-priority rectangle that contains it. Begin stamps the frame
 * with its screen size, tab and draw time. Add clips each area to the screen and stores it. TryHit
 * refuses a lookup when the screen size or tab differs from the stamp, or when the frame is more
 * than 300 ms old or stamped later than the query time, so a click is never matched against a
 * stale layout.
 */
using System;
using System.Collections.Generic;
using System.Drawing;

namespace LibertyHand
{
    internal enum HandMenuHitKind
    {
        None,
        Tab,
        Row,
        Close,
    }

    internal struct HandMenuHit
    {
        public HandMenuHitKind Kind;
        public int Index;
        /// <summary>
        /// Step value that goes with the hit: the renderer uses -1 and +1 for the step buttons, 1
        /// for the body of a row that has step buttons, and 0 otherwise.
        /// </summary>
        public int Adjustment;
        public HandMenuHit(HandMenuHitKind kind, int index, int adjustment)
        {
            Kind = kind;
            Index = index;
            Adjustment = adjustment;
        }
    }

    /// <summary>Validates published controls against the exact drawn frame.</summary>
    internal sealed class HandMenuHitMap
    {
        private struct Entry
        {
            public RectangleF Area;
            public HandMenuHit Hit;
            public int Priority;
        }

        private readonly List<Entry> _entries = new List<Entry>(32);
        private Size _screen;
        /// <summary>
        /// -1 marks that no frame is published; TryHit fails while it holds, so Clear disables
        /// every lookup until the next Begin.
        /// </summary>
        private int _tab = -1;
        private int _drawnAt;

        public void Clear()
        {
            _entries.Clear();
            _tab = -1;
        }

        public void Begin(Size screen, int tab, int now)
        {
            Clear();
            _screen = screen;
            _tab = tab;
            _drawnAt = now;
        }

        public void Add(RectangleF area, HandMenuHit hit, int priority)
        {
            if (!Finite(area.X) || !Finite(area.Y) || !Finite(area.Width) ||
                    !Finite(area.Height) || area.Width <= 0f || area.Height <= 0f)
                return;
            // Clips to the unit screen square so off-screen parts never match; an area lying
            // wholly outside becomes empty and the next check drops it.
            area = RectangleF.Intersect(area, new RectangleF(0f, 0f, 1f, 1f));
            if (area.Width <= 0f || area.Height <= 0f) return;
            _entries.Add(new Entry { Area = area, Hit = hit, Priority = priority });
        }

        public bool TryHit(PointF pointer, Size screen, int tab,
            int now, out HandMenuHit hit)
        {
            hit = new HandMenuHit();
            int age = now - _drawnAt;
            if (_tab < 0 || tab != _tab || screen != _screen || age < 0 || age > 300 ||
                    !Finite(pointer.X) || !Finite(pointer.Y)) return false;
            int best = int.MinValue;
            for (int index = 0; index < _entries.Count; index++)
            {
                Entry entry = _entries[index];
                // Equal priority is not skipped, so among matching entries of the same priority
                // the one added last wins; a step button at 21 beats its own row at 20.
                if (entry.Priority < best || !entry.Area.Contains(pointer)) continue;
                best = entry.Priority;
                hit = entry.Hit;
            }
            return best != int.MinValue;
        }

        private static bool Finite(float value)
        {
            return !float.IsNaN(value) && !float.IsInfinity(value);
        }
    }
}
