/*
 * Plays a fixed chain of actions in one session, once with feedback sounds on and once off, and
 * checks the exact cues each step emits. Each step is text: a label, the expected cue names after
 * the colon, then '|' and comma-separated host commands. Steps run in order and build on each
 * other: link and winch use the end set just before, and the throw releases the charge built up by
 * the two steps before it.
 */
using System.Linq;
using Xunit;

namespace LibertyHand.Tests
{
    public class FeedbackTests
    {
        /// <summary>
        /// An empty cue list after the colon, as in "first end", means the step must stay silent.
        /// </summary>
        private static readonly string[] Steps =
        {
            "pin: FRONTEND_MENU_SELECT | button Middle down, tick 2, button Middle up, tick 2",
            "unpin: FRONTEND_MENU_MONTAGE_DELETE_MT | button Middle down, tick 2, button Middle up, tick 2",
            "first end: | key G down, tick 2, key G up, mouse 0.2 0, tick 4",
            "link: FRONTEND_MENU_MONTAGE_OPEN_MT | key G down, tick 2, key G up, tick 2",
            "winch: GENERAL_FRONTEND_MENU_VOL_BAR_L GENERAL_FRONTEND_MENU_VOL_BAR_R | key LShiftKey down, tick 2, wheel 1, tick 2, key LShiftKey up",
            "unlink: FRONTEND_MENU_MONTAGE_DELETE_MT | key G down, tick 2, key G up, tick 2",
            "push: FRONTEND_MENU_SELECT | button Right down, tick 2, button Right up, tick 10",
            "charging: | button Left down, tick 2, button Right down, tick 50",
            "charge ready: FRONTEND_MENU_SELECT | tick 15",
            "throw: PICKUP_HEALTH | button Right up, tick 2, button Left up, tick 2",
            "free camera: FRONTEND_MENU_TOGGLE_ON | key C down, tick 2, key C up, tick 2",
        };

        [Fact]
        public void EachActionPlaysItsCueUnlessFeedbackSoundsAreOff()
        {
            foreach (bool enabled in new[] { true, false })
            {
                using (HostSession s = new HostSession("[Visuals]\nLoadSuccessSound=false\nFeedbackSoundsEnabled=" + enabled + "\n"))
                {
                    // Cursor ends on the left car; startup output is not checked, since each step
                    // reads only its own Run output.
                    s.Run("spawn vehicle car -4 12 0", "spawn vehicle car 4 12 0", "tick 5", "key LMenu down", "tick 3", "mouse -0.1 0", "tick 4");
                    foreach (string step in Steps)
                    {
                        string[] parts = step.Split('|');
                        // "sound: " is seven characters, so Substring(7) leaves the cue name;
                        // names joined by single spaces compare both content and order.
                        string[] heard = s.Run(parts[1].Split(',').Select(line => line.Trim()).ToArray())
                            .Where(line => line.StartsWith("sound: ")).Select(line => line.Substring(7)).ToArray();
                        // With sounds off every step must produce no cue at all, so expected is
                        // empty.
                        string expected = enabled ? parts[0].Substring(parts[0].IndexOf(':') + 1).Trim() : string.Empty;
                        Assert.True(expected == string.Join(" ", heard), parts[0] + " heard: " + string.Join(" ", heard));
                    }
                }
            }
        }
    }
}
