/*
 * Drives a scripted HostSession with key, mouse, tick and game-state commands, then checks the
 * session log, the host's freeze state and the ini file. The tests confirm that F8, F10, pause,
 * fade, missions, multiplayer and episode changes end holds, pins and tethers as configured. Each
 * scenario opens its own session in a using block. The shared step arrays set up a pin or a tether
 * before the event under test. Counting log lines shows whether interaction mode started again or
 * only once.
 */
using System.IO;
using System.Linq;
using Xunit;

namespace LibertyHand.Tests
{
    public class WorldSafetyTests
    {
        /// <summary>
        /// Middle press and release with two-tick gaps; later asserts expect car a to be frozen
        /// after this until something unfreezes it.
        /// </summary>
        private static readonly string[] Pin = { "button Middle down", "tick 2", "button Middle up", "tick 2" };
        /// <summary>
        /// Two G presses around a 0.2 rightward mouse move; later asserts expect a tether to exist
        /// after this runs.
        /// </summary>
        private static readonly string[] LinkLeftToRight = { "key G down", "tick 2", "key G up", "mouse 0.2 0", "tick 4", "key G down", "tick 2", "key G up", "tick 2" };

        /// <summary>
        /// Splits the log on newlines and counts the lines holding text, so two "started" lines
        /// give 2.
        /// </summary>
        private static int Count(HostSession s, string text)
        {
            return s.Log.Split('\n').Count(line => line.Contains(text));
        }

        [Fact]
        public void F8TurnsTheModOffEndingHoldPinAndTetherAndOnAgain()
        {
            int a, b;
            using (HostSession s = HostSession.TwoCars("[Visuals]\nNotifyOnLoad=false\n", out a, out b))
            {
                s.Run(Pin);
                s.Run(LinkLeftToRight);
                // Holding Left during F8 is why the log must then report car b released with the
                // disabled reason.
                s.Run("button Left down", "tick 3");
                Assert.Contains("text: Liberty Hand disabled", s.Run("key F8 down", "tick 1", "key F8 up", "tick 2"));
                Assert.Contains("Released vehicle handle=" + b + " (disabled).", s.Log);
                Assert.Contains("Tethers cleared (disabled).", s.Log);
                Assert.False(s.Host.IsFrozen(a));

                // While the mod is off, releasing and pressing LMenu again must not start
                // interaction, so the count stays at 1.
                s.Run("button Left up", "key LMenu up", "tick 2", "key LMenu down", "tick 5");
                Assert.Equal(1, Count(s, "Interaction mode started."));
                // LMenu is still down from the previous step, so re-enabling alone starts
                // interaction and the count becomes 2.
                Assert.Contains("text: Liberty Hand enabled", s.Run("key F8 down", "tick 1", "key F8 up", "tick 3"));
                Assert.Equal(2, Count(s, "Interaction mode started."));
            }
            using (HostSession s = new HostSession())
            {
                // Off with F8, then on again with the menu's first row.
                s.Run("tick 5", "key F8 down", "key F8 up", "tick 2", "key F9 down", "tick", "key F9 up", "tick 40", "key Return down", "key Return up", "tick 100");
                // Re-enabling from the menu is persisted to the ini, not only applied in memory.
                Assert.Contains("Enabled=true", File.ReadAllText(s.IniPath));
                s.Run("key F9 down", "tick", "key F9 up", "tick 40", "key LMenu down", "tick 3");
                Assert.Equal(1, Count(s, "Interaction mode started."));
            }
        }

        [Fact]
        public void F10ReloadsTheEditedIniAndResetsPins()
        {
            int a, b;
            using (HostSession s = HostSession.TwoCars(null, out a, out b))
            {
                s.Run(Pin);
                s.Run("key LMenu up", "tick 2");
                // Replaces the whole ini with a single binding; nothing changes until F10 reloads
                // it.
                File.WriteAllText(s.IniPath, "[Controls]\nInteractionKey=RMenu\n");
                s.Run("key F10 down", "tick 1", "key F10 up", "tick 2");
                Assert.Contains("Configuration reloaded.", s.Log);
                // The reload also drops the pin set up above.
                Assert.False(s.Host.IsFrozen(a));

                // The old LMenu binding no longer starts interaction; only the RMenu press below
                // does.
                s.Run("key LMenu down", "tick 3", "key LMenu up");
                Assert.Equal(1, Count(s, "Interaction mode started."));
                s.Run("key RMenu down", "tick 3");
                Assert.Equal(2, Count(s, "Interaction mode started."));
            }
        }

