/*
 * Exercises interaction mode end to end through HostSession. Holding the key shows a cursor and
 * locks the camera; hover and held brackets are checked in the rendered frame when the Aura
 * renderer is missing; grab, wheel distance, police-car lift, push, charged throw, pin and unpin,
 * INI saving of tuning, key repeat, target exclusions and break distance are checked through
 * entity state, sound output and the log. Helpers project world points to the screen with a
 * pinhole model matching the 1280x720 frame, move the cursor there in bounded steps, and count
 * bracket-coloured pixels inside and outside an entity's projected box.
 */
using System;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using GTA;
using Xunit;

namespace LibertyHand.Tests
{
    public class InteractionTests
    {
        /// <summary>
        /// Hover and held bracket colours; Pixels accepts any channel within 24 of these.
        /// </summary>
        static readonly Color Hovered = Color.FromArgb(128, 224, 255), Held = Color.FromArgb(255, 200, 92);

        // Screen point (0..1) of a world point through the current camera: a plain pinhole, 1280x720.
        static PointF Screen(HostSession s, Vector3 world)
        {
            Camera camera = s.Host.CurrentCamera;
            Vector3 f = camera.Direction, d = world - camera.Position;
            // The view direction turned a quarter turn in the ground plane and scaled to unit
            // length gives screen right, with no roll.
            Vector3 right = new Vector3(f.Y, -f.X, 0f) / new Vector3(f.Y, -f.X, 0f).Length();
            // This is right × forward, so up is perpendicular to both and tilts with the camera's
            // pitch.
            Vector3 up = new Vector3(right.Y * f.Z, -right.X * f.Z, right.X * f.Y - right.Y * f.X);
            // FOV is in degrees; FOV·π/360 is half the angle in radians, so tangent is the
            // half-height of the view at depth 1.
            float depth = Dot(d, f), tangent = (float)Math.Tan(camera.FOV * Math.PI / 360.0);
            // Horizontal half-width is the half-height times 1280/720; y is flipped so points
            // above the centre get smaller values, and a point straight ahead gives (0.5, 0.5).
            return new PointF(0.5f + 0.5f * Dot(d, right) / (depth * tangent * 1280f / 720f), 0.5f - 0.5f * Dot(d, up) / (depth * tangent));
        }

        static float Dot(Vector3 a, Vector3 b) { return a.X * b.X + a.Y * b.Y + a.Z * b.Z; }

        // Moves the cursor (which starts centred) onto a world point and lets the selection scan run.
        static void Aim(HostSession s, ref PointF cursor, Vector3 world)
        {
            PointF target = Screen(s, world);
            // Splits the move so no single step exceeds 0.2 on either axis: a 0.45 offset gives 3
            // steps of 0.15.
            int steps = (int)Math.Ceiling(Math.Max(Math.Abs(target.X - cursor.X), Math.Abs(target.Y - cursor.Y)) / 0.2f); // the mod takes 0.25 a frame at most
            for (int i = 0; i < steps; i++)
                s.Run(string.Format(CultureInfo.InvariantCulture, "mouse {0:0.0000} {1:0.0000}", (target.X - cursor.X) / steps, (target.Y - cursor.Y) / steps), "tick 1");
            s.Run("tick 3");
            // The caller's cursor is taken to have reached the target, so the next Aim starts from
            // there.
            cursor = target;
        }

        static void Click(HostSession s, string button) { s.Run("button " + button + " down", "tick 1", "button " + button + " up", "tick 1"); }

        // The entity's model box projected to pixels, grown by a margin.
        static Rectangle PixelBounds(HostSession s, int handle, int margin)
        {
            GTA.@base.HandleObject e = s.Host.Find(handle);
            Vector3 min = new Vector3(), max = new Vector3();
            e.Model.GetDimensions(ref min, ref max);
            // Bits 0, 1 and 2 of k pick min or max on X, Y and Z, giving all 8 box corners (k=0
            // all min, k=7 all max), which GetOffsetPosition places in the world.
            PointF[] corners = Enumerable.Range(0, 8).Select(k => Screen(s, e.GetOffsetPosition(new Vector3(
                (k & 1) == 0 ? min.X : max.X, (k & 2) == 0 ? min.Y : max.Y, (k & 4) == 0 ? min.Z : max.Z)))).ToArray();
            // The corners' screen extent in pixels, widened by margin on every side.
            return Rectangle.FromLTRB((int)(corners.Min(p => p.X) * 1280) - margin, (int)(corners.Min(p => p.Y) * 720) - margin,
                (int)(corners.Max(p => p.X) * 1280) + margin, (int)(corners.Max(p => p.Y) * 720) + margin);
        }

