/*
 * Tests how the mod highlights a hovered car, using a HostSession that runs the mod and exposes
 * its frame, log and folder. HoverCar spawns a car, ticks, holds LMenu down and returns the frame.
 * Each test then reads the log, scans the frame for two colours, or loads the trace library from
 * the session's scripts folder to read the published selection.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using Xunit;

namespace LibertyHand.Tests
{
    public class AuraTests
    {
        // Hover Box colour (128,224,255) at TargetOutlineAlpha 235 over the scene.
        private static bool IsHoverBox(Color c) { return Math.Abs(c.R - 128) <= 20 && c.G >= 190 && c.B >= 225; }
        // The host draws a vehicle as a (110,160,255) wire box.
        private static bool IsCar(Color c) { return Math.Abs(c.R - 110) <= 15 && Math.Abs(c.G - 160) <= 15 && c.B >= 240; }

        /// <summary>
        /// Checks every pixel with GetPixel, so one call costs width × height reads. Callers use
        /// only the count, minima, maxima and Contains, so the order of the points does not matter.
        /// </summary>
        private static List<Point> Find(Bitmap frame, Func<Color, bool> match)
        {
            List<Point> points = new List<Point>();
            for (int x = 0; x < frame.Width; x++)
                for (int y = 0; y < frame.Height; y++)
                    if (match(frame.GetPixel(x, y))) points.Add(new Point(x, y));
            return points;
        }

        /// <summary>
        /// Mode 1 passed to dlopen is RTLD_LAZY, and libdl.so.2 ties these helpers to Linux with
        /// glibc.
        /// </summary>
        [DllImport("libdl.so.2")] private static extern IntPtr dlopen(string file, int mode);
        [DllImport("libdl.so.2")] private static extern IntPtr dlsym(IntPtr library, string name);
        private delegate int SelectionFunction(out uint handle, out uint kind);

        // The handle the mod last published to the (stand-in) Aura trace library it loaded, 0 for none.
        private static uint PublishedSelection(HostSession session)
        {
            IntPtr library = dlopen(Path.Combine(session.Folder, "scripts", "LibertyHandAuraTrace.dll"), 1);
            SelectionFunction selection = (SelectionFunction)Marshal.GetDelegateForFunctionPointer(dlsym(library, "LH_AuraTrace_Selection"), typeof(SelectionFunction));
            uint handle, kind;
            // Only a return of 1 yields the handle; any other return gives 0, the same value as no
            // selection.
            return selection(out handle, out kind) == 1 ? handle : 0u;
        }

        private static Bitmap HoverCar(HostSession session)
        {
            session.Spawn("spawn vehicle car 0 12 0");
            // LMenu goes down after ten ticks and is never released, so the frame taken ten ticks
            // later is drawn while the key is held.
            session.Run("tick 10", "key LMenu down", "tick 10");
            return session.Host.Frame;
        }

        [Fact]
        public void TheAuraRendererCoversTheHoveredCarSoNoBoxIsDrawn()
        {
            using (HostSession session = new HostSession())
            {
                Bitmap frame = HoverCar(session);
                Assert.Contains("Optional Aura renderer hooked.", session.Log);
                Assert.Contains("Aura renderer status=3, error=0,", session.Log);
                // With the renderer hooked, not one pixel anywhere in the frame may match the
                // hover-box colour.
                Assert.Empty(Find(frame, IsHoverBox));
            }
        }

        [Fact]
        public void TheAuraLetsGoOfTheTargetWhenTheModIsTurnedOffMidInteraction()
        {
            using (HostSession session = new HostSession())
            {
                HoverCar(session);
                Assert.NotEqual(0u, PublishedSelection(session));
                // F8 is pressed and released, then three ticks pass before the selection is read
                // again, and it must be 0 by then.
                session.Run("key F8 down", "key F8 up", "tick 3");
                Assert.Equal(0u, PublishedSelection(session));
            }
        }

        [Fact]
        public void BoxBracketsFrameTheCarWhenTheRendererIsMissingOrBoxIsChosen()
        {
            using (HostSession missing = new HostSession(null, "LibertyHandAura.dll"))
            using (HostSession box = new HostSession("[Visuals]\nTargetHighlightMode=Box\n"))
            {
                foreach (HostSession session in new[] { missing, box })
                {
                    Bitmap frame = HoverCar(session);
                    List<Point> car = Find(frame, IsCar), brackets = Find(frame, IsHoverBox);
                    // Min and Max throw on an empty list, so the test fails if no car pixel is
                    // found. For example, car pixels spanning x 300..340 and y 200..260 give
                    // bounds of 40×60, which Inflate widens to x 280..360 and y 180..280.
                    Rectangle bounds = Rectangle.FromLTRB(car.Min(p => p.X), car.Min(p => p.Y), car.Max(p => p.X), car.Max(p => p.Y));
                    Rectangle near = Rectangle.Inflate(bounds, 20, 20);
                    Assert.All(brackets, p => Assert.True(near.Contains(p)));
                    // Each corner needs at least one bracket pixel within 16 pixels in both x and
                    // y, so a box that is missing any one corner fails.
                    foreach (Point corner in new[] { bounds.Location, new Point(bounds.Right, bounds.Top), new Point(bounds.Left, bounds.Bottom), new Point(bounds.Right, bounds.Bottom) })
                        Assert.Contains(brackets, p => Math.Abs(p.X - corner.X) <= 16 && Math.Abs(p.Y - corner.Y) <= 16);
                }
                Assert.Contains("Aura renderer missing; using Box highlighting.", missing.Log);
                // This is a substring check, so in Box mode the log may not mention Aura anywhere:
                // the renderer is neither hooked nor reported missing.
                Assert.DoesNotContain("Aura", box.Log);
            }
        }
    }
}