        [Fact]
        public void PauseOrFadeDuringAHoldReleasesIt()
        {
            using (HostSession s = new HostSession())
            {
                int car = s.Spawn("spawn vehicle car 0 12 0");
                s.Run("tick 5", "key LMenu down", "tick 3");
                // The count grows by one per flag: on the second pass, i is 1, so each message
                // must appear 2 times.
                string[] flags = { "pause", "fade" };
                for (int i = 0; i < flags.Length; i++)
                {
                    s.Run("button Left down", "tick 3", "set " + flags[i] + " on", "tick 2");
                    Assert.Equal(i + 1, Count(s, "Released vehicle handle=" + car + " (unsafe game state)."));
                    Assert.Equal(i + 1, Count(s, "Interaction mode ended (unsafe game state)."));
                    // Undoes the button and the flag so the next pass starts from the same state,
                    // with LMenu still held.
                    s.Run("button Left up", "set " + flags[i] + " off", "tick 3");
                }
            }
        }

        [Fact]
        public void MissionsEndInteractionAndTethersOnlyWhenConfiguredAndMultiplayerRefusesIt()
        {
            foreach (bool disable in new[] { true, false })
            {
                int a, b;
                using (HostSession s = HostSession.TwoCars("[Targets]\nDisableDuringMissions=" + disable + "\n", out a, out b))
                {
                    s.Run(LinkLeftToRight);
                    s.Run("set mission on", "tick 3");
                    // Both the end message and the tether clear appear only when
                    // DisableDuringMissions is true.
                    Assert.Equal(disable, s.Log.Contains("Interaction mode ended (mission active)."));
                    Assert.Equal(disable, s.Log.Contains("Tethers cleared (mission active)."));

                    // With multiplayer on, a fresh LMenu press is refused, so only the single
                    // earlier start is counted.
                    s.Run("set mission off", "key LMenu up", "tick 2", "set multiplayer on", "key LMenu down", "tick 5");
                    Assert.Equal(1, Count(s, "Interaction mode started."));
                }
            }
        }

        [Fact]
        public void AnEpisodeChangeClearsTethersAndPinsAsConfigured()
        {
            foreach (bool unfreeze in new[] { true, false })
            {
                int a, b;
                using (HostSession s = HostSession.TwoCars("[Safety]\nUnfreezeOnEpisodeChange=" + unfreeze + "\n", out a, out b))
                {
                    s.Run(Pin);
                    s.Run(LinkLeftToRight);
                    s.Run("episode 1", "tick 2");
                    Assert.Contains("Episode transition: GTAIV -> TLAD.", s.Log);
                    Assert.Contains("Tethers cleared (episode transition).", s.Log);
                    // The pin on car a survives the change only when UnfreezeOnEpisodeChange is
                    // false.
                    Assert.Equal(!unfreeze, s.Host.IsFrozen(a));
                }
            }
            using (HostSession s = new HostSession("[Safety]\nReleaseOnEpisodeChange=false\n"))
            {
                // The menu used once before; the interaction held through the change keeps its cursor.
                int car = s.Spawn("spawn vehicle car 4 12 0");
                // Opens the menu and closes it with Escape before the interaction starts.
                s.Run("tick 5", "key F9 down", "tick", "key F9 up", "tick 40", "key Escape down", "key Escape up", "tick 60");
                // ReleaseOnEpisodeChange is false, so the held interaction and its cursor carry
                // over the change and can still reach the car.
                s.Run("key LMenu down", "tick 3", "episode 1", "tick 2", "mouse 0.1 0", "tick 3", "button Left down", "tick 3");
                Assert.Contains("Grabbed vehicle handle=" + car, s.Log);
            }
        }
    }
}