        // Pixels of about this colour (the bracket is drawn with alpha 235) inside and outside an area.
        static int[] Pixels(Bitmap frame, Rectangle area, Color colour)
        {
            // Index 0 counts matches inside the area, index 1 matches outside.
            int[] counts = new int[2];
            for (int y = 0; y < frame.Height; y++)
                for (int x = 0; x < frame.Width; x++)
                {
                    Color p = frame.GetPixel(x, y);
                    // The 24-per-channel tolerance absorbs blending from the bracket's alpha.
                    if (Math.Abs(p.R - colour.R) <= 24 && Math.Abs(p.G - colour.G) <= 24 && Math.Abs(p.B - colour.B) <= 24)
                        counts[area.Contains(x, y) ? 0 : 1]++;
                }
            return counts;
        }

        static string Ini(HostSession s) { return File.ReadAllText(s.IniPath); }

        [Fact]
        public void HoldingTheKeyShowsAMovingCursorAndLocksTheCameraReleasingLetsGoAndRestores()
        {
            using (HostSession s = new HostSession())
            {
                int car = s.Spawn("spawn vehicle car 0 12 0");
                s.Run("tick 100", "key LMenu down", "tick 3", "mouse 0.1 0.2", "tick 2");
                // After a 0.1, 0.2 move the cursor sits at pixel (768, 504), 0.6 of 1280 by 0.7 of
                // 720; the pixel at offset (2, 8) from it must be white.
                Assert.Equal(Color.White.ToArgb(), s.Host.Frame.GetPixel(768 + 2, 504 + 8).ToArgb());
                // The state's second line reports the camera, the third the player's task.
                Assert.StartsWith("camera scripted", s.Run("state")[1]);
                Assert.Contains("task=StandStill", s.Run("state")[2]);
                // The cursor returns to centre, a grab starts, and releasing the key both drops
                // the car and ends the mode.
                s.Run("mouse -0.1 -0.2", "tick 3", "button Left down", "tick 3", "key LMenu up", "tick 2");
                string log = s.Log;
                Assert.Contains("Interaction mode started.", log);
                Assert.Contains("Interaction camera locked.", log);
                Assert.Contains("Released vehicle handle=" + car + " (interaction key released).", log);
                Assert.Contains("Interaction mode ended (interaction key released).", log);
                Assert.StartsWith("camera gameplay", s.Run("state")[1]);
                // The same offset from the centre is no longer white once the mode has ended.
                Assert.NotEqual(Color.White.ToArgb(), s.Host.Frame.GetPixel(640 + 2, 360 + 8).ToArgb());
            }
        }

        [Fact]
        public void TheTargetUnderTheCursorGetsBoxBracketsWhenTheAuraRendererIsMissing()
        {
            using (HostSession s = new HostSession(null, "LibertyHandAura.dll"))
            {
                int car = s.Spawn("spawn vehicle car 0 12 0");
                int ped = s.Spawn("spawn ped ped 3 8 0");
                s.Run("tick 100", "key LMenu down", "tick 3");
                int[] hovered = Pixels(s.Host.Frame, PixelBounds(s, car, 12), Hovered);
                // More than 40 matching pixels inside the 12-pixel-widened box and none anywhere
                // else.
                Assert.True(hovered[0] > 40 && hovered[1] == 0, "hovered bracket pixels in/out: " + string.Join("/", hovered));

                s.Run("button Left down", "tick 2");
                int[] held = Pixels(s.Host.Frame, PixelBounds(s, car, 12), Held);
                Assert.True(held[0] > 40 && held[1] == 0, "held bracket pixels in/out: " + string.Join("/", held));

                PointF cursor = new PointF(0.5f, 0.5f);
                // Releasing the grab first lets the cursor move on to the ped as a new hover
                // target.
                s.Run("button Left up", "tick 1");
                Aim(s, ref cursor, s.Position(ped));
                hovered = Pixels(s.Host.Frame, PixelBounds(s, ped, 12), Hovered);
                Assert.True(hovered[0] > 40 && hovered[1] == 0, "ped bracket pixels in/out: " + string.Join("/", hovered));
            }
        }

