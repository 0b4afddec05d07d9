/*
 * Runs two-car HostSession scenarios that link entities with G presses aimed by mouse moves. Each
 * test then checks the log, the sound output, entity positions, and the number of cable-coloured
 * pixels in the rendered frame. A link takes two G presses with a mouse move between them, and a
 * further press on a linked target unlinks it. INI text passed to TwoCars lowers tether limits, so
 * that stretching, length and link-count refusals can be reached in a short test.
 */
using System;
using System.Drawing;
using System.Linq;
using Xunit;

namespace LibertyHand.Tests
{
    public class TetherTests
    {
        /// <summary>
        /// Presses and releases G with two ticks after each, so the key is seen on its own frame.
        /// </summary>
        private static readonly string[] PressG = { "key G down", "tick 2", "key G up", "tick 2" };

        // Cable pixels on the row of the two cars: TetherColor (205,159,225,239) over the dark scene.
        private static int CablePixels(HostSession session)
        {
            Bitmap frame = session.Host.Frame;
            int count = 0;
            for (int y = 350; y <= 370; y++)
                for (int x = 0; x < frame.Width; x++)
                {
                    Color c = frame.GetPixel(x, y);
                    if (Math.Abs(c.R - 137) < 15 && Math.Abs(c.G - 191) < 15 && Math.Abs(c.B - 204) < 15) count++;
                }
            return count;
        }

        [Fact]
        public void GLinksTwoCarsWithADrawnCableThatShiftWheelWinchesInAndGUnlinks()
        {
            int a, b;
            using (HostSession s = HostSession.TwoCars(null, out a, out b))
            {
                s.Run(PressG);
                // Moving the mouse 0.2 to the side aims at the second car before the second G
                // press links them.
                s.Run("mouse 0.2 0", "tick 4");
                s.Run(PressG);
                Assert.Contains("Tethered vehicle " + a + " to vehicle " + b + ".", s.Log);
                Assert.InRange(CablePixels(s), 100, 2000);

                s.Run("key LShiftKey down", "tick 2");
                for (int notch = 0; notch < 4; notch++) s.Run("wheel 1", "tick 2");
                s.Run("key LShiftKey up", "tick 100");
                // Four wheel notches with left Shift held winch the cable in to 6.0 m, and 100
                // ticks let the cars close to between 5.5 and 7 m.
                Assert.Contains("Tether winch A=" + a + " B=" + b + " length=6.0m.", s.Log);
                Assert.InRange((s.Position(b) - s.Position(a)).Length(), 5.5f, 7f);

                s.Run(PressG);
                Assert.Contains("Untethered vehicle handle=" + b + ", links=1.", s.Log);
                Assert.Equal(0, CablePixels(s));
            }
        }

        [Fact]
        public void DraggingOneEndPastTheStretchLimitSnapsTheCable()
        {
            // The held car cannot outpull the default 18 m cable from a pinned partner, so the limit is lowered.
            int a, b;
            using (HostSession s = HostSession.TwoCars("[Tether]\nMaximumStretch=2\n", out a, out b))
            {
                // The middle click pins the first car, which gives the dragged car a fixed
                // partner.
                s.Run("button Middle down", "tick 2", "button Middle up");
                s.Run(PressG);
                s.Run("mouse 0.2 0", "tick 4");
                s.Run(PressG);
                Assert.DoesNotContain("Tether removed", s.Log);
                Assert.DoesNotContain("sound: FRONTEND_MENU_ERROR", s.Output);
                // The other car is held with the left button and dragged aside, then ten negative
                // wheel notches and 150 ticks let the stretch build past the 2 m limit.
                s.Run("button Left down", "tick 3", "mouse 0.25 0", "tick 2");
                for (int notch = 0; notch < 10; notch++) s.Run("wheel -1", "tick 2");
                s.Run("tick 150");
                Assert.Contains("sound: FRONTEND_MENU_ERROR", s.Output);
                Assert.Contains("Tether removed (stretched beyond limit).", s.Log);
                Assert.Contains("Tether: Tether snapped under tension.", s.Log);
            }
        }

        [Fact]
        public void LinksBeyondMaximumLengthOrMaxLinksAreRefused()
        {
            int a, b;
            using (HostSession s = HostSession.TwoCars("[Tether]\nMaxLinks=1\nMaximumLength=6\n", out a, out b))
            {
                int ped = s.Spawn("spawn ped ped 0 12 0");
                s.Run(PressG);
                s.Run("mouse 0.2 0", "tick 4");
                s.Run(PressG);
                // The two cars are farther apart than the 6 m MaximumLength, so the first link is
                // refused.
                Assert.Contains("Tether: Targets are too far apart to link.", s.Log);

                s.Run("mouse -0.2 0", "tick 4");
                s.Run(PressG);
                s.Run("mouse 0.1 0", "tick 4");
                s.Run(PressG);
                // A pair within 6 m, the first car and the spawned ped, links.
                Assert.Contains("Tethered vehicle " + a + " to pedestrian " + ped + ".", s.Log);

                s.Run("mouse 0.1 0", "tick 4");
                s.Run(PressG);
                s.Run("mouse -0.1 0", "tick 4");
                s.Run(PressG);
                Assert.Contains("Tether: Limit reached (1). Unlink a pair first.", s.Log);
                // With MaxLinks at 1 the second pair is refused, and the log keeps exactly one
                // Tethered line.
                Assert.Single(s.Log.Split('\n'), line => line.Contains("Tethered "));
            }
        }
    }
}
