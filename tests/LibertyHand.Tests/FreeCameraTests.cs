/*
 * Checks the free camera toggled by holding the interaction key and tapping C. It covers mouse
 * look, flight on W, D, Space and Q, the B and J keys, and how the camera ends, by toggle or when
 * a mission starts unless DisableDuringMissions is false. Movement is measured as the change in
 * camera position across one held key.
 */
using GTA;
using Xunit;

namespace LibertyHand.Tests
{
    public class FreeCameraTests
    {
        /// <summary>
        /// Alt goes down first and C is tapped while it is held; the same sequence switches the
        /// camera off again.
        /// </summary>
        private static readonly string[] AltC = { "key LMenu down", "tick 3", "key C down", "tick 2", "key C up", "key LMenu up", "tick 3" };

        private static Vector3 Camera(HostSession s) { return s.Host.CurrentCamera.Position; }

        /// <summary>Holds a key for 10 frames (0.2 s at 10 m/s) and returns how far the camera went.</summary>
        private static Vector3 Fly(HostSession s, string key)
        {
            Vector3 before = Camera(s);
            s.Run("key " + key + " down", "tick 10", "key " + key + " up");
            // Measured as a difference, so earlier flights don't affect the result.
            return Camera(s) - before;
        }

        private static void Near(Vector3 expected, Vector3 actual)
        {
            // Vectors count as equal within 0.1 m of total distance.
            Assert.True((expected - actual).Length() < 0.1f, "expected " + expected + ", was " + actual);
        }

        [Fact]
        public void AltCStartsAFreeCameraThatLooksFliesReturnsTeleportsAndStops()
        {
            using (HostSession s = new HostSession())
            {
                s.Run("tick 5");
                s.Run(AltC);
                Assert.Contains("Free camera enabled.", s.Log);
                int freeCamera = s.Host.CurrentCamera.Handle;

                s.Run("mouse 0.1 0", "tick 3");
                // Three ticks after a 0.1 mouse move the yaw reads -10.24 degrees to two decimals.
                Assert.Equal(-10.24f, s.Host.CurrentCamera.Rotation.Z, 2);

                Vector3 forward = Fly(s, "W"), right = Fly(s, "D");
                // Both legs are 2 m (10 m/s for 0.2 s), and a zero dot product shows D moves at
                // right angles to W after the turn.
                Assert.Equal(2f, forward.Length(), 1);
                Assert.Equal(2f, right.Length(), 1);
                Assert.Equal(0f, forward.X * right.X + forward.Y * right.Y + forward.Z * right.Z, 2);
                // Space and Q move straight up and down by 2 m whatever the heading.
                Near(new Vector3(0f, 0f, 2f), Fly(s, "Space"));
                Near(new Vector3(0f, 0f, -2f), Fly(s, "Q"));

                s.Run("key B down", "tick 1", "key B up", "tick 1");
                // B puts the camera at (0, 0, 1.7) regardless of the flights before it.
                Near(new Vector3(0f, 0f, 1.7f), Camera(s));

                Fly(s, "W");
                s.Run("key J down", "tick 1", "key J up", "tick 1");
                // After a W flight, J moves the player ped onto the camera position.
                Near(Camera(s), s.Host.PlayerPed.Position);
                Assert.Contains("Teleported player to free camera position", s.Log);

                s.Run(AltC);
                Assert.Contains("Free camera disabled (toggle).", s.Log);
                // Once toggled off, the current camera is no longer the free camera.
                Assert.NotEqual(freeCamera, s.Host.CurrentCamera.Handle);
            }
        }

        [Fact]
        public void TeleportMovesThePlayersCarAndAMissionStopsTheCamera()
        {
            using (HostSession s = new HostSession())
            {
                int car = s.Spawn("spawn vehicle car 3 0 0");
                s.Run("player enter " + car, "tick 5");
                s.Run(AltC);
                Fly(s, "W");
                s.Run("key J down", "tick 1", "key J up", "tick 1");
                // With the player inside a car, J moves the car itself to the camera.
                Near(Camera(s), s.Position(car));
                Assert.Contains("Teleported occupied vehicle and Niko to free camera position", s.Log);

                // Turning the mission flag on ends the camera within two ticks.
                s.Run("set mission on", "tick 2");
                Assert.Contains("Free camera disabled (mission active).", s.Log);
            }
            // With DisableDuringMissions=false the camera survives the mission flag, only the
            // second Alt+C stops it, and the state's first line then shows control=on.
            using (HostSession s = new HostSession("[FreeCamera]\nDisableDuringMissions=false\n"))
            {
                s.Run(AltC);
                s.Run("set mission on", "tick 2");
                s.Run(AltC);
                Assert.Contains("Free camera disabled (toggle).", s.Log);
                Assert.Contains("control=on", s.Run("state")[0]);
            }
        }
    }
}