        [Fact]
        public void WhileTheAuraRendererCoversTheTargetNoBoxIsDrawn()
        {
            using (HostSession s = new HostSession())
            {
                s.Spawn("spawn vehicle car 0 12 0");
                s.Run("tick 100", "key LMenu down", "tick 3", "button Left down", "tick 2");
                // An empty area counts every match as outside, so the sum covers the whole frame
                // for both colours.
                Assert.Equal(0, Pixels(s.Host.Frame, Rectangle.Empty, Hovered).Sum() + Pixels(s.Host.Frame, Rectangle.Empty, Held).Sum());
                Assert.Contains("Optional Aura renderer hooked.", s.Log);
            }
        }

        [Fact]
        public void AGrabbedCarFollowsTheCursorAndTheWheelBringsItCloser()
        {
            using (HostSession s = new HostSession())
            {
                int car = s.Spawn("spawn vehicle car 0 12 0");
                s.Run("tick 100", "key LMenu down", "tick 3", "button Left down", "tick 3", "wheel 1", "tick 100");
                Assert.InRange(s.Position(car).Y, 10.9f, 11.4f); // 1 m (DistanceStep) nearer along the camera's view
                s.Run("mouse 0.1 0", "tick 30");
                // A 0.1 move right carries the held car to an X between 1 and 5.
                Assert.InRange(s.Position(car).X, 1f, 5f);
                s.Run("button Left up", "tick 2");
                Assert.Contains("Released vehicle handle=" + car + " (grab button released).", s.Log);
            }
        }

        [Fact]
        public void AGrabbedPropOffTheScreenCentreStaysPutUntilTheCursorMoves()
        {
            using (HostSession s = new HostSession())
            {
                int prop = s.Spawn("spawn object prop 10 12 0");
                // A 0.2 then a 0.055 move right puts the cursor on the prop at x 10 before the
                // grab; 60 idle ticks follow with no cursor motion.
                s.Run("tick 100", "key LMenu down", "tick 3", "mouse 0.2 0", "tick 1", "mouse 0.055 0", "tick 5", "button Left down", "tick 60");
                Assert.Contains("Grabbed object handle=" + prop, s.Log);
                // The prop must stay within 0.3 m of where it spawned.
                Assert.True((s.Position(prop) - new Vector3(10f, 12f, 0f)).Length() < 0.3f, "prop at " + s.Position(prop));
            }
        }

        [Fact]
        public void AHeldPoliceCarLiftsOnlyPastItsThresholdAndTurnsBackWithTheCursor()
        {
            using (HostSession s = new HostSession())
            {
                int car = s.Spawn("spawn vehicle police 0 12 0");
                // An upward move of 0.08 must not lift the car off the ground.
                s.Run("tick 100", "key LMenu down", "tick 3", "button Left down", "tick 3", "mouse 0 -0.08", "tick 60");
                Assert.True(s.Position(car).Z < 0.1f, "police car at " + s.Position(car)); // PoliceLiftScreenThreshold 0.18
                // Down again, then right 0.25 and back left 0.25; within 10 ticks of the reversal
                // the car's X velocity must be negative.
                s.Run("mouse 0 0.08", "tick 30", "mouse 0.25 0", "tick 20", "mouse -0.25 0", "tick 10");
                Assert.True(s.Host.Find(car).Velocity.X < 0f, "velocity " + s.Host.Find(car).Velocity); // the leash drops the lead on a reversal
            }
        }

        [Fact]
        public void ARightClickPushesThePedestrianAwayAlongTheCursorRay()
        {
            using (HostSession s = new HostSession())
            {
                int ped = s.Spawn("spawn ped ped 0 10 0");
                s.Run("tick 100", "key LMenu down", "tick 3");
                Click(s, "Right");
                Vector3 velocity = s.Host.Find(ped).Velocity;
                // Ped is straight ahead, so the push goes forward (+Y), slightly down along the
                // ray, with no sideways part.
                Assert.True(velocity.Y > 0.3f && Math.Abs(velocity.X) < 0.01f && velocity.Z < 0f, "velocity " + velocity);
                Assert.Contains("Pushed pedestrian handle=" + ped + ".", s.Log);
            }
        }

