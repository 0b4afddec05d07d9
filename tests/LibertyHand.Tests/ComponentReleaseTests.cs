/*
 * Drives a hosted game session through scripted input to check two release paths. Pulling a car
 * door out past its configured pull count breaks it off and moves the active grab onto the
 * detached part. A fixed prop is freed by a tug only when the experimental static-prop setting and
 * its size limit allow it. Each case builds its own HostSession from an INI string, spawns one
 * entity, holds the interaction key and grab button, then reads the log and host state.
 */
using System.Linq;
using Xunit;

namespace LibertyHand.Tests
{
    public class ComponentReleaseTests
    {
        /// <summary>Three wheel notches bring the hold point 3 m nearer (outward for a left side facing the camera), or back.</summary>
        private static void Tug(HostSession s, int notch)
        {
            // Two ticks between notches, then 100 ticks so the held door can follow the moved hold
            // point before anything is asserted.
            for (int i = 0; i < 3; i++) s.Run("wheel " + notch, "tick 2");
            s.Run("tick 100");
        }

        [Fact]
        public void TuggingTheFrontLeftDoorOutwardTheConfiguredTimesBreaksItAndHandsTheGrabToIt()
        {
            using (HostSession s = new HostSession("[Hinges]\nPulls=2\n"))
            {
                int car = s.Spawn("spawn vehicle car 0 12 0 heading=90");
                s.Run("tick 5", "key LMenu down", "tick 4", "button Left down", "tick 3");
                Assert.Contains("Kinetic door candidate handle=" + car + " door=0 ", s.Log);

                // With Pulls=2 the first outward tug counts as 1/2; pushing back in and tugging
                // out again makes the second pull, which breaks the door.
                Tug(s, 1);
                Assert.Contains("progress=1/2", s.Log);
                Assert.False(s.Host.IsDoorBroken(car, 0));
                Tug(s, -1);
                Tug(s, 1);
                Assert.True(s.Host.IsDoorBroken(car, 0));
                Assert.Contains("Kinetic door break native returned handle=" + car + " door=0.", s.Log);

                int door;
                // The detached door is the one object, other than the car, whose
                // broken-from-vehicle link names the car; Single throws if none or several match.
                int part = s.Host.Entities.Select(e => e.Handle).Single(h => h != car && s.Host.Find(h) is GTA.Object && s.Host.BrokenFromVehicle(h, out door) == car);
                Assert.Contains("Kinetic detached component immediate handoff object=" + part + ".", s.Log);
                s.Run("button Left up", "tick 2");
                Assert.Contains("Released object handle=" + part + " (grab button released).", s.Log);
            }
        }

        [Fact]
        public void AFixedPropIsFreedAfterItsTugOnlyWhenTheExperimentalSettingAllowsIt()
        {
            // Each case gives the INI lines under [Experimental.StaticProps], the spawn flag and
            // the expected outcome; a 0.5 radius limit keeps even an enabled static prop fixed.
            string[][] cases =
            {
                new[] { "Enabled=false", "static", "kept" },
                new[] { "Enabled=true\nMaximumObjectRadius=0.5", "static", "kept" },
                new[] { "Enabled=true", "static", "freed" },
                new[] { "Enabled=true", "attached", "freed" },
            };
            foreach (string[] c in cases)
            {
                using (HostSession s = new HostSession("[Experimental.StaticProps]\n" + c[0] + "\n"))
                {
                    int prop = s.Spawn("spawn object prop 0 12 0 " + c[1]);
                    // The mouse move of 0.3 to the right with 20 ticks is the tug; a freed prop
                    // follows it past x 0.2.
                    s.Run("tick 5", "key LMenu down", "tick 4", "button Left down", "tick 3", "mouse 0.3 0", "tick 20");
                    bool freed = c[2] == "freed";
                    // Log line, physics state and position are three views of one outcome and must
                    // all agree.
                    Assert.Equal(freed, s.Log.Contains("Kinetic prop release requested handle=" + prop));
                    Assert.Equal(freed, !s.Host.IsStatic(prop) && !s.Host.IsAttached(prop));
                    Assert.Equal(freed, s.Position(prop).X > 0.2f);
                }
            }
        }
    }
}