        [Fact]
        public void AFullyChargedThrowLeavesFasterThanAQuickOneAndSignalsWhenReady()
        {
            using (HostSession s = new HostSession())
            {
                int car = s.Spawn("spawn vehicle car 0 12 0");
                s.Run("tick 100", "key LMenu down", "tick 3", "button Left down", "tick 3");
                Click(s, "Right");
                // A right click while holding throws at once, giving the uncharged baseline speed.
                float quick = s.Host.Find(car).Velocity.Length();
                // Release and 100 ticks let the car settle before it is grabbed again and the
                // charge starts.
                s.Run("button Left up", "tick 100", "button Left down", "tick 3", "button Right down");
                Assert.DoesNotContain("sound: FRONTEND_MENU_SELECT", s.Run("tick 55")); // 1100 ms of the 1200
                Assert.Contains("sound: FRONTEND_MENU_SELECT", s.Run("tick 10"));
                Assert.Contains("sound: PICKUP_HEALTH", s.Run("button Right up", "tick 1"));
                // A full charge must leave more than four times faster than the quick throw.
                Assert.True(s.Host.Find(car).Velocity.Length() > quick * 4f, "quick " + quick + " charged " + s.Host.Find(car).Velocity);
                Assert.Contains("Threw vehicle handle=" + car + " charge=100%", s.Log);
            }
        }

        [Fact]
        public void AMiddleClickPinsAMovingTargetAgainUnpinsAndAPushUnpinsFirst()
        {
            using (HostSession s = new HostSession())
            {
                int car = s.Spawn("spawn vehicle car 0 12 0");
                s.Run("tick 100", "key LMenu down", "tick 3");
                // The push sets the car moving so the pin has a moving target to stop.
                Click(s, "Right");
                s.Run("tick 3");
                Click(s, "Middle");
                Vector3 pinned = s.Position(car);
                s.Run("tick 20");
                Assert.True(s.Host.IsFrozen(car));
                // Comparing the printed positions requires no drift at all over 20 ticks.
                Assert.Equal(pinned.ToString(), s.Position(car).ToString());
                Click(s, "Middle");
                Assert.False(s.Host.IsFrozen(car));
                // Pin again, then push: the push unpins first and the car moves on by more than
                // 0.05 m.
                Click(s, "Middle");
                Click(s, "Right");
                s.Run("tick 5");
                Assert.False(s.Host.IsFrozen(car));
                Assert.True(s.Position(car).Y > pinned.Y + 0.05f);
                string log = s.Log;
                Assert.Contains("Unpinned vehicle handle=" + car + ".", log);
                Assert.Contains("Automatically unpinned vehicle handle=" + car + " before manual force.", log);
            }
        }

        [Fact]
        public void TuningAndForceStyleChangesAreSavedToTheIniAfterTheDebounce()
        {
            using (HostSession s = new HostSession())
            {
                s.Run("tick 100", "key LMenu down", "tick 3", "key R down", "tick 1", "key R up", "key E down", "tick 1", "key E up", "tick 25");
                // Twenty-five ticks at 20 ms make the 500 ms; six more ticks (620 ms) pass the
                // save delay, and E has raised PullPower from 1.00 to 1.25.
                Assert.Contains("PullPower=1.00", Ini(s)); // 500 ms after E: not yet
                s.Run("tick 6");
                Assert.Contains("PullPower=1.25", Ini(s));
                // T changes the force style to Heavy, which is saved after 35 ticks.
                s.Run("key T down", "tick 1", "key T up", "tick 35");
                Assert.Contains("Force style changed to Heavy.", s.Log);
                Assert.Contains("Current=Heavy", Ini(s));
            }
            // Deleting LibertyHand.ini before start means adjustments must create the file.
            using (HostSession s = new HostSession(null, "LibertyHand.ini"))
            {
                s.Run("tick 100", "key LMenu down", "tick 3", "key R down", "tick 1", "key R up", "key E down", "tick 1", "key E up", "tick 40");
                Assert.Contains("PullPower=1.25", Ini(s)); // a missing INI is created
            }
            // With presets off the HUD names none: a saved Chaos draws the same HUD as Normal.
            Bitmap[] frames = new[] { "Chaos", "Normal" }.Select(style =>
            {
                using (HostSession s = new HostSession("[ForceStyle]\nEnabled=false\nCurrent=" + style + "\n"))
                {
                    s.Run("tick 100", "key LMenu down", "tick 40");
                    // The frame is copied because the session is disposed on leaving the using
                    // block.
                    return new Bitmap(s.Host.Frame);
                }
            }).ToArray();
            // The two frames must match in every one of the 1280×720 pixels.
            Assert.Equal(0, Enumerable.Range(0, 1280 * 720).Count(i => frames[0].GetPixel(i % 1280, i / 1280) != frames[1].GetPixel(i % 1280, i / 1280)));
        }

        [Fact]
        public void HeldAdjustKeysRepeatAfterTheDelayAndPowerStaysInRange()
        {
            using (HostSession s = new HostSession())
            {
                // Held 600 ms: at once, at 350 ms, then every 100 ms -> 4 steps of 0.25.
                s.Run("tick 100", "key LMenu down", "tick 3", "key R down", "tick 1", "key R up", "key E down", "tick 30", "key E up",
                    "key R down", "tick 1", "key R up", "key Q down", "tick 100", "key Q up", "tick 40");
                string ini = Ini(s);
                // PullPower goes from 1.00 to 2.00 after the four steps; after another R tap, Q
                // held for 100 ticks lowers PushPower and stops at 0.25.
                Assert.Contains("PullPower=2.00", ini);
                Assert.Contains("PushPower=0.25", ini); // MinimumPower
            }
        }

        [Fact]
        public void SelectionRefusesExcludedTargetsAndAClickOnNothingChangesNothing()
        {
            // Vehicles and the player are excluded by the INI; the mission ped is refused too,
            // while the mission ped running a scenario is accepted.
            using (HostSession s = new HostSession("[Targets]\nAllowVehicles=false\nAllowPlayerPed=false\n"))
            {
                int car = s.Spawn("spawn vehicle car 0 12 0");
                int mission = s.Spawn("spawn ped ped 3 8 0 mission");
                int scenario = s.Spawn("spawn ped ped -3 8 0 mission scenario");
                PointF cursor = new PointF(0.5f, 0.5f);
                s.Run("tick 100", "key LMenu down", "tick 3");
                // Each refused target, then an empty point in the sky, gets a push, a pin and a
                // grab click.
                foreach (Vector3 point in new[] { s.Position(car), s.Position(mission), s.Host.PlayerPed.Position, new Vector3(0f, 40f, 15f) })
                {
                    Aim(s, ref cursor, point);
                    Click(s, "Right");
                    Click(s, "Middle");
                    Click(s, "Left");
                }
                // Nothing in the world moved or froze from any of those clicks.
                Assert.True(s.Host.Entities.All(e => e.Velocity.Length() == 0f && !s.Host.IsFrozen(e.Handle)));
                Aim(s, ref cursor, s.Position(scenario));
                Click(s, "Right");
                Assert.True(s.Host.Find(scenario).Velocity.Length() > 0.3f);
                string log = s.Log;
                // Exactly one action line is logged: the push on the scenario ped.
                Assert.Equal(1, log.Split('\n').Count(line => line.Contains("Pushed") || line.Contains("Pinned") || line.Contains("Grabbed")));
                Assert.Contains("Released ambient scenario task for interaction handle=" + scenario + ".", log);
            }
        }

        [Fact]
        public void PassingTheBreakDistanceLetsGo()
        {
            using (HostSession s = new HostSession("[Grab]\nBreakDistance=2\n"))
            {
                int car = s.Spawn("spawn vehicle car 0 12 0");
                // A small 0.02 move keeps the hold point within the 2 m break distance.
                s.Run("tick 100", "key LMenu down", "tick 3", "button Left down", "tick 3", "mouse 0.02 0", "tick 5");
                Assert.DoesNotContain("Released", s.Log);
                // Two 0.25 moves carry the hold point past 2 m, which releases the car.
                s.Run("mouse 0.25 0", "tick 1", "mouse 0.25 0", "tick 3");
                Assert.Contains("Released vehicle handle=" + car + " (break distance).", s.Log);
            }
        }
    }
}
